// Stand-in for the DravoNia server (see Server.cs): the linked drive. It stands for folders someone else shares with
// the user through a link (a Google-style shared drive reached through DravoNia): the stand-in holds those folders itself.
// A share is made through the small admin path `POST /admin/share {name, permission}` (no session; loopback only), which
// plays the owner elsewhere: it creates a top folder `name` and answers `{url, folder}` with the link URL
// <server>/share/<token> for permission "editor" (may upload) or "reader" (read-only), or <server>/request/<token> for
// "request" (a file-request link, which cannot be connected as a folder). `POST /api/linked-drive {url,account}` connects
// such a URL; the link's permission decides `canUpload`. Items carry shared-drive ids (^[A-Za-z0-9_-]{10,4003}$), folders the
// mimeType application/vnd.google-apps.folder; listings come in pages of 5 with `next`. Uploads go in chunks
// (linked-upload …/status, verify, complete) and become files only after complete checks the fingerprint (sha256hex:size).
// Bytes lie under DataDir/linked/<item id>, unfinished chunks under DataDir/linked-uploads/<upload id>.<n>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace DravoNiaServer {
    sealed class LinkedEntry { public string id, parent = "", name, mimeType, fingerprint = ""; public long size; public bool ready; }
    sealed class LinkedShare { public string Token, Folder, Permission; }
    sealed class LinkedConnection { public string id, folder, name, provider = "DravoNia", source_account, url; internal string Token; }
    sealed class LinkedUpload { public string Id, Link, Parent, Name, MimeType, Fingerprint, Status = "uploading", FileId = ""; public long Size; public int Chunk; public Dictionary<int,string> Parts = new Dictionary<int,string>(); public HashSet<int> Verified = new HashSet<int>(); }
    partial class Server {
        const string FolderType = "application/vnd.google-apps.folder"; const int LinkedPage = 5;
        readonly Dictionary<string,LinkedEntry> linkedItems = new Dictionary<string,LinkedEntry>();
        readonly Dictionary<string,LinkedShare> shares = new Dictionary<string,LinkedShare>();
        readonly Dictionary<string,LinkedConnection> connections = new Dictionary<string,LinkedConnection>();
        readonly Dictionary<string,LinkedUpload> linkedUploads = new Dictionary<string,LinkedUpload>();

        bool LinkedDrive(Req q) {
            if (q.Is("POST", "/admin/share")) {
                string name = q.Text("name"), permission = q.Text("permission"); Name(name);
                if (permission != "editor" && permission != "reader" && permission != "request") throw new HttpError(400, "Oprávnění musí být editor, reader nebo request.");
                var folder = new LinkedEntry { id = DriveId(), name = name, mimeType = FolderType, ready = true }; linkedItems[folder.id] = folder;
                var share = new LinkedShare { Token = NewId(), Folder = folder.id, Permission = permission }; shares[share.Token] = share;
                return Reply(q, new { url = q.Http.Url.GetLeftPart(UriPartial.Authority) + (permission == "request" ? "/request/" : "/share/") + share.Token, folder = folder.id });
            }
            if (q.Is("GET", "/api/linked-drive")) { Auth(q); return Reply(q, new { links = connections.Values.ToList(), sourceAccounts = storages.Select(s => new { s.id, s.name, provider = s.providerName }).ToList() }); }
            if (q.Is("POST", "/api/linked-drive")) {
                Auth(q); string url = q.Text("url"), account = q.Text("account"); var m = Regex.Match(url, "/(share|request)/([a-f0-9]{32})$"); LinkedShare share;
                if (!m.Success || !shares.TryGetValue(m.Groups[2].Value, out share) || (share.Permission == "request") != (m.Groups[1].Value == "request")) throw new HttpError(404, "Sdílený odkaz nebyl nalezen nebo už neplatí.");
                if (share.Permission == "request") throw new HttpError(400, "Odkaz typu file-request umožňuje jen odevzdání souborů; jako sdílenou složku ho nelze připojit.");
                if (account != "" && !storages.Any(s => s.id == account)) throw new HttpError(400, "Zvolený účet úložiště neexistuje.");
                var link = connections.Values.FirstOrDefault(c => c.Token == share.Token);
                if (link == null) { link = new LinkedConnection { id = NewId(), folder = share.Folder, name = linkedItems[share.Folder].name, source_account = account, url = url, Token = share.Token }; connections[link.id] = link; }
                return Reply(q, link);
            }
            if (q.Is("GET", "/api/linked-drive/*/list")) {
                Auth(q); var link = Link(q.Args[0]); var folder = Within(link, q.Http.QueryString["folder"] ?? ""); if (folder.mimeType != FolderType) throw new HttpError(409, "Položka není složka.");
                int from; if (!int.TryParse(q.Http.QueryString["page"] ?? "0", out from) || from < 0) throw new HttpError(400, "Neplatná stránka výpisu.");
                var all = linkedItems.Values.Where(i => i.parent == folder.id).OrderBy(i => i.name, StringComparer.Ordinal).ToList();
                return Reply(q, new { items = all.Skip(from).Take(LinkedPage).Select(Shared).ToList(), folder = Shared(folder), next = from + LinkedPage < all.Count ? (from + LinkedPage).ToString() : "", canUpload = Editor(link) });
            }
            if (q.Is("POST", "/api/linked-drive/*/folder")) {
                Auth(q); var link = Writable(q.Args[0]); var parent = Within(link, q.Text("parent")); string name = q.Text("name"); Name(name); Free(parent, name);
                var f = new LinkedEntry { id = DriveId(), parent = parent.id, name = name, mimeType = FolderType, ready = true }; linkedItems[f.id] = f; return Reply(q, Shared(f));
            }
            if (q.Is("POST", "/api/linked-drive/*/upload")) {
                Auth(q); var link = Writable(q.Args[0]); var parent = Within(link, q.Text("parent")); string name = q.Text("name"), existing = q.Text("existingId"); long size = q.Number("size"); Name(name);
                if (size < 0 || !Regex.IsMatch(q.Text("fingerprint"), "^[a-f0-9]{64}:" + size + "$")) throw new HttpError(400, "Neplatná velikost nebo otisk souboru.");
                LinkedUpload u;
                if (existing != "" && linkedUploads.TryGetValue(existing, out u)) { if (u.Link != link.id || u.Parent != parent.id || u.Name != name || u.Size != size || u.Fingerprint != q.Text("fingerprint")) throw new HttpError(409, "Rozpracovaný přenos patří jinému souboru."); }
                else { Free(parent, name); u = new LinkedUpload { Id = NewId(), Link = link.id, Parent = parent.id, Name = name, Size = size, MimeType = q.Text("mimeType"), Fingerprint = q.Text("fingerprint"), Chunk = chunkSize }; linkedUploads[u.Id] = u; }
                return Reply(q, new { id = u.Id, ready = u.FileId != "", name = u.Name, chunkSize = u.Chunk, chunks = u.Parts.Keys.OrderBy(n => n).ToList(), status = u.Status });
            }
            if (q.Is("PUT", "/api/linked-upload/*/*")) {
                Auth(q); var u = Unfinished(q.Args[0]); int n; int count = Count(u);
                if (!int.TryParse(q.Args[1], out n) || n < 0 || n >= count) throw new HttpError(400, "Neplatné číslo části.");
                if (q.Raw.Length != Math.Min(u.Chunk, u.Size - (long)n * u.Chunk)) throw new HttpError(400, "Část má nesprávnou délku.");
                Directory.CreateDirectory(Path.Combine(data, "linked-uploads")); File.WriteAllBytes(LinkedPart(u, n), q.Raw); u.Parts[n] = Sha(q.Raw); u.Verified.Remove(n);
                if (u.Parts.Count == count) u.Status = "checking"; return Reply(q, new { chunk = n, status = u.Status });
            }
            if (q.Is("GET", "/api/linked-upload/*/status")) { Auth(q); var u = LinkedTransfer(q.Args[0]); return Reply(q, new { ready = u.FileId != "", name = u.Name, status = u.Status, verifiedChunks = u.Verified.OrderBy(n => n).ToList() }); }
            if (q.Is("POST", "/api/linked-upload/*/verify/*")) {
                Auth(q); var u = Unfinished(q.Args[0]); int n; if (!int.TryParse(q.Args[1], out n)) throw new HttpError(400, "Neplatné číslo části.");
                bool ok = u.Parts.ContainsKey(n) && File.Exists(LinkedPart(u, n)) && Sha(LinkedPart(u, n)) == u.Parts[n]; if (ok) u.Verified.Add(n); return Reply(q, new { verified = ok });
            }
            if (q.Is("POST", "/api/linked-upload/*/complete")) {
                Auth(q); var u = Unfinished(q.Args[0]); if (u.Status != "checking") throw new HttpError(409, "Přenos ještě nemá všechny části.");
                var parent = linkedItems[u.Parent]; Free(parent, u.Name); var f = new LinkedEntry { id = DriveId(), parent = parent.id, name = u.Name, mimeType = u.MimeType == "" ? "application/octet-stream" : u.MimeType, size = u.Size, fingerprint = u.Fingerprint };
                Directory.CreateDirectory(Path.Combine(data, "linked")); var temp = LinkedBytes(f.id) + ".part";
                Join(temp, Count(u), n => LinkedPart(u, n));
                if (Sha(temp) + ":" + u.Size != u.Fingerprint) { File.Delete(temp); throw new HttpError(409, "Obsah přenosu neodpovídá otisku souboru."); }
                File.Move(temp, LinkedBytes(f.id)); for (int n = 0; n < Count(u); n++) File.Delete(LinkedPart(u, n));
                f.ready = true; linkedItems[f.id] = f; u.FileId = f.id; u.Status = "ready"; return Reply(q, new { ready = true, id = f.id, name = f.name });
            }
            if (q.Is("GET", "/api/linked-drive/*/file/*/download")) {
                Auth(q); var f = Within(Link(q.Args[0]), q.Args[1]); if (f.mimeType == FolderType || !f.ready) throw new HttpError(409, "Položku nelze stáhnout.");
                if (q.Http.QueryString["checked"] == "1" && Sha(LinkedBytes(f.id)) + ":" + f.size != f.fingerprint) throw new HttpError(409, "Uložený soubor neodpovídá svému otisku.");
                return Bytes(q, File.ReadAllBytes(LinkedBytes(f.id)), "application/octet-stream", 200);
            }
            return false;
        }
        string DriveId() { var b = new byte[24]; random.GetBytes(b); return "1" + Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_'); }
        static object Shared(LinkedEntry i) { return new { i.id, i.name, i.mimeType, i.size, i.ready, canDownload = i.ready && i.mimeType != FolderType }; }
        bool Editor(LinkedConnection link) { return shares[link.Token].Permission == "editor"; }
        LinkedConnection Link(string id) { LinkedConnection c; if (!connections.TryGetValue(id ?? "", out c)) throw new HttpError(404, "Sdílený odkaz není připojen."); return c; }
        LinkedConnection Writable(string id) { var c = Link(id); if (!Editor(c)) throw new HttpError(403, "Sdílený odkaz je pouze ke čtení."); return c; }
        /// <summary>The item `id` of the link's tree (the link's own folder or anything below it).</summary>
        LinkedEntry Within(LinkedConnection link, string id) {
            LinkedEntry i; if (!linkedItems.TryGetValue(id ?? "", out i)) throw new HttpError(404, "Položka sdíleného úložiště neexistuje.");
            for (var c = i; c != null; c = c.parent == "" ? null : linkedItems[c.parent]) if (c.id == link.folder) return i;
            throw new HttpError(404, "Položka nepatří do tohoto sdíleného odkazu.");
        }
        void Free(LinkedEntry parent, string name) { if (linkedItems.Values.Any(i => i.parent == parent.id && i.name == name)) throw new HttpError(409, "Ve složce už je položka se stejným názvem."); }
        LinkedUpload LinkedTransfer(string id) { LinkedUpload u; if (!linkedUploads.TryGetValue(id ?? "", out u)) throw new HttpError(404, "Přenos neexistuje."); return u; }
        LinkedUpload Unfinished(string id) { var u = LinkedTransfer(id); if (u.FileId != "") throw new HttpError(409, "Přenos je už dokončený."); return u; }
        static int Count(LinkedUpload u) { return u.Size == 0 ? 1 : (int)((u.Size + u.Chunk - 1) / u.Chunk); }
        string LinkedPart(LinkedUpload u, int n) { return Path.Combine(data, "linked-uploads", u.Id + "." + n); }
        string LinkedBytes(string id) { return Path.Combine(data, "linked", id); }
    }
}
