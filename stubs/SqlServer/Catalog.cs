// Stand-in for SQL Server itself: the servers, databases and objects that SMO would read are held
// in a JSON catalog file, named by the environment variable ASBUILT_SQL_CATALOG (see
// sample-catalog.json beside this file). The connection's data source picks the server in it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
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
                foreach (var i in Items)
                    if (string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)) return i;
                return null;
            }
        }

        public int Count
        {
            get { return Items.Count; }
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
