/*
 * Runs a background two-way sync between local folders and remote destinations. A thread calls
 * Tick about once a second, or sooner when woken. Tick throttles each rule and target pair and
 * calls Run. Run reconciles every path seen locally, remotely or in a per-pair JSON journal, then
 * removes folders in a second pass. Uploads first copy the file into a hash-named payload under a
 * queue lock, and the journal records it as pending before the upload starts. CollectPayloads
 * later deletes payloads that no journal still references. Pull, PreserveRemoval and conflict
 * naming keep any displaced local content in a side copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Linq;

namespace SelnoLia {
public sealed class SyncEngine : IDisposable {
  readonly Store store;
  readonly Func<Destination, ISyncRemote> remoteFactory;
  readonly object ruleGate = new object();
  readonly IVirtualSync virtualFiles;
  /// <summary>
  /// Next due time per "ruleId-targetId" key. It is locked on itself because ScanNow clears it from
  /// other threads while Tick reads it.
  /// </summary>
  readonly Dictionary<string, DateTime> next = new Dictionary<string, DateTime>();
  /// <summary>
  /// Last seen length and write-time fingerprint per full path. It works with stable to hold back
  /// hashing until a file stops changing. Both maps are shared by every rule.
  /// </summary>
  readonly Dictionary<string, string> observed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Time at which each path's fingerprint last changed.
  /// </summary>
  readonly Dictionary<string, DateTime> stable = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
  readonly AutoResetEvent wake = new AutoResetEvent(false);
  Thread thread; volatile bool stopping;
  public readonly ConcurrentDictionary<string,string> Status = new ConcurrentDictionary<string,string>();
  public SyncEngine(Store s, Func<Destination, ISyncRemote> factory = null, IVirtualSync virtualSync = null) {
    store = s;
    // Without a factory, every destination gets a ManagedSyncRemote.
    remoteFactory = factory ?? (t => new ManagedSyncRemote(t));
    virtualFiles = virtualSync;
  }
  public void Start() {
    thread = new Thread(Loop) { IsBackground = true, Name = "DravoNia folder sync" };
    thread.Start();
  }
  public void ScanNow() {
    // Dropping every due time makes the next Tick run all pairs instead of waiting out their
    // intervals.
    lock (next) next.Clear();
    wake.Set();
  }
  void Loop() {
    // An exception from Tick is logged and the loop goes on. WaitOne returns early when wake is
    // set by ScanNow or Dispose.
    while (!stopping) {
      try { Tick(DateTime.UtcNow); }
      catch (Exception ex) { store.Log("Synchronizace: " + ex.Message); }
      wake.WaitOne(1000);
    }
  }
  public void DisconnectKeepingFiles(string ruleId) {
    // Holding ruleGate keeps the rule from being removed while Tick is partway through it. The
    // journal and local files are left in place.
    lock (ruleGate) {
      var settings = store.GetSettings();
      var rule = settings.SyncRules.FirstOrDefault(r => r.Id == ruleId);
      if (rule == null) return;
      if (rule.Materialization == "on-demand") {
        throw new InvalidOperationException("Use the on-demand disconnection path.");
      }
      settings.SyncRules.RemoveAll(r => r.Id == ruleId);
      store.SaveSettings(settings);
      ScanNow();
    }
  }
  /// <summary>
  /// The whole pass runs under ruleGate, so it is serialized with DisconnectKeepingFiles. Disabled
  /// and on-demand rules are skipped.
  /// </summary>
  public void Tick(DateTime now) { lock (ruleGate) {
    var settings = store.GetSettings();
    if (!settings.Running) return;
    foreach (var rule in settings.SyncRules.Where(r => r.Enabled && r.Materialization != "on-demand")) {
      foreach (var id in rule.TargetIds) {
        if (stopping) return;
        var key = rule.Id + "-" + id;
        lock (next) {
          // The next due time is set before the run, so a failed run also waits a full interval.
          // For example, with IntervalSeconds 300, a tick at 10:00:00 sets the next due time to
          // 10:05:00, and earlier ticks skip the pair.
          if (next.TryGetValue(key, out var due) && now < due) continue;
          next[key] = now.AddSeconds(rule.IntervalSeconds);
        }
        try {
          // Single throws if the target id is missing or duplicated. The catch below then reports
          // this in Status instead of stopping the other pairs.
          var target = settings.Targets.Single(t => t.Id == id);
          Run(rule, target, remoteFactory(store.Resolve(target)), now, settings.SettleSeconds);
          Status[key] = "Ověřeno " + DateTime.Now.ToString("HH:mm:ss") + " · " + rule.Name;
        } catch (Exception ex) {
          Status[key] = "Čeká / konflikt: " + rule.Name + " · " + TransferJournal.ErrorText(ex);
          // A log write that fails with an IOException is ignored, so the loop keeps going.
          try { store.Log(rule.Name + " → " + id + ": " + ex.Message); } catch (IOException) { }
        }
      }
    }
    CollectPayloads();
  } }
  /// <summary>
  /// This takes the same gate as Push's preparation step. A payload that has just been copied
  /// therefore can't be deleted before its journal records it as pending.
  /// </summary>
  void CollectPayloads() { lock (store.SyncQueueGate) CollectPayloadsCore(); }
  void CollectPayloadsCore() {
    var journalDir = Path.Combine(store.Root, "sync");
    var payloadDir = Path.Combine(store.Root, "sync-payloads");
    // All journals are read before anything is deleted. One corrupt journal throws and leaves
    // every payload in place.
    if (!Directory.Exists(journalDir) || !Directory.Exists(payloadDir)) return;
    var held = new HashSet<string>();
    foreach (var file in Directory.GetFiles(journalDir, "*.json")) {
      var journal = Json.Decode<SyncJournal>(File.ReadAllText(file));
      if (journal == null || journal.Entries == null) throw new IOException("Poškozený deník synchronizace; snímky zůstávají zachované.");
      foreach (var entry in journal.Entries.Values) if (!string.IsNullOrEmpty(entry.PendingHash)) held.Add(entry.PendingHash);
    }
    // A payload's file name is its hash, so each .bin that no pending entry names is deleted.
    foreach (var payload in Directory.GetFiles(payloadDir, "*.bin")) if (!held.Contains(Path.GetFileNameWithoutExtension(payload))) File.Delete(payload);
  }
  public string JournalPath(SyncRule rule, Destination target) {
    return Path.Combine(store.Root, "sync", rule.Id + "-" + target.Id + ".json");
  }
  /// <summary>
  /// Journals are written atomically, so a crash leaves either the old journal or the new one.
  /// </summary>
  void Save(string path, SyncJournal journal) { Json.Atomic(path, journal); }
  public void Run(SyncRule rule, Destination target, ISyncRemote remote, DateTime now, int settleSeconds) {
    // A missing local folder stops the run before any scan, so an unplugged drive is never read as
    // mass deletion.
    if (!Directory.Exists(rule.LocalFolder)) throw new IOException("Místní složka není dostupná. Nic se nemaže.");
    if (rule.Materialization == "on-demand" && virtualFiles == null) throw new IOException("Pravidlo vyžaduje připojeného poskytovatele souborů na vyžádání.");
    if (virtualFiles != null) virtualFiles.VerifyRoot();
    else Safety.NoReparseAncestors(rule.LocalFolder);
    Directory.CreateDirectory(Path.Combine(store.Root, "sync"));
    var journalPath = JournalPath(rule, target);
    var journal = File.Exists(journalPath) ? Json.Decode<SyncJournal>(File.ReadAllText(journalPath)) : new SyncJournal { RuleId = rule.Id, TargetId = target.Id, LocalFolder = rule.LocalFolder, RemoteFolder = target.Root, AccountId = target.CloudAccountId, ServerUrl = target.ServerUrl };
    // The stored journal must describe the same rule, target, folders, account and server.
    // Otherwise its hashes and revisions would be compared against a different tree, so the run
    // refuses.
    if (journal == null || journal.Schema != 1 || journal.Entries == null || journal.RuleId != rule.Id || journal.TargetId != target.Id || journal.LocalFolder != rule.LocalFolder || journal.RemoteFolder != target.Root || journal.AccountId != target.CloudAccountId || journal.ServerUrl != target.ServerUrl) throw new IOException("Umístění pravidla se změnilo. Přidejte nové pravidlo; původní stav byl zachován.");
    // The decoded map is rebuilt with a case-insensitive comparer so it matches the keys of the
    // local and remote scans.
    journal.Entries = new Dictionary<string, SyncEntry>(journal.Entries, StringComparer.OrdinalIgnoreCase);
    Status[rule.Id + "-" + target.Id] = "Kontroluji metadata · " + rule.Name;
    // ProtectHistory runs on every pass, before any change is made. It throws if the target
    // overlaps backup history.
    var remotePresence = remote.Scan(); ProtectHistory(target);
    var local = virtualFiles == null ? LocalScan(rule.LocalFolder) : virtualFiles.Scan();
    var all = new HashSet<string>(local.Keys, StringComparer.OrdinalIgnoreCase); all.UnionWith(remotePresence.Keys); all.UnionWith(journal.Entries.Keys);
    var errors = new List<string>();
    var baseRemote = remote;
    // Sorting by slash count puts parents before children. For example, "a" with zero slashes
    // comes before "a/b" with one, so a folder exists before the files inside it.
    foreach (var path in all.OrderBy(p=>p.Count(c=>c=='/')).ThenBy(p=>p,StringComparer.OrdinalIgnoreCase)) {
      if (stopping) return;
      var full = LocalPath(rule.LocalFolder, path);
      var hasLocal = local.ContainsKey(path); remotePresence.TryGetValue(path, out var remoteFile);
      if (!journal.Entries.TryGetValue(path, out var entry)) { entry = new SyncEntry { Path = path }; journal.Entries.Add(path, entry); }
      // Each path gets its own activity wrapper. Reassigning remote routes every call in this
      // iteration through it, and the finally block restores the base remote.
      var activeRemote = new ActivitySyncRemote(baseRemote, store, rule, target, path, entry); remote = activeRemote;
      Exception transferError = null;
      var noticeId = "sync-notice:" + rule.Id + ":" + target.Id + ":" + path;
      store.Activity.ClearNotice(noticeId);
      try {
        if (virtualFiles != null && hasLocal) virtualFiles.Baseline(entry, full);
        // A pending operation means an earlier upload may or may not have reached the remote. It
        // is settled before the current state is compared.
        if (!string.IsNullOrEmpty(entry.PendingOperation)) {
          // A non-null result means the remote already holds that operation. Before the result is
          // accepted, its kind, "hash:length" fingerprint and name must match the snapshot.
          var committed = remote.Recover(entry.PendingOperation);
          if (committed != null) {
            if (committed.kind != "file" || committed.fingerprint != entry.PendingHash + ":" + entry.PendingLength || committed.name != path.Split('/').Last()) throw new IOException("Potvrzení přenosu neodpovídá snímku.");
            Accept(entry, committed, entry.PendingHash); Confirmed(entry, committed, full); ClearPending(entry); Save(journalPath, journal);
            remotePresence[path] = committed; remoteFile = committed;  // overlay the recovered mutation without another broker read before the verification transfer.
            activeRemote.Recovered();
          } else {
            // The remote has no record of the operation, so the kept payload is uploaded again.
            // The upload passes the same operation id and the remote id and revision it was based
            // on. The payload is checked first against its recorded length and hash.
            var payload = Payload(entry.PendingHash);
            if (!File.Exists(payload) || new FileInfo(payload).Length != entry.PendingLength || Safety.Hash(payload) != entry.PendingHash) throw new IOException("Chybí nebo je poškozen trvalý snímek synchronizace.");
            var base0 = string.IsNullOrEmpty(entry.PendingRemoteId) ? null : new CloudFile { id = entry.PendingRemoteId, revision = entry.PendingRemoteRevision };
            committed = remote.Put(path, payload, entry.PendingHash, entry.PendingOperation, base0);
            Accept(entry, committed, entry.PendingHash); Confirmed(entry, committed, full); ClearPending(entry); Save(journalPath, journal);
            remotePresence[path] = committed; remoteFile = committed;  // overlay the receipt without another broker read before the verification transfer.
          }
        }
        // A remote file that isn't ready stops this path before any comparison or overwrite.
        if (remoteFile != null && !remoteFile.ready) throw new IOException("Cloudový soubor není ověřený; čekám, nic nepřepisuji.");
        string hash;
        // A path counts as a folder if either side or the journal says so. A file on one side and
        // a folder on the other is an error.
        if ((hasLocal && local[path] == "folder") || (remoteFile != null && remoteFile.kind == "folder") || entry.Kind == "folder") {
          if ((hasLocal && local[path] != "folder") || (remoteFile != null && remoteFile.kind != "folder")) throw new IOException("Soubor a složka mají shodný název.");
          entry.Kind = "folder";
          // A local folder with no remote folder is created remotely unless deletions propagate
          // and the folder was synced before. In that case it waits for the folder pass at the
          // end.
          if (hasLocal && remoteFile == null && (!rule.PropagateDeletes || entry.RemoteId == "")) { remoteFile = remote.Folder(path); remotePresence[path] = remoteFile; Accept(entry, remoteFile, ""); continue; }
          if (!hasLocal && remoteFile != null && (!rule.PropagateDeletes || entry.RemoteId == "")) { if (virtualFiles == null) Directory.CreateDirectory(full); else virtualFiles.CreateFolder(full, remoteFile); Accept(entry, remoteFile, ""); continue; }
          if (hasLocal && remoteFile != null) Accept(entry, remoteFile, "");
          // A folder missing on one side with propagated deletes falls through to the final folder
          // pass.
          continue;
        }
        // An absent local file hashes to "". StableHash throws while the file is still changing,
        // so the path waits for a later pass.
        hash = !hasLocal ? "" : virtualFiles != null ? virtualFiles.Hash(full, entry, () => StableHash(full, now, settleSeconds)) : StableHash(full, now, settleSeconds);
        // Changes are measured against the journal. Local change means the hash differs. Remote
        // change means the id or revision differs.
        var localChanged = hash != entry.LocalHash; var remoteChanged = remoteFile != null && (remoteFile.id != entry.RemoteId || remoteFile.revision != entry.RemoteRevision);
        if (hasLocal && remoteFile != null) {
          if (!localChanged && !remoteChanged) continue;
          // Only the remote changed, so the file is pulled. The current local hash is passed as
          // the expected content, so a local edit made meanwhile stops the replace.
          if (!localChanged) { var pulled = Pull(remote, remoteFile, full, hash, rule.LocalFolder); Accept(entry, remoteFile, pulled); }
          else {
            // Both sides changed. Equal content is accepted as is. Otherwise the remote copy is
            // kept beside the file under a conflict name, and the local version is then pushed
            // over the remote revision.
            if (remoteChanged) { var downloaded = DownloadTemp(remote, remoteFile, rule.LocalFolder); var downloadedHash = Safety.Hash(downloaded); if (downloadedHash == hash) { File.Delete(downloaded); Accept(entry, remoteFile, hash); Confirmed(entry, remoteFile, full); continue; } var conflict = ConflictName(full, remoteFile.revision); File.Move(downloaded, conflict); store.Log("Zachován konflikt: " + conflict); activeRemote.CompleteDownloads(); }
            Push(remote, entry, remoteFile, full, hash, path, journalPath, journal);
          }
        } else if (hasLocal) {
          // The file exists only locally. With propagated deletes, an unchanged local file and a
          // recorded remote id, the remote copy was deleted, so the local file is removed into
          // recovery. In every other case the file is uploaded.
          if (rule.PropagateDeletes && !localChanged && entry.RemoteId != "") { if (virtualFiles == null) PreserveRemoval(full, hash, rule.LocalFolder); else virtualFiles.Remove(full, hash); journal.Entries.Remove(path); }
          else Push(remote, entry, null, full, hash, path, journalPath, journal);
        } else if (remoteFile != null) {
          // The mirror case: an unchanged remote file whose local copy vanished after syncing is
          // trashed remotely. Otherwise it is downloaded.
          if (rule.PropagateDeletes && !remoteChanged && entry.RemoteId != "") { remote.Trash(remoteFile); journal.Entries.Remove(path); }
          else { Directory.CreateDirectory(Path.GetDirectoryName(full)); var pulled = Pull(remote, remoteFile, full, "", rule.LocalFolder); Accept(entry, remoteFile, pulled); }
        } else journal.Entries.Remove(path);
        // Reached only when the path succeeds without a continue. Error and attempt count are
        // reset.
        entry.Error = ""; entry.Attempts = 0; entry.LastSuccessUtc = now.ToString("o");
      } catch (Exception ex) {
        transferError = ex;
        activeRemote.Fail(ex);
        // Store the notice only if the destination-wide queue doesn't already show it, otherwise the local GUI would double-count the same upload.
        var destinationName = TransferJournal.DestinationName(target);
        if (!store.Activity.Snapshot().Any(i => i.Name == path && i.Target == destinationName && i.Status == "Waiting")) {
          using (var notice = store.Activity.Begin(noticeId, path, "waiting", destinationName, -1, "Čekám na podmínky přenosu", "notice", ""))
            notice.Wait(ex);
        }
        // A 409 on a pending upload means the remote moved on. The snapshot is copied beside the
        // file under a conflict name and the pending state is cleared, so the next pass compares
        // afresh.
        var conflict = ex as CloudException; if (conflict != null && conflict.Status == 409 && !string.IsNullOrEmpty(entry.PendingHash)) { var payload = Payload(entry.PendingHash); if (File.Exists(payload)) File.Copy(payload, ConflictName(full, entry.PendingOperation), false); ClearPending(entry); }
        entry.Error = ex.Message; entry.Attempts++; errors.Add(path + ": " + ex.Message);
      } finally { try { Save(journalPath, journal); if (transferError == null) activeRemote.Succeed(); } finally { activeRemote.Dispose(); remote = baseRemote; } }
    }
    // Deepest folders go first, so children are removed before their parents. ToList takes a copy,
    // because entries are removed inside the loop.
    foreach (var pair in journal.Entries.Where(p=>p.Value.Kind=="folder").OrderByDescending(p=>p.Key.Count(c=>c=='/')).ToList()) {
      var path = pair.Key; var full = LocalPath(rule.LocalFolder, path); remotePresence.TryGetValue(path, out var remoteFolder); var entry = pair.Value;
      if (!rule.PropagateDeletes || entry.RemoteId == "") continue;
      try {
        // Directory.Delete is non-recursive, so a local folder that still holds files throws. The
        // error is recorded and the folder stays.
        if (!Directory.Exists(full) && remoteFolder != null) { remote.Trash(remoteFolder); journal.Entries.Remove(path); }
        else if (Directory.Exists(full) && remoteFolder == null) { Directory.Delete(full, false); journal.Entries.Remove(path); }
        else if (!Directory.Exists(full) && remoteFolder == null) journal.Entries.Remove(path);
      } catch (Exception ex) { entry.Error = ex.Message; errors.Add(path + ": " + ex.Message); }
    }
    Save(journalPath, journal); store.Activity.Flush();
    Status[rule.Id + "-" + target.Id] = errors.Count == 0 ? "Ověřeno " + DateTime.Now.ToString("HH:mm:ss") + " · " + rule.Name : "Čeká na opakování · " + rule.Name;
    // Up to three path errors are joined into the exception, so Tick can show the pair as waiting
    // to retry.
    if (errors.Count > 0) throw new IOException(string.Join("; ", errors.Take(3)));
  }
  void ProtectHistory(Destination target) {
    var settings = store.GetSettings();
    // Protected targets are those used by backup jobs or by stored versions.
    var backupIds = settings.Jobs.SelectMany(Safety.TargetsFor); var ids = backupIds.Union(store.Versions().Select(r => r.Target.Id));
    if (!ids.Any()) return;
    var history = settings.Targets.Where(t=>ids.Contains(t.Id));
    // A target with the same kind, server, account and root as a protected one is refused.
    foreach (var protectedTarget in history) if (protectedTarget.Kind==target.Kind && protectedTarget.ServerUrl==target.ServerUrl && protectedTarget.CloudAccountId==target.CloudAccountId && protectedTarget.Root==target.Root) throw new IOException("Synchronizace nesmí používat kořen ochranné historie záloh.");
    if (target.Kind == "cloud") {
      var cloud = new CloudClient(target); var files = cloud.Files();
      var root = files.FirstOrDefault(f => f.id == target.Root);
      foreach (var t in history.Where(t=>t.Kind=="cloud"&&t.ServerUrl==target.ServerUrl)) {
        var protectedRoot = files.FirstOrDefault(f => f.id == t.Root);
        // For cloud targets, the run is also refused when either root sits inside the other within
        // the same server's folder tree.
        if (root != null && protectedRoot != null && (CloudClient.Visible(root, files, t.Root) || CloudClient.Visible(protectedRoot, files, target.Root))) throw new IOException("Synchronizace se překrývá s ochrannou historií záloh.");
      }
      var state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravoNiaBackup", "state.json");
      // A saved state file can name more folders to protect, and these get the same overlap check.
      if (target.ServerUrl.TrimEnd('/')=="https://cloud.provider.example" && File.Exists(state)) {
        var saved = Json.Decode<Dictionary<string,object>>(File.ReadAllText(state));
        if (saved.TryGetValue("targets", out var stored)) foreach (var item in Json.Decode<List<Dictionary<string,object>>>(Json.Encode(stored))) {
          var id = CloudClient.Text(item, "folder"); var existing = files.FirstOrDefault(f => f.id == id);
          if (root != null && existing != null && (CloudClient.Visible(root, files, id) || CloudClient.Visible(existing, files, target.Root))) throw new IOException("Tato složka patří stávající ochraně projektu Duchové; synchronizace ji nesmí měnit.");
        }
      }
    }
  }
  Dictionary<string, string> LocalScan(string root) {
    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Folders are walked with an explicit stack instead of recursion. Every directory and entry
    // passes the reparse-point check.
    var pending = new Stack<string>(); pending.Push(root);
    while (pending.Count > 0) {
      var dir = pending.Pop(); Safety.NoReparseAncestors(dir);
      foreach (var entry in Directory.GetFileSystemEntries(dir)) {
        var name = Path.GetFileName(entry);
        // Names with the internal prefix are the engine's own temp and recovery items, so they are
        // not synced.
        if (name.StartsWith(".talnorex-", StringComparison.OrdinalIgnoreCase)) continue;
        ManagedSyncRemote.ValidateName(name); Safety.NoReparseAncestors(entry);
        var rel = entry.Substring(Safety.Full(root).Length).Replace('\\', '/');
        // Two entries mapping to the same relative path, compared without case, make the scan fail
        // rather than pick one.
        if (map.ContainsKey(rel)) throw new IOException("Nejednoznačný název Windows: " + rel);
        var isFolder = Directory.Exists(entry); map.Add(rel, isFolder ? "folder" : "file"); if (isFolder) pending.Push(entry);
      }
    }
    return map;
  }
  string StableHash(string path, DateTime now, int settle) {
    // The fingerprint is length and last-write ticks. For example, 2048 bytes written at tick T
    // gives "2048:T".
    var info = new FileInfo(path); var fp = info.Length + ":" + info.LastWriteTimeUtc.Ticks;
    if (!observed.TryGetValue(path, out var old) || old != fp) { observed[path] = fp; stable[path] = now; }
    // Each fingerprint change restarts the wait. With settle 10, a file first seen at 12:00:00
    // throws until a tick at or after 12:00:10 still sees the same fingerprint.
    if ((now - stable[path]).TotalSeconds < settle) throw new IOException("Čekám na ustálení zápisu.");
    return Safety.Hash(path);
  }
  /// <summary>
  /// Only 64 lowercase hex characters are allowed, so the hash can't point outside the payload
  /// folder.
  /// </summary>
  string Payload(string hash) { if (!Regex.IsMatch(hash ?? "", "^[a-f0-9]{64}$")) throw new IOException("Neplatný hash fronty."); var dir = Path.Combine(store.Root, "sync-payloads"); Directory.CreateDirectory(dir); return Path.Combine(dir, hash + ".bin"); }
  void Push(ISyncRemote remote, SyncEntry entry, CloudFile existing, string full, string hash, string path, string journalPath, SyncJournal journal) {
    // Preparation runs under the queue gate, but the upload does not. CollectPayloads can't remove
    // the new payload before the journal records it.
    lock (store.SyncQueueGate) PreparePush(entry, existing, full, hash, journalPath, journal);
    var uploaded = remote.Put(path, Payload(hash), hash, entry.PendingOperation, existing); Accept(entry, uploaded, hash); Confirmed(entry, uploaded, full); ClearPending(entry); Save(journalPath, journal);
  }
  void PreparePush(SyncEntry entry, CloudFile existing, string full, string hash, string journalPath, SyncJournal journal) {
    var payload = Payload(hash);
    if (!File.Exists(payload)) {
      // The quota counts the existing payloads, store.QueuedBytes and this file. With QueueLimitMB
      // 100, the limit is 104857600 bytes.
      var used = Directory.GetFiles(Path.GetDirectoryName(payload), "*.bin").Sum(f => new FileInfo(f).Length) + store.QueuedBytes();
      if (used + new FileInfo(full).Length > store.GetSettings().QueueLimitMB * 1048576L) throw new IOException("Fronta je plná. Snímek čeká; žádná verze nebyla označena za uloženou.");
      var tempPath = payload + ".new"; if (File.Exists(tempPath)) File.Delete(tempPath);
      using (var local = store.Activity.Begin("sync-copy:" + Guid.NewGuid().ToString("N"), Path.GetFileName(full), "local", "Místní fronta synchronizace", new FileInfo(full).Length, "Příprava místního snímku", "snapshot", journal.RuleId + ":" + journal.TargetId + ":" + Safety.TextHash(full.ToUpperInvariant())))
      try {
        Transports.Copy(full, tempPath, () => stopping, local.Progress);
        local.Phase("Ověřuji místní snímek");
        // The copy is hashed again and must equal the hash from the scan. A write during the copy
        // fails here instead of uploading mixed content.
        if (Safety.Hash(tempPath) != hash) throw new IOException("Soubor se během snímku změnil.");
        File.Move(tempPath, payload);
        local.Complete("Místní snímek připraven");
      } catch (Exception ex) { local.Wait(ex); throw; } finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
    }
    // Journal entries are the sole detached-snapshot owners.
    entry.PendingOperation = Guid.NewGuid().ToString("N"); entry.PendingHash = hash; entry.PendingLength = new FileInfo(payload).Length; entry.PendingRemoteId = existing == null ? "" : existing.id; entry.PendingRemoteRevision = existing == null ? "" : existing.revision; Save(journalPath, journal);
  }
  string LocalPath(string root, string relative) { return virtualFiles != null ? virtualFiles.PathFor(relative) : Safety.CombineSafe(root, relative); }
  void Confirmed(SyncEntry entry, CloudFile remote, string full) { if (virtualFiles != null) virtualFiles.Confirmed(entry, remote, full); }
  static void ClearPending(SyncEntry entry) { entry.PendingOperation = ""; entry.PendingHash = ""; entry.PendingLength = 0; entry.PendingRemoteId = ""; entry.PendingRemoteRevision = ""; }
  static void Accept(SyncEntry entry, CloudFile remote, string hash) { entry.RemoteId = remote.id; entry.RemoteRevision = remote.revision; entry.LocalHash = hash; entry.Kind = remote.kind; }
  string DownloadTemp(ISyncRemote remote, CloudFile file, string root) {
    // The temp file sits inside the root with the internal prefix. LocalScan skips it, and later
    // moves stay on the same volume.
    var temp = LocalPath(root, ".talnorex-download-" + Guid.NewGuid().ToString("N"));
    try {
      remote.Get(file, temp);
      if (new FileInfo(temp).Length != file.size) throw new IOException("Stažená velikost nesouhlasí.");
      var expected = file.fingerprint ?? "";
      // The checksum is verified only when the remote fingerprint has the "hash:size" form. Size
      // is always checked.
      if (Regex.IsMatch(expected, "^[a-f0-9]{64}:[0-9]+$") && expected != Safety.Hash(temp) + ":" + file.size) throw new IOException("Kontrolní součet staženého souboru nesouhlasí.");
      return temp;
    } catch { if (File.Exists(temp)) File.Delete(temp); throw; }
  }
  string Pull(ISyncRemote remote, CloudFile file, string full, string expected, string root) {
    if (virtualFiles != null) {
      if (remote is ActivitySyncRemote activeRemote) activeRemote.Metadata(file);
      return virtualFiles.Pull(remote, file, full, expected);
    }
    var temp = DownloadTemp(remote, file, root); var actual = Safety.Hash(temp);
    try {
      // After download, the remote is scanned again. If it no longer holds the same id and
      // revision as ready, the run throws instead of writing stale content.
      var live = remote.Scan().Values.Any(f => f.id == file.id && f.revision == file.revision && f.ready);
      if (!live) throw new IOException("Cloudový soubor se během stahování změnil. Kontrola se automaticky zopakuje.");
      Safety.NoReparseAncestors(full); Safety.NoReparseAncestors(root);
      if (File.Exists(full)) {
        if (Safety.Hash(full) != expected) throw new IOException("Místní soubor se mezitím změnil. Novější úprava zůstala zachována.");
        // File.Replace keeps the old local file in a recovery folder. If that backup's hash
        // differs from the expected one, a write landed after the check, and it is copied out as a
        // conflict.
        var recovery = Recovery(root, full); File.Replace(temp, full, recovery, true);
        if (Safety.Hash(recovery) != expected) { var conflict = ConflictName(full, Guid.NewGuid().ToString("N")); File.Copy(recovery, conflict, false); store.Log("Zachována souběžná úprava: " + conflict); }
      } else { if (expected != "") throw new IOException("Místní soubor byl během stahování odstraněn."); File.Move(temp, full); }
      return actual;
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
  /// <summary>
  /// The base name is cut to 90 characters. The suffix adds the local timestamp, up to 8 characters
  /// of the revision and 4 random hex characters. For example, "report.docx" with revision
  /// "a1b2c3d4e5" gets "-a1b2c3d4-" plus those 4 characters.
  /// </summary>
  static string ConflictName(string full, string revision) { var name = Path.GetFileNameWithoutExtension(full); if (name.Length > 90) name = name.Substring(0, 90); return Path.Combine(Path.GetDirectoryName(full), name + " (konflikt " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + revision.Substring(0, Math.Min(8, revision.Length)) + "-" + Guid.NewGuid().ToString("N").Substring(0, 4) + ")" + Path.GetExtension(full)); }
  /// <summary>
  /// Each call makes its own GUID subfolder, so recovery copies never overwrite each other.
  /// </summary>
  static string Recovery(string root, string full) { var dir = Safety.CombineSafe(root, ".talnorex-recovery/" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return Path.Combine(dir, Safety.StorageName(full)); }
  static void PreserveRemoval(string full, string expected, string root) {
    if (Safety.Hash(full) != expected) throw new IOException("Soubor se během mazání změnil.");
    var recovery = Recovery(root, full); File.Move(full, recovery);
    // If the file changed between the check and the move, it goes back to its place when that
    // place is still free, and the removal fails.
    if (Safety.Hash(recovery) != expected) { if (!File.Exists(full)) File.Move(recovery, full); throw new IOException("Souběžná úprava při mazání byla zachována."); }
  }
  /// <summary>
  /// Setting stopping and waking the thread ends the loop. Dispose waits at most 10 seconds for it.
  /// </summary>
  public void Dispose() { stopping = true; wake.Set(); if (thread != null) thread.Join(10000); }
}}
