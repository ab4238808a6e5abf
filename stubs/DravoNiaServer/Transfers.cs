// Stand-in for the DravoNia server (see Server.cs): transfers shared by the web and the desktops.
// - /api/transfer-policy: one policy with a revision; a POST must carry the current `revision` (409 otherwise) and sets any of
//   paused, pauseUntil, maxUploads, uploadRate, downloadRate, solo (whole list) or soloToggle (one key on/off). A pause
//   whose pauseUntil has passed ends by itself (a new revision).
// - /api/service-activity: each client (`deviceId`) posts its activity; the last report of every client is kept. The browser
//   posts with app "web" and activity items {kind:"upload", fileId, status, phase} for uploads it began through the
//   ordinary /api/upload endpoints (with the quick fingerprint); that is how a web upload begins here. GET answers the items
//   of every client (a web upload as id "upload:<fileId>", its bytes taken from the chunks received, its state from the file,
//   a desktop resuming it or the browser), a summary, the policy and the recovery request (`POST …/recovery`, as the web's
//   "Obnovit zaseknuté přenosy" button).
// - /api/upload/{id}/claim {deviceId,fingerprint,size} → {ready, token}: the holder's token is required on PUT chunk (423 for
//   anyone else, see Uploads.cs); another device's claim gets 423 until /release {token}.
// - /api/files/{id}/share → {url}: one link per file, <server>/f/<token>.
using System;
using System.Collections.Generic;
using System.Linq;
namespace DravoNiaServer {
    sealed class TransferPolicy { public string clientId = ""; public bool paused; public double pauseUntil, updated; public List<string> solo = new List<string>(); public int maxUploads = 1; public long uploadRate, downloadRate, revision; }
    sealed class DeviceReport { public string DeviceId, DeviceName, App; public double At; public List<Dictionary<string,object>> Activity = new List<Dictionary<string,object>>(), Resume = new List<Dictionary<string,object>>(); }
    partial class Server {
        readonly TransferPolicy policy = new TransferPolicy();
        readonly Dictionary<string,DeviceReport> reports = new Dictionary<string,DeviceReport>();
        readonly Dictionary<string,double> begun = new Dictionary<string,double>();
        readonly Dictionary<string,string> holders = new Dictionary<string,string>(), fileLinks = new Dictionary<string,string>();
        long recoveryRevision; double recoveryAt;
        readonly List<KeyValuePair<double,long>> received = new List<KeyValuePair<double,long>>(); // (when, bytes) of each chunk received, for the summary's rate

