/*
 * Converts objects to and from JSON with no length limit, deep-copies objects and writes JSON
 * files by replacing them whole. Decode parses text into plain dictionaries and arrays first and
 * lets Normalize rewrite them. It then serializes and deserializes that result again, so the typed
 * conversion sees booleans where the text had integer flags.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Web.Script.Serialization;
namespace SelnoLia {
    public static class Json {
        public static string Encode(object value) { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value); }
        public static T Decode<T>(string value) { var s = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; var raw = s.DeserializeObject(value); Normalize(raw); return s.Deserialize<T>(s.Serialize(raw)); }
        static void Normalize(object value) {
            var dict = value as Dictionary<string,object>;
            // The keys are copied first because values are reassigned while looping. For example,
            // "ready": 1 becomes true and "trashed": 0 becomes false; any other value is searched
            // recursively.
            if (dict != null) { foreach (var key in dict.Keys.ToList()) { var item=dict[key]; if ((key=="ready"||key=="trashed"||key=="external")&&(item is int|| item is long)) { dict[key]=Convert.ToInt64(item)!=0; continue;} Normalize(item);} return; }
            var arr = value as object[]; if (arr != null) foreach (var item in arr) Normalize(item);
        }
        public static T Clone<T>(T value) { return Decode<T>(Encode(value)); }
        public static void Atomic(string path, object value) {
            var temp = path + ".new-" + Guid.NewGuid().ToString("N");
            try {
                using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var bytes = new UTF8Encoding(false).GetBytes(Encode(value)); f.Write(bytes, 0, bytes.Length); f.Flush(true); }
                // The temp file is flushed to disk before it takes the place of the target. If a
                // file already exists, the old copy is kept as ".bak". The finally block only
                // removes a temp file that was left behind after a failure.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
