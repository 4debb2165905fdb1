using System;
using System.Text;

namespace Calralio.AsBuilt
{
    /// <summary>
    /// Reads a named segment out of a SQL Server navigation context path.
    ///
    /// Object Explorer's node Context is an XPath-like path rooted at
    /// Server[@Name='SERVER'], for example
    /// Server[@Name='SERVER']/Database[@Name='Sales']/StoredProcedure[@Name='AddLink'].
    /// Quotes inside a name are doubled.
    /// </summary>
    public static class NavigationContext
    {
        public static string Value(string context, string segment)
        {
            if (string.IsNullOrEmpty(context)) return null;

            var marker = segment + "[@Name='";
            var start = 0;
            while (true)
            {
                start = context.IndexOf(marker, start, StringComparison.Ordinal);
                if (start < 0) return null;
                // A segment name can be a suffix of a longer element name, so the previous
                // character must be the separator between path segments.
                if (start == 0 || context[start - 1] == '/') break;
                start += marker.Length;
            }

            var i = start + marker.Length;
            var value = new StringBuilder();
            while (i < context.Length)
            {
                var ch = context[i];
                if (ch == '\'')
                {
                    // Two quotes in a row are one quote in the name: 'O''Brien' reads as O'Brien.
                    if (i + 1 < context.Length && context[i + 1] == '\'')
                    {
                        value.Append('\'');
                        i += 2;
                        continue;
                    }
                    return value.ToString();
                }
                value.Append(ch);
                i++;
            }

            // A name with no closing quote reads as null, the same as a missing segment.
            return null;
        }
    }
}
