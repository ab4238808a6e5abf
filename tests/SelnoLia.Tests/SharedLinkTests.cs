/*
 * Tests storage through a shared link: the TestServer's admin endpoint shares a folder with a
 * given permission, the program's own CloudClient connects that link, and a Destination of kind
 * shared, rooted at the linked folder, is then used by the target dialog, the backup Engine,
 * restore and SharedTransport directly. Linked builds such a destination, and Profile wraps it in
 * a Store with one hourly backup job, so the job tests run the real Engine against the server.
 * xUnit makes a new instance for each test, so Dispose runs Clean after every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static SelnoLia.Tests.TestWindows;
namespace SelnoLia.Tests {
    // Jobs 4, 6 and 8 for storage through a shared link, against the stand-in's linked drive (stubs/DravoNiaServer/LinkedDrive.cs).
    public class SharedLinkTests : IDisposable {
        public void Dispose() { Clean(); }
        /// <summary>The owner elsewhere shares a folder through the stand-in's admin path; returns the link URL.</summary>
        static string Share(TestServer server, string name, string permission) {
            // Posts name and permission as JSON and reads the url field of the reply; the UTF-8
            // encoding keeps folder names with diacritics intact.
            using (var web = new WebClient { Encoding = Encoding.UTF8 }) { web.Headers[HttpRequestHeader.ContentType] = "application/json"; return Json.Decode<Dictionary<string,object>>(web.UploadString(server.Url + "/admin/share", Json.Encode(new { name, permission })))["url"].ToString(); }
        }
        /// <summary>A shared target of a link connected through the program's own client, its root the link's folder.</summary>
        Destination Linked(TestServer server, string permission = "editor") {
            // Starts from a signed-in destination and turns it into a shared target before the
            // link is connected.
            var d = server.SignedIn(); d.Kind = "shared"; d.Name = "Sdílené";
            // The reply is encoded and decoded again to turn the client's generic result into a
            // SharedLink; the folder shared here is always Projekty.
            var link = Json.Decode<SharedLink>(Json.Encode(new CloudClient(d).Call("/api/linked-drive", new { url = Share(server, "Projekty", permission), account = "" }, "POST")));
            // The link id and its folder become the target's identity and root, and each target
            // gets its own session folder.
            d.SharedLinkId = link.id; d.Root = link.folder; d.SessionDirectory = NewDir("sessions"); return d;
        }
        /// <summary>
        /// Takes the first button with this text anywhere in the form's control tree; PerformClick
        /// runs its Click handler as a user click would.
        /// </summary>
        static void Click(Form f, string text) { ((Button)All(f).First(c => c is Button && c.Text == text)).PerformClick(); }


        [Fact]
        public void Job4_SharedLinkIsConnectedPickedGivenANewFolderAndVerified() {
            using (var server = new TestServer()) {
                var d = server.SignedIn(); d.Kind = "shared"; d.Name = "Sdílené projekty";
                using (var dialog = new TargetDialog(d)) {
                    // Reading Handle creates the dialog's window without showing it, before its
                    // private controls are read and its methods run.
                    var h = dialog.Handle; var status = Private<Label>(dialog, "status"); var url = Private<TextBox>(dialog, "linkUrl"); var links = Private<ComboBox>(dialog, "links");
                    // A destination of kind shared opens the dialog with the second kind entry
                    // selected.
                    Assert.Equal(1, Private<ComboBox>(dialog, "kind").SelectedIndex);
                    url.Text = Share(server, "Jen ke čtení", "reader");
                    // A reader link yields exactly one message, about read-only access, and the
                    // status label shows the same text.
                    Assert.Contains("pouze ke čtení", Assert.Single(Run(dialog, "ConnectLink"))); Assert.Contains("pouze ke čtení", status.Text);
                    url.Text = Share(server, "Odevzdávárna", "request");
                    // A request-only link is refused as well, with a message naming file-request.
                    Assert.Contains("file-request", Assert.Single(Run(dialog, "ConnectLink")));
                    url.Text = Share(server, "Projekty", "editor");
                    // An editor link connects without any message, and the status then reports
                    // write access.
                    Assert.Empty(Run(dialog, "ConnectLink")); Assert.Contains("právo zápisu", status.Text);
                    Assert.Empty(Run(dialog, "Connect"));
                    // The list holds the reader and editor links but not the request link; it is
                    // sorted here because the test does not depend on the dialog's order.
                    Assert.Equal(new[] { "Jen ke čtení · DravoNia", "Projekty · DravoNia" }, links.Items.Cast<string>().OrderBy(x => x));
                    links.SelectedIndex = links.Items.IndexOf("Projekty · DravoNia");
                    Func<Form,bool> folders = f => f is SharedFolderDialog;
                    // Each pair is a form test and an action for the next matching modal: start a
                    // new folder, name and save it, open it from the list, then use it as the
                    // root.
                    Assert.Empty(Run(dialog, "ChooseFolder",
                        (folders, f => Click(f, "Nová složka")),
                        (f => f.Text == "Nová složka", f => { All(f).OfType<TextBox>().Single().Text = "Zálohy PC"; Click(f, "Uložit"); }),
                        (folders, f => { var list = All(f).OfType<ListBox>().Single(); list.SelectedIndex = list.Items.IndexOf("Zálohy PC"); Click(f, "Otevřít"); }),
                        (folders, f => Click(f, "Použít tuto složku"))));
                    Assert.Equal("Zálohy PC", Private<TextBox>(dialog, "root").Text);
                    // Save is private and is invoked by reflection; it fills dialog.Result.
                    dialog.GetType().GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, null);
                    var target = dialog.Result; Assert.Equal("shared", target.Kind);
                    // A fresh SharedTransport lists the new root as empty and open to uploads.
                    var root = new SharedTransport(target).Listing(target.Root);
                    Assert.Equal("Zálohy PC", root.folder.name); Assert.True(root.canUpload); Assert.Empty(root.items);
                    // The connection test leaves its probe folder in the root, and that folder is
                    // the only item listed afterwards.
                    Transports.Test(target, NewDir("probes"));
                    Assert.Equal("_connection-tests", Assert.Single(new SharedTransport(target).Listing(target.Root).items).name);
                }
            }
        }

        /// <summary>A profile with one backup job of `source` to the shared target `d`.</summary>
        Store Profile(Destination d, string source) {
            // Running is switched on and the job targets only the shared destination, so engine
            // ticks back up to it.
            var store = new Store(NewDir("profile")); var s = store.GetSettings(); s.Running = true; s.Targets.Add(d);
            s.Jobs.Add(new BackupJob { Name = "Dokumenty", Source = source, Mode = "interval", IntervalSeconds = 3600, TargetIds = new List<string> { d.Id } }); store.SaveSettings(s); return store;
        }
        /// <summary>
        /// Saves a new Running flag; Job6 uses it to stop a run in the middle.
        /// </summary>
        static void Running(Store store, bool running) { var s = store.GetSettings(); s.Running = running; store.SaveSettings(s); }
        /// <summary>
        /// Seeding Random with the length makes the file's content the same for any given size.
        /// </summary>
        string Source(int length) { var dir = NewDir("source"); var bytes = new byte[length]; new Random(length).NextBytes(bytes); File.WriteAllBytes(Path.Combine(dir, "zpráva.bin"), bytes); return dir; }

        [Fact]
        public void Job6_BackupRunDeliversToSharedLinkAndResumesFromItsReceipt() {
            using (var server = new TestServer(1024)) {
                var source = Source(10 * 1024 + 7); var store = Profile(Linked(server), source); var t0 = DateTime.UtcNow;
                // The first time a backup item reports progress, Running is switched off once, so
                // that tick is cancelled mid-upload.
                bool paused = false; store.Activity.Changed += item => { if (item.Kind == "backup" && item.Done > 0 && !paused) { paused = true; Running(store, false); } };
                using (var engine = new Engine(store)) {
                    engine.Tick(t0);
                    Assert.Throws<OperationCanceledException>(() => engine.Tick(t0.AddSeconds(10)));
                    // Exactly one receipt exists under native-sessions; its Id is kept to check
                    // that the resumed run reuses it.
                    var receipt = Directory.GetFiles(Path.Combine(store.Root, "native-sessions"), "*.json").Single(); var first = Json.Decode<NativeReceipt>(File.ReadAllText(receipt));
                    Assert.Equal("Pending", store.Versions().Single().Status);
                    // With Running back on, the next tick finishes the same version instead of
                    // starting another: there is still one version, now Complete.
                    Running(store, true); engine.Tick(t0.AddSeconds(20));
                    var r = store.Versions().Single(); Assert.Equal("Complete", r.Status);
                    Assert.Equal(first.Id, Json.Decode<NativeReceipt>(File.ReadAllText(receipt)).Id);
                    var shared = new SharedTransport(store.Resolve(r.Target)); var manifest = Path.Combine(NewDir("manifest"), "version.json");
                    // The manifest stored next to the object carries the same SHA-256 as the local
                    // version record.
                    shared.Get(Engine.ManifestPath(r.ObjectPath), manifest, () => false, null);
                    Assert.Equal(r.Sha256, Json.Decode<PortableVersion>(File.ReadAllText(manifest)).Sha256);
                    // Once the upload is complete, no local payload copy remains for the version.
                    Assert.False(File.Exists(store.Payload(r)));
                }
            }
        }

        [Fact]
        public void Job8_VersionIsRestoredFromSharedLinkAsNewFile() {
            using (var server = new TestServer(1024)) {
                var source = Source(3000); var store = Profile(Linked(server), source); var t0 = DateTime.UtcNow;
                using (var engine = new Engine(store)) { engine.Tick(t0); engine.Tick(t0.AddSeconds(10)); }
                var r = store.Versions().Single(); Assert.Equal("Complete", r.Status);
                // Overwriting the source shows that restore reads the stored version, not the
                // local file.
                File.WriteAllText(Path.Combine(source, "zpráva.bin"), "přepsáno");
                var restored = Path.Combine(NewDir("restore"), "zpráva (obnoveno).bin");
                Engine.Restore(store, r, restored);
                // The restored file must hash to the version's SHA-256, and its write time may
                // differ from the recorded source time by at most 9 ticks either way.
                Assert.Equal(r.Sha256, Safety.Hash(restored)); Assert.InRange(File.GetLastWriteTimeUtc(restored).Ticks - r.SourceWriteTicks, -9, 9);
                // Restoring onto a file that already exists throws instead of overwriting it.
                Assert.Throws<IOException>(() => Engine.Restore(store, r, restored));
            }
        }

        /// <summary>
        /// Writes the text to a new temporary file and uploads it to the relative path; when no
        /// cancel function is given it never cancels.
        /// </summary>
        void Put(SharedTransport t, string text, string relative, Func<bool> cancel = null) {
            var file = Path.Combine(NewDir("put"), "f.txt"); File.WriteAllText(file, text); t.Put(file, relative, cancel ?? (() => false), null);
        }

        [Fact]
        public void ListingJoinsPagesAndNestedPathsResolve() {
            using (var server = new TestServer()) {
                var d = Linked(server); var t = new SharedTransport(d);
                // Seven uploads into a two-level relative path create both folders on the way.
                for (int i = 0; i < 7; i++) Put(t, "obsah " + i, "sada/vnořená/f" + i + ".txt");
                // The root lists only sada, and sada only its subfolder, whose listing must return
                // all seven files.
                var sada = t.Listing(t.Listing(d.Root).items.Single().id);
                Assert.Equal(7, t.Listing(Assert.Single(sada.items).id).items.Count);
                // Get takes the nested relative path directly and returns the content that was put
                // there.
                var back = Path.Combine(NewDir("get"), "f6.txt"); t.Get("sada/vnořená/f6.txt", back, () => false, null); Assert.Equal("obsah 6", File.ReadAllText(back));
                // A missing file fails with an IOException whose message contains "není dostupná".
                Assert.Contains("není dostupná", Assert.Throws<IOException>(() => t.Get("sada/chybí.txt", back + "x", () => false, null)).Message);
            }
        }

        [Fact]
        public void ExistingVersionIsKeptAndReceiptMustMatchItsSnapshot() {
            using (var server = new TestServer(4)) {
                var t = new SharedTransport(Linked(server));
                Put(t, "první verze", "v/a.txt");
                // Uploading the same content again to the same path succeeds and keeps the
                // existing version.
                Put(t, "první verze", "v/a.txt");
                // Different content at a path that already holds a version is refused.
                Assert.Contains("jiná data", Assert.Throws<IOException>(() => Put(t, "jiný obsah", "v/a.txt")).Message);
                // The cancel function returns false on its first two calls and true from the
                // third, so the upload of v/b.txt stops partway.
                int calls = 0; Assert.Throws<OperationCanceledException>(() => Put(t, "přerušená verze", "v/b.txt", () => calls++ > 1));
                // A later upload of different content to v/b.txt fails because it does not match
                // the snapshot of the interrupted upload.
                Assert.Contains("neodpovídá původnímu snímku", Assert.Throws<IOException>(() => Put(t, "jiná přerušená", "v/b.txt")).Message);
            }
        }

        [Fact]
        public void ReadOnlyLinkIsRefusedAsFolder() {
            using (var server = new TestServer()) {
                // With a reader link, the folder dialog throws IOException when the folder is
                // taken as the target.
                var d = Linked(server, "reader");
                using (var dialog = new SharedFolderDialog(d)) Assert.Throws<IOException>(() => Press(dialog, "Použít tuto složku"));
            }
        }
    }
}
