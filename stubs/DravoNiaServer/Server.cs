// Stand-in for the DravoNia cloud server, which this machine cannot have: a small HttpListener server on a
// loopback port speaking the HTTP API of ../../../shared/api.md to the desktop client (SelnoLia.CloudClient).
// One user, one workspace, the storages named on the command line; state in memory, file bytes under --data.
//   mono DravoNiaServer.exe --port 8085 --data /tmp/dn --user anna --password tajne --storage 0a1b...:Disk [--chunk 1048576]
// Core: listener, state, sessions/csrf, JSON helpers and the route dispatcher. Endpoints live in the other partial files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace DravoNiaServer {
    sealed class HttpError : Exception { public readonly int Status; public HttpError(int status, string message) : base(message) { Status = status; } }
    sealed class Item { public string id, parent = "", name, kind, account_id = "", fingerprint = "", revision; public long size; public double modified; public bool ready, trashed, external; }
    sealed class Session { public string Token, Csrf; }
    sealed class Storage { public string id, name, providerName = "DravoNia", status = "connected", backend = "local"; public bool connected = true; }
    /// <summary>One request: method, path, the `*` segments of the matched pattern (Args), raw body and its JSON.</summary>
    sealed class Req {
        public HttpListenerContext Context; public string Method, Path; public string[] Args = new string[0]; public byte[] Raw;
        public HttpListenerRequest Http { get { return Context.Request; } }
        public string Header(string name) { return Http.Headers[name] ?? ""; }
        public bool Is(string method, string pattern) {
            if (method != Method) return false; var p = pattern.Split('/'); var s = Path.Split('/'); if (p.Length != s.Length) return false; var args = new List<string>();
            for (int i = 0; i < p.Length; i++) { if (p[i] == "*") args.Add(Uri.UnescapeDataString(s[i])); else if (p[i] != s[i]) return false; }
            Args = args.ToArray(); return true;
        }
        Dictionary<string,object> json;
        public Dictionary<string,object> Json { get { if (json == null) { var text = Encoding.UTF8.GetString(Raw ?? new byte[0]).Trim(); json = text == "" ? new Dictionary<string,object>() : (new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string,object> ?? throw new HttpError(400, "Tělo požadavku není objekt JSON.")); } return json; } }
        public string Text(string key) { return Server.Field(Json, key); }
        public long Number(string key) { object v; try { return Json.TryGetValue(key, out v) && v != null ? Convert.ToInt64(v) : 0; } catch (FormatException) { throw new HttpError(400, "Neplatné číslo: " + key); } }
        public bool Flag(string key) { object v; return Json.TryGetValue(key, out v) && v is bool && (bool)v; }
    }
    partial class Server {
        readonly HttpListener listener = new HttpListener(); readonly object gate = new object(); readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        readonly string data, user, password, workspace; readonly int chunkSize; readonly List<Storage> storages = new List<Storage>();
        readonly Dictionary<string,Session> sessions = new Dictionary<string,Session>();
        readonly Dictionary<string,Item> items = new Dictionary<string,Item>();
        long revisions;

        static int Main(string[] args) {
            var o = new Dictionary<string,List<string>>();
            for (int i = 0; i + 1 < args.Length; i += 2) { if (!o.ContainsKey(args[i])) o[args[i]] = new List<string>(); o[args[i]].Add(args[i + 1]); }
            Func<string,string> one = k => o.ContainsKey(k) ? o[k].Last() : null;
            if (one("--port") == null || one("--data") == null || one("--user") == null || one("--password") == null) { Console.Error.WriteLine("použití: DravoNiaServer --port N --data SLOŽKA --user JMÉNO --password HESLO [--storage ID:NÁZEV]... [--chunk BAJTY]"); return 2; }
            var server = new Server(int.Parse(one("--port")), one("--data"), one("--user"), one("--password"), o.ContainsKey("--storage") ? o["--storage"] : new List<string>(), one("--chunk") == null ? 4194304 : int.Parse(one("--chunk")));
            server.Run(); return 0;
        }
        Server(int port, string data, string user, string password, List<string> storageArgs, int chunk) {
            this.data = Path.GetFullPath(data); this.user = user; this.password = password; chunkSize = chunk; workspace = NewId();
            foreach (var s in storageArgs) { int at = s.IndexOf(':'); storages.Add(new Storage { id = at < 0 ? s : s.Substring(0, at), name = at < 0 ? s : s.Substring(at + 1) }); }
            Directory.CreateDirectory(Path.Combine(this.data, "files")); Directory.CreateDirectory(Path.Combine(this.data, "uploads"));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Prefixes.Add("http://localhost:" + port + "/");
        }
        void Run() {
            listener.Start(); Console.WriteLine("DravoNiaServer naslouchá na " + string.Join(" ", listener.Prefixes)); Console.Out.Flush();
            while (listener.IsListening) { var c = listener.GetContext(); System.Threading.ThreadPool.QueueUserWorkItem(_ => Handle(c)); }
        }

        // Route handlers, tried in order; each is `bool Name(Req q)` in its own `partial class Server` file and returns false
        // when the request isn't its own (match with q.Is("POST", "/api/thing/*"), the `*` parts land in q.Args), else answers
        // with Reply/Html/Bytes or throws new HttpError(status, "česká zpráva"). Call Auth(q) first on anything signed-in
        // (it checks the session, and the csrf on non-GET). Handlers run under `gate`, so state needs no further locking.
        // To add a route file (e.g. Transfers.cs): write `partial class Server { bool Transfers(Req q) { ... } }` and add ONE line below.
        List<Func<Req,bool>> Routes() { return new List<Func<Req,bool>> {
            Account,
            Files,
            Uploads,
            Desktop,
            LinkedDrive,
            Transfers,
        }; }

        void Handle(HttpListenerContext c) {
            var q = new Req { Context = c, Method = c.Request.HttpMethod, Path = c.Request.Url.AbsolutePath.TrimEnd('/') };
            try {
                using (var body = new MemoryStream()) { c.Request.InputStream.CopyTo(body); q.Raw = body.ToArray(); }
                bool done = false; lock (gate) foreach (var route in Routes()) if (done = route(q)) break;
                if (!done) throw new HttpError(404, "Neznámá adresa: " + q.Method + " " + q.Path);
            } catch (HttpError e) { Reply(q, new { error = e.Message }, e.Status); }
            catch (Exception e) { try { Reply(q, new { error = "Chyba serveru: " + e.Message }, 500); } catch (Exception) { } }
            finally { try { c.Response.Close(); } catch (Exception) { } }
        }
        bool Reply(Req q, object value, int status = 200) { return Bytes(q, Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value)), "application/json; charset=utf-8", status); }
        bool Html(Req q, string html) { return Bytes(q, Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>DravoNia</title>" + html), "text/html; charset=utf-8", 200); }
        bool Bytes(Req q, byte[] bytes, string type, int status) { var r = q.Context.Response; r.StatusCode = status; r.ContentType = type; r.ContentLength64 = bytes.Length; r.OutputStream.Write(bytes, 0, bytes.Length); return true; }

        /// <summary>The signed-in session (Authorization: Bearer); non-GET needs X-CSRF-Token.</summary>
        Session Auth(Req q) {
            var h = q.Header("Authorization"); var token = h.StartsWith("Bearer ") ? h.Substring(7) : "";
            Session s; if (!sessions.TryGetValue(token, out s)) throw new HttpError(401, "Přihlášení vypršelo. Přihlaste se znovu.");
            if (q.Method != "GET" && q.Header("X-CSRF-Token") != s.Csrf) throw new HttpError(403, "Neplatný bezpečnostní token (CSRF).");
            return s;
        }
        Session NewSession() { var s = new Session { Token = NewId() + NewId(), Csrf = NewId() }; sessions[s.Token] = s; return s; }
        string NewId() { var b = new byte[16]; random.GetBytes(b); return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
        string Revision() { return (++revisions).ToString(); }
        static double Now() { return Math.Floor(Clock()); }
        static string Sha(byte[] b) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        static string Sha(string path) { using (var sha = SHA256.Create()) using (var f = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
        Item Get(string id) { Item i; if (id == null || !items.TryGetValue(id, out i)) throw new HttpError(404, "Soubor nebo složka neexistuje."); return i; }
        void Touch(Item i) { i.revision = Revision(); i.modified = Now(); }
        string Content(string id) { return Path.Combine(data, "files", id); }
        /// <summary>Chunks 0..count-1 (the files `part(n)`) joined into `target`.</summary>
        static void Join(string target, int count, Func<int,string> part) { using (var output = File.Create(target)) for (int n = 0; n < count; n++) { var b = File.ReadAllBytes(part(n)); output.Write(b, 0, b.Length); } }
    }
}
