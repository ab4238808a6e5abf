// Stand-in for the DravoNia server (see Server.cs): desktop folder sync – capabilities, commit of a staged upload, operations.
using System.Collections.Generic;
using System.Linq;
namespace DravoNiaServer {
    partial class Server {
        readonly Dictionary<string,string> operations = new Dictionary<string,string>();

        bool Desktop(Req q) {
            if (q.Is("GET", "/api/desktop/capabilities")) { Auth(q); return Reply(q, new { conditionalMutations = true, atomicReplacement = true }); }
            if (q.Is("POST", "/api/desktop/commit")) {
                Auth(q); string operation = q.Text("operation"), name = q.Text("name"), parent = q.Text("parent"), replaces = q.Text("replaces"); string done;
                if (operations.TryGetValue(operation, out done)) return Reply(q, new { file = Get(done) });
                var f = Get(q.Text("uploadId")); Name(name); Folder(parent);
                if (f.kind != "file" || !f.ready || f.trashed) throw new HttpError(409, "Nahraný soubor ještě není dokončený.");
                if (f.fingerprint != q.Text("expected")) throw new HttpError(409, "Nahraný obsah nesouhlasí s očekávaným otiskem.");
                var old = replaces == "" ? null : Get(replaces);
                if (old != null && (old.trashed || old.revision != q.Text("expectedRevision"))) throw new HttpError(409, "Soubor v cloudu se mezitím změnil.");
                if (items.Values.Any(x => x != f && x != old && !x.trashed && x.parent == parent && string.Equals(x.name, name, System.StringComparison.OrdinalIgnoreCase))) throw new HttpError(409, "V cloudu už existuje položka se stejným názvem.");
                if (old != null) { old.trashed = true; Touch(old); }
                f.parent = parent; f.name = name; Touch(f); operations[operation] = f.id; return Reply(q, new { file = f });
            }
            if (q.Is("GET", "/api/desktop/operation/*")) { Auth(q); string id; if (!operations.TryGetValue(q.Args[0], out id)) throw new HttpError(404, "Operace neexistuje."); return Reply(q, new { committed = true, file = Get(id) }); }
            return false;
        }
    }
}
