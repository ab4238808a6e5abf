/*
 * Integration tests for storage targets, job filters, delivery with retry, restore, history
 * import, the event log, pattern matching and path validation. They run on real directories and a
 * real rclone binary. Every test shares one encrypted rclone config through the class fixture. The
 * tests drive Engine by calling Tick and TransferTick with chosen timestamps instead of starting
 * its threads, so the timing of each step is fixed. They read the results back through
 * Store.Versions and the files on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static SelnoLia.Tests.TestWindows;
namespace SelnoLia.Tests {
    // A local rclone remote "lr" in a config encrypted the way the dialog asks: rclone config → s → a (Debian's rclone 1.60 has no non-interactive way).
    public sealed class RcloneConfig : IDisposable {
        /// <summary>
        /// Used both to encrypt the config in the constructor and as the default password in the
        /// Rclone helper, so the two must stay equal.
        /// </summary>
        public const string Password = "heslo-konfigurace";
        /// <summary>
        /// Plain holds the unencrypted config with the local remote "lr". Encrypted starts as a
        /// copy of Plain and is then encrypted in place. Tests use Plain to check that unencrypted
        /// configs are refused.
        /// </summary>
        public readonly string Plain, Encrypted;
        public RcloneConfig() {
            var dir = NewDir("rclone-config");
            Plain = Path.Combine(dir, "plain.conf"); Encrypted = Path.Combine(dir, "rclone.conf");
            // The answers go to rclone's interactive config one per line, each after a 0.4 s
            // pause. The password is sent twice, for the new-password prompt and its confirmation,
            // and two q lines leave the menus.
            Shell("rclone --config '" + Plain + "' config create lr local >/dev/null && cp '" + Plain + "' '" + Encrypted + "' && (for l in s a " + Password + " " + Password + " q q; do sleep 0.4; echo $l; done) | rclone --config '" + Encrypted + "' config >/dev/null");
            // Checks that the encrypted config starts with the marker rclone writes for encrypted
            // files, so a silent failure of the piped answers stops the fixture here.
            Assert.Contains("RCLONE_ENCRYPT_V0:", File.ReadAllText(Encrypted));
        }
        public void Dispose() { Clean(); }
        static void Shell(string command) {
            var info = new ProcessStartInfo("/bin/bash", "-c \"" + command + "\"") { UseShellExecute = false };
            // If bash is still running after 60 s, WaitForExit returns false and reading ExitCode
            // then throws, so a hung rclone also fails the fixture.
            using (var p = Process.Start(info)) { p.WaitForExit(60000); Assert.Equal(0, p.ExitCode); }
        }
    }

    /// <summary>
    /// xUnit creates one RcloneConfig before the first test of this class, hands the same instance
    /// to every test, and disposes it after the last one.
    /// </summary>
    public class BackupJobsTests : IClassFixture<RcloneConfig> {
        readonly RcloneConfig rclone;
        public BackupJobsTests(RcloneConfig config) { rclone = config; }
        static Destination Local(string root) { return new Destination { Name = "Disk", Kind = "local", Root = root }; }
        /// <summary>
        /// The root is the remote name "lr:" followed by an absolute local folder. Passing another
        /// password gives a destination whose config cannot be decrypted.
        /// </summary>
        Destination Rclone(string folder, string password = RcloneConfig.Password) { return new Destination { Name = "Remote", Kind = "rclone", Root = "lr:" + folder, RcloneExe = "/usr/bin/rclone", ConfigFile = rclone.Encrypted, ProtectedPassword = Safety.Protect(password) }; }
        /// <summary>
        /// TargetIds lists every target and TargetId gets the first one, so at least one
        /// destination is required, or targets[0] throws.
        /// </summary>
        static BackupJob AddJob(Store store, string source, params Destination[] targets) { var s = store.GetSettings(); var job = new BackupJob { Name = "Projekty", Source = source, TargetIds = targets.Select(t => t.Id).ToList(), TargetId = targets[0].Id }; s.Jobs.Add(job); store.SaveSettings(s); return job; }
        /// <summary>
        /// Each call makes a new directory holding only a.txt, which is why the delivery tests
        /// expect a single RelativePath "a.txt".
        /// </summary>
        static string Source(string content = "první verze") { var dir = NewDir("source"); File.WriteAllText(Path.Combine(dir, "a.txt"), content); return dir; }
        static string Events(Store store) { return File.ReadAllText(Path.Combine(store.Root, "events.log")); }
        // DialogLayout.Row: the title label in column 0, the field in column 1 of the same row.
        static Control Field(Form form, string title) { var table = All(form).OfType<TableLayoutPanel>().First(); var label = table.Controls.OfType<Label>().First(l => l.Text == title && table.GetColumn(l) == 0); return table.Controls.Cast<Control>().First(c => table.GetColumn(c) == 1 && table.GetRow(c) == table.GetRow(label)); }
        /// <summary>
        /// In these tests, type index 2 is used for local storage and 3 for rclone, and the label
        /// follows that choice. Validation errors come out of Press as the InvalidDataException the
        /// tests expect. The default empty password is how the test reaches the missing-password
        /// refusal.
        /// </summary>
        static Destination TargetFromDialog(int kind, string root, string config = null, string password = "") {
            using (var d = new TargetDialog(new Destination())) {
                ((ComboBox)Field(d, "Typ cíle")).SelectedIndex = kind; Field(d, "Označení cíle").Text = kind == 2 ? "Disk" : "Remote"; Field(d, "Cílová složka").Text = root;
                if (config != null) { Field(d, "rclone.exe").Text = "/usr/bin/rclone"; Field(d, "Šifrovaná rclone konfigurace").Text = config; Field(d, "Heslo rclone konfigurace").Text = password; }
                Press(d, "Uložit"); return d.Result;
            }
        }
        // Engine without Start(): Tick(now) also runs TransferTick(now), as the capture and upload threads do.
        static List<VersionRecord> Deliver(Store store, Engine engine, DateTime t0, int targets) {
            // The catalog is still empty two seconds in. One extra tick per target follows at 5 +
            // i seconds: with two targets, ticks run at t0+5 s and t0+6 s before the versions are
            // read back.
            engine.Tick(t0); engine.Tick(t0.AddSeconds(2));
            Assert.Empty(store.Versions());
            for (int i = 0; i < targets; i++) engine.Tick(t0.AddSeconds(5 + i));
            return store.Versions();
        }

        [Fact]
        public void Job4_LocalAndRcloneStoragesAreValidatedAndVerified() {
            var profile = new Store(NewDir("profile")); var localRoot = NewDir("local-target"); var remoteRoot = NewDir("rclone-target");
            // The dialog refuses, in order, a relative local root, an unencrypted rclone config
            // and an encrypted config with no password.
            Assert.Contains("úplná cesta", Assert.Throws<InvalidDataException>(() => TargetFromDialog(2, "relativni/slozka")).Message);
            Assert.Contains("zašifrujte", Assert.Throws<InvalidDataException>(() => TargetFromDialog(3, "lr:" + remoteRoot, rclone.Plain, RcloneConfig.Password)).Message);
            Assert.Contains("heslo", Assert.Throws<InvalidDataException>(() => TargetFromDialog(3, "lr:" + remoteRoot, rclone.Encrypted)).Message);
            var local = TargetFromDialog(2, localRoot); var remote = TargetFromDialog(3, "lr:" + remoteRoot, rclone.Encrypted, RcloneConfig.Password);
            var s = profile.GetSettings(); s.Targets.Add(local); s.Targets.Add(remote); profile.SaveSettings(s);
            // A new Store reads the settings from disk, proving both targets were saved and not
            // just kept in memory.
            Assert.Equal(2, new Store(profile.Root).GetSettings().Targets.Count);
            var inside = TargetFromDialog(2, Directory.CreateDirectory(Path.Combine(profile.Root, "cil")).FullName);
            // A local target inside the profile's own data directory is refused by SaveSettings,
            // not by the dialog.
            s.Targets.Add(inside); Assert.Contains("překrývat", Assert.Throws<InvalidDataException>(() => profile.SaveSettings(s)).Message);
            // Directory.GetFiles throws on a missing folder. The assertions below therefore also
            // prove that each probe created _connection-tests and the probes folder and then left
            // them empty.
            foreach (var t in new[] { local, remote }) Transports.Test(Json.Clone(t), Path.Combine(profile.Root, "probes"));
            Assert.Empty(Directory.GetFiles(Path.Combine(localRoot, "_connection-tests")));
            Assert.Empty(Directory.GetFiles(Path.Combine(remoteRoot, "_connection-tests")));
            Assert.Empty(Directory.GetFiles(Path.Combine(profile.Root, "probes")));
            var wrong = Json.Clone(remote); wrong.ProtectedPassword = Safety.Protect("spatne");
            // The same remote with a wrong config password must fail the connection test with
            // IOException.
            Assert.Throws<IOException>(() => Transports.Test(wrong, Path.Combine(profile.Root, "probes")));
        }

        [Fact]
        public void Job5_JobFiltersPreviewedAndSaved() {
            var target = Local(NewDir("local-target")); var store = Profile(target); var src = Source();
            // The tree holds a.txt, docs/b.txt, docs/old/c.txt, docs/c.tmp, cache/d.txt and e.jpg.
            Directory.CreateDirectory(Path.Combine(src, "docs", "old")); Directory.CreateDirectory(Path.Combine(src, "cache"));
            File.WriteAllText(Path.Combine(src, "docs", "b.txt"), "b"); File.WriteAllText(Path.Combine(src, "docs", "old", "c.txt"), "c");
            File.WriteAllText(Path.Combine(src, "docs", "c.tmp"), "t"); File.WriteAllText(Path.Combine(src, "cache", "d.txt"), "d"); File.WriteAllText(Path.Combine(src, "e.jpg"), "e");
            using (var dialog = new JobDialog(new BackupJob { TargetId = target.Id }, store.GetSettings().Targets)) {
                Field(dialog, "Název úlohy").Text = "Projekty"; Field(dialog, "Zdroj").Text = src;
                // Traced: a.txt and docs/b.txt match Include and no exclusion. docs/c.tmp matches
                // Include but also Exclude. e.jpg fails Include. The directories cache and
                // docs/old are skipped whole, giving SkippedDirectories 2, and their files get no
                // rows.
                Field(dialog, "Zahrnout").Text = "*.txt;*.tmp"; Field(dialog, "Vynechat").Text = "*.tmp;cache;docs/old/";
                SelectionPreviewResult result = null;
                // The preview is scanned in place instead of shown, and Until waits until the scan
                // sets Result.
                dialog.PresentSelectionPreview = preview => { preview.StartScan(); Until(() => preview.Result != null, "náhled filtrů"); result = preview.Result; };
                Press(dialog, "Vyzkoušet filtry…");
                Assert.NotNull(result); Assert.Equal(0L, result.Errors);
                Assert.Equal(new[] { "a.txt", "docs/b.txt" }, result.Rows.Where(r => r.Selected).Select(r => r.Relative).OrderBy(x => x));
                Assert.Equal(2L, result.SkippedDirectories); Assert.Equal(2L, result.Excluded);
                Assert.Contains(result.Rows, r => r.Relative == "e.jpg" && r.Reason == "Neodpovídá filtru Zahrnout");
                Assert.Contains(result.Rows, r => r.Relative == "docs/c.tmp" && r.Reason == "Odpovídá filtru Vynechat");
                Press(dialog, "Uložit");
                var s = store.GetSettings(); s.Jobs.Add(dialog.Result); store.SaveSettings(s);
            }
            var saved = new Store(store.Root).GetSettings().Jobs.Single();
            Assert.Equal(new[] { target.Id }, saved.TargetIds); Assert.Equal("*.tmp;cache;docs/old/", saved.Exclude);
            // Re-reading the saved job through BackupSelection must pick the same two files as the
            // preview, so the preview and real runs agree on the filters.
            var picked = new List<string>(); BackupSelection.Read(saved, e => { if (e.Selected) picked.Add(e.Relative); }, () => false);
            Assert.Equal(new[] { "a.txt", "docs/b.txt" }, picked.OrderBy(x => x));
        }

        [Fact]
        public void Job6_ChangedFileDeliveredToLocalAndRcloneAfterSettle() {
            var localRoot = NewDir("local-target"); var remoteRoot = NewDir("rclone-target");
            var local = Local(localRoot); var remote = Rclone(remoteRoot); var store = Profile(local, remote); var src = Source(); var job = AddJob(store, src, local, remote);
            using (var engine = new Engine(store)) {
                var t0 = DateTime.UtcNow; var first = Deliver(store, engine, t0, 2);
                Assert.Equal(2, first.Count); Assert.All(first, r => Assert.Equal("Complete", r.Status));
                // Staging is empty once every target has its copy.
                Assert.Empty(Directory.GetFiles(store.Staging));
                foreach (var root in new[] { localRoot, remoteRoot }) {
                    // EndsWith is needed because the rclone record's root carries the "lr:" prefix
                    // in front of the same absolute path.
                    var r = first.First(x => x.Target.Root.EndsWith(root));
                    Assert.Equal("první verze", File.ReadAllText(Path.Combine(root, r.ObjectPath)));
                    // Each object has a manifest beside it, whose path comes from ManifestPath. It
                    // must repeat the version's id, hash and relative path.
                    var manifest = Json.Decode<PortableVersion>(File.ReadAllText(Path.Combine(root, Engine.ManifestPath(r.ObjectPath))));
                    Assert.Equal(r.Id, manifest.Id); Assert.Equal(r.Sha256, manifest.Sha256); Assert.Equal("a.txt", manifest.RelativePath);
                }
                File.WriteAllText(Path.Combine(src, "a.txt"), "druhá verze, delší"); File.SetLastWriteTimeUtc(Path.Combine(src, "a.txt"), DateTime.UtcNow.AddMinutes(-1));
                // The new content mirrors Deliver: after ScanNow, ticks at t1 and t1+3 s still
                // leave only the first two versions. Ticks at t1+4 s and t1+5 s then add one
                // version per target.
                var t1 = t0.AddSeconds(30); engine.ScanNow(); engine.Tick(t1); engine.Tick(t1.AddSeconds(3));
                Assert.Equal(2, store.Versions().Count);
                engine.Tick(t1.AddSeconds(4)); engine.Tick(t1.AddSeconds(5));
                var second = store.Versions().Where(r => first.All(f => f.Id != r.Id)).ToList();
                Assert.Equal(2, second.Count); Assert.All(second, r => Assert.Equal("Complete", r.Status));
                // The new versions hash the current source file, not the first content.
                Assert.Equal(Safety.Hash(Path.Combine(src, "a.txt")), second[0].Sha256);
            }
        }

        [Fact]
        public void Job6_FailingTargetWaitsWithBackOffThenDelivers() {
            var localRoot = NewDir("local-target"); var local = Local(localRoot); var store = Profile(local); AddJob(store, Source(), local);
            // Removing the root makes the first delivery attempt fail, and the record stays
            // queued.
            Directory.Delete(localRoot);
            using (var engine = new Engine(store)) {
                var t0 = DateTime.UtcNow; var r = Deliver(store, engine, t0, 1).Single();
                Assert.Equal("Pending", r.Status); Assert.Equal(1, r.Attempts); Assert.Contains("není dostupná", r.LastError);
                // NextAttemptUtc is stored as a round-trip "o" string and must be exactly t0+10 s.
                Assert.Equal(t0.AddSeconds(10).ToString("o"), r.NextAttemptUtc);
                Assert.True(File.Exists(store.Payload(r)));
                Directory.CreateDirectory(localRoot);
                // The retry time is inclusive. At t0+9 s nothing is sent, and at exactly t0+10 s
                // the same record completes.
                engine.TransferTick(t0.AddSeconds(9)); Assert.Equal("Pending", store.Versions().Single().Status);
                engine.TransferTick(t0.AddSeconds(10)); r = store.Versions().Single();
                // Completion clears NextAttemptUtc to "" and deletes the queued payload.
                Assert.Equal("Complete", r.Status); Assert.Equal("", r.NextAttemptUtc); Assert.False(File.Exists(store.Payload(r)));
            }
        }

        [Fact]
        public void Job8_RestoreAsNewFileFromQueueAndTargetsAndImportHistory() {
            var localRoot = NewDir("local-target"); var remoteRoot = NewDir("rclone-target"); var local = Local(localRoot); var remote = Rclone(remoteRoot);
            var store = Profile(local, remote); var src = Source(); AddJob(store, src, local, remote); var restored = NewDir("restored");
            // Only the local target is missing, so the rclone copy completes while the local one
            // stays Pending.
            Directory.Delete(localRoot);
            using (var engine = new Engine(store)) {
                var versions = Deliver(store, engine, DateTime.UtcNow, 2);
                var queued = versions.Single(r => r.Target.Kind == "local"); Assert.Equal("Pending", queued.Status);
                // A Pending version can already be restored, from the queued payload.
                Engine.Restore(store, queued, Path.Combine(restored, "z-fronty.txt"));
                Directory.CreateDirectory(localRoot); engine.RetryNow(); engine.TransferTick(DateTime.UtcNow);
            }
            // Once both records are Complete, each is restored again, now from its own target.
            foreach (var r in store.Versions()) { Assert.Equal("Complete", r.Status); Engine.Restore(store, r, Path.Combine(restored, r.Target.Kind + ".txt")); }
            foreach (var name in new[] { "z-fronty.txt", "local.txt", "rclone.txt" }) Assert.Equal("první verze", File.ReadAllText(Path.Combine(restored, name)));
            var version = store.Versions().First(r => r.Target.Kind == "local");
            // Restore gives the file the source's write time, matching SourceWriteTicks within 1
            // ms.
            Assert.True(Math.Abs((new DateTime(version.SourceWriteTicks, DateTimeKind.Utc) - File.GetLastWriteTimeUtc(Path.Combine(restored, "local.txt"))).TotalMilliseconds) < 1);
            File.WriteAllText(Path.Combine(restored, "existujici.txt"), "moje");
            // An existing destination is refused and keeps its content.
            Assert.Contains("nepřepisuje", Assert.Throws<IOException>(() => Engine.Restore(store, version, Path.Combine(restored, "existujici.txt"))).Message);
            Assert.Equal("moje", File.ReadAllText(Path.Combine(restored, "existujici.txt")));
            // Restoring into a storage root is refused as well.
            Assert.Throws<IOException>(() => Engine.Restore(store, version, Path.Combine(localRoot, "do-cile.txt")));
            // The empty target is added first and the real one second.
            var fresh = new Store(NewDir("fresh-profile")); var s = fresh.GetSettings(); s.Targets.Add(Local(NewDir("empty-target"))); s.Targets.Add(local); fresh.SaveSettings(s);
            // "Import historie z místního cíle…" imports from the storage picked in the visible storage list
            using (var freshEngine = new Engine(fresh)) using (var sync = new SyncEngine(fresh)) using (var onDemand = new OnDemandManager(fresh)) using (var form = new MainForm(fresh, freshEngine, sync, false, onDemand)) {
                // Index 1 selects the second storage, the one holding the delivered version.
                form.Show(); Application.DoEvents(); Private<ListBox>(All(form).OfType<StudioStorage>().Single(), "list").SelectedIndex = 1;
                // The background task polls the form's private busy flag every 10 ms until the
                // import finishes.
                Assert.Equal(new[] { "Importováno verzí: 1" }, Modal(form, () => { Press(form, "Import historie z místního cíle…"); return Task.Run(() => { while (Private<bool>(form, "busy")) Thread.Sleep(10); }); }));
            }
            // A second import of the same storage adds nothing and returns 0.
            Assert.Equal(0, CatalogImport.Local(fresh, local));
            var imported = fresh.Versions().Single(); Assert.Equal(version.Id, imported.Id); Assert.Equal("Complete", imported.Status);
            Engine.Restore(fresh, imported, Path.Combine(restored, "import.txt")); Assert.Equal("první verze", File.ReadAllText(Path.Combine(restored, "import.txt")));
            File.WriteAllText(Path.Combine(localRoot, version.ObjectPath), "jiná verze!!");
            // After the object on the target is overwritten, restore fails its SHA-256 check.
            Assert.Contains("SHA-256", Assert.Throws<IOException>(() => Engine.Restore(store, version, Path.Combine(restored, "poskozena.txt"))).Message);
            // The list shows that the failed restore left no poskozena.txt behind. Ordinal
            // ordering keeps the expected order fixed across cultures.
            Assert.Equal(new[] { "existujici.txt", "import.txt", "local.txt", "rclone.txt", "z-fronty.txt" }, Directory.GetFiles(restored).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            // Importing into a profile whose settings lack that storage is refused.
            Assert.Throws<InvalidDataException>(() => CatalogImport.Local(new Store(NewDir("fresh-profile")), local));
        }

        [Fact]
        public void Job15_EventLogRecordsCaptureDeliveryWaitAndRestore() {
            var localRoot = NewDir("local-target"); var local = Local(localRoot); var store = Profile(local); AddJob(store, Source(), local);
            Directory.Delete(localRoot);
            // Recreating the root before TransferTick at t0+20 s, past the retry time, lets the
            // queued version complete.
            using (var engine = new Engine(store)) { var t0 = DateTime.UtcNow; Deliver(store, engine, t0, 1); Directory.CreateDirectory(localRoot); engine.TransferTick(t0.AddSeconds(20)); }
            var r = store.Versions().Single(); Engine.Restore(store, r, Path.Combine(NewDir("restored"), "a.txt"));
            var lines = Events(store).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Substring(21) removes the 19-character "yyyy-MM-dd HH:mm:ss" stamp and the two
            // spaces after it. Splitting on " do " keeps the text before any retry-time suffix.
            Assert.Equal(new[] { "Zachycena verze: Projekty / a.txt", "Přenos čeká (pokus 1): a.txt → Disk: Cílová složka není dostupná: " + localRoot, "Uložena verze: Projekty / a.txt → Disk", "Obnovena verze " + r.Id }, lines.Select(l => l.Substring(21).Split(new[] { " do " }, StringSplitOptions.None)[0]));
            Assert.All(lines, l => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  ", l));
            // A log one byte over 2 MiB must rotate on the next write. The old content moves to
            // events.log.previous, and events.log ends with the new entry.
            File.WriteAllText(Path.Combine(store.Root, "events.log"), new string('x', 2 * 1024 * 1024 + 1));
            store.Log("řádek\r\ns novým řádkem");
            // The CR LF pair in the message comes out as two spaces, so each entry stays on one
            // line.
            Assert.EndsWith("  řádek  s novým řádkem" + Environment.NewLine, Events(store));
            Assert.True(new FileInfo(Path.Combine(store.Root, "events.log.previous")).Length > 2 * 1024 * 1024);
        }

        /// <summary>
        /// A pattern with a slash is anchored at the start of the relative path. "*.tmp" must match
        /// the whole name, so a.tmp.txt fails. With true as the third argument, an empty list
        /// matches everything.
        /// </summary>
        [Theory]
        [InlineData("a.txt", "*.txt", true)]
        [InlineData("docs/deep/a.txt", "docs/*", true)]
        [InlineData("other/docs/a.txt", "docs/*", false)]
        [InlineData("a.tmp.txt", "*.tmp", false)]
        [InlineData("~$smlouva.docx", "*.tmp;*.lock;~*", true)]
        [InlineData("a.txt", "", true)]
        public void MatchesPatterns(string relative, string patterns, bool expected) { Assert.Equal(expected, Engine.Matches(relative, patterns, true)); }

        [Fact]
        public void ValidateRefusesUnsafeStoragesAndJobs() {
            var data = NewDir("profile"); var localRoot = NewDir("local-target"); var src = Source(); var remoteRoot = NewDir("rclone-target");
            // The factory builds new Settings for each case, so one refusal's change never leaks
            // into the next.
            Func<Settings> valid = () => { var s = new Settings(); s.Targets.Add(Local(localRoot)); s.Targets.Add(Rclone(remoteRoot)); s.Jobs.Add(new BackupJob { Name = "Projekty", Source = src, TargetIds = s.Targets.Select(t => t.Id).ToList() }); return s; };
            Safety.Validate(valid(), data);
            // Each pair gives a substring expected in the refusal message and the single change to
            // a valid setup that should cause it.
            var refusals = new (string, Action<Settings>)[] {
                ("úplná cesta", s => s.Targets[0].Root = "relativni"),
                ("interními daty", s => s.Targets[0].Root = Path.Combine(data, "cil")),
                ("interními daty", s => s.Targets[0].Root = Path.GetDirectoryName(data)),
                ("pojmenovaný rclone", s => s.Targets[1].Root = "l:" + remoteRoot),
                ("vynechte ..", s => s.Targets[1].Root = "lr:" + remoteRoot + "/../jinam"),
                ("Chybí rclone", s => s.Targets[1].RcloneExe = "/nonexistent/rclone"),
                ("zašifrujte", s => s.Targets[1].ConfigFile = rclone.Plain),
                ("heslo", s => s.Targets[1].ProtectedPassword = ""),
                ("Neznámý adaptér", s => s.Targets[1].Kind = "ftp"),
                ("Duplicitní", s => s.Targets[1].Id = s.Targets[0].Id),
                ("úplnou cestu zdroje", s => s.Jobs[0].Source = "zdroj"),
                ("platné cíle", s => s.Jobs[0].TargetIds.Add(Guid.NewGuid().ToString("N"))),
                ("alespoň 10", s => s.Jobs[0].IntervalSeconds = 5),
                ("Zdroj se nesmí", s => s.Jobs[0].Source = Path.Combine(data, "queue")),
                ("Zdroj a zálohovací cíl", s => s.Jobs[0].Source = Path.Combine(localRoot, "x")),
                ("Zdroj a zálohovací cíl", s => s.Targets[0].Root = Path.Combine(src, "zalohy")),
                ("čekání nebo limit", s => s.SettleSeconds = 0),
            };
            // The failure message shows the expected substring beside the actual message, so a
            // wrong refusal reason is easy to see.
            foreach (var (expected, change) in refusals) { var s = valid(); change(s); var e = Assert.Throws<InvalidDataException>(() => Safety.Validate(s, data)); Assert.True(e.Message.Contains(expected), expected + " ≠ " + e.Message); }
        }

        [Fact]
        public void CombineSafeRefusesPathsLeavingTheStorage() {
            var root = NewDir("local-target"); Directory.CreateDirectory(Path.Combine(root, "versions"));
            // A clean relative path with forward slashes resolves under the root.
            Assert.Equal(Path.Combine(root, "versions", "j", "data-a.txt"), Safety.CombineSafe(root, "versions/j/data-a.txt"));
            // Refused: empty or blank paths, parent steps in either slash style, absolute and
            // drive-relative paths, a doubled slash, "./" and a trailing slash.
            foreach (var bad in new[] { "", " ", "../x", "versions/../../x", "versions\\..\\..\\x", "/etc/passwd", "\\x", "C:x", "versions//x", "./x", "versions/" })
                Assert.Throws<InvalidDataException>(() => Safety.CombineSafe(root, bad));
            var outside = NewDir("outside"); var link = Path.Combine(root, "odkaz");
            // A symlink inside the root points outside it. A path through it must be refused with
            // IOException, even though the text of the path never leaves the root.
            Process.Start(new ProcessStartInfo("ln", "-s '" + outside + "' '" + link + "'") { UseShellExecute = false }).WaitForExit();
            Assert.Contains("odkaz/junction", Assert.Throws<IOException>(() => Safety.CombineSafe(root, "odkaz/a.txt")).Message);
        }
    }
}
