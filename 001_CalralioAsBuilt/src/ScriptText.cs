using System;
using System.Collections.Generic;
using System.Text;

namespace Calralio.AsBuilt
{
    public static class ScriptText
    {
        static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>SMO's batches as one file: each batch followed by GO, blank batches left out.</summary>
        public static string JoinBatches(List<string> batches)
        {
            var sb = new StringBuilder();
            foreach (var b in batches)
            {
                if (string.IsNullOrWhiteSpace(b)) continue;
                sb.Append(b.Trim('\r', '\n').TrimEnd()).Append("\r\nGO\r\n");
            }
            return sb.ToString();
        }

        /// <summary>The bytes GitHub stores for text sent inline: UTF-8 without a byte order mark.</summary>
        public static byte[] ToBytes(string text)
        {
            return Utf8.GetBytes(text ?? "");
        }

        /// <summary>
        /// "" for the repository root, otherwise the folder with forward slashes and no empty,
        /// "." or leading and trailing segments. ".." is refused.
        /// </summary>
        public static string NormalizeFolder(string folder)
        {
            var parts = new List<string>();
            foreach (var part in (folder ?? "").Replace('\\', '/').Split('/'))
            {
                var p = part.Trim();
                if (p.Length == 0 || p == ".") continue;
                if (p == "..") throw new PushRefusedException("The folder may not contain '..'.");
                parts.Add(p);
            }
            return string.Join("/", parts);
        }
    }

    /// <summary>
    /// Gives every object a path of its own. Names that differ only in case, or that become equal
    /// once characters a file name cannot hold are replaced, get ~2, ~3... in the order asked,
    /// so the same objects in the same order always get the same paths.
    /// </summary>
    public sealed class PathAllocator
    {
        readonly HashSet<string> _used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public string Allocate(string folder, string stem)
        {
            var sb = new StringBuilder();
            foreach (var ch in stem ?? "")
                sb.Append(ch < 32 || "\\/:*?\"<>|".IndexOf(ch) >= 0 ? '_' : ch);
            var name = sb.ToString().TrimEnd('.', ' ');
            if (name.Length == 0) name = "_";
            var path = folder + "/" + name + ".sql";
            for (var n = 2; !_used.Add(path); n++)
                path = folder + "/" + name + "~" + n + ".sql";
            return path;
        }
    }
}
