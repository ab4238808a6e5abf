/*
 * Tests how the desktop service shares transfer state with the web through the server. Browser
 * starts uploads as the web page does and then stops sending; a ServiceCoordinator over a Store
 * profile polls the server's activity, mirrors solo and pause policy, and finishes stalled web
 * uploads from registered local source folders. Round is one turn of the coordinator's loops and
 * returns only when no upload is active, so assertions after it see settled state. Other tests
 * cover revisions and limits of the transfer policy through TransferControlsDialog, the activity
 * reported for a sync rule, and which rows get a solo key. Rows of service uploads are found by
 * the id "service:", server URL, ":upload:", file id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static SelnoLia.Tests.TestWindows;
namespace SelnoLia.Tests {
    public class SharedTransfersTests {
        /// <summary>
        /// Writes size random bytes from a fixed seed to root/relative, creating folders as needed,
        /// so each file's content is the same on every run.
        /// </summary>
        static string Source(string root, string relative, int size, int seed) { var path = Path.Combine(root, relative); Directory.CreateDirectory(Path.GetDirectoryName(path)); var b = new byte[size]; new Random(seed).NextBytes(b); File.WriteAllBytes(path, b); return path; }
        /// <summary>A desktop profile with a signed-in DravoNia target and web-upload resume switched on.</summary>
        static Store Profile(TestServer server, out Destination cloud) { var store = new Store(NewDir("profil")); cloud = server.WithRoot("Zálohy"); var s = store.GetSettings(); s.Targets.Add(cloud); s.ResumeWebUploads = true; store.SaveSettings(s); return store; }
        /// <summary>
        /// Registers local as the folder whose files may finish uploads in the given cloud folder,
        /// and saves at once so the coordinator sees it on its next round.
        /// </summary>
        static void AddSource(Store store, Destination cloud, string folder, string local) { var s = store.GetSettings(); s.WebUploadRoots.Add(new WebUploadRoot { TargetId = cloud.Id, CloudFolderId = folder, LocalFolder = local }); store.SaveSettings(s); }
        /// <summary>
        /// Reads the server's current transfer policy as the given client sees it.
        /// </summary>
        static TransferPolicyState Policy(CloudClient api) { return api.Read<TransferPolicyState>("/api/transfer-policy"); }
        /// <summary>
        /// Row searches TransferPresentation's combined list, while Local below searches only the
        /// store's own activity snapshot; both use the same id, and Single fails if the row is
        /// missing or repeated.
        /// </summary>
        static TransferActivity Row(Store store, TestServer server, string fileId) { return TransferPresentation.Rows(store).Single(r => r.Id == "service:" + server.Url + ":upload:" + fileId); }
        static TransferActivity Local(Store store, TestServer server, string fileId) { return store.Activity.Snapshot().Single(r => r.Id == "service:" + server.Url + ":upload:" + fileId); }
        /// <summary>
        /// The chunk numbers the server holds for an upload, read from the chunks field of the
        /// status reply.
        /// </summary>
        static HashSet<int> Chunks(CloudClient api, string id) { return CloudTransport.Numbers(api.Call("/api/upload/" + id + "/status", null, "GET"), "chunks"); }
        static bool Ready(CloudClient api, string id) { return api.Files().Single(f => f.id == id).ready; }
        /// <summary>One turn of the desktop's two loops: report and read the shared activity, recover if asked, start the next upload, wait for it.</summary>
        static void Round(ServiceCoordinator c) { c.Poll(); c.CheckRecovery(); c.WorkOnce(); Until(() => c.ActiveUploads == 0, "konec uploadu"); }

        /// <summary>The browser: its own session and client id. It begins an upload as the web page does (the quick fingerprint of
        /// the file, some chunks sent) and reports it as its service activity; then it stops sending, so the upload stalls.</summary>
        sealed class Browser {
            /// <summary>
            /// Id serves as this browser's client and device id; activity keeps every upload Begin
            /// has started, and the whole list is posted on each Begin.
            /// </summary>
            public readonly CloudClient Api; public readonly string Id = Guid.NewGuid().ToString("N"); readonly TestServer server; readonly List<object> activity = new List<object>();
            /// <summary>
            /// Its own signed-in CloudClient makes it a session separate from the desktop's.
            /// </summary>
            public Browser(TestServer value) { server = value; Api = new CloudClient(server.SignedIn()); }
            public string Begin(string local, string parent, int chunks, bool live = false) {
                // The fingerprint comes from the coordinator's own function over content and write
                // time, so the desktop can match its local file to this upload later.
                string fingerprint; using (var s = File.OpenRead(local)) fingerprint = ServiceCoordinator.Fingerprint(s, File.GetLastWriteTimeUtc(local));
                var bytes = File.ReadAllBytes(local); var name = Path.GetFileName(local);
                // The upload is created with quick verification and the file's size, and the id in
                // the reply names it from then on.
                var id = CloudClient.Text(Api.Call("/api/upload", new { name, parent_id = parent, accountId = server.StorageId, size = bytes.Length, fingerprint, verificationMode = "quick" }, "POST"), "id");
                // Sends only the first chunks chunks, each the ChunkSize bytes at its offset in
                // the file; the rest stays missing, which is what makes the upload stall.
                for (int i = 0; i < chunks; i++) Api.Part(id, i, bytes.Skip(i * server.ChunkSize).Take(server.ChunkSize).ToArray());
                // live reports Active with a phase saying the browser is uploading; otherwise
                // Waiting with a phase saying it stopped sending.
                activity.Add(new { localId = "upload:" + id, kind = "upload", fileId = id, name, status = live ? "Active" : "Waiting", phase = live ? "Nahrává prohlížeč" : "Prohlížeč přestal odesílat" });
                Api.Call("/api/service-activity", new { deviceId = Id, deviceName = "Prohlížeč", app = "web", activity }, "POST");
                return id;
            }
        }

        [Fact]
        public void Job11_SoloOnAWebUploadAndOffRecoveryFromDesktopAndWebAndItsShareLink() {
            using (var server = new TestServer()) {
                Destination cloud; var store = Profile(server, out cloud); var web = new Browser(server);
                var folder = web.Api.CreateFolder("", "Z webu"); var src = NewDir("zdroj");
                var x = Source(src, "střih.mov", 70000, 1); var y = Source(src, "zvuk.wav", 70000, 2);
                // X gets two chunks sent and Y one.
                string X = web.Begin(x, folder, 2), Y = web.Begin(y, folder, 1);
                using (var c = new ServiceCoordinator(store)) {
                    // One poll brings the browser's reported uploads into the store's rows.
                    c.Poll();
                    // A web upload's solo key is "upload:" followed by its file id.
                    var key = SharedTransferControls.SoloKey(Row(store, server, X)); Assert.Equal("upload:" + X, key);
                    // The test waits until the store holds the key; by then the server's policy
                    // lists it too.
                    SharedTransferControls.ToggleSolo(store, key); Until(() => store.GetSettings().TransferSolo.Contains(key), "Solo zapnuto");
                    Assert.Equal(new[] { key }, Policy(web.Api).solo);
                    // With X on solo, Y's row shows the solo wait phase, while X stays Waiting
                    // because its browser stopped sending.
                    Assert.Equal("Ceka na Solo", Row(store, server, Y).Phase); Assert.Equal("Waiting", Row(store, server, X).Status);
                    SharedTransferControls.ToggleSolo(store, key); Until(() => store.GetSettings().TransferSolo.Count == 0, "Solo vypnuto");
                    Assert.Empty(Policy(web.Api).solo); Assert.Equal("Waiting", Row(store, server, Y).Status);
                    // Solo switched on in the browser reaches the desktop; the panel's Solo button clears it for everyone
                    web.Api.Call("/api/transfer-policy", new { revision = Policy(web.Api).revision, clientId = web.Id, soloToggle = "upload:" + Y }, "POST");
                    // A solo set through the web reaches the store on the next poll.
                    c.Poll(); Assert.Equal(new[] { "upload:" + Y }, store.GetSettings().TransferSolo);
                    // ClearSolo empties the list both in the store and on the server.
                    SharedTransferControls.ClearSolo(store); Until(() => store.GetSettings().TransferSolo.Count == 0, "Solo zrušeno"); Assert.Empty(Policy(web.Api).solo);

                    // The share link of the web upload, through the transfer list's share action (TransferSharing.Show → TransferShareDialog)
                    string url = null;
                    // The share action runs as a modal flow; the dialog is answered once its link
                    // box has filled, and its text is kept before closing.
                    Modal(null, () => { TransferSharing.Show(store, null, Row(store, server, X).Id); return Task.CompletedTask; },
                        (f => f is TransferShareDialog && Private<TextBox>(f, "link").Text != "", f => { url = Private<TextBox>(f, "link").Text; f.Close(); }));
                    // The link shown must be the same one the server's share endpoint returns for
                    // that file.
                    Assert.Equal(CloudClient.Text(web.Api.Call("/api/files/" + X + "/share", new { }, "POST"), "url"), url);

                    // Sources registered but not reachable yet: both uploads wait for the automatic retry
                    AddSource(store, cloud, folder, src); File.Move(x, x + ".pryč"); File.Move(y, y + ".pryč");
                    // After two rounds Y waits for its file, with the not-yet-available phase.
                    Round(c); Round(c); Assert.Equal("Původní soubor zatím není dostupný.", Local(store, server, Y).Phase);
                    // Putting X's file back is not enough for X to finish in the next round; it
                    // waits for the automatic retry.
                    File.Move(x + ".pryč", x); Round(c); Assert.False(Ready(web.Api, X));
                    // Obnovit zaseknuté přenosy on the desktop: the waiting upload goes on at once
                    store.RequestTransferRecovery(); Round(c); Assert.True(Ready(web.Api, X));
                    Assert.Contains("Obnovuji čekající přenosy", File.ReadAllText(Path.Combine(store.Root, "events.log")));
                    Round(c); Assert.Equal("Původní soubor zatím není dostupný.", Local(store, server, Y).Phase);
                    // Y is put back too, and once more one round alone does not finish it.
                    File.Move(y + ".pryč", y); Round(c); Assert.False(Ready(web.Api, Y));
                    // … and a recovery requested from the web does the same
                    web.Api.Call("/api/service-activity/recovery", new { }, "POST"); Round(c); Assert.True(Ready(web.Api, Y));
                    // A live browser upload stays the browser's while the desktop only mirrors it (reports it queued); the summary's time comes from the chunks received
                    var Z = web.Begin(Source(src, "náhled.mp4", 70000, 3), folder, 1, true); c.Poll(); c.Poll();
                    Assert.Equal(new[] { "Active", "Nahrává prohlížeč" }, new[] { Row(store, server, Z).Status, Row(store, server, Z).Phase });
                    // With an empty dictionary as the third argument, the summary still begins
                    // with the remaining-time text.
                    Assert.StartsWith("Celkem zbývá asi ", TransferEstimate.Summary(store, TransferPresentation.Rows(store), new Dictionary<string, long>()));
                }
            }
        }

        [Fact]
        public void Job12_PauseForHoursAndIndefinitelyResumeLimitsAndAChangeMadeMeanwhileByAnotherClientKept() {
            using (var server = new TestServer()) {
                // api is the desktop's client for the profile's target; web is a separate
                // signed-in session acting as another client.
                Destination cloud; var store = Profile(server, out cloud); var api = new CloudClient(cloud); var web = new CloudClient(server.SignedIn());
                // Sync first brings the store into line with the server's policy.
                SharedTransferControls.Sync(store, api);
                // Each use opens and disposes the dialog, then waits until PendingTransferPolicy
                // is empty again, after which the server assertions run.
                Action<Action<TransferControlsDialog>> dialog = act => { using (var d = new TransferControlsDialog(store)) act(d); Until(() => store.GetSettings().PendingTransferPolicy == "", "uložení na server"); };
                // A chunk is held to the shared upload rate: 0.01 MB/s makes a chunk of 4096 B take about 0.4 s
                var upload = CloudClient.Text(api.Call("/api/upload", new { name = "limit.bin", parent_id = cloud.Root, accountId = server.StorageId, size = 2 * server.ChunkSize, fingerprint = "sha256:0", verificationMode = "quick" }, "POST"), "id");
                // The first chunk is timed before any limit is set, as a baseline.
                var clock = System.Diagnostics.Stopwatch.StartNew(); api.Part(upload, 0, new byte[server.ChunkSize]); long unlimited = clock.ElapsedMilliseconds;
                dialog(d => { ((NumericUpDown)d.Controls.Find("upload-rate", true)[0]).Value = 0.01M; Press(d, "Uložit limity"); });
                // With the limit saved, the second chunk must take at least 300 ms longer than the
                // baseline, and under 5 s.
                clock.Restart(); api.Part(upload, 1, new byte[server.ChunkSize]); Assert.InRange(clock.ElapsedMilliseconds, unlimited + 300, 5000);
                dialog(d => { ((NumericUpDown)d.Controls.Find("pause-hours", true)[0]).Value = 3; Press(d, "Pozastavit na počet hodin"); });
                // pauseUntil is in Unix seconds, so hours left is pauseUntil minus the current
                // Unix time, divided by 3600; a three-hour pause read back at once gives just
                // under 3, hence the range 2.9 to 3.
                var s = store.GetSettings(); var p = Policy(web); double hours = (p.pauseUntil - (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds) / 3600;
                // The store mirrors the server: it is no longer running and holds the same end
                // time.
                Assert.True(p.paused); Assert.InRange(hours, 2.9, 3); Assert.False(s.Running); Assert.Equal(p.pauseUntil, s.PauseUntil); Assert.StartsWith("Pozastaveno do ", SharedTransferControls.PauseDescription(s));
                dialog(d => Press(d, "Na neurčito"));
                // An indefinite pause is stored as paused with pauseUntil 0.
                p = Policy(web); Assert.True(p.paused); Assert.Equal(0, p.pauseUntil); Assert.Equal("Pozastaveno na neurčito", SharedTransferControls.PauseDescription(store.GetSettings()));
                dialog(d => Press(d, "Pokračovat vše"));
                Assert.False(Policy(web).paused); Assert.True(store.GetSettings().Running);
                dialog(d => { ((NumericUpDown)d.Controls.Find("transfer-concurrency", true)[0]).Value = 3; ((NumericUpDown)d.Controls.Find("upload-rate", true)[0]).Value = 1.5M; ((NumericUpDown)d.Controls.Find("download-rate", true)[0]).Value = 0.25M; Press(d, "Uložit limity"); });
                p = Policy(web); s = store.GetSettings();
                // Rates are entered in MB/s and stored in bytes per second: 1.5 becomes 1,500,000
                // and 0.25 becomes 250,000; the store's revision equals the server's.
                Assert.Equal(new object[] { 3, 1500000L, 250000L, p.revision }, new object[] { p.maxUploads, p.uploadRate, p.downloadRate, s.TransferRevision });
                Assert.Equal(new object[] { 3, 1500000L, 250000L }, new object[] { s.ConcurrentUploads, s.UploadRate, s.DownloadRate });

                // The desktop saves 5 uploads while its sync is held up; meanwhile the web pauses everything. The web's newer change stays.
                var network = typeof(SharedTransferControls).GetField("network", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Monitor.Enter(network);
                try {
                    // The desktop saves 5 concurrent uploads; Press returns while the write to the
                    // server waits for the lock.
                    using (var d = new TransferControlsDialog(store)) { ((NumericUpDown)d.Controls.Find("transfer-concurrency", true)[0]).Value = 5; Press(d, "Uložit limity"); }
                    // The web's pause is posted with the current revision while the desktop's
                    // change is still held back.
                    Thread.Sleep(50); web.Call("/api/transfer-policy", new { revision = Policy(web).revision, clientId = "prohlizec", paused = true, pauseUntil = 0 }, "POST");
                } finally { Monitor.Exit(network); }
                // Once the lock is released, the desktop's pending change meets the newer revision
                // on the server and is settled.
                Until(() => store.GetSettings().PendingTransferPolicy == "", "srovnání s webem");
                p = Policy(web); s = store.GetSettings();
                // The web's pause wins and the desktop's 5 is dropped: the server keeps 3, and the
                // store takes the server's state and revision.
                Assert.True(p.paused); Assert.Equal(3, p.maxUploads); Assert.False(s.Running); Assert.Equal(3, s.ConcurrentUploads); Assert.Equal(p.revision, s.TransferRevision);
                Assert.Contains("Novější nastavení přenosů z jiného okna bylo zachováno.", File.ReadAllText(Path.Combine(store.Root, "events.log")));
                // a write based on an older revision is refused with 409 and changes nothing
                var stale = Assert.Throws<CloudException>(() => web.Call("/api/transfer-policy", new { revision = p.revision - 1, clientId = "prohlizec", maxUploads = 7 }, "POST"));
                Assert.Equal(409, stale.Status); Assert.Equal(3, Policy(web).maxUploads);

                // A pause for a while ends by itself on the server; the desktop follows
                SharedTransferControls.Pause(store, 2.0 / 3600); Until(() => store.GetSettings().PendingTransferPolicy == "", "krátká pauza");
                // Sleeping 2.5 s lets the two-second pause run out before the next sync.
                Assert.False(store.GetSettings().Running); Thread.Sleep(2500);
                // Sync then finds the pause ended on the server and sets Running again.
                SharedTransferControls.Sync(store, api); Assert.True(store.GetSettings().Running); Assert.False(Policy(web).paused);
            }
        }

        [Fact]
        public void Job13_StalledWebUploadFinishedFromVerifiedSourceChangedSourceRefusedHeldFileLeftAlone() {
            using (var server = new TestServer()) {
                Destination cloud; var store = Profile(server, out cloud); var web = new Browser(server);
                // A's cloud folder Klip matches its local path under src, so the relative paths
                // below the registered folder line up.
                var folder = web.Api.CreateFolder("", "Projekty"); var clips = web.Api.CreateFolder(folder, "Klip"); var src = NewDir("projekty");
                var a = Source(src, "Klip/záběr.mov", 150000, 3); var b = Source(src, "mix.wav", 90000, 4); var h = Source(src, "titulky.srt", 20000, 5);
                // A gets 3 chunks sent, B 2 and H 1.
                string A = web.Begin(a, clips, 3), B = web.Begin(b, folder, 2), H = web.Begin(h, folder, 1);
                // another computer has taken over H
                var other = new CloudClient(server.SignedIn()); var hf = other.Files().Single(f => f.id == H);
                // Claiming H with its fingerprint and size gives the other client a worker token
                // for that upload.
                other.UploadWorkerToken = CloudClient.Text(other.Call("/api/upload/" + H + "/claim", new { deviceId = "druhy-pocitac", fingerprint = hf.fingerprint, size = hf.size }, "POST"), "token");
                // B's original was changed after the browser began the upload
                var changed = new byte[90000]; new Random(9).NextBytes(changed); File.WriteAllBytes(b, changed);
                AddSource(store, cloud, folder, src); // Spravovat zdroje uploadů… → Přidat zdroj
                using (var c = new ServiceCoordinator(store)) {
                    // Runs rounds until A is ready, B is Waiting and H shows an upload phase, for
                    // at most six rounds; the assertions below then check each case.
                    for (int i = 0; i < 6 && !(Ready(web.Api, A) && Local(store, server, B).Status == "Waiting" && Local(store, server, H).Phase.StartsWith("Nahrávání")); i++) Round(c);
                    // The finished file's bytes on the server equal the local original.
                    Assert.True(Ready(web.Api, A)); Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(server.DataDir, "files", A)));
                    // After a poll the server's activity reports A as Complete.
                    c.Poll(); var done = web.Api.Read<ServiceSnapshot>("/api/service-activity").items.Single(i => i.fileId == A);
                    Assert.Equal("Complete", done.state);
                    Assert.Equal("Zdroj se změnil; původní upload se nepřepíše.", Local(store, server, B).Phase);
                    // B is not finished and keeps only the two chunks the browser sent.
                    Assert.False(Ready(web.Api, B)); Assert.Equal(new[] { 0, 1 }, Chunks(web.Api, B).OrderBy(n => n));
                    Assert.Equal("Nahrávání právě drží jiné zařízení.", Local(store, server, H).Phase);
                    // H keeps its single chunk; the desktop added none.
                    Assert.False(Ready(web.Api, H)); Assert.Equal(new[] { 0 }, Chunks(web.Api, H).ToArray());
                    other.Part(H, 1, File.ReadAllBytes(h).Skip(server.ChunkSize).Take(server.ChunkSize).ToArray()); // its claim still holds
                    // A client without the claim gets HTTP 423 Locked when it sends a chunk.
                    Assert.Equal(423, Assert.Throws<CloudException>(() => web.Api.Part(H, 2, new byte[server.ChunkSize])).Status);
                }
            }
        }

        [Fact]
        public void PollReportsAFullCopyFolderWithTheStatusSyncEngineKeepsForItsTarget() {
            using (var server = new TestServer()) {
                Destination cloud; var store = Profile(server, out cloud);
                // A sync rule for a new local folder, targeting the cloud destination.
                var s = store.GetSettings(); var rule = new SyncRule { Name = "Rozpracované", LocalFolder = NewDir("slozka"), TargetIds = { cloud.Id } }; s.SyncRules.Add(rule); store.SaveSettings(s);
                using (var sync = new SyncEngine(store)) using (var c = new ServiceCoordinator(store, null, sync)) {
                    // Poll, a sync tick, then poll again, so the second report carries the status
                    // the tick produced.
                    c.Poll(); sync.Tick(DateTime.UtcNow); c.Poll();
                    // The reported item's id is the device id, ":watch-sync:" and the rule id.
                    var item = new CloudClient(cloud).Read<ServiceSnapshot>("/api/service-activity").items.Single(i => i.id == store.GetSettings().DeviceId + ":watch-sync:" + rule.Id);
                    // Its phase equals SyncEngine's status for this rule and target, keyed as rule
                    // id, dash, target id.
                    Assert.Equal(sync.Status[rule.Id + "-" + cloud.Id], item.phase); Assert.Contains("Rozpracované", item.phase); Assert.Equal("Active", item.state);
                }
            }
        }

        /// <summary>
        /// Only unfinished web-upload rows get a key: taken from the id after "upload:" when
        /// SoloKey is empty, otherwise SoloKey itself; a Complete upload, a backup and a watch row
        /// all yield empty, even when the watch row has a key of its own.
        /// </summary>
        [Theory]
        [InlineData("web-upload", "service:http://127.0.0.1:1:upload:0123456789abcdef0123456789abcdef", "", "Waiting", "upload:0123456789abcdef0123456789abcdef")]
        [InlineData("web-upload", "service:x", "upload:fedcba9876543210fedcba9876543210", "Active", "upload:fedcba9876543210fedcba9876543210")]
        [InlineData("web-upload", "service:http://127.0.0.1:1:upload:0123456789abcdef0123456789abcdef", "", "Complete", "")]
        [InlineData("backup", "backup:1", "", "Queued", "")]
        [InlineData("watch", "watch:1", "watch:1", "Active", "")]
        public void SoloKeyOnlyForUnfinishedWebUploadsOrGivenKeys(string kind, string id, string soloKey, string status, string expected) {
            Assert.Equal(expected, SharedTransferControls.SoloKey(new TransferActivity { Kind = kind, Id = id, SoloKey = soloKey, Status = status }));
        }
    }
}
