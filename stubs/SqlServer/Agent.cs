// Stand-in for SMO's SQL Server Agent objects (Microsoft.SqlServer.Management.Smo.Agent), read from
// the server's "jobs", "operators", "alerts" and "proxies" in the JSON catalog (Catalog.cs). A server
// whose "agent" is false has no Agent, and reading its objects fails as SMO does there.
using System;
using System.Collections.Generic;

namespace Microsoft.SqlServer.Management.Smo.Agent
{
    public sealed class JobServer
    {
        readonly Server _server;
        internal JobServer(Server server) { _server = server; }

        List<T> Load<T>(string key) where T : SqlSmoObject, new()
        {
            if (!Catalog.Bool(_server.Entry, "agent", true))
                throw new FailedOperationException("Refresh failed for JobServer.",
                    new Exception("SQL Server Agent is not available on this server (the Express edition has none)."));
            return SqlSmoObject.Load<T>(_server, _server.Entry, key);
        }

        /// <summary>A login that is not sysadmin sees only the jobs it owns.</summary>
        public JobCollection Jobs
        {
            get
            {
                return new JobCollection(() =>
                {
                    var jobs = Load<Job>("jobs");
                    if (!Catalog.Bool(_server.Entry, "sysadmin"))
                        jobs.RemoveAll(j => !string.Equals(j.Str("owner"), Catalog.Str(_server.Entry, "login"), StringComparison.OrdinalIgnoreCase));
                    return jobs;
                });
            }
        }

        public SmoCollection<Operator> Operators { get { return new SmoCollection<Operator>(() => Load<Operator>("operators")); } }
        public SmoCollection<Alert> Alerts { get { return new SmoCollection<Alert>(() => Load<Alert>("alerts")); } }
        public SmoCollection<ProxyAccount> ProxyAccounts { get { return new SmoCollection<ProxyAccount>(() => Load<ProxyAccount>("proxies")); } }
    }

    public sealed class JobCollection : SmoCollection<Job>
    {
        internal JobCollection(Func<List<Job>> load) : base(load) { }
    }

    public sealed class Job : NamedSmoObject
    {
        public bool IsEnabled { get { return Catalog.Bool(Data, "enabled", true); } }
        public string Category { get { return Str("category", "[Uncategorized (Local)]"); } }
        public DateTime DateLastModified { get { return Modified; } }
        /// <summary>A server whose "jobStepsReadable" is false has a login that sees the jobs but may not read their steps.</summary>
        public SmoCollection<JobStep> JobSteps
        {
            get
            {
                return new SmoCollection<JobStep>(() =>
                {
                    if (!Catalog.Bool(Owner.Entry, "jobStepsReadable", true))
                        throw new FailedOperationException("Refresh failed for JobStep.",
                            new Exception("The EXECUTE permission was denied on the object 'sp_help_jobstep', database 'msdb', schema 'dbo'."));
                    return Load<JobStep>(Owner, Data, "steps");
                });
            }
        }
    }

    public sealed class JobStep : NamedSmoObject
    {
        public string DatabaseName { get { return Str("database", "master"); } }
    }

    public sealed class Operator : NamedSmoObject { }
    public sealed class Alert : NamedSmoObject { }
    public sealed class ProxyAccount : NamedSmoObject { }
}
