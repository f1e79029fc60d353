using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace EvriTix.Bubble
{
    // The JSON the page, the server and the program's own files speak: objects are dictionaries and
    // arrays ArrayLists, as JavaScriptSerializer gives them.
    internal static class Json
    {
        // No length limit: frost replies carry whole images.
        static JavaScriptSerializer New() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        // Throws on text that isn't JSON; null for a JSON null.
        public static Dictionary<string, object> Parse(string text)
        {
            // Mono's serializer refuses a bare null, which .NET's reads as null.
            if (text != null && text.Trim() == "null") return null;
            return New().Deserialize<Dictionary<string, object>>(text);
        }

        public static string Write(object o) { return New().Serialize(o); }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        // Only a JSON true counts; "true" as text or 1 do not.
        public static bool Bool(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        public static int Int(Dictionary<string, object> d, string key, int fallback)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return fallback;
            try { return Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }
    }
}
