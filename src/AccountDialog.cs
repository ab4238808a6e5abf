/*
 * Connects a cloud account to a destination, either by pairing through the browser or by username
 * and password, and returns the updated destination in Result with DialogResult OK. The dialog
 * edits a clone of the destination it is given. A second clone of the original is kept to check
 * that a reconnect stays on the same server and workspace. Both sign-in paths share a busy flag
 * that disables the two action buttons. Each path builds its client through Client and ends in
 * Finish, which checks the account and copies the edited settings out.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelnoLia
{
    sealed class AccountDialog : Form
    {
        /// <summary>
        /// Clone that the dialog edits; it starts empty when no destination is given.
        /// </summary>
        readonly Destination working;
        /// <summary>
        /// Untouched clone of the given destination, or null for a new connection; it is used only
        /// for comparisons.
        /// </summary>
        readonly Destination previous;
        readonly Label status;
        readonly TextBox server, login, password;
        readonly Button browser, credentials;
        /// <summary>
        /// Stops a second pairing or login from starting while one is still awaiting.
        /// </summary>
        bool busy;
        /// <summary>
        /// Set only by Finish, as a fresh clone of working, just before DialogResult becomes OK.
        /// </summary>
        public Destination Result;

        public AccountDialog(Destination current)
        {
            working = Json.Clone(current ?? new Destination());
            previous = current == null ? null : Json.Clone(current);
            Text = "Propojit účet · DravoNia"; ClientSize = new Size(540, 520); MinimumSize = new Size(540, 560);
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10);
            Icon = Ui.Logo; BackColor = DesktopAppearance.Card; ForeColor = DesktopAppearance.Text;
            var content = new TableLayoutPanel{ Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 1, AutoScroll = true };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); Controls.Add(content);
            // Appends each control as a new auto-sized row at the bottom, with RowCount++ giving
            // the next row index, so the order of the add calls sets the display order.
            Action<Control> add = c => { c.Margin = new Padding(0,0,0,12); c.Dock = DockStyle.Top; content.RowStyles.Add(new RowStyle(SizeType.AutoSize)); content.Controls.Add(c, 0, content.RowCount++); };
            add(new PictureBox { Image = Ui.LogoImage, Height = 46, SizeMode = PictureBoxSizeMode.Zoom });
            add(new Label { Text = "Tvůj cloud i v počítači", Font = new Font("Segoe UI Semibold", 20), Height = 42 });
            add(new Label { Text = "Přenosy z webu i aplikace na jednom místě.\nÚložiště a složku vybereš až při nastavení zálohy nebo synchronizace.", Height = 58 });
            add(new Label { Text = "Adresa DravoNiau", AutoSize = true });
            add(server = Field(working.ServerUrl, false));
            add(browser = Ui.Button("Propojit přes přihlášený web ↗", async () => await Pair()));
            browser.Height = 42;
            add(status = new Label { Text = "Otevře se prohlížeč, kde propojení potvrdíš svým účtem.", Height = 55, AutoEllipsis = true });
            // Shows the hidden login fields and enlarges the window to fit them.
            add(Ui.Button("Přihlásit uživatelským jménem a heslem", () => { login.Visible = password.Visible = credentials.Visible = true; ClientSize = new Size(540, 680); }));
            add(login = Field(working.LoginName, false)); login.AccessibleName = "Uživatel / e-mail"; login.Visible = false;
            add(password = Field("", true)); password.AccessibleName = "Heslo"; password.Visible = false;
            add(credentials = Ui.Button("Přihlásit se", async () => await PasswordLogin())); credentials.Visible = false;
            Button cancel;
            add(cancel = Ui.Button("Zrušit", Close));
            CancelButton = cancel; browser.BackColor = Color.FromArgb(65,105,76); browser.ForeColor = Color.White; DesktopAppearance.Register(this);
            Shown += (s,e)=>browser.Focus();
        }
        static TextBox Field(string value, bool secret) { return new TextBox { Text = value, UseSystemPasswordChar = secret, BorderStyle = BorderStyle.FixedSingle, BackColor = DesktopAppearance.Raised, ForeColor = DesktopAppearance.Text, Font = new Font("Segoe UI", 12), Height = 34 }; }
        CloudClient Client()
        {
            var url = CloudClient.ValidateOrigin(server.Text.Trim()).GetLeftPart(UriPartial.Authority);
            // A destination that already holds a session cannot be moved to another server here.
            if (previous != null && previous.ProtectedSession != "" && url != previous.ServerUrl) throw new InvalidOperationException("Pro jiný server přidej nové připojení; existující cíle zůstávají zachované.");
            working.ServerUrl = url; return new CloudClient(working);
        }
        /// <summary>
        /// Finds the workspace a reconnect must match: empty for a new or session-less destination,
        /// the stored id if present, otherwise the id fetched with the old session. A 401 from that
        /// fetch becomes a message asking for the original username and password.
        /// </summary>
        async Task<string> ExpectedWorkspace() { if (previous == null || string.IsNullOrEmpty(previous.ProtectedSession)) return ""; if (!string.IsNullOrEmpty(previous.CloudWorkspaceId)) return previous.CloudWorkspaceId; try { return (await Task.Run(()=>new CloudClient(previous).Me())).workspaceId; } catch (CloudException x) { if (x.Status == 401) throw new InvalidOperationException("Staré přihlášení vypršelo. Pro první obnovení použij původní uživatelské jméno a heslo; další propojení už půjde přes web."); throw; } }
        async Task Finish(CloudClient api, string expected)
        {
            var me = await Task.Run(()=>api.Me());
            // An empty expected value skips the check, so a new connection accepts any account.
            if (expected != "" && expected != me.workspaceId) throw new InvalidOperationException("Tento účet nepatří k dosavadním cílům. Přihlas původní účet; zálohy nebyly změněné.");
            working.LoginName = me.username; Result = Json.Clone(working); DialogResult = DialogResult.OK;
        }
        async Task Pair()
        {
            // Both buttons stay disabled until the finally block enables them again.
            if (busy) return; busy = true; browser.Enabled = credentials.Enabled = false;
            try {
                var expected = await ExpectedWorkspace(); var api = Client();
                var start = await Task.Run(()=>api.PairStart()); var secret = CloudClient.Text(start,"secret"); var code = CloudClient.Text(start,"code");
                // Opens the server's confirmation page with the escaped code; the secret never
                // leaves the app and is used only for polling.
                Process.Start(working.ServerUrl + "/desktop-connect?code=" + Uri.EscapeDataString(code));
                status.Text = "Potvrď propojení v prohlížeči. Čekám na tvé potvrzení…";
                // Polls every two seconds, at most 150 times (about five minutes), and stops once
                // the form is disposed.
                for (int i=0; i<150 && !IsDisposed; i++) {
                    await Task.Delay(2000); if (IsDisposed) return;
                    var poll = await Task.Run(()=>api.PairPoll(secret)); var session = CloudClient.Text(poll,"session");
                    // The first non-empty session is accepted on the client, and then Finish
                    // checks the account and sets DialogResult to OK.
                    if (session != "") { api.AcceptDesktopSession(session); await Finish(api, expected); return; }
                }
                if (!IsDisposed) status.Text = "Propojení vypršelo. Můžeš ho spustit znovu.";
            }
            catch (Exception e) { if (!IsDisposed) status.Text = e.Message; }
            finally { busy = false; if (!IsDisposed) browser.Enabled = credentials.Enabled = true; }
        }
        async Task PasswordLogin()
        {
            if (busy) return; busy = true; browser.Enabled = credentials.Enabled = false;
            try {
                var user = login.Text.Trim(); var secret = password.Text;
                var expected = "";
                // Signing in as a different user than before requires the full workspace check.
                // The same user, compared case-insensitively, is checked only against a stored
                // workspace id.
                if (previous != null && !string.Equals(user, previous.LoginName, StringComparison.OrdinalIgnoreCase)) expected = await ExpectedWorkspace();
                else if (previous != null && !string.IsNullOrEmpty(previous.CloudWorkspaceId)) expected = previous.CloudWorkspaceId;
                // The password box is cleared only after a successful login, before Finish runs.
                var api = Client(); await Task.Run(()=>api.Login(user, secret, false)); password.Clear(); await Finish(api, expected);
            } catch (Exception e) { status.Text = e.Message; }
            finally { busy = false; if (!IsDisposed) browser.Enabled = credentials.Enabled = true; }
        }
    }
}
