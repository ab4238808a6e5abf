/*
 * Persists a backup store under one root folder: settings in settings.json, one catalog JSON per
 * version record, snapshot JSON files, staged payload .bin files in the queue folder, and a
 * rotating event log. The constructor loads and checks all of it, rebuilds catalog entries named
 * only by snapshots, and deletes staged files that no pending record still needs. The private gate
 * lock guards settings, the versions map and the empty-configuration flag, and reads hand out
 * clones so callers cannot change cached state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SelnoLia {
public sealed class Store {
  public TransferEstimate SharedTransfers = null;
  Settings settings;
  bool initialEmptyConfiguration;
  /// <summary>
  /// The handler is copied to a local before the null check, so an unsubscribe in between cannot
  /// null it before the call.
  /// </summary>
  public event Action RecoveryRequested;
  public void RequestTransferRecovery() { var handler = RecoveryRequested; if (handler != null) handler(); }
  public readonly object SyncQueueGate = new object();
  public readonly object VirtualCacheGate = new object();
  public readonly string Root;
  public string Staging { get { return Path.Combine(Root, "queue"); } }
  public string Catalog { get { return Path.Combine(Root, "catalog"); } }
  public string Snapshots { get { return Path.Combine(Root, "snapshots"); } }
  public readonly TransferJournal Activity;
  readonly object gate = new object();
  /// <summary>
  /// In-memory copy of the catalog folder, keyed by record Id; each write goes to disk first and is
  /// then mirrored here.
  /// </summary>
  readonly Dictionary<string, VersionRecord> versions = new Dictionary<string, VersionRecord>();
  public Store(string root) {
    Root = Path.GetFullPath(root);
    Safety.PrivateDirectory(Root);
    Activity = new TransferJournal(Root);
    Directory.CreateDirectory(Staging); Directory.CreateDirectory(Catalog); Directory.CreateDirectory(Snapshots);
    var settingsPath = Path.Combine(Root, "settings.json");
    // Only a missing file or folder falls back to empty defaults; any other read or parse error
    // ends construction.
    try { settings = Json.Decode<Settings>(File.ReadAllText(settingsPath)); }
    catch (FileNotFoundException) { settings = new Settings(); initialEmptyConfiguration = true; }
    catch (DirectoryNotFoundException) { settings = new Settings(); initialEmptyConfiguration = true; }
    if (settings == null || (settings.Schema != 1 && settings.Schema != 2) || settings.Jobs == null || settings.Targets == null) throw new InvalidDataException("Poškozené nastavení: " + settingsPath);
    // The flag is recomputed here, so it is also true when an existing file holds no targets, jobs
    // or sync rules.
    initialEmptyConfiguration = settings.Targets.Count == 0 && settings.Jobs.Count == 0 && settings.SyncRules.Count == 0;
    // One invalid catalog file aborts the whole load, and a repeated Id makes Add throw.
    foreach (var file in Directory.GetFiles(Catalog, "*.json")) {
      var r = Json.Decode<VersionRecord>(File.ReadAllText(file));
      Guid g;
      if (r == null || !Guid.TryParseExact(r.Id, "N", out g) || r.Schema != 1 ||
          r.Target == null || r.Length < 0 ||
          string.IsNullOrEmpty(r.ObjectPath) || r.Sha256 == null || !Regex.IsMatch(r.Sha256, "^[a-f0-9]{64}$") ||
          (r.Status != "Pending" && r.Status != "Complete")) throw new InvalidDataException("Poškozený katalog: " + file);
      versions.Add(r.Id, r);
    }
    foreach (var file in Directory.GetFiles(Snapshots, "*.json")) {
      var s = Json.Decode<SnapshotRecord>(File.ReadAllText(file));
      Guid g;
      if (s == null || !Guid.TryParseExact(s.Id, "N", out g) ||
          s.Deliveries == null || s.Deliveries.Count < 1 || s.Deliveries.Count > 32) throw new InvalidDataException("Poškozený záznam snímku: " + file);
      foreach (var r in s.Deliveries) {
        Guid id;
        if (r == null || r.PayloadId != s.Id || !Guid.TryParseExact(r.Id, "N", out id) || r.Target == null) throw new InvalidDataException("Poškozený seznam cílů snímku.");
        // A snapshot delivery absent from the catalog is written back through Put; the gate lock
        // is reentrant, so this does not deadlock.
        if (!versions.ContainsKey(r.Id)) { Put(r); }
      }
    }
    foreach (var file in Directory.GetFiles(Staging)) {
      var id = Path.GetFileNameWithoutExtension(file);
      // A .tmp file is always removed, and a .bin file is removed when no record uses its payload
      // key. For example, if P.bin is shared by one Pending and one Complete record, it is kept.
      if (Path.GetExtension(file) == ".tmp" || (Path.GetExtension(file) == ".bin" && !versions.Values.Any(r => PayloadKey(r) == id))) File.Delete(file);
      else if (Path.GetExtension(file) == ".bin" && versions.Values.Where(r => PayloadKey(r) == id).All(r => r.Status == "Complete")) File.Delete(file);
    }
  }
  public Settings GetSettings() { lock (gate) return Json.Clone(settings); }
  /// <summary>
  /// Works only when the store started empty. It rereads settings.json and adds catalog files not
  /// yet loaded, without replacing records already in memory. Every catalog file is checked before
  /// anything changes, so a bad file leaves the state as it was.
  /// </summary>
  internal bool RecoverInitialConfiguration() { lock (gate) {
    if (!initialEmptyConfiguration) return false;
    var path = Path.Combine(Root, "settings.json"); Settings recovered;
    try { recovered = Json.Decode<Settings>(File.ReadAllText(path)); }
    catch (FileNotFoundException) { return false; }
    catch (DirectoryNotFoundException) { return false; }
    Safety.Validate(recovered, Root);
    // A file that is still empty counts as no recovery.
    if (recovered.Targets.Count == 0 && recovered.Jobs.Count == 0 && recovered.SyncRules.Count == 0) return false;
    var discovered = new List<VersionRecord>();
    foreach (var file in Directory.GetFiles(Catalog, "*.json")) { var r = Json.Decode<VersionRecord>(File.ReadAllText(file)); Guid g;
      if (r == null || r.Schema != 1 || !Guid.TryParseExact(r.Id, "N", out g) || r.Target == null || r.Length < 0 || string.IsNullOrEmpty(r.ObjectPath) || r.Sha256 == null || !Regex.IsMatch(r.Sha256, "^[a-f0-9]{64}$") || (r.Status != "Pending" && r.Status != "Complete")) throw new InvalidDataException("Poškozený katalog: " + file);
      if (!versions.ContainsKey(r.Id)) discovered.Add(r); }
    foreach (var r in discovered) versions.Add(r.Id, r);
    settings = Json.Clone(recovered);
    initialEmptyConfiguration = false;
    return true;
  } }
  public void SaveSettings(Settings s) {
    // Any on-demand rule raises the schema to 2 before validation.
    if (s.SyncRules.Any(r => r.Materialization == "on-demand")) s.Schema = 2;
    Safety.Validate(s, Root);
    lock (gate) {
      // A target that any version record points at must keep its kind, root, server, account and
      // shared link; only credentials may change.
      foreach (var location in versions.Values.Select(r => r.Target)) { var proposed = s.Targets.FirstOrDefault(x => x.Id == location.Id); if (proposed == null || proposed.Kind != location.Kind || proposed.Root != location.Root || proposed.ServerUrl != location.ServerUrl || proposed.CloudAccountId != location.CloudAccountId || proposed.SharedLinkId != location.SharedLinkId) throw new InvalidDataException("Cíl má historii nebo frontu. Jeho účet a složku nelze změnit; přidejte nový cíl. Přihlášení lze obnovit."); }
      foreach (var prior in settings.SyncRules) { var changed = s.SyncRules.FirstOrDefault(x => x.Id == prior.Id);
        // A rule with sync state files under sync cannot switch local folder or mode.
        if (changed != null && (changed.LocalFolder != prior.LocalFolder || changed.Materialization != prior.Materialization) && Directory.Exists(Path.Combine(Root, "sync")) && Directory.GetFiles(Path.Combine(Root, "sync"), prior.Id + "-*.json").Length > 0) throw new InvalidDataException("Pravidlo má synchronizační stav. Pro jinou místní složku nebo režim přidejte nové pravidlo.");
        // An on-demand folder still registered with the cloud-files layer blocks removing the rule
        // or changing its mode, folder or targets.
        if (prior.Materialization == "on-demand" && Directory.Exists(prior.LocalFolder) && CloudFilesNative.Registered(prior.LocalFolder, prior.Id) && (changed == null || changed.Materialization != prior.Materialization || changed.LocalFolder != prior.LocalFolder || !changed.TargetIds.SequenceEqual(prior.TargetIds))) throw new InvalidDataException("Nejdřív odpoj složku tlačítkem Odpojit složku v části Složky v PC. Soubory zůstanou zachované.");
        foreach (var id in prior.TargetIds) {
          if (File.Exists(Path.Combine(Root, "sync", prior.Id + "-" + id + ".json"))) {
            var oldTarget = settings.Targets.First(x => x.Id == id); var newTarget = s.Targets.FirstOrDefault(x => x.Id == id);
            if (newTarget == null || newTarget.Kind != oldTarget.Kind || newTarget.Root != oldTarget.Root || newTarget.ServerUrl != oldTarget.ServerUrl || newTarget.CloudAccountId != oldTarget.CloudAccountId) throw new InvalidDataException("Cíl má synchronizační stav; jeho umístění nelze změnit.");
          }
        }
      }
      // The file is written before the cached settings change, so a failed write leaves memory
      // unchanged.
      Json.Atomic(Path.Combine(Root, "settings.json"), s);
      settings = Json.Clone(s);
      initialEmptyConfiguration = false;
    }
  }
  /// <summary>
  /// Returns clones, newest capture first.
  /// </summary>
  public List<VersionRecord> Versions() { lock (gate) return versions.Values.Select(Json.Clone).OrderByDescending(x => x.CapturedUtc).ToList(); }
  public void Put(VersionRecord r) { lock (gate) { Json.Atomic(Path.Combine(Catalog, r.Id + ".json"), r); versions[r.Id] = Json.Clone(r); } }
  /// <summary>
  /// A record without a PayloadId owns a payload under its own Id, and several records can share
  /// one payload.
  /// </summary>
  public static string PayloadKey(VersionRecord r) { return string.IsNullOrEmpty(r.PayloadId) ? r.Id : r.PayloadId; }
  /// <summary>
  /// The key must be 32 hex digits without dashes, which keeps the path a plain file name inside
  /// the queue folder.
  /// </summary>
  public string Payload(VersionRecord r) { Guid g; var key = PayloadKey(r); if (!Guid.TryParseExact(key, "N", out g)) throw new InvalidDataException("Neplatná verze."); return Path.Combine(Staging, key + ".bin"); }
  public void CreateSnapshot(SnapshotRecord snapshot) { lock (gate) {
    // The snapshot file is written before the catalog entries, so a load after a partial write can
    // rebuild missing entries from it.
    Json.Atomic(Path.Combine(Snapshots, snapshot.Id + ".json"), snapshot);
    foreach (var r in snapshot.Deliveries) versions[r.Id] = Json.Clone(r);
    foreach (var r in snapshot.Deliveries) Json.Atomic(Path.Combine(Catalog, r.Id + ".json"), r);
  } }
  public void ReleasePayload(VersionRecord r) {
    lock (gate) {
      var key = PayloadKey(r);
      // The staged file is deleted only once every record sharing the key is Complete.
      if (versions.Values.Where(x => PayloadKey(x) == key).All(x => x.Status == "Complete")) {
        var staged = Payload(r);
        if (File.Exists(staged)) File.Delete(staged);
      }
    }
  }
  public static Destination LocationOnly(Destination t) {
    var d = Json.Clone(t);
    // Credential and session fields are blanked on a clone, leaving only the location.
    d.ProtectedSession = ""; d.ProtectedLoginPassword = ""; d.ProtectedPassword = ""; d.SessionDirectory = "";
    return d;
  }
  public Destination Resolve(Destination location) {
    // GetSettings returns a clone, so setting SessionDirectory below does not change the stored
    // settings.
    var current = GetSettings().Targets.FirstOrDefault(x => x.Id == location.Id);
    // The current target, with its current credentials, is returned only if its location fields
    // match the version's copy.
    if (current == null || current.Kind != location.Kind || current.Root != location.Root || current.ServerUrl != location.ServerUrl || current.CloudAccountId != location.CloudAccountId || current.SharedLinkId != location.SharedLinkId) throw new IOException("Původní cíl verze byl změněn. Obnovte jeho původní umístění; přístupové údaje lze aktualizovat.");
    current.SessionDirectory = Path.Combine(Root, "native-sessions");
    return current;
  }
  /// <summary>
  /// Each shared payload is counted once. For example, pending A and B sharing key P of length 100
  /// plus pending C of length 50 give 150.
  /// </summary>
  public long QueuedBytes() { lock (gate) { return versions.Values.Where(x => x.Status == "Pending").GroupBy(PayloadKey).Sum(g => g.First().Length); } }
  public void Log(string text) {
    lock (gate) {
      var path = Path.Combine(Root, "events.log");
      // Above 2 MiB the log moves to .previous, replacing any older one, so at most two files
      // exist.
      if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024) { var previous = path + ".previous"; if (File.Exists(previous)) File.Delete(previous); File.Move(path, previous); }
      // Line breaks become spaces so each entry stays on one line, stamped in local time.
      File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine, Encoding.UTF8);
    }
  }
}
public sealed class VirtualVersion { public string Token, Path; public CloudFile File; public string VerifiedHash = ""; }
/// <summary>
/// Schema starts at 1 and Versions starts empty rather than null.
/// </summary>
public sealed class VirtualManifest { public string RuleId, LocalRoot, TargetId, Server, Account, RemoteRoot; public int Schema = 1; public Dictionary<string, VirtualVersion> Versions = new Dictionary<string, VirtualVersion>(); }
/// <summary>
/// Error defaults to an empty string rather than null.
/// </summary>
public sealed class HydrationActivity { public string Path; public string State; public long Done, Total; public bool Finished; public string Error = ""; }
}
