using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static SelnoLia.Tests.TestWindows;
namespace SelnoLia.Tests {
    // Jobs 6–9 against the DravoNia server stand-in: backup to a DravoNia storage, readable history, restore, folder sync.
    public class CloudBackupTests : IDisposable {
        public void Dispose() { Clean(); }
        static BackupJob AddJob(Store store, string source, Destination target, bool readable = false, int previous = 3) {
            var s = store.GetSettings(); var job = new BackupJob { Name = "Projekty", Source = source, TargetIds = { target.Id }, TargetId = target.Id, ReadableHistory = readable, PreviousVersions = previous };
            s.Jobs.Add(job); store.SaveSettings(s); return job;
        }
        static void Write(string path, string text, int minutesAgo) { File.WriteAllText(path, text); File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo)); }
        static void SetSession(Store store, string protectedSession) { var s = store.GetSettings(); s.Targets[0].ProtectedSession = protectedSession; store.SaveSettings(s); }
        static string Text(Destination target, CloudFile file) { return System.Text.Encoding.UTF8.GetString(Content(target, file)); }
        /// <summary>Another device changing the synced folder through the same API.</summary>
        static CloudFile Upload(ManagedSyncRemote remote, string path, string text, CloudFile replaces) { var f = Path.Combine(NewDir("other"), "f"); File.WriteAllText(f, text); return remote.Put(path, f, Safety.Hash(f), Guid.NewGuid().ToString("N"), replaces); }
        static SyncRule AddRule(Store store, string folder) {
            using (var d = new SyncDialog(new SyncRule(), store.GetSettings().Targets)) {
                Private<TextBox>(d, "folder").Text = folder; Private<CheckedListBox>(d, "targets").SetItemChecked(0, true); Private<CheckBox>(d, "deletes").Checked = true;
                typeof(SyncDialog).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, null);
                var s = store.GetSettings(); s.SyncRules.Add(d.Result); store.SaveSettings(s); return d.Result;
            }
        }
        /// <summary>Two passes of the sync thread, the second after the rule's interval and the settle time.</summary>
        static DateTime Run(SyncEngine sync, DateTime t) { sync.Tick(t); sync.Tick(t.AddSeconds(30)); return t.AddSeconds(60); }
        static byte[] Content(Destination target, CloudFile file) { var local = Path.Combine(NewDir("get"), "f"); new CloudClient(target).Download(file, local, () => false, null); return File.ReadAllBytes(local); }

        [Fact]
        public void Job6_BackupUploadedInVerifiedChunksCorruptChunkResentFailedDeliveryWaits() {
            using (var server = new TestServer(4096)) {
                var target = server.WithRoot("Zálohy"); var store = Profile(target); var src = NewDir("source");
                var data = new byte[10000]; new Random(6).NextBytes(data); File.WriteAllBytes(Path.Combine(src, "a.bin"), data);
                var job = AddJob(store, src, target); var session = target.ProtectedSession;
                SetSession(store, Safety.Protect("vyprselo"));
                using (var engine = new Engine(store)) {
                    var t0 = DateTime.UtcNow; engine.Tick(t0); engine.Tick(t0.AddSeconds(5));
                    var r = store.Versions().Single();
                    Assert.Equal("Pending", r.Status); Assert.Equal(1, r.Attempts); Assert.Contains("Přihlášení vypršelo", r.LastError);
                    Assert.Equal(t0.AddSeconds(10).ToString("o"), r.NextAttemptUtc);
                    SetSession(store, session);
                    engine.TransferTick(t0.AddSeconds(9)); Assert.Equal("Pending", store.Versions().Single().Status);
                    // Once chunk 0 lies on the server, it is altered there: verification must refuse it and the client send it again.
                    var corrupted = false;
                    store.Activity.Changed += item => {
                        if (corrupted || item.Kind != "backup" || item.Done <= 0) return;
                        var part = Directory.GetFiles(Path.Combine(server.DataDir, "uploads"), "0", SearchOption.AllDirectories).Single();
                        var bytes = File.ReadAllBytes(part); bytes[7] ^= 0xff; File.WriteAllBytes(part, bytes); corrupted = true;
                    };
                    engine.TransferTick(t0.AddSeconds(10));
                    r = store.Versions().Single(); Assert.True(corrupted);
                    Assert.Equal("Complete", r.Status); Assert.Equal("", r.NextAttemptUtc); Assert.False(File.Exists(store.Payload(r)));
                    var cloud = new CloudTransport(store.Resolve(r.Target));
                    var copy = cloud.Find(r.ObjectPath, false); var manifest = cloud.Find(Engine.ManifestPath(r.ObjectPath), false);
                    Assert.True(copy.ready); Assert.Equal(r.Sha256 + ":10000", copy.fingerprint); Assert.Equal(server.StorageId, copy.account_id);
                    Assert.Equal(data, Content(target, copy));
                    var portable = Json.Decode<PortableVersion>(System.Text.Encoding.UTF8.GetString(Content(target, manifest)));
                    Assert.True(manifest.ready); Assert.Equal(r.Id, portable.Id); Assert.Equal(job.Id, portable.JobId); Assert.Equal("a.bin", portable.RelativePath);
                    Assert.Empty(Directory.GetDirectories(Path.Combine(server.DataDir, "uploads")));
                }
            }
        }

        [Fact]
        public void Job7_ReadableHistoryKeepsCurrentAndChosenCountTrashesOlderAndIsFound() {
            using (var server = new TestServer(4096)) {
                var target = server.WithRoot("Zálohy"); var store = Profile(target); var src = NewDir("source"); var file = Path.Combine(src, "a.txt");
                Write(file, "verze 1", 30); var job = AddJob(store, src, target, readable: true, previous: 1);
                string payload = Safety.StorageName(job.Name) + "-" + job.Id, current = "Aktuální/" + payload + "/a.txt", history = "Historie/" + payload + "/a/";
                var remote = new ManagedSyncRemote(target); var client = new CloudClient(target);
                using (var form = new MainForm(store, new Engine(store), new SyncEngine(store), true))
                using (var engine = new Engine(store)) {
                    var open = typeof(MainForm).GetMethod("OpenCurrentBackups", BindingFlags.NonPublic | BindingFlags.Instance);
                    form.RefreshViews(); Ui.RestoreSelection((DataGridView)typeof(MainForm).GetField("jobs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form), job.Id);
                    var t = DateTime.UtcNow; var versions = new List<VersionRecord>(); var currentIds = new List<string>();
                    for (int v = 1; v <= 3; v++, t = t.AddMinutes(5)) {
                        if (v == 1) Assert.Contains("připravuje", Assert.Throws<TargetInvocationException>(() => open.Invoke(form, null)).InnerException.Message);
                        if (v > 1) { Write(file, "verze " + v + new string('!', v), 30 - v); engine.ScanNow(); }
                        engine.Tick(t); engine.Tick(t.AddSeconds(5)); engine.Tick(t.AddSeconds(61));
                        versions.Add(store.Versions().Single(r => versions.All(x => x.Id != r.Id)));
                        Assert.StartsWith("Aktuální kopie + 1 starší", engine.JobStatus[job.Id]);
                        var files = remote.Scan(); currentIds.Add(files[current].id);
                        Assert.Equal("verze " + v + new string('!', v == 1 ? 0 : v), System.Text.Encoding.UTF8.GetString(Content(target, files[current])));
                        var older = files.Where(p => p.Key.StartsWith(history) && p.Value.kind == "file").ToList();
                        Assert.Equal(v == 1 ? 0 : 1, older.Count);
                        if (v > 1) { Assert.EndsWith("_" + versions[v - 2].Sha256.Substring(0, 12) + ".txt", older[0].Key); Assert.Equal(versions[v - 2].Sha256 + ":" + versions[v - 2].Length, older[0].Value.fingerprint); }
                    }
                    var all = client.Files(); var first = versions[0];
                    Assert.True(store.Versions().Single(r => r.Id == first.Id).Retired); Assert.False(store.Versions().Single(r => r.Id == versions[1].Id).Retired);
                    Assert.All(currentIds.Take(2), id => Assert.True(all.Single(f => f.id == id).trashed));
                    Assert.True(all.Where(f => f.name.EndsWith("_" + first.Sha256.Substring(0, 12) + ".txt")).All(f => f.trashed));
                    var kept = new[] { "Aktuální", "Aktuální/" + payload, current, "Historie", "Historie/" + payload, history.TrimEnd('/'), "versions", "versions/" + job.Id }
                        .Concat(versions.Skip(1).SelectMany(r => new[] { "versions/" + job.Id + "/" + r.PayloadId, r.ObjectPath, Engine.ManifestPath(r.ObjectPath) }));
                    Assert.Equal(kept.OrderBy(p => p), remote.Scan().Keys.Where(p => !p.StartsWith(history)).OrderBy(p => p));
                    // Otevřít aktuální zálohy looks up the job's Aktuální folder (by its placeholder) and hands its URL to the host.
                    Assert.Equal(remote.Scan()["Aktuální/" + payload].id, new CloudTransport(target).Find("Aktuální/" + payload + "/placeholder", false).parent);
                }
            }
        }
    
        [Fact]
        public void Job8_VersionRestoredFromCloudAsNewVerifiedFile() {
            using (var server = new TestServer(4096)) {
                var target = server.WithRoot(); var store = Profile(target); var src = NewDir("source"); var file = Path.Combine(src, "zprava.txt");
                Write(file, "obsah zprávy", 10); AddJob(store, src, target);
                using (var engine = new Engine(store)) { var t = DateTime.UtcNow; engine.Tick(t); engine.Tick(t.AddSeconds(5)); }
                var r = store.Versions().Single(); Assert.Equal("Complete", r.Status); Assert.Empty(Directory.GetFiles(store.Staging));
                File.Delete(file); var folder = NewDir("restore"); var dest = Path.Combine(folder, "zprava-obnoveno.txt");
                Engine.Restore(store, r, dest);
                Assert.Equal("obsah zprávy", File.ReadAllText(dest)); Assert.Equal(r.SourceWriteTicks, File.GetLastWriteTimeUtc(dest).Ticks);
                Assert.Contains("nový název", Assert.Throws<IOException>(() => Engine.Restore(store, r, dest)).Message);
                // A cloud copy that no longer matches its fingerprint is refused and leaves nothing behind.
                var copy = new CloudTransport(store.Resolve(r.Target)).Find(r.ObjectPath, false);
                File.WriteAllText(Path.Combine(server.DataDir, "files", copy.id), "obsah zprávX");
                Assert.Contains("nesouhlasí", Assert.Throws<IOException>(() => Engine.Restore(store, r, Path.Combine(folder, "druha.txt"))).Message);
                Assert.Equal(new[] { dest }, Directory.GetFiles(folder));
            }
        }

        [Fact]
        public void Job9_FullCopySyncsBothWaysKeepsConflictMovesDeletionsAsideAndDisconnects() {
            using (var server = new TestServer(4096)) {
                var target = server.WithRoot("Společná práce"); var store = Profile(target); var local = NewDir("sync"); var other = new ManagedSyncRemote(target);
                File.WriteAllText(Path.Combine(local, "a.txt"), "místní"); Directory.CreateDirectory(Path.Combine(local, "docs")); File.WriteAllText(Path.Combine(local, "docs", "b.txt"), "b");
                Upload(other, "z.txt", "z cloudu", null);
                var rule = AddRule(store, local);
                using (var sync = new SyncEngine(store)) {
                    var t = DateTime.UtcNow; Action run = () => t = Run(sync, t);
                    run();
                    var cloud = other.Scan();
                    Assert.Equal("místní", Text(target, cloud["a.txt"])); Assert.Equal("b", Text(target, cloud["docs/b.txt"])); Assert.Equal("z cloudu", File.ReadAllText(Path.Combine(local, "z.txt")));
                    // The same file changed here and on another device: the local edit wins, the other is kept beside it.
                    File.WriteAllText(Path.Combine(local, "a.txt"), "místní 2"); Upload(other, "a.txt", "cloud 2", cloud["a.txt"]);
                    run();
                    var conflict = Directory.GetFiles(local, "a (konflikt *).txt").Single();
                    Assert.Equal("cloud 2", File.ReadAllText(conflict)); Assert.Equal("místní 2", Text(target, other.Scan()["a.txt"]));
                    // Deletions: here → cloud trash; on the cloud → local .talnorex-recovery.
                    var gone = new[] { other.Scan()["docs"].id, other.Scan()["docs/b.txt"].id }; Directory.Delete(Path.Combine(local, "docs"), true); other.Trash(other.Scan()["z.txt"]);
                    run();
                    cloud = other.Scan();
                    Assert.False(cloud.ContainsKey("docs")); Assert.All(gone, id => Assert.True(new CloudClient(target).Files().Single(f => f.id == id).trashed));
                    Assert.Equal("cloud 2", Text(target, cloud[Path.GetFileName(conflict)]));
                    Assert.False(File.Exists(Path.Combine(local, "z.txt")));
                    Assert.Equal("z cloudu", File.ReadAllText(Directory.GetFiles(Path.Combine(local, ".talnorex-recovery"), "data-z.txt", SearchOption.AllDirectories).Single()));
                    Assert.StartsWith("Ověřeno", sync.Status[rule.Id + "-" + target.Id]);
                    // Disconnect: the rule goes, both sides keep their files, nothing more is synced.
                    sync.DisconnectKeepingFiles(rule.Id); File.WriteAllText(Path.Combine(local, "po.txt"), "po odpojení");
                    run();
                    Assert.Empty(store.GetSettings().SyncRules); cloud = other.Scan();
                    Assert.True(cloud.ContainsKey("a.txt")); Assert.False(cloud.ContainsKey("po.txt")); Assert.Equal("místní 2", File.ReadAllText(Path.Combine(local, "a.txt")));
                }
            }
        }
    
        [Fact]
        public void SyncNeverOverwritesNorTrashesACloudChangeMadeMeanwhile() {
            using (var server = new TestServer(4096)) {
                var target = server.WithRoot("Společná práce"); var store = Profile(target); var local = NewDir("sync"); var other = new ManagedSyncRemote(target);
                File.WriteAllText(Path.Combine(local, "a.txt"), "a"); File.WriteAllText(Path.Combine(local, "b.txt"), "b"); AddRule(store, local);
                using (var sync = new SyncEngine(store)) {
                    var t = Run(sync, DateTime.UtcNow); var cloud = other.Scan();
                    File.WriteAllText(Path.Combine(local, "a.txt"), "a místně"); File.Delete(Path.Combine(local, "b.txt"));
                    // While this device sends a.txt and trashes b.txt, another device replaces both: the commit and the trash meet a newer revision (409).
                    bool changedA = false, changedB = false;
                    store.Activity.Changed += item => {
                        if (!changedA && item.Name == "a.txt" && item.Direction == "upload" && item.Done > 0) { changedA = true; Upload(other, "a.txt", "a jinde", cloud["a.txt"]); }
                        if (!changedB && item.Name == "b.txt" && item.Phase.Contains("koše")) { changedB = true; Upload(other, "b.txt", "b jinde", cloud["b.txt"]); }
                    };
                    t = Run(sync, t); Assert.True(changedA && changedB);
                    cloud = other.Scan(); Assert.Equal("a jinde", Text(target, cloud["a.txt"])); Assert.Equal("b jinde", Text(target, cloud["b.txt"]));
                    Assert.Equal("a místně", File.ReadAllText(Directory.GetFiles(local, "a (konflikt *).txt").Single()));
                    Run(sync, t);
                    Assert.Equal("b jinde", File.ReadAllText(Path.Combine(local, "b.txt")));
                    Assert.Equal(new[] { "a jinde", "a místně", "a místně" }, Directory.GetFiles(local, "a*.txt").Select(File.ReadAllText).OrderBy(x => x));
                    Assert.Equal("a místně", Text(target, other.Scan()["a.txt"]));
                }
            }
        }

        /// <summary>The answer to a commit is lost after the server committed it.</summary>
        sealed class LostAnswer : ISyncRemote {
            readonly ISyncRemote inner; public LostAnswer(ISyncRemote remote) { inner = remote; }
            public Dictionary<string,CloudFile> Scan() { return inner.Scan(); }
            public CloudFile Recover(string operation) { return inner.Recover(operation); }
            public CloudFile Put(string path, string file, string hash, string operation, CloudFile replaces) { inner.Put(path, file, hash, operation, replaces); throw new IOException("Spojení se přerušilo."); }
            public void Get(CloudFile file, string destination) { inner.Get(file, destination); }
            public void Trash(CloudFile file) { inner.Trash(file); }
            public CloudFile Folder(string path) { return inner.Folder(path); }
        }

        [Fact]
        public void SyncRecoversACommittedOperationWithoutSendingItAgain() {
            using (var server = new TestServer(4096)) {
                var target = server.WithRoot("Společná práce"); var store = Profile(target); var local = NewDir("sync");
                File.WriteAllText(Path.Combine(local, "a.txt"), "a"); var rule = AddRule(store, local); var t = DateTime.UtcNow;
                using (var lost = new SyncEngine(store, d => new LostAnswer(new ManagedSyncRemote(d)))) t = Run(lost, t);
                var sync = new SyncEngine(store); Func<SyncEntry> entry = () => Json.Decode<SyncJournal>(File.ReadAllText(sync.JournalPath(rule, target))).Entries["a.txt"];
                var pending = entry(); var committed = new ManagedSyncRemote(target).Scan()["a.txt"];
                Assert.NotEqual("", pending.PendingOperation); Assert.Equal("", pending.RemoteId);
                Assert.True(File.Exists(Path.Combine(store.Root, "sync-payloads", pending.PendingHash + ".bin")));
                using (sync) Run(sync, t);
                var done = entry(); Assert.Equal("", done.PendingOperation); Assert.Equal(committed.id, done.RemoteId); Assert.Equal(committed.revision, done.RemoteRevision);
                Assert.Single(new CloudClient(target).Files(), f => f.kind == "file"); Assert.Empty(Directory.GetFiles(Path.Combine(store.Root, "sync-payloads")));
            }
        }

        [Fact]
        public void PublicationNeverOverwritesAFileItDidNotPublish() {
            using (var server = new TestServer(4096)) {
                var target = server.WithRoot("Zálohy"); var store = Profile(target); var src = NewDir("source"); Write(Path.Combine(src, "a.txt"), "moje", 10);
                var job = AddJob(store, src, target, readable: true, previous: 1); var current = "Aktuální/" + Safety.StorageName(job.Name) + "-" + job.Id + "/a.txt";
                var remote = new ManagedSyncRemote(target); Upload(remote, current, "cizí", null);
                using (var engine = new Engine(store)) {
                    var t = DateTime.UtcNow; engine.Tick(t); engine.Tick(t.AddSeconds(5)); engine.Tick(t.AddSeconds(61));
                    Assert.Equal("Complete", store.Versions().Single().Status);
                    Assert.Equal("Přehled záloh čeká: V cíli je jiný soubor. Nebyl přepsán: " + current, engine.JobStatus[job.Id]);
                }
                Assert.Equal("cizí", Text(target, remote.Scan()[current]));
            }
        }
    }
}
