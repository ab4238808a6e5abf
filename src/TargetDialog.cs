/*
 * Edits one backup destination in a modal form, working on a JSON clone so the caller's object
 * stays untouched until the user saves. The chosen kind decides which rows are visible. For the
 * two hosted kinds, Connect logs in through CloudClient and fills the account and shared-link
 * lists. The folder and link actions then write the chosen root into that working copy. Save
 * checks the copy with Safety.Validate and publishes it as a fresh clone in Result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelnoLia {
    internal sealed class TargetDialog : Form {
        /// <summary>
        /// original is only compared against working in Save, to tell whether the last test results
        /// still apply; every button and Save change working.
        /// </summary>
        private readonly Destination original, working;
        private readonly TextBox name = new TextBox();
        private readonly TextBox server = new TextBox();
        private readonly TextBox login = new TextBox();
        private readonly TextBox password = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox root = new TextBox();
        private readonly TextBox linkUrl = new TextBox();
        private readonly TextBox exe = new TextBox();
        private readonly TextBox config = new TextBox();
        private readonly TextBox configPassword = new TextBox { UseSystemPasswordChar = true };
        private readonly ComboBox kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox accounts = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox links = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckBox remember = new CheckBox { Text = "Udržovat přihlášení (heslo šifrované pomocí Windows DPAPI pro tento účet)", AutoSize = true };
        private readonly Label status = new Label { AutoSize = true, ForeColor = Ui.Ink }, note = new Label { AutoSize = true, MaximumSize = new Size(610, 0) };
        private readonly TableLayoutPanel layout;
        private readonly Button connect;
        /// <summary>
        /// storages and shared hold the items behind the accounts and links combo boxes in the same
        /// order, so a combo SelectedIndex indexes straight into these lists.
        /// </summary>
        private List<CloudStorage> storages = new List<CloudStorage>();
        private List<SharedLink> shared = new List<SharedLink>();
        /// <summary>
        /// Set only at the end of a successful Save; stays null if the dialog is cancelled or Save
        /// throws.
        /// </summary>
        public Destination Result;

        public TargetDialog(Destination target) {
            original = Json.Clone(target); working = Json.Clone(target);
            Text = "Připojení a cílová složka · DravoNia"; Size = new Size(920, 720); MinimumSize = new Size(840, 390); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10);
            Icon = Ui.Logo;
            layout = DialogLayout.Create(this);

            kind.Items.AddRange(new object[] { "DravoNia – připojené úložiště", "Sdílený odkaz přes DravoNia", "Místní / síťová složka", "Vlastní remote přes rclone" });
            name.AccessibleDescription = "Vlastní orientační označení, například OneDrive – projekty. Skutečnou složku vyberete níže.";
            DialogLayout.Row(layout, "Označení cíle", name);
            DialogLayout.Row(layout, "Typ cíle", kind);
            DialogLayout.Row(layout, "DravoNia", server);
            DialogLayout.Row(layout, "Uživatel / e-mail", login);
            DialogLayout.Row(layout, "Heslo", password);
            connect = Ui.Button("Přihlásit / obnovit účty", async () => await Connect());
            DialogLayout.Row(layout, "", remember);
            DialogLayout.Row(layout, "", connect);
            DialogLayout.Row(layout, "Účet úložiště", accounts, Ui.Button("Správa účtů na webu", () => Process.Start(CloudClient.ValidateOrigin(server.Text).AbsoluteUri)));
            DialogLayout.Row(layout, "Cílová složka", root, Ui.Button("Vybrat složku…", async () => await ChooseFolder()));
            DialogLayout.Row(layout, "Přijatý HTTPS odkaz", linkUrl, Ui.Button("Připojit / ověřit odkaz", async () => await ConnectLink()));
            DialogLayout.Row(layout, "Připojené odkazy", links, Ui.Button("Použít tento odkaz", async () => await SelectLink()));
            DialogLayout.Row(layout, "rclone.exe", exe, Ui.Button("Vybrat…", () => Pick(exe, "EXE|*.exe")));
            DialogLayout.Row(layout, "Šifrovaná rclone konfigurace", config, Ui.Button("Vybrat…", () => Pick(config, "Konfigurace|*.conf|Všechny soubory|*.*")));
            DialogLayout.Row(layout, "Heslo rclone konfigurace", configPassword);
            DialogLayout.Row(layout, "", status);
            DialogLayout.Row(layout, "", note);
            DialogLayout.Finish(this, layout, Save);

            // The root box shows the readable DisplayPath when one exists, otherwise the raw Root
            // value.
            name.Text = target.Name; server.Text = target.ServerUrl; login.Text = target.LoginName; root.Text = string.IsNullOrEmpty(target.DisplayPath) ? target.Root : target.DisplayPath; exe.Text = target.RcloneExe; config.Text = target.ConfigFile;
            remember.Checked = !string.IsNullOrEmpty(target.ProtectedLoginPassword);
            // Maps Kind onto the item order added above, so the two must stay aligned; any Kind
            // other than cloud, shared or local, including empty, opens as the rclone entry (index
            // 3).
            kind.SelectedIndex = target.Kind == "cloud" ? 0 : target.Kind == "shared" ? 1 : target.Kind == "local" ? 2 : 3;
            kind.SelectedIndexChanged += (_, __) => Toggle();
            Toggle();
            // A stored session makes the dialog reconnect as soon as it is shown, refreshing the
            // account and link lists without typing a password.
            if (!string.IsNullOrEmpty(target.ProtectedSession)) Shown += async (_, __) => await Connect();
            // Placeholder entry so a saved account is visible before connecting; Connect clears
            // and replaces it with live items.
            if (!string.IsNullOrEmpty(target.CloudAccountId)) accounts.Items.Add(target.CloudAccountName + " [" + target.CloudAccountId + "]");
        }
        private void Toggle() {
            // Index 0 (cloud) and 1 (shared) count as remote; index 2 (local) shows only the
            // common rows.
            bool remote = kind.SelectedIndex < 2, sharedLink = kind.SelectedIndex == 1, rcloneRow = kind.SelectedIndex == 3;
            server.Enabled = login.Enabled = password.Enabled = remember.Enabled = accounts.Enabled = remote; ShowRow(server, remote); ShowRow(login, remote); ShowRow(password, remote); ShowRow(remember, remote); ShowRow(connect, remote); ShowRow(accounts, remote);
            // For remote kinds the root is read-only because it is filled from the folder and link
            // dialogs rather than typed.
            root.ReadOnly = remote; linkUrl.Enabled = links.Enabled = sharedLink; ShowRow(linkUrl, sharedLink); ShowRow(links, sharedLink);
            exe.Enabled = config.Enabled = configPassword.Enabled = rcloneRow; ShowRow(exe, rcloneRow); ShowRow(config, rcloneRow); ShowRow(configPassword, rcloneRow);
            note.Text = sharedLink ? "Odkaz musí potvrdit právo zápisu připojeného účtu. U Dropboxu použijte přijatou sdílenou složku s oprávněním editor; veřejný odkaz ani file-request nestačí. Test ponechá malý soubor v _connection-tests." : remote ? "Připojujete svůj existující DravoNia a jeho účty. Přihlášení patří pouze do soukromého profilu Windows. Cíl s historií nelze přesunout na jiný účet; pro nové umístění přidejte nový cíl." : rcloneRow ? "rclone není přibalený. Použijte vlastní pojmenovaný remote a šifrovanou konfiguraci. Přímé napojení DravoNiau rclone nevyžaduje." : "Potvrzujeme ověřenou místní kopii. U složky spravované jinou synchronizační aplikací to nepotvrzuje dokončení vzdáleného uploadu.";
            Height = sharedLink ? 780 : remote ? 650 : rcloneRow ? 570 : 420;
            // The prefix is added after the kind-specific text is chosen, so every kind gets it.
            note.Text = "Označení cíle je tvoje vlastní pojmenování; skutečnou složku určuje výběr níže. " + note.Text;
            status.Text = remote ? "Přihlaste se, vyberte účet a konkrétní složku. Pravidla se tím sama nezapínají." : rcloneRow ? "Použijte existující šifrovaný rclone remote. Přímé napojení DravoNiau rclone nevyžaduje." : "Vyberte existující cílovou složku; lokální kopie není potvrzená vzdálená záloha.";
        }
        private void ShowRow(Control control, bool visible) {
            // Hides or shows every control in the row of the given control, including its label
            // and side button. A hidden row is collapsed to absolute height 0, so no blank gap
            // remains.
            int row = layout.GetRow(control);
            foreach (Control child in layout.Controls) if (layout.GetRow(child) == row) child.Visible = visible;
            layout.RowStyles[row].SizeType = visible ? SizeType.AutoSize : SizeType.Absolute; layout.RowStyles[row].Height = visible ? 1 : 0;
        }
        private CloudClient Client() {
            // GetLeftPart(Authority) reduces the address to scheme, host and port, so a trailing
            // path or slash does not count as a different server.
            string origin = CloudClient.ValidateOrigin(server.Text.Trim()).GetLeftPart(UriPartial.Authority);
            // When the origin differs from the stored one, the session, saved password, account,
            // root and link are cleared, so state tied to the old server is not sent to the new
            // one.
            if (origin != working.ServerUrl) { working.ProtectedSession = ""; working.ProtectedLoginPassword = ""; working.CloudAccountId = ""; working.Root = ""; working.SharedLinkId = ""; } working.ServerUrl = origin;
            return new CloudClient(working);
        }        private async Task Connect() { try {
            status.Text = "Ověřuji přihlášení a připojené účty…";
            var c = Client(); string user = login.Text.Trim(), secret = password.Text; bool keep = remember.Checked;
            // Runs off the UI thread; Login is called only when a password was typed, otherwise Me
            // relies on the existing session.
            CloudMe me = await Task.Run(() => { if (secret.Length > 0) c.Login(user, secret, keep); return c.Me(); });
            // The password box is cleared only after the calls succeed; an exception skips this
            // and keeps the text. The read-only check applies only to the cloud kind.
            password.Clear(); if (!me.canWrite && kind.SelectedIndex == 0) throw new IOException("Tento účet má v DravoNiau pouze oprávnění ke čtení; spravované zálohy vyžadují zápis.");
            // Only connected storages are listed. If the saved account id is not found, FindIndex
            // gives -1 and Math.Max selects the first item; with no storages the selection is -1.
            storages = (me.storages ?? new List<CloudStorage>()).Where(x => x.connected || x.status == "connected").ToList(); accounts.Items.Clear(); accounts.Items.AddRange(storages.Select(x => (object)(x.name + " · " + x.providerName)).ToArray()); accounts.SelectedIndex = storages.Count == 0 ? -1 : Math.Max(0, storages.FindIndex(x => x.id == working.CloudAccountId));
            var sharedLinks = await Task.Run(() => c.Read<SharedLinks>("/api/linked-drive"));
            // With no links the list stays empty and unselected; otherwise the saved link is
            // reselected, falling back to the first.
            shared = sharedLinks.links; links.Items.Clear(); links.Items.AddRange(shared.Select(x => (object)(x.name + " · " + x.provider)).ToArray()); if (shared.Count > 0) links.SelectedIndex = Math.Max(0, shared.FindIndex(x => x.id == working.SharedLinkId));
            status.Text = "Přihlášení potvrzeno. Vyberte účet a složku; právo zápisu odkazu se ověří samostatně.";
        } catch (Exception e) { status.Text = e.Message; Ui.Error(e); } }
        private async Task ChooseFolder() { try {
            // Local and rclone kinds use the Windows folder picker. For the shared kind, a
            // verified link is chosen first and its folder is picked in SharedFolderDialog. For
            // cloud, the file list is loaded off the UI thread and passed to CloudFolderDialog. In
            // both hosted cases the folder id goes to Root and its name to DisplayPath.
            if (kind.SelectedIndex >= 2)
                using (var picker = new FolderBrowserDialog()) { if (picker.ShowDialog(this) == DialogResult.OK) root.Text = picker.SelectedPath; }
            else { var c = Client(); if (kind.SelectedIndex == 1) { await SelectLink(); if (!string.IsNullOrEmpty(working.SharedLinkId)) using (var shareDialog = new SharedFolderDialog(working)) { if (shareDialog.ShowDialog(this) == DialogResult.OK) { working.Root = shareDialog.FolderId; working.DisplayPath = shareDialog.FolderName; root.Text = shareDialog.FolderName; } } return; } List<CloudFile> files = await Task.Run(() => c.Files()); using (var dialog = new CloudFolderDialog(c, files)) { if (dialog.ShowDialog(this) == DialogResult.OK) { working.Root = dialog.FolderId; working.DisplayPath = dialog.FolderName; root.Text = dialog.FolderName; } } }
        } catch (Exception e) { Ui.Error(e); } }
        private async Task ConnectLink() { try {
            if (kind.SelectedIndex != 1) throw new IOException("Nejdřív vyberte typ Sdílený odkaz přes DravoNia.");
            // The account id comes from storages by index and is empty when nothing valid is
            // selected.
            var c = Client(); string account = accounts.SelectedIndex >= 0 && accounts.SelectedIndex < storages.Count ? storages[accounts.SelectedIndex].id : "", url = linkUrl.Text.Trim();
            // Any URL containing /request/, in any letter case, is refused before the server is
            // called.
            if (url.IndexOf("/request/", StringComparison.OrdinalIgnoreCase) >= 0) throw new IOException("Dropbox file-request není sdílená složka pro zálohy s ověřením a obnovou. Použijte přijatou sdílenou složku s oprávněním editor.");
            var response = await Task.Run(() => c.Call("/api/linked-drive", new { url, account }, "POST"));
            // The response is re-encoded and decoded to read it as a SharedLink. RequireWrite must
            // succeed before the root box and status report the link as usable.
            var item = Json.Decode<SharedLink>(Json.Encode(response)); working.SharedLinkId = item.id; working.Root = item.folder; working.DisplayPath = item.name; await Task.Run(() => new SharedTransport(working).RequireWrite()); root.Text = item.name; status.Text = "Odkaz potvrzuje skutečné právo zápisu. Cíl lze uložit.";
            // Reloads the link list and selects the newly added link; if it is not listed,
            // FindIndex gives -1 and the selection is cleared.
            SharedLinks refreshed = await Task.Run(() => c.Read<SharedLinks>("/api/linked-drive")); shared = refreshed.links; links.Items.Clear(); links.Items.AddRange(shared.Select(x => (object)(x.name + " · " + x.provider)).ToArray()); links.SelectedIndex = shared.FindIndex(x => x.id == item.id);
        } catch (Exception e) { status.Text = e.Message; Ui.Error(e); } }
        private async Task SelectLink() { try {
            if (links.SelectedIndex < 0 || links.SelectedIndex >= shared.Count) throw new IOException("Nejdřív obnovte připojení a vyberte připojený odkaz.");
            // Copies the selected link into working, then confirms write access; if RequireWrite
            // throws, the catch shows its message instead of the success text.
            var item = shared[links.SelectedIndex]; working.SharedLinkId = item.id; working.Root = item.folder; working.DisplayPath = item.name; await Task.Run(() => new SharedTransport(working).RequireWrite()); root.Text = item.name; status.Text = "Sdílená složka potvrzuje právo zápisu.";
        } catch (Exception e) { status.Text = e.Message; Ui.Error(e); } }
        private void Pick(TextBox field, string filter) { using (var dialog = new OpenFileDialog { Filter = filter }) if (dialog.ShowDialog(this) == DialogResult.OK) field.Text = dialog.FileName; }
        /// <summary>
        /// Any exception thrown here leaves Result unset and DialogResult unchanged.
        /// </summary>
        private void Save() {
            working.Name = name.Text.Trim();
            working.Kind = kind.SelectedIndex == 0 ? "cloud" : kind.SelectedIndex == 1 ? "shared" : kind.SelectedIndex == 2 ? "local" : "rclone";
            if (kind.SelectedIndex < 2) {
                // Called only for its side effect of normalizing ServerUrl and clearing
                // server-bound fields if the address was edited.
                Client();
                // Without a valid account selection the previously saved account id and name are
                // kept. Shared links are rechecked for write access on every save.
                if (accounts.SelectedIndex >= 0 && accounts.SelectedIndex < storages.Count) { working.CloudAccountId = storages[accounts.SelectedIndex].id; working.CloudAccountName = storages[accounts.SelectedIndex].name; } if (working.Kind == "shared") new SharedTransport(working).RequireWrite();
            }
            else {
                // For local and rclone kinds the typed text is the path itself, so Root and
                // DisplayPath are the same.
                working.Root = root.Text.Trim(); working.DisplayPath = working.Root; working.RcloneExe = exe.Text.Trim(); working.ConfigFile = config.Text.Trim();
                // An empty box keeps the previously stored config password; only new input is
                // protected and replaces it.
                if (configPassword.Text.Length > 0) working.ProtectedPassword = Safety.Protect(configPassword.Text);
            }
            // Validates a settings object containing just this target, using a fresh GUID-named
            // temp path so concurrent runs do not collide.
            Settings candidate = new Settings(); candidate.Targets.Add(working); Safety.Validate(candidate, Path.Combine(Path.GetTempPath(), "DravoNia-validation-" + Guid.NewGuid().ToString("N")));
            if (working.Kind == "local" && !Directory.Exists(working.Root)) throw new IOException("Vyberte existující složku.");
            // Any difference in the serialized target, even a new protected password, clears the
            // last test time and root, so the changed target counts as untested.
            if (Json.Encode(original) != Json.Encode(working)) { working.LastTestUtc = ""; working.LastTestRoot = ""; }
            Result = Json.Clone(working); DialogResult = DialogResult.OK;
        }
    }
}
