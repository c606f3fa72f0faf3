using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace AccountLogin
{
    /// <summary>
    /// Reads the dictionaries that JavaScriptSerializer makes of the server's JSON. Every reader
    /// takes a missing key or a null dictionary as "nothing there" instead of throwing.
    /// </summary>
    internal static class Json
    {
        public static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static IEnumerable<Dictionary<string, object>> Items(object list)
        {
            var items = list as IEnumerable;
            if (items == null || list is string) yield break;
            foreach (object o in items)
            {
                var d = o as Dictionary<string, object>;
                if (d != null) yield return d;
            }
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long Long(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            try { return v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch (FormatException) { return 0; }
        }

        public static bool Bool(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            return v is bool && (bool)v;
        }

        public static List<string> Strings(object list)
        {
            var result = new List<string>();
            var items = list as IEnumerable;
            if (items != null && !(list is string))
                foreach (object o in items) if (o != null) result.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
            return result;
        }

        /// <summary>The server sends "time" as Unix milliseconds (UTC).</summary>
        public static Msg ToMsg(Dictionary<string, object> d)
        {
            return new Msg
            {
                Id = Long(d, "id"),
                Conv = Str(d, "conv"),
                From = Str(d, "from"),
                Text = Str(d, "text"),
                Time = DateTimeOffset.FromUnixTimeMilliseconds(Long(d, "time")).LocalDateTime
            };
        }
    }
}
