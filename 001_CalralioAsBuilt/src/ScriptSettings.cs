using System;
using System.Collections.Generic;

namespace Calralio.AsBuilt
{
    public sealed class ScriptSettings
    {
        public bool IncludePermissions;
        public bool IncludeSecurity;
        public bool IncludeAssemblies = true;
        public bool IncludeExtendedProperties = true;
    }

    public sealed class PushTarget
    {
        public string Owner;       // personal login or organization
        public string Repo;
        public string Branch = "main";
        /// <summary>"" for the repository root, otherwise the folder the scripts go under.</summary>
        public string Folder = "";
        public string CommitMessage;
        public string Description;
        public bool AllowPublicRepo;
        public PushKind Kind;
        public bool AllowMixedRepo;
    }

    public sealed class ScriptedFile
    {
        public string Path;
        public string Content;
    }

    public sealed class ScriptResult
    {
        public readonly List<ScriptedFile> Files = new List<ScriptedFile>();
        public readonly List<string> Skipped = new List<string>();
        /// <summary>Files the repository already holds that must not be deleted.</summary>
        public readonly HashSet<string> KeepPaths = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>Folders whose existing contents are not to be written over.</summary>
        public readonly HashSet<string> UnmanagedFolders = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The folders this result may delete descriptors from.
        ///
        /// DatabaseScripter.OwnedFolders, unless a caller overrides it.
        /// </summary>
        public string[] OwnedFolders = DatabaseScripter.OwnedFolders;
    }

    public sealed class PushResult
    {
        public bool RepoCreated;
        public bool BranchCreated;
        public bool NoChanges;
        public string RepoUrl;
        public string CommitSha;
        public string CommitUrl;
        public int Added;
        public int Modified;
        public int Deleted;
        public int Unchanged;
        public int ScriptedCount;
        public List<string> Skipped = new List<string>();
        /// <summary>
        /// NoChanges hides the add, modify and delete counts and reports only the unchanged ones.
        /// </summary>
        public string Summary()
        {
            if (NoChanges)
                return "Already up to date (" + Unchanged + " objects unchanged).";
            return Added + " added, " + Modified + " modified, " + Deleted + " deleted, " + Unchanged + " unchanged.";
        }
    }

    public class PushRefusedException : Exception
    {
        public PushRefusedException(string message) : base(message) { }
    }

    /// <summary>Raised when a target folder holds content AsBuilt did not produce.</summary>
    public sealed class MixedRepoException : PushRefusedException
    {
        public MixedRepoException(string message) : base(message) { }
    }

    /// <summary>Raised when a push would put a database's scripts in a public repository.</summary>
    public sealed class PublicRepoException : PushRefusedException
    {
        public PublicRepoException(string message) : base(message) { }
    }
}
