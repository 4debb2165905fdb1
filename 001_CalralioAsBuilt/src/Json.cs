/*
 * Builds request bodies as JSON and reads responses into untyped dictionaries and ArrayLists,
 * which are then read field by field. The field readers return null, false or a fallback for a
 * missing dictionary or key, so chains like Obj then Str pass absence along instead of throwing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Calralio.AsBuilt
{
    /// <summary>
    /// JSON in and out, on the framework's JavaScriptSerializer.
    ///
    /// Responses are read as Dictionary&lt;string,object&gt; / ArrayList and walked by hand.
    /// </summary>
    internal static class Json
    {
        static JavaScriptSerializer New()
        {
            // MaxJsonLength is raised to int.MaxValue so large responses are not rejected by the
            // serializer's length limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
        }

        public static string Write(object value)
        {
            return New().Serialize(value);
        }

        public static Dictionary<string, object> ReadObject(string json)
        {
            // Blank input yields an empty dictionary, so an empty response body reads as an object
            // with no keys.
            if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, object>();
            return New().Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
        }

        public static ArrayList ReadArray(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new ArrayList();
            return New().Deserialize<ArrayList>(json) ?? new ArrayList();
        }

        public static string Str(IDictionary<string, object> o, string key)
        {
            object v;
            if (o == null || !o.TryGetValue(key, out v) || v == null) return null;
            // Non-string values come back as text, e.g. a numeric 5 gives "5".
            return v.ToString();
        }

        public static bool Bool(IDictionary<string, object> o, string key)
        {
            object v;
            // Only a real JSON true counts; a missing key, null or the string "true" gives false.
            return o != null && o.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        public static int Int(IDictionary<string, object> o, string key, int fallback = 0)
        {
            object v;
            if (o == null || !o.TryGetValue(key, out v) || v == null) return fallback;
            int n;
            // Parsing goes through the text, so 12 and "12" both give 12, while 3.5 gives the
            // fallback.
            return int.TryParse(v.ToString(), out n) ? n : fallback;
        }

        public static Dictionary<string, object> Obj(IDictionary<string, object> o, string key)
        {
            object v;
            if (o == null || !o.TryGetValue(key, out v)) return null;
            // A key holding an array or a string also yields null.
            return v as Dictionary<string, object>;
        }
    }
}
