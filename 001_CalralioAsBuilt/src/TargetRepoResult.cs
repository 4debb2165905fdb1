using System.Collections.Generic;

namespace Calralio.AsBuilt
{
    public sealed class RepoInfo
    {
        public string Name;
        public string FullName;
        public string HtmlUrl;
        public string DefaultBranch;
        public bool IsPrivate;
    }

    /// <summary>
    /// Truncated marks a listing that does not hold every entry, so Entries alone cannot prove a
    /// path is absent.
    /// </summary>
    public sealed class TreeListing
    {
        public readonly List<ExistingEntry> Entries = new List<ExistingEntry>();
        public bool Truncated;
    }
}
