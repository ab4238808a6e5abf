// Stand-in for the DravoNia server (see Server.cs): file list, folders, trash with revisions, manifest and ranged download.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace DravoNiaServer {
    partial class Server {
        bool Files(Req q) {
            if (q.Is("GET", "/api/files")) { Auth(q); return Reply(q, new { files = items.Values.ToList() }); }
            if (q.Is("POST", "/api/folders")) {
                Auth(q); string parent = q.Text("parent"), name = q.Text("name"); Folder(parent); Name(name);
                var f = new Item { id = NewId(), parent = parent, name = name, kind = "folder", ready = true }; Touch(f); items[f.id] = f; return Reply(q, new { id = f.id });
            }
            if (q.Is("POST", "/api/files/*/trash")) {
                Auth(q); var f = Get(q.Args[0]); var expected = q.Text("expectedRevision") != "" ? q.Text("expectedRevision") : q.Text("revision");
                if (expected != "" && expected != f.revision) throw new HttpError(409, "Položka se mezitím změnila. Načtěte ji znovu.");
                f.trashed = true; Touch(f); return Reply(q, new { file = f });
            }
            if (q.Is("GET", "/api/files/*/manifest")) { Auth(q); var f = Get(q.Args[0]); return Reply(q, new { etag = f.revision, size = f.size, chunkSize, verified = f.kind == "file" && f.ready && File.Exists(Content(f.id)) && Sha(Content(f.id)) + ":" + f.size == f.fingerprint }); }
            if (q.Is("GET", "/api/files/*/content")) {
                Auth(q); var f = Get(q.Args[0]); if (f.kind != "file" || !f.ready) throw new HttpError(409, "Soubor ještě není dokončený.");
                if (q.Header("If-Match") != "" && q.Header("If-Match") != f.revision) throw new HttpError(412, "Soubor se mezitím změnil.");
                var bytes = File.ReadAllBytes(Content(f.id)); var range = Regex.Match(q.Header("Range"), @"^bytes=(\d+)-(\d*)$");
                if (!range.Success) return Bytes(q, bytes, "application/octet-stream", 200);
                long from = long.Parse(range.Groups[1].Value), to = range.Groups[2].Value == "" ? bytes.Length - 1 : Math.Min(bytes.Length - 1, long.Parse(range.Groups[2].Value));
                if (from >= bytes.Length || to < from) throw new HttpError(416, "Požadovaný rozsah je mimo soubor.");
                q.Context.Response.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + bytes.Length;
                return Bytes(q, bytes.Skip((int)from).Take((int)(to - from + 1)).ToArray(), "application/octet-stream", 206);
            }
            return false;
        }
        /// <summary>"" (the top) or a folder that is not in the trash.</summary>
        Item Folder(string id) { if (id == "") return null; var f = Get(id); if (f.kind != "folder" || f.trashed) throw new HttpError(409, "Nadřazená složka neexistuje nebo je v koši."); return f; }
        static void Name(string name) { if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0) throw new HttpError(400, "Neplatný název."); }
    }
}
