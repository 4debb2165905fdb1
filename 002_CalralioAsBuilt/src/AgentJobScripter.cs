using System;
using System.Collections.Generic;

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
}
