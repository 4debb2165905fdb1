using System;

namespace Calralio.AsBuilt
{
    public sealed class GitHubException : Exception
    {
        public readonly int Status;
        public readonly string RestrictedOrg;
        /// <summary>
        /// Settable after construction, unlike Status and RestrictedOrg.
        /// </summary>
        public bool FromGitHub;
        public string RequestId;
        public string ApiMessage;

        /// <summary>
        /// True only for a 401 that came from GitHub itself whose message, if any, mentions
        /// credentials or authentication; other 401s are not read as a bad token.
        /// </summary>
        public bool IsBadCredentials
        {
            get
            {
                return Status == 401 && FromGitHub
                    && (ApiMessage == null
                        || ApiMessage.IndexOf("credentials", StringComparison.OrdinalIgnoreCase) >= 0
                        || ApiMessage.IndexOf("authentication", StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        public GitHubException(int status, string message) : base(message)
        {
            Status = status;
        }

        public GitHubException(int status, string message, string restrictedOrg) : base(message)
        {
            Status = status;
            RestrictedOrg = restrictedOrg;
        }
    }
}
