using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
namespace SelnoLia {
    /// <summary>The program's own client of the DravoNia HTTP API (see README / api.md): session, files, uploads, downloads.</summary>
    public sealed class CloudClient {
        /// <summary>
        /// pending holds in-flight requests so AbortPending can cancel them, and gate guards that
        /// set.
        /// </summary>
        readonly Destination target; readonly Uri origin; readonly object gate = new object(); readonly HashSet<HttpWebRequest> pending = new HashSet<HttpWebRequest>();
        string csrf; int chunkSize;
        public CloudClient(Destination target) { this.target = target; origin = ValidateOrigin(target.ServerUrl); }
        /// <summary>
        /// Fetched from /api/me on first use.
        /// </summary>
        public int ChunkSize { get { if (chunkSize <= 0) Me(); return chunkSize; } }
        public string UploadWorkerToken { get; set; }
        public static Uri ValidateOrigin(string text) {
            // Accepts only a bare origin: absolute, with a host, no user info, path exactly "/",
            // and no query or fragment.
            Uri u; if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out u) || u.Host == "" || u.UserInfo != "" || u.PathAndQuery != "/" || u.Fragment != "") throw new InvalidDataException("Adresa DravoNiau musí být https://server bez cesty.");
            // Plain http is allowed only for a loopback host.
            if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)) throw new InvalidDataException("Adresa DravoNiau musí používat HTTPS (http jen pro tento počítač).");
            return u;
        }
        /// <summary>
        /// Walks the parent chain from f. A trashed node hides it, and reaching rootId shows it. A
        /// node without a parent shows it only when rootId is empty. The seen set ends the walk on
        /// a cycle, which counts as not visible.
        /// </summary>
        public static bool Visible(CloudFile f, List<CloudFile> files, string rootId) {
            var seen = new HashSet<string>();
            for (var c = f; c != null && seen.Add(c.id); c = files.FirstOrDefault(x => x.id == c.parent)) { if (c.trashed) return false; if (c.id == rootId) return true; if (string.IsNullOrEmpty(c.parent)) return string.IsNullOrEmpty(rootId); }
            return false;
        }
        /// <summary>
        /// A missing key or null value gives "". Numbers are formatted with the invariant culture.
        /// </summary>
        public static string Text(Dictionary<string,object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : ""; }
        /// <summary>
        /// Only a real boolean true counts, so the text "true" does not.
        /// </summary>
        public static bool Flag(Dictionary<string,object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) && v is bool && (bool)v; }
        /// <summary>
        /// Every id placed into a URL path must be exactly 32 lowercase hex characters.
        /// </summary>
        public static string Id(string s) { if (s == null || !Regex.IsMatch(s, "^[a-f0-9]{32}$")) throw new InvalidDataException("Neplatný identifikátor cloudu."); return s; }
        /// <summary>
        /// An empty or whitespace-only reply decodes to an empty dictionary instead of failing.
        /// </summary>
        public Dictionary<string,object> Call(string path, object body, string method) { var text = Encoding.UTF8.GetString(Send(method, path, body == null ? null : Encoding.UTF8.GetBytes(Json.Encode(body)), "application/json", 100000)); return text.Trim() == "" ? new Dictionary<string,object>() : Json.Decode<Dictionary<string,object>>(text); }
        public T Read<T>(string path) { return Json.Decode<T>(Encoding.UTF8.GetString(Send("GET", path, null, null, 100000))); }
        public List<CloudFile> Files() { return Read<FileList>("/api/files").files ?? new List<CloudFile>(); }
        sealed class FileList { public List<CloudFile> files; }
        public string CreateFolder(string parent, string name) { return Id(Text(Call("/api/folders", new { parent = parent ?? "", name }, "POST"), "id")); }
        public void Mutate(CloudFile file, string action, object body) { Call("/api/files/" + Id(file.id) + "/" + action, body ?? new { }, "POST"); }
        public void Part(string uploadId, int chunk, byte[] bytes) { Send("PUT", "/api/upload/" + Id(uploadId) + "/" + chunk, bytes, "application/octet-stream", SharedTransferControls.UploadTimeout(ChunkSize)); }
        public void PutPath(string path, byte[] bytes) { Send("PUT", path, bytes, "application/octet-stream", SharedTransferControls.UploadTimeout(ChunkSize)); }
        public void Download(CloudFile file, string local, Func<bool> cancel, Action<long,long> progress) {
            // On any failure, including verification, the partial local file is removed before
            // rethrowing.
            try { Fetch("/api/files/" + Id(file.id) + "/content", -1, -1, null, local, cancel, progress); VerifiedDownloads.Verify(local, file); }
            catch { if (File.Exists(local)) File.Delete(local); throw; }
        }
        public void DownloadPath(string path, long size, string local, Func<bool> cancel, Action<long,long> progress) {
            // Checks length only. Content is not hashed here.
            Fetch(path, -1, -1, null, local, cancel, progress); if (new FileInfo(local).Length != size) { File.Delete(local); throw new IOException("Stažený soubor nemá správnou délku."); }
        }
        /// <summary>
        /// Resumable download. Parts of ChunkSize bytes are each hashed into checkpoint.json, then
        /// joined into complete.bin once all are present. Returns the path of the verified whole
        /// file.
        /// </summary>
        public string DownloadVerified(CloudFile file, string dir, Func<bool> stop, Action<long,long> progress) {
            Directory.CreateDirectory(dir); string path = "/api/files/" + Id(file.id), state = Path.Combine(dir, "checkpoint.json"), whole = Path.Combine(dir, "complete.bin");
            var m = Read<DownloadManifest>(path + "/manifest");
            if (!m.verified || m.size != file.size) throw new IOException("Soubor na cloudu ještě není ověřený. Stažení počká.");
            var cp = File.Exists(state) ? Json.Decode<DownloadCheckpoint>(File.ReadAllText(state)) : null;
            // Any change of file id, revision, etag, size or chunk size discards the checkpoint
            // and every .bin in the folder.
            if (cp == null || cp.FileId != file.id || cp.Revision != file.revision || cp.Etag != m.etag || cp.Size != m.size || cp.ChunkSize != m.chunkSize || m.chunkSize <= 0) {
                foreach (var old in Directory.GetFiles(dir, "*.bin")) File.Delete(old);
                cp = new DownloadCheckpoint { FileId = file.id, Revision = file.revision, Etag = m.etag, Size = m.size, ChunkSize = m.chunkSize > 0 ? m.chunkSize : ChunkSize }; Json.Atomic(state, cp);
            }
            // A finished file is reused only if its length and hash still match the checkpoint.
            if (cp.Complete && File.Exists(whole) && new FileInfo(whole).Length == cp.Size && Safety.Hash(whole) == cp.Hash) return whole;
            // Ceiling division: 10 MiB with 4 MiB chunks gives 3 parts, the last one 2 MiB. Size 0
            // gives no parts and an empty file.
            int count = (int)((cp.Size + cp.ChunkSize - 1) / cp.ChunkSize); long done = 0;
            Func<int,string> partPath = i => Path.Combine(dir, "part-" + i.ToString("D6") + ".bin"); Action clear = () => { foreach (var old in Directory.GetFiles(dir, "part-*.bin")) File.Delete(old); };
            for (int i = 0; i < count; i++) {
                string part = partPath(i); long from = (long)i * cp.ChunkSize, length = Math.Min(cp.ChunkSize, cp.Size - from);
                // A part on disk counts only if its length and hash match the checkpoint entry for
                // that index.
                if (i < cp.Parts.Count && File.Exists(part) && new FileInfo(part).Length == length && VerifiedDownloads.Hash(File.ReadAllBytes(part)) == cp.Parts[i]) { done += length; if (progress != null) progress(done, cp.Size); continue; }
                if (stop()) throw new OperationCanceledException();
                // Hashes from the first missing part onward are dropped, so Parts[i] always
                // belongs to part i.
                if (cp.Parts.Count > i) cp.Parts.RemoveRange(i, cp.Parts.Count - i);
                // If-Match with the manifest etag makes the server refuse the range if the file
                // changed meanwhile, instead of mixing two versions.
                var bytes = Fetch(path + "/content", from, length, m.etag, null, stop, null);
                if (bytes.Length != length) throw new IOException("Server vrátil neúplnou část souboru.");
                File.WriteAllBytes(part, bytes); cp.Parts.Add(VerifiedDownloads.Hash(bytes)); Json.Atomic(state, cp); done += length; if (progress != null) progress(done, cp.Size);
            }
            var temp = whole + ".new";
            // Parts are hashed again while joining, so a part changed on disk after download is
            // caught.
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write)) for (int i = 0; i < count; i++) { var bytes = File.ReadAllBytes(partPath(i)); if (VerifiedDownloads.Hash(bytes) != cp.Parts[i]) throw new IOException("Uložená část se změnila. Stažení začne znovu."); output.Write(bytes, 0, bytes.Length); }
            // A failed verification clears every part and its hash, so the next attempt downloads
            // from scratch.
            try { VerifiedDownloads.Verify(temp, file); } catch { File.Delete(temp); clear(); cp.Parts.Clear(); Json.Atomic(state, cp); throw; }
            if (File.Exists(whole)) File.Delete(whole); File.Move(temp, whole);
            // Parts are deleted only after the checkpoint records completion and the hash.
            cp.Complete = true; cp.Hash = VerifiedDownloads.FullFingerprint(file) ? file.fingerprint.Substring(0, 64) : Safety.Hash(whole); Json.Atomic(state, cp); clear();
            return whole;
        }
        /// <summary>
        /// Requests are copied under the lock and aborted outside it. An aborted request surfaces
        /// as OperationCanceledException.
        /// </summary>
        public void AbortPending() { List<HttpWebRequest> all; lock (gate) all = pending.ToList(); foreach (var r in all) r.Abort(); }
        /// <summary>
        /// Refreshes the CSRF token and the cached chunk size, and stores the workspace id on the
        /// target.
        /// </summary>
        public CloudMe Me() { var me = Read<CloudMe>("/api/me"); csrf = me.csrf; if (me.chunkSize > 0) chunkSize = me.chunkSize; if (!string.IsNullOrEmpty(me.workspaceId)) target.CloudWorkspaceId = me.workspaceId; return me; }
        public void Login(string user, string secret, bool keep) {
            var answer = Post("/api/login", new { username = user, password = secret });
            // The password is kept, protected, only when keep is set. csrf is cleared so the next
            // write fetches a token for the new session.
            target.ProtectedSession = Safety.Protect(Text(answer, "session")); target.LoginName = user; target.ProtectedLoginPassword = keep ? Safety.Protect(secret) : ""; csrf = null;
        }
        public Dictionary<string,object> PairStart() { return Post("/api/desktop/pair", new { }); }
        public Dictionary<string,object> PairPoll(string secret) { return Post("/api/desktop/pair/poll", new { secret }); }
        public void AcceptDesktopSession(string session) { if (string.IsNullOrEmpty(session)) throw new IOException("Server nepotvrdil propojení."); target.ProtectedSession = Safety.Protect(session); target.ProtectedLoginPassword = ""; csrf = null; }
        // Sign-in and pairing: straight to the server, without the csrf look-up and the sign-in again of Fetch.
        Dictionary<string,object> Post(string path, object body) { return Json.Decode<Dictionary<string,object>>(Encoding.UTF8.GetString(Request("POST", path, Encoding.UTF8.GetBytes(Json.Encode(body)), "application/json", 100000, -1, -1, null, null, null, null))); }
        byte[] Send(string method, string path, byte[] body, string type, int timeout) { return Fetch(path, -1, -1, null, null, null, null, method, body, type, timeout); }
        /// <summary>
        /// A non-GET with a session but no CSRF token calls Me first. A 401 on the first attempt
        /// with a saved password signs in again and retries once; a second 401 propagates.
        /// </summary>
        byte[] Fetch(string path, long from, long length, string etag, string local, Func<bool> cancel, Action<long,long> progress, string method = "GET", byte[] body = null, string type = null, int timeout = 100000) {
            for (int attempt = 0; ; attempt++) {
                try {
                    if (method != "GET" && csrf == null && target.ProtectedSession != "") Me();
                    return Request(method, path, body, type, timeout, from, length, etag, local, cancel, progress);
                } catch (CloudException e) when (e.Status == 401 && attempt == 0 && !string.IsNullOrEmpty(target.ProtectedLoginPassword) && !string.IsNullOrEmpty(target.LoginName)) { Login(target.LoginName, Safety.Unprotect(target.ProtectedLoginPassword), true); }
            }
        }
        byte[] Request(string method, string path, byte[] body, string type, int timeout, long from, long length, string etag, string local, Func<bool> cancel, Action<long,long> progress) {
            // Redirects are not followed, so the bearer session is sent only to the validated
            // origin.
            var r = (HttpWebRequest)WebRequest.Create(new Uri(origin, path)); r.Method = method; r.Timeout = r.ReadWriteTimeout = timeout; r.AllowAutoRedirect = false;
            var session = Safety.Unprotect(target.ProtectedSession); if (session != "") r.Headers["Authorization"] = "Bearer " + session;
            if (method != "GET" && !string.IsNullOrEmpty(csrf)) r.Headers["X-CSRF-Token"] = csrf;
            if (!string.IsNullOrEmpty(UploadWorkerToken)) r.Headers["X-Upload-Token"] = UploadWorkerToken;
            // The range is inclusive: from 8388608 with length 4194304 requests bytes 8388608 to
            // 12582911.
            if (from >= 0) r.AddRange(from, from + length - 1); if (etag != null) r.Headers["If-Match"] = etag;
            lock (gate) pending.Add(r); var clock = Stopwatch.StartNew();
            try {
                // Write buffering is off and the body goes out in 16 KiB pieces, so Hold throttles
                // what actually leaves. At 1,000,000 B/s, with 500,000 bytes sent after 200 ms,
                // Hold sleeps 300 ms.
                if (body != null) { long rate = SharedTransferControls.RequestRate(true); r.ContentType = type; r.ContentLength = body.Length; r.AllowWriteStreamBuffering = false; using (var s = r.GetRequestStream()) for (int at = 0; at < body.Length; at += 16384) { s.Write(body, at, Math.Min(16384, body.Length - at)); Hold(rate, Math.Min(at + 16384, body.Length), clock); } }
                using (var response = (HttpWebResponse)r.GetResponse()) using (var input = response.GetResponseStream()) {
                    Stream output = local == null ? (Stream)new MemoryStream() : new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None);
                    using (output) {
                        // The clock restarts here, so the download rate is measured from when the
                        // response arrives, not from the upload.
                        var buffer = new byte[81920]; long done = 0, total = response.ContentLength, rate = SharedTransferControls.RequestRate(false); int n; clock.Restart();
                        // An unknown content length (-1) is reported with the total equal to the
                        // bytes so far.
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { if (cancel != null && cancel()) throw new OperationCanceledException(); output.Write(buffer, 0, n); done += n; if (progress != null) progress(done, total < 0 ? done : total); Hold(rate, done, clock); }
                        return local == null ? ((MemoryStream)output).ToArray() : new byte[0];
                    }
                }
            } catch (WebException e) {
                if (e.Status == WebExceptionStatus.RequestCanceled) throw new OperationCanceledException("Přenos byl přerušen.", e);
                var response = e.Response as HttpWebResponse; if (response == null) throw new IOException("DravoNia není dostupná: " + e.Message, e);
                // Uses the JSON "error" field when present. A body that can't be parsed falls back
                // to a message with the status code.
                using (response) { string text = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd(), message = ""; try { message = Text(Json.Decode<Dictionary<string,object>>(text), "error"); } catch (Exception) { } throw new CloudException((int)response.StatusCode, message != "" ? message : "DravoNia odpověděla chybou " + (int)response.StatusCode + "."); }
            } finally { lock (gate) pending.Remove(r); }
        }
        /// <summary>Holds a transfer to the shared rate (bytes per second, 0 = no limit): waits until done bytes are due.</summary>
        static void Hold(long rate, long done, Stopwatch clock) { long wait = rate > 0 ? done * 1000 / rate - clock.ElapsedMilliseconds : 0; if (wait > 0) Thread.Sleep((int)wait); }
    }
}