        bool Transfers(Req q) {
            if (q.Is("GET", "/api/transfer-policy")) { Auth(q); return Reply(q, Policy()); }
            if (q.Is("POST", "/api/transfer-policy")) {
                Auth(q); var p = Policy(); if (!q.Json.ContainsKey("revision") || q.Number("revision") != p.revision) throw new HttpError(409, "Nastavení přenosů mezitím změnil jiný klient. Načtěte ho znovu.");
                if (q.Json.ContainsKey("maxUploads") && (q.Number("maxUploads") < 1 || q.Number("maxUploads") > 10)) throw new HttpError(400, "Souběžné uploady musí být 1 až 10.");
                if (q.Json.ContainsKey("paused")) { p.paused = q.Flag("paused"); p.pauseUntil = p.paused ? Seconds(q, "pauseUntil") : 0; }
                if (q.Json.ContainsKey("maxUploads")) p.maxUploads = (int)q.Number("maxUploads");
                if (q.Json.ContainsKey("uploadRate")) p.uploadRate = q.Number("uploadRate");
                if (q.Json.ContainsKey("downloadRate")) p.downloadRate = q.Number("downloadRate");
                if (q.Json.ContainsKey("solo")) p.solo = ((object[])q.Json["solo"] ?? new object[0]).Select(k => Convert.ToString(k)).Distinct().ToList();
                var toggle = q.Text("soloToggle"); if (toggle != "" && !p.solo.Remove(toggle)) p.solo.Add(toggle);
                p.clientId = q.Text("clientId"); p.updated = Clock(); p.revision++; return Reply(q, p);
            }
            if (q.Is("POST", "/api/service-activity")) {
                Auth(q); var id = q.Text("deviceId"); if (id == "") throw new HttpError(400, "Chybí identifikátor zařízení.");
                var r = new DeviceReport { DeviceId = id, DeviceName = q.Text("deviceName"), App = q.Text("app"), At = Clock(), Activity = List(q, "activity"), Resume = List(q, "resume") };
                foreach (var a in r.Activity) { var f = Field(a, "fileId"); if (r.App == "web" && Field(a, "kind") == "upload" && f != "" && !begun.ContainsKey(f)) { Get(f); begun[f] = r.At; } }
                reports[id] = r; return Reply(q, new { accepted = r.Activity.Count });
            }
            if (q.Is("GET", "/api/service-activity")) { Auth(q); return Reply(q, Snapshot()); }
            if (q.Is("POST", "/api/service-activity/recovery")) { Auth(q); recoveryRevision++; recoveryAt = Clock(); return Reply(q, new { revision = recoveryRevision, requestedAt = recoveryAt }); }
            if (q.Is("POST", "/api/upload/*/claim")) {
                Auth(q); var f = Get(q.Args[0]); if (f.ready) return Reply(q, new { ready = true, token = "" });
                var u = Pending(f.id); string device = q.Text("deviceId"), holder;
                if (q.Text("fingerprint") != f.fingerprint || q.Number("size") != f.size) throw new HttpError(409, "Zdroj neodpovídá rozpracovanému uploadu.");
                if (u.Token != "" && holders.TryGetValue(f.id, out holder) && holder != device) throw new HttpError(423, "Nahrávání právě drží jiné zařízení.");
                u.Token = NewId(); holders[f.id] = device; return Reply(q, new { ready = false, token = u.Token });
            }
            if (q.Is("POST", "/api/upload/*/release")) {
                Auth(q); Upload u; if (!uploads.TryGetValue(q.Args[0], out u)) throw new HttpError(404, "Nahrávání neexistuje.");
                if (u.Token != "" && u.Token != q.Text("token")) throw new HttpError(423, "Nahrávání drží jiné zařízení.");
                u.Token = ""; holders.Remove(u.Id); return Reply(q, new { released = true });
            }
            if (q.Is("POST", "/api/files/*/share")) {
                Auth(q); var f = Get(q.Args[0]); if (f.kind != "file" || f.trashed) throw new HttpError(409, "Sdílet lze jen soubor, který není v koši.");
                string token; if (!fileLinks.TryGetValue(f.id, out token)) fileLinks[f.id] = token = NewId();
                return Reply(q, new { url = q.Http.Url.GetLeftPart(UriPartial.Authority) + "/f/" + token });
            }
            return false;
        }
        TransferPolicy Policy() {
            if (policy.paused && policy.pauseUntil > 0 && policy.pauseUntil <= Clock()) { policy.paused = false; policy.pauseUntil = 0; policy.clientId = ""; policy.updated = Clock(); policy.revision++; }
            return policy;
        }
        object Snapshot() {
            double now = Clock(); var list = new List<Dictionary<string,object>>();
            foreach (var r in reports.Values) foreach (var a in r.Activity) {
                if (r.App == "web" && Field(a, "kind") == "upload") continue;
                list.Add(new Dictionary<string,object> { { "id", r.DeviceId + ":" + Field(a, "localId") }, { "kind", Field(a, "kind") }, { "direction", Field(a, "direction") }, { "name", Field(a, "name") },
                    { "state", Field(a, "status") }, { "phase", Field(a, "phase") }, { "target", Field(a, "target") }, { "device", r.DeviceName }, { "origin", r.App }, { "clientId", r.DeviceId },
                    { "total", Number(a, "total") }, { "done", Number(a, "done") }, { "measured", a.ContainsKey("measured") && a["measured"] is bool && (bool)a["measured"] }, { "updated", Number(a, "updated") > 0 ? Number(a, "updated") : r.At }, { "created", r.At } });
            }
            foreach (var web in reports.Values.Where(r => r.App == "web")) foreach (var a in web.Activity.Where(x => Field(x, "kind") == "upload")) {
                Item f; string id = Field(a, "fileId"); if (!items.TryGetValue(id, out f) || f.trashed) continue;
                Upload u; uploads.TryGetValue(id, out u); string state = Field(a, "status"), phase = Field(a, "phase"), device = web.DeviceName;
                long done = f.ready ? f.size : u == null ? 0 : u.Chunks.Keys.Sum(n => Math.Min(u.ChunkSize, f.size - (long)n * u.ChunkSize));
                var desk = reports.Values.Where(r => r.App != "web").SelectMany(r => r.Resume.Where(x => Field(x, "uploadId") == id).Select(x => new { r, x })).OrderByDescending(p => p.r.At).FirstOrDefault();
                if (f.ready) { state = "Complete"; phase = "Nahráno a ověřeno"; }
                else if (desk != null && (Field(desk.x, "state") != "queued" || state != "Active")) { var s = Field(desk.x, "state"); state = s == "running" ? "Active" : s == "awaiting" ? "Waiting" : "Queued"; phase = Field(desk.x, "phase"); device = desk.r.DeviceName; }
                list.Add(new Dictionary<string,object> { { "id", "upload:" + id }, { "fileId", id }, { "soloKey", "upload:" + id }, { "kind", "upload" }, { "direction", "upload" }, { "name", f.name },
                    { "state", state == "" ? "Waiting" : state }, { "phase", phase }, { "target", storages.Where(s => s.id == f.account_id).Select(s => s.name).FirstOrDefault() ?? "" }, { "device", device }, { "origin", "web" },
                    { "clientId", web.DeviceId }, { "parent", f.parent }, { "accountId", f.account_id }, { "fingerprint", f.fingerprint }, { "total", f.size }, { "done", done }, { "measured", true },
                    { "updated", web.At }, { "created", begun.ContainsKey(id) ? begun[id] : web.At } });
            }
            var open = list.Where(i => (string)i["state"] != "Complete" && (string)i["kind"] != "watch").ToList();
            received.RemoveAll(r => r.Key < now - 30); long rate = received.Count == 0 ? 0 : (long)(received.Sum(r => r.Value) / Math.Max(1, now - received[0].Key)), remaining = open.Sum(i => Math.Max(0, (long)i["total"] - (long)i["done"]));
            var summary = new { verifying = open.Any(i => (string)i["kind"] == "upload" && (long)i["total"] > 0 && (long)i["done"] >= (long)i["total"]), generatedAt = now, bytesPerSecond = rate,
                remainingBytes = remaining, etaSeconds = rate > 0 && open.Count > 0 ? remaining / (double)rate : (double?)null, active = open.Count(i => (string)i["state"] == "Active"), waiting = open.Count(i => (string)i["state"] == "Waiting"), count = open.Count };
            return new { items = list, summary, generatedAt = now, policy = Policy(), recovery = new { revision = recoveryRevision, requestedAt = recoveryAt } };
        }
        static List<Dictionary<string,object>> List(Req q, string key) { object v; return q.Json.TryGetValue(key, out v) && v is object[] ? ((object[])v).OfType<Dictionary<string,object>>().ToList() : new List<Dictionary<string,object>>(); }
        internal static string Field(Dictionary<string,object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : ""; }
        static long Number(Dictionary<string,object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToInt64(Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture)) : 0; }
        static double Seconds(Req q, string key) { object v; return q.Json.TryGetValue(key, out v) && v != null ? Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture) : 0; }
        static double Clock() { return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
    }
}
