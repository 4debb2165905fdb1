using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Xunit;

namespace Calralio.AsBuilt.Tests
{
    /// <summary>DatabaseScripter, ServerScripter, AgentJobScripter and ChangeFingerprint over the SQL Server stand-in.</summary>
    public class ScripterTests
    {
        /// <summary>
        /// The sample catalog goes back in place, since earlier tests may have pointed the variable
        /// at an edited copy.
        /// </summary>
        public ScripterTests() { Support.UseSample(); }

        static Server Open(string name)
        {
            // The data source picks a server from the catalog that ASBUILT_SQL_CATALOG points at.
            return new Server(new ServerConnection(new SqlConnection("Data Source=" + name + ";Integrated Security=true")));
        }

        static Dictionary<string, object> Sales(Dictionary<string, object> doc)
        {
            // Sales is the first database of the first server.
            return (Dictionary<string, object>)Support.List(Support.Server(doc), "databases")[0];
        }

        [Fact]
        public void DatabaseScripterSkipsUnreadableModulesAndStopsWhenCancelled()
        {
            // The added view has only a schema and a name, and must be skipped with an access
            // error rather than fail the run.
            Support.EditCatalog(null, doc => Support.List(Sales(doc), "views").Add(new Dictionary<string, object> { { "schema", "dbo" }, { "name", "Hidden" } }));
            var r = DatabaseScripter.Script(Open("SQL01").Databases["Sales"], new ScriptSettings(), null, CancellationToken.None);
            Assert.Contains(r.Skipped, s => s.StartsWith("StoredProcedures: dbo.LegacyPricing (") && s.Contains("encrypted"));
            Assert.Contains(r.Skipped, s => s.StartsWith("Views: dbo.Hidden (") && s.Contains("insufficient access rights"));
            Assert.Equal(DatabaseScripter.OwnedFolders, r.OwnedFolders);
            // Each file ends with a batch separator.
            Assert.EndsWith("\r\nGO\r\n", r.Files[0].Content);

            var cancelled = new CancellationTokenSource();
            // Already cancelled, scripting throws instead of returning a partial result.
            cancelled.Cancel();
            Assert.Throws<OperationCanceledException>(() => DatabaseScripter.Script(Open("SQL01").Databases["Sales"], new ScriptSettings(), null, cancelled.Token));
        }

        [Fact]
        public void ServerScripterWithoutAgentOrHashes()
        {
            // EXPRESS01 has no Agent, so even with hashes requested only the configuration file
            // comes out.
            var r = ServerScripter.Script(Open("EXPRESS01"), new ServerScriptSettings { IncludePasswordHashes = true }, null, CancellationToken.None);
            Assert.Equal(ServerScripter.OwnedFolders, r.OwnedFolders);
            Assert.Contains(r.Skipped, s => s.StartsWith("Agent (") && s.Contains("not available"));
            Assert.Equal(new[] { "Configuration/sp_configure.sql" }, r.Files.Select(f => f.Path));
            Assert.Throws<ConnectionFailureException>(() => ServerScripter.Script(Open("NOSUCH"), null, null, CancellationToken.None));
        }

        [Fact]
        public void AgentJobListingAndScripting()
        {
            // The lower-case database name still matches the Sales jobs.
            var all = AgentJobScripter.ListJobs(Open("SQL01"), "sales");
            Assert.True(all.Available && all.SeesAllJobs);
            Assert.Equal(new[] { "Sales export", "Sales nightly cleanup" }, AgentJobScripter.AutoSelect(all));
            // Disabled jobs are still listed.
            Assert.False(all.Jobs.Single(j => j.Name == "Warehouse restock").Enabled);

            var none = AgentJobScripter.ListJobs(Open("EXPRESS01"), "Tiny");
            Assert.False(none.Available);
            Assert.Contains("not available", none.Problem);

            // Without sysadmin, the list no longer covers all jobs.
            Support.EditCatalog(null, doc => Support.Server(doc)["sysadmin"] = false);
            var own = AgentJobScripter.ListJobs(Open("SQL01"), "Sales");
            Assert.False(own.SeesAllJobs);
            Assert.Equal(new[] { "Warehouse restock" }, own.Jobs.Select(j => j.Name));

            // A missing job still gets a path and a skip entry, but no file.
            var jobs = AgentJobScripter.ScriptJobs(Open("SQL01"), new List<string> { "Warehouse restock", "Gone" }, null, CancellationToken.None);
            Assert.Equal(new[] { "AgentJobs/Warehouse restock.sql" }, jobs.Files.Select(f => f.Path));
            Assert.Equal("AgentJobs/Gone.sql", jobs.PathByJob["Gone"]);
            Assert.Contains(jobs.Skipped, s => s.StartsWith("AgentJobs: Gone ("));
            Assert.Empty(jobs.Findings);
        }

        [Fact]
        public void FingerprintFollowsChanges()
        {
            Func<ScriptSettings, List<string>, string> db = (s, jobs) =>
            {
                var server = Open("SQL01");
                return ChangeFingerprint.Compute(server.Databases["Sales"], server, s, jobs);
            };
            var settings = new ScriptSettings();
            var before = db(settings, null);
            // Equal settings on a fresh connection give the same fingerprint.
            Assert.Equal(before, db(new ScriptSettings(), null));
            Assert.NotEqual(before, db(new ScriptSettings { IncludePermissions = true }, null));
            Assert.NotEqual(before, db(settings, new List<string> { "Sales export" }));
            // An unknown job makes the fingerprint "?".
            Assert.Equal("?", db(settings, new List<string> { "Gone" }));
            var server1 = ChangeFingerprint.ComputeServer(Open("SQL01"), new ServerScriptSettings());

            // A procedure's modified date changes the database fingerprint but not the server's.
            var path = Support.EditCatalog(null, doc => ((Dictionary<string, object>)Support.List(Sales(doc), "procedures")[0])["modified"] = "2026-12-01T00:00:00");
            Assert.NotEqual(before, db(settings, null));
            Assert.Equal(server1, ChangeFingerprint.ComputeServer(Open("SQL01"), new ServerScriptSettings()));
            // This builds on the previous edit; dropping a server role changes the server
            // fingerprint.
            Support.EditCatalog(path, doc => Support.List(Support.Server(doc), "serverRoles").RemoveAt(2));
            Assert.NotEqual(server1, ChangeFingerprint.ComputeServer(Open("SQL01"), new ServerScriptSettings()));
        }
    }
}
