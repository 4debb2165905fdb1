using System;

namespace Calralio.AsBuilt
{
    /// <summary>What the timer knows of one saved target, in memory only; AutoPusher's _gate guards it.</summary>
    internal sealed class AutoPushState
    {
        public string Server;
        public string Database;
        public string Repo;
        public DateTime? LastAttempt;
        public string Status;
        /// <summary>Asked for by hand (Push now): due at once and pushed in full.</summary>
        public bool PushNow;
        public string LastFingerprint;
        public DateTime? LastFullRun;
    }
}
