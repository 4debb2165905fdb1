using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Agent;

namespace Calralio.AsBuilt
{
    /// <summary>
    /// One SQL Agent job as offered to the user: its name, enabled state and category,
    /// and whether one of its steps runs in a database this push covers.
    /// </summary>
    public sealed class AgentJobInfo
    {
        public string Name;
        public bool Enabled;
        public string Category;
        public bool UsesDatabase;
    }

    /// <summary>The jobs a login can see, and why the list might be incomplete.</summary>
    public sealed class AgentJobList
    {
        public bool Available;
        public string Problem;
        public bool SeesAllJobs;
        /// <summary>
        /// Defaults to true so that only a failed step query turns it off; auto selection then
        /// finds nothing.
        /// </summary>
        public bool StepInfoAvailable = true;
        public readonly List<AgentJobInfo> Jobs = new List<AgentJobInfo>();
    }

    /// <summary>A password-looking fragment found in a job step.</summary>
    public sealed class SecretFinding
    {
        public string JobName;
        public int Line;
        public string Excerpt;
        public override string ToString() { return JobName + ", line " + Line + ": " + Excerpt; }
    }

    public sealed class JobScriptResult
    {
        public readonly List<ScriptedFile> Files = new List<ScriptedFile>();
        public readonly List<SecretFinding> Findings = new List<SecretFinding>();
        public readonly List<string> Skipped = new List<string>();
        /// <summary>
        /// Ordinal keys, matching the case-sensitive job name checks in Program.
        /// </summary>
        public readonly Dictionary<string, string> PathByJob = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Names of the jobs with at least one finding.</summary>
        public HashSet<string> FlaggedJobs()
        {
            // A job with several findings appears once.
            var flagged = new HashSet<string>(StringComparer.Ordinal);
            foreach (var finding in Findings) flagged.Add(finding.JobName);
            return flagged;
        }
    }
    /// <summary>
    /// SQL Server Agent jobs as files under AgentJobs/, one per job, with a check for
    /// password-looking text in their steps.
    /// </summary>
    public static class AgentJobScripter
    {
        const string Folder = "AgentJobs";

        // A password given as an argument or assignment: password=..., pwd: ..., sqlcmd -P x, /p:x.
        static readonly Regex SecretRule = new Regex(
            @"\b(password|passwd|pwd|secret)\s*[=:]\s*(?=[^\s;,)])|(^|\s)-P\s*(?=\S)|(^|\s)/p(assword)?:(?=\S)",
            RegexOptions.IgnoreCase);

        /// <summary>The jobs this login can see, and which of them have a step in the database.</summary>
        public static AgentJobList ListJobs(Server server, string database)
        {
            var list = new AgentJobList();
            JobCollection jobs;
            try
            {
                jobs = server.JobServer.Jobs;
                jobs.Refresh();
            }
            catch (Exception ex)
            {
                list.Problem = "SQL Server Agent jobs could not be read: " + Innermost(ex);
                return list;
            }
            list.Available = true;
            try { list.SeesAllJobs = server.ConnectionContext.IsInFixedServerRole(FixedServerRoles.SysAdmin); }
            catch { list.SeesAllJobs = false; }

            foreach (Job j in jobs)
            {
                var info = new AgentJobInfo { Name = j.Name, Enabled = j.IsEnabled, Category = j.Category };
                try
                {
                    foreach (JobStep s in j.JobSteps)
                        if (string.Equals(s.DatabaseName, database, StringComparison.OrdinalIgnoreCase))
                            info.UsesDatabase = true;
                }
                catch { list.StepInfoAvailable = false; }
                list.Jobs.Add(info);
            }
            list.Jobs.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return list;
        }

        /// <summary>The jobs with a step in the database, for --agent-jobs auto.</summary>
        public static List<string> AutoSelect(AgentJobList list)
        {
            var names = new List<string>();
            if (!list.StepInfoAvailable) return names;
            foreach (var j in list.Jobs)
                if (j.UsesDatabase) names.Add(j.Name);
            return names;
        }

        /// <summary>
        /// Scripts the named jobs; a job that cannot be scripted lands in Skipped. Every job gets
        /// its path first, so its file keeps the same name from run to run.
        /// </summary>
        public static JobScriptResult ScriptJobs(Server server, List<string> names, IProgress<string> progress, CancellationToken ct)
        {
            var result = new JobScriptResult();
            var sorted = new List<string>(names);
            sorted.Sort(StringComparer.Ordinal);
            var paths = new PathAllocator();
            foreach (var name in sorted)
                if (!result.PathByJob.ContainsKey(name)) result.PathByJob[name] = paths.Allocate(Folder, name);
            if (sorted.Count == 0) return result;

            var scripter = new Scripter(server);
            scripter.Options = new ScriptingOptions { ScriptSchema = true, IncludeHeaders = false, AgentJobId = false };
            Report(progress, "Scripting " + result.PathByJob.Count + " Agent job(s)...");
            foreach (var pair in result.PathByJob)
            {
                ct.ThrowIfCancellationRequested();
                string text;
                try
                {
                    Job job = server.JobServer.Jobs[pair.Key];
                    if (job == null) throw new InvalidOperationException("the job no longer exists");
                    var batches = new List<string>();
                    foreach (string b in scripter.Script(new SqlSmoObject[] { job })) batches.Add(b);
                    text = ScriptText.JoinBatches(batches);
                }
                catch (Exception ex)
                {
                    result.Skipped.Add(Folder + ": " + pair.Key + " (" + Innermost(ex) + ")");
                    continue;
                }
                result.Files.Add(new ScriptedFile { Path = pair.Value, Content = text });
                result.Findings.AddRange(FindSecrets(pair.Key, text));
            }
            return result;
        }

        /// <summary>Lines of a job's script that look like they hold a password; the value is not repeated.</summary>
        public static List<SecretFinding> FindSecrets(string jobName, string text)
        {
            var findings = new List<SecretFinding>();
            var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                var m = SecretRule.Match(lines[i]);
                if (!m.Success) continue;
                var start = Math.Max(0, m.Index - 20);
                var excerpt = lines[i].Substring(start, m.Index + m.Length - start).Trim() + "***";
                findings.Add(new SecretFinding { JobName = jobName, Line = i + 1, Excerpt = excerpt });
            }
            return findings;
        }

        /// <summary>
        /// Puts the jobs into a database result. Without pushSecrets a flagged job is left out and
        /// its file in the repository is kept as it is, as is the file of a job that failed.
        /// </summary>
        public static void AddTo(ScriptResult result, JobScriptResult jobs, bool pushSecrets)
        {
            var flagged = pushSecrets ? new HashSet<string>() : jobs.FlaggedJobs();
            var held = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in jobs.PathByJob)
                if (flagged.Contains(pair.Key))
                {
                    result.Skipped.Add(Folder + ": " + pair.Key + " (possible password, not pushed)");
                    held.Add(pair.Value);
                }
            var pushed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in jobs.Files)
            {
                if (held.Contains(f.Path)) continue;
                result.Files.Add(f);
                pushed.Add(f.Path);
            }
            // A held job's file, and that of a job that failed to script, stay as the repository has them.
            foreach (var path in jobs.PathByJob.Values)
                if (!pushed.Contains(path)) result.KeepPaths.Add(path);
            result.Skipped.AddRange(jobs.Skipped);
        }

        static string Innermost(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }

        static void Report(IProgress<string> p, string text)
        {
            if (p != null) p.Report(text);
        }
    }
}
