using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Calralio.AsBuilt
{
    /// <summary>One file or folder the repository already holds, as GitHub lists it.</summary>
    public sealed class ExistingEntry
    {
        public string Path;
        public string Sha;
        public string Type;
    }

    /// <summary>One path to write (Content) or to remove (IsDelete), relative to the repository root.</summary>
    public sealed class TreeChange
    {
        public string Path;
        public string Content;
        public bool IsDelete;
    }

    public sealed class TreePlan
    {
        public int Added;
        public int Modified;
        public int Deleted;
        public int Unchanged;
        public readonly List<TreeChange> Changes = new List<TreeChange>();

        public bool IsEmpty
        {
            get { return Changes.Count == 0; }
        }
    }

    /// <summary>
    /// Compares what was scripted with what the repository holds, file by file.
    /// </summary>
    public static class TreePlanner
    {
        /// <summary>
        /// Scripted paths go under the folder. A file is unchanged when the git blob SHA-1 of its
        /// bytes equals the existing entry's; deletions are limited to the folders the result owns,
        /// and never touch KeepPaths or anything under UnmanagedFolders.
        /// </summary>
        public static TreePlan Plan(IEnumerable<ExistingEntry> existing, ScriptResult scripted, string folder)
        {
            var plan = new TreePlan();
            var prefix = ScriptText.NormalizeFolder(folder);
            if (prefix.Length > 0) prefix += "/";

            var blobs = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var e in existing ?? new ExistingEntry[0])
                if (e != null && e.Type == "blob" && e.Path != null) blobs[e.Path] = e.Sha;

            var written = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in scripted.Files)
            {
                var path = prefix + f.Path;
                written.Add(f.Path);
                string sha;
                if (!blobs.TryGetValue(path, out sha))
                {
                    plan.Added++;
                    plan.Changes.Add(new TreeChange { Path = path, Content = f.Content });
                }
                else if (string.Equals(sha, BlobSha(f.Content), StringComparison.OrdinalIgnoreCase))
                {
                    plan.Unchanged++;
                }
                else
                {
                    plan.Modified++;
                    plan.Changes.Add(new TreeChange { Path = path, Content = f.Content });
                }
            }

            var owned = new HashSet<string>(scripted.OwnedFolders ?? new string[0], StringComparer.Ordinal);
            var gone = new List<string>();
            foreach (var path in blobs.Keys)
            {
                if (!path.StartsWith(prefix, StringComparison.Ordinal)) continue;
                var relative = path.Substring(prefix.Length);
                var slash = relative.IndexOf('/');
                if (slash <= 0 || !owned.Contains(relative.Substring(0, slash))) continue;
                if (written.Contains(relative) || scripted.KeepPaths.Contains(relative)) continue;
                if (IsUnmanaged(relative, scripted.UnmanagedFolders)) continue;
                gone.Add(path);
            }
            gone.Sort(StringComparer.Ordinal);
            foreach (var path in gone)
            {
                plan.Deleted++;
                plan.Changes.Add(new TreeChange { Path = path, IsDelete = true });
            }
            return plan;
        }

        /// <summary>
        /// Splits the changes, in order, into groups of at most maxEntries entries and about
        /// maxChars characters; one entry larger than maxChars makes a group of its own.
        /// </summary>
        public static List<List<TreeChange>> Chunk(List<TreeChange> changes, int maxEntries, int maxChars)
        {
            var chunks = new List<List<TreeChange>>();
            List<TreeChange> current = null;
            long chars = 0;
            foreach (var c in changes)
            {
                var size = c.Path.Length + (c.Content == null ? 0 : c.Content.Length);
                if (current == null || current.Count >= maxEntries || (current.Count > 0 && chars + size > maxChars))
                {
                    current = new List<TreeChange>();
                    chunks.Add(current);
                    chars = 0;
                }
                current.Add(c);
                chars += size;
            }
            return chunks;
        }

        /// <summary>The SHA-1 git gives the blob GitHub stores for this text.</summary>
        public static string BlobSha(string content)
        {
            var bytes = ScriptText.ToBytes(content);
            var header = Encoding.ASCII.GetBytes("blob " + bytes.Length + "\0");
            using (var sha = SHA1.Create())
            {
                sha.TransformBlock(header, 0, header.Length, null, 0);
                sha.TransformFinalBlock(bytes, 0, bytes.Length);
                var sb = new StringBuilder();
                foreach (var b in sha.Hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        static bool IsUnmanaged(string relative, IEnumerable<string> folders)
        {
            foreach (var f in folders)
            {
                var folder = f.Trim('/');
                if (relative.StartsWith(folder + "/", StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }
}
