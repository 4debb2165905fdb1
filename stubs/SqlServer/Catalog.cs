// Stand-in for SQL Server itself: the servers, databases and objects that SMO would read are held
// in a JSON catalog file, named by the environment variable ASBUILT_SQL_CATALOG (see
// sample-catalog.json beside this file). The connection's data source picks the server in it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    internal static class Catalog
    {
        public const string Variable = "ASBUILT_SQL_CATALOG";

        /// <summary>The catalog's entry for a server, read afresh so a changed file shows at the next connection.</summary>
        public static Dictionary<string, object> Server(string name)
        {
            var path = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw Unreachable(name, "no catalog file: set " + Variable + " to one");
            var doc = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            foreach (var s in List(doc, "servers"))
                if (string.Equals(Str(s, "name"), name, StringComparison.OrdinalIgnoreCase)) return s;
            throw Unreachable(name, "the server was not found or was not accessible");
        }

        static Exception Unreachable(string name, string why)
        {
            return new ConnectionFailureException("Failed to connect to server " + name + ".",
                new Exception("A network-related or instance-specific error occurred while establishing a connection to SQL Server: " + why + "."));
        }

        /// <summary>
        /// Runs only a plain "SELECT columns FROM view" over the rows the catalog holds for that view
        /// (the server's "rows"); anything else fails as an unsupported statement would.
        /// </summary>
        public static DataSet Select(Dictionary<string, object> server, string sqlCommand)
        {
            var m = Regex.Match(sqlCommand ?? "", @"^\s*SELECT\s+(?<cols>[\w\[\]]+(\s*,\s*[\w\[\]]+)*)\s+FROM\s+(?<view>[\w\[\]]+\.[\w\[\]]+)\s*;?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ExecutionFailureException("An exception occurred while executing a Transact-SQL statement or batch.",
                    new Exception("The SQL Server stand-in runs only SELECT columns FROM view."));
            var view = m.Groups["view"].Value.Replace("[", "").Replace("]", "");
            var rows = List(Obj(server, "rows"), view.ToLowerInvariant());
            var table = new DataTable();
            foreach (var c in m.Groups["cols"].Value.Split(','))
                table.Columns.Add(c.Trim().Trim('[', ']'), typeof(object));
            foreach (var r in rows)
            {
                var row = table.NewRow();
                foreach (DataColumn c in table.Columns)
                {
                    object v;
                    if (!r.TryGetValue(c.ColumnName, out v))
                        throw new ExecutionFailureException("An exception occurred while executing a Transact-SQL statement or batch.",
                            new Exception("Invalid column name '" + c.ColumnName + "'."));
                    row[c] = v is string && ((string)v).StartsWith("0x") ? (object)Hex((string)v) : v ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }
            var set = new DataSet();
            set.Tables.Add(table);
            return set;
        }

        static byte[] Hex(string s)
        {
            var bytes = new byte[(s.Length - 2) / 2];
            for (var i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(s.Substring(2 + 2 * i, 2), 16);
            return bytes;
        }

        public static List<Dictionary<string, object>> List(Dictionary<string, object> o, string key)
        {
            var list = new List<Dictionary<string, object>>();
            object v;
            if (o != null && o.TryGetValue(key, out v) && v is ArrayList)
                foreach (var item in (ArrayList)v)
                    if (item is Dictionary<string, object>) list.Add((Dictionary<string, object>)item);
            return list;
        }

        public static List<string> Strings(Dictionary<string, object> o, string key)
        {
            var list = new List<string>();
            object v;
            if (o != null && o.TryGetValue(key, out v) && v is ArrayList)
                foreach (var item in (ArrayList)v) list.Add(Convert.ToString(item));
            return list;
        }

        public static string Str(Dictionary<string, object> o, string key, string fallback = null)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : fallback;
        }

        public static bool Bool(Dictionary<string, object> o, string key, bool fallback = false)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) && v is bool ? (bool)v : fallback;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> o, string key)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }
    }

    /// <summary>Objects of one kind, by name (case-insensitive, as SQL Server's default collation compares).</summary>
    public class SmoCollection<T> : IEnumerable where T : NamedSmoObject
    {
        readonly Func<List<T>> _load;
        List<T> _items;

        internal SmoCollection(Func<List<T>> load)
        {
            _load = load;
        }

        List<T> Items
        {
            get { return _items ?? (_items = _load()); }
        }

        public T this[string name]
        {
            get
            {
                // Schema plays no part here: the first object with that name in catalog order is
                // returned, whereas SMO's name indexer looks only in the default schema.
                foreach (var i in Items)
                    if (string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)) return i;
                return null;
            }
        }

        public void Refresh()
        {
            _items = null;
            var unused = Items;
        }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }
}
