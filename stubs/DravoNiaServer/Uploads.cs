// Stand-in for the DravoNia server (see Server.cs): chunked uploads. A chunk's bytes lie in <data>/uploads/<id>/<n>
// with the SHA-256 taken on arrival; verify re-reads that file, so a chunk altered on disk no longer verifies.
// Complete joins the chunks into <data>/files/<id> and checks them against the fingerprint (full `sha256:size`, or the
// browser's quick one: SHA-256 of the first and last 64 KiB) before the file is ready.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace DravoNiaServer {
    /// <summary>
    /// Upload tracks one pending upload, and Count is the ceiling of Size/ChunkSize, so 10 bytes in
    /// 4-byte chunks give 3. Uploads answers five routes and returns false when none matches. The
    /// first POST resumes a pending upload with the same parent, name, account, fingerprint and
    /// size, or else creates a new one. PUT accepts only a full-size chunk, or the exact remainder
    /// for the last one. Complete needs every chunk, and in "after-upload" mode every chunk
    /// verified. It replaces a ready file of the same name only with the overwrite flag.
    /// </summary>
    sealed class Upload { public string Id, Mode = "", State = "uploading", Token = ""; public long Size; public int ChunkSize; public Dictionary<int,string> Chunks = new Dictionary<int,string>(); public HashSet<int> Verified = new HashSet<int>(); public int Count { get { return (int)((Size + ChunkSize - 1) / ChunkSize); } } }
    partial class Server {
        readonly Dictionary<string,Upload> uploads = new Dictionary<string,Upload>();

        bool Uploads(Req q) {
            if (q.Is("POST", "/api/upload")) {
                Auth(q); string name = q.Text("name"), parent = q.Text("parent_id"), account = q.Text("accountId"), fingerprint = q.Text("fingerprint"); long size = q.Number("size");
                Name(name); Folder(parent); if (!storages.Any(s => s.id == account)) throw new HttpError(400, "Neznámé úložiště: " + account);
                if (size < 0 || fingerprint == "") throw new HttpError(400, "Chybí velikost nebo otisk souboru.");
                var f = items.Values.FirstOrDefault(x => x.kind == "file" && !x.ready && !x.trashed && x.parent == parent && x.name == name && x.account_id == account && x.fingerprint == fingerprint && x.size == size && uploads.ContainsKey(x.id));
                if (f == null) { f = new Item { id = NewId(), parent = parent, name = name, kind = "file", account_id = account, fingerprint = fingerprint, size = size }; Touch(f); items[f.id] = f; uploads[f.id] = new Upload { Id = f.id, Size = size, ChunkSize = chunkSize, Mode = q.Text("verificationMode") }; }
                var u = uploads[f.id]; return Reply(q, new { id = f.id, chunks = u.Chunks.Keys.OrderBy(n => n), verifiedChunks = u.Verified.OrderBy(n => n), verificationMode = u.Mode });
            }
            if (q.Is("PUT", "/api/upload/*/*")) {
                Auth(q); var u = Pending(q.Args[0]); int n = Chunk(u, q.Args[1]);
                if (u.Token != "" && q.Header("X-Upload-Token") != u.Token) throw new HttpError(423, "Nahrávání právě převzalo jiné zařízení.");
                if (q.Raw.Length != Math.Min(u.ChunkSize, u.Size - (long)n * u.ChunkSize)) throw new HttpError(400, "Část má nesprávnou délku.");
                Directory.CreateDirectory(Path.Combine(data, "uploads", u.Id)); File.WriteAllBytes(Part(u, n), q.Raw); u.Chunks[n] = Sha(q.Raw); u.Verified.Remove(n); received.Add(new KeyValuePair<double,long>(Clock(), q.Raw.Length));
                return Reply(q, new { chunk = n });
            }
            if (q.Is("POST", "/api/upload/*/verify/*")) {
                Auth(q); var u = Pending(q.Args[0]); int n = Chunk(u, q.Args[1]); string hash;
                bool ok = u.Chunks.TryGetValue(n, out hash) && File.Exists(Part(u, n)) && Sha(Part(u, n)) == hash;
                if (ok) u.Verified.Add(n); else { u.Chunks.Remove(n); u.Verified.Remove(n); }
                return Reply(q, new { verified = ok, sourceRequired = !ok });
            }
            if (q.Is("POST", "/api/upload/*/complete")) {
                Auth(q); var f = Get(q.Args[0]); if (f.ready) return Reply(q, new { ready = true, file = f }); var u = Pending(f.id);
                if (Enumerable.Range(0, u.Count).Any(n => !u.Chunks.ContainsKey(n) || u.Mode == "after-upload" && !u.Verified.Contains(n))) throw new HttpError(409, "Některé části ještě chybí nebo nejsou ověřené.");
                var temp = Content(f.id) + ".new";
                Join(temp, u.Count, n => Part(u, n));
                var full = Sha(temp) + ":" + f.size;
                if (full != f.fingerprint && Quick(temp) != f.fingerprint.Split(':')[0]) { File.Delete(temp); u.Chunks.Clear(); u.Verified.Clear(); throw new HttpError(409, "Obsah nesouhlasí s otiskem souboru. Nahrajte ho znovu."); }
                var other = items.Values.FirstOrDefault(x => x != f && x.kind == "file" && x.ready && !x.trashed && x.parent == f.parent && x.name == f.name);
                if (other != null) { if (!q.Flag("overwrite")) { File.Delete(temp); throw new HttpError(409, "Soubor s tímto názvem už existuje."); } other.trashed = true; Touch(other); }
                File.Move(temp, Content(f.id)); Directory.Delete(Path.Combine(data, "uploads", u.Id), true);
                f.ready = true; f.fingerprint = full; Touch(f); u.State = "ready"; return Reply(q, new { ready = true, file = f });
            }
            if (q.Is("GET", "/api/upload/*/status")) {
                Auth(q); var f = Get(q.Args[0]); Upload u; uploads.TryGetValue(f.id, out u);
                return Reply(q, new { ready = f.ready, state = f.ready ? "ready" : u == null ? "unknown" : u.State, chunks = u == null ? new int[0] : u.Chunks.Keys.OrderBy(n => n).ToArray() });
            }
            return false;
        }
        Upload Pending(string id) { Upload u; if (!uploads.TryGetValue(id ?? "", out u)) throw new HttpError(404, "Nahrávání neexistuje."); if (u.State != "uploading") throw new HttpError(409, "Nahrávání už neprobíhá (" + u.State + ")."); return u; }
        static int Chunk(Upload u, string text) { int n; if (!int.TryParse(text, out n) || n < 0 || n >= Math.Max(1, u.Count)) throw new HttpError(400, "Neplatné číslo části."); return n; }
        string Part(Upload u, int n) { return Path.Combine(data, "uploads", u.Id, n.ToString()); }
        static string Quick(string path) { var b = File.ReadAllBytes(path); int part = Math.Min(65536, b.Length); return Sha(b.Take(part).Concat(b.Skip(b.Length - part)).ToArray()); }
    }
}
