// Stand-in for the DravoNia server (see Server.cs): sign-in, /api/me and desktop pairing with its confirmation page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
namespace DravoNiaServer {
    sealed class Pairing { public string Code, Secret, Session = ""; public DateTime Expires; }
    partial class Server {
        readonly List<Pairing> pairings = new List<Pairing>();

        bool Account(Req q) {
            if (q.Is("POST", "/api/login")) {
                if (q.Text("username") != user || q.Text("password") != password) throw new HttpError(401, "Nesprávné uživatelské jméno nebo heslo.");
                return Reply(q, new { session = NewSession().Token });
            }
            if (q.Is("GET", "/api/me")) { var s = Auth(q); return Reply(q, new { csrf = s.Csrf, username = user, workspaceId = workspace, canWrite = true, chunkSize, storages }); }
            if (q.Is("POST", "/api/desktop/pair")) {
                pairings.RemoveAll(p => p.Expires < DateTime.UtcNow);
                var p = new Pairing { Code = NewId().Substring(0, 8).ToUpperInvariant(), Secret = NewId(), Expires = DateTime.UtcNow.AddMinutes(10) }; pairings.Add(p);
                return Reply(q, new { code = p.Code, secret = p.Secret });
            }
            if (q.Is("POST", "/api/desktop/pair/poll")) {
                var p = pairings.FirstOrDefault(x => x.Secret == q.Text("secret") && x.Expires >= DateTime.UtcNow); if (p == null) throw new HttpError(404, "Propojení vypršelo nebo neexistuje.");
                if (p.Session != "") pairings.Remove(p); return Reply(q, new { session = p.Session });
            }
            // The page the desktop opens: the user signs in there (name and password) to confirm. The POST is what a test performs as the user would.
            if (q.Is("GET", "/desktop-connect")) {
                var code = q.Http.QueryString["code"] ?? "";
                var fields = "<input type=hidden name=code value=\"" + HttpUtility.HtmlAttributeEncode(code) + "\"><label>Uživatel <input name=username></label><label>Heslo <input name=password type=password></label>";
                return Html(q, "<h1>Propojit aplikaci DravoNia</h1><p>Kód v aplikaci: <b>" + HttpUtility.HtmlEncode(code) + "</b></p><form method=post action=/desktop-connect>" + fields + "<button>Potvrdit propojení</button></form>");
            }
            if (q.Is("POST", "/desktop-connect")) {
                var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(q.Raw));
                if (form["username"] != user || form["password"] != password) throw new HttpError(401, "Nesprávné uživatelské jméno nebo heslo.");
                var p = pairings.FirstOrDefault(x => x.Code == (form["code"] ?? "").ToUpperInvariant() && x.Expires >= DateTime.UtcNow && x.Session == "");
                if (p == null) throw new HttpError(404, "Kód propojení vypršel nebo neexistuje.");
                p.Session = NewSession().Token; return Html(q, "<h1>Aplikace je propojená</h1><p>Můžeš se vrátit do aplikace DravoNia.</p>");
            }
            return false;
        }
    }
}
