/*
 * Defines the data shapes for transfers and folder sync, a dialog for pausing transfers and
 * setting their limits, text for remaining-time estimates, and TransferJournal, which keeps a
 * bounded list of transfer activity in transfer-activity.json. Begin creates or resets an entry
 * and returns a ticket. Update, Observe and ObserveShared then change entries under one lock. Each
 * change trims the list, writes it to disk (forced or throttled), and raises Changed outside the
 * lock. Snapshot and the estimate helpers read the ordered list for display.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Windows.Storage;

namespace SelnoLia
{
public sealed class TransferProgress { public string Id, Name, Target, State; public long Done, Total; }
/// <summary>
/// New rules get a 32-character lowercase hex id from Guid format "N", are enabled, run every 30
/// seconds, do not propagate deletes, and use "full" materialization.
/// </summary>
public sealed class SyncRule
{
    public string Id = Guid.NewGuid().ToString("N"), Name = "Synchronizovaná složka";
    public string LocalFolder = "";
    public List<string> TargetIds = new List<string>();
    public bool Enabled = true;
    public int IntervalSeconds = 30;
    public bool PropagateDeletes;
    public string Materialization = "full";
}
public sealed class SyncEntry
{
    /// <summary>
    /// Every string here defaults to "" except Path, which stays null until assigned.
    /// </summary>
    public string Path, Kind = "file", LocalHash = "", RemoteId = "", RemoteRevision = "", PendingOperation = "", PendingHash = "", LastSuccessUtc = "", Error = "";
    public long PendingLength;
    public int Attempts;
    public string PendingRemoteId = "", PendingRemoteRevision = "", NextAttemptUtc = "";
}
public sealed class SyncJournal
{
    public int Schema = 1;
    public string RuleId, TargetId, LocalFolder, RemoteFolder, AccountId, ServerUrl;
    /// <summary>
    /// Keys compare case-insensitively, so two paths that differ only in letter case share one
    /// entry.
    /// </summary>
    public Dictionary<string, SyncEntry> Entries = new Dictionary<string, SyncEntry>(StringComparer.OrdinalIgnoreCase);
}
public sealed class TransferControlsDialog : Form
{
    /// <summary>
    /// Settings are read once when the dialog opens. Each button applies its change through
    /// SharedTransferControls and then closes the dialog.
    /// </summary>
    public TransferControlsDialog(Store store)
    {
        Text = "Pauza a limity přenosů"; ClientSize = new Size(510, 410); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10); BackColor = Color.White;
        Settings settings = store.GetSettings();
        Label state = new Label() { Text = SharedTransferControls.PauseDescription(settings), Bounds = new Rectangle(22, 19, 465, 30), Font = new Font("Segoe UI Semibold", 12) }; Controls.Add(state);
        Controls.Add(new Label() { Text = "Společné pro web i desktop. 0 = bez omezení.", Bounds = new Rectangle(22, 54, 465, 25) });
        // The pause length runs from 0.5 to 168 hours in half-hour steps.
        NumericUpDown hours = new NumericUpDown() { Name = "pause-hours", AccessibleName = "Délka pauzy v hodinách", Minimum = .5M, Maximum = 168, Value = 2, Increment = .5M, DecimalPlaces = 1, Bounds = new Rectangle(22, 93, 80, 28) }; Controls.Add(hours);
        Button pauseHours = Ui.Button("Pozastavit na počet hodin", delegate { SharedTransferControls.Pause(store, (double)hours.Value); Close(); }); pauseHours.AutoSize = false; pauseHours.SetBounds(112, 87, 265, 38); Controls.Add(pauseHours);
        // Passing 0 hours is how this button asks for a pause with no end time.
        Button pauseForever = Ui.Button("Na neurčito", delegate { SharedTransferControls.Pause(store, 0); Close(); }); pauseForever.AutoSize = false; pauseForever.SetBounds(22, 137, 205, 38); Controls.Add(pauseForever);
        Button resume = Ui.Button("Pokračovat vše", delegate { SharedTransferControls.Resume(store); Close(); }); resume.AutoSize = false; resume.SetBounds(242, 137, 235, 38); Controls.Add(resume);
        NumericUpDown uploads = new NumericUpDown() { Name = "transfer-concurrency", AccessibleName = "Souběžné uploady", Minimum = 1, Maximum = 10, Value = settings.ConcurrentUploads }; AddField("Souběžné uploady", uploads, 195);
        // Rates are kept in bytes per second and shown in MB/s with 1 MB = 1,000,000 bytes, so a
        // stored 2500000 displays as 2.500.
        NumericUpDown upload = new NumericUpDown() { Name = "upload-rate", AccessibleName = "Upload celkem v MB za sekundu", Minimum = 0, Maximum = 500, DecimalPlaces = 3, Increment = .1M, Value = settings.UploadRate / 1000000M }; AddField("Upload celkem · MB/s", upload, 235);
        NumericUpDown download = new NumericUpDown() { Name = "download-rate", AccessibleName = "Download celkem v MB za sekundu", Minimum = 0, Maximum = 500, DecimalPlaces = 3, Increment = .1M, Value = settings.DownloadRate / 1000000M }; AddField("Download celkem · MB/s", download, 275);
        Button save = Ui.Button("Uložit limity", delegate {
            // Values convert back by the same factor, so 2.5 becomes 2,500,000. The long cast
            // drops any fractional byte. A value of 0 stays 0, which the label describes as no
            // limit.
            SharedTransferControls.Change(store, new Dictionary<string, object> { { "maxUploads", (int)uploads.Value }, { "uploadRate", (long)(upload.Value * 1000000) }, { "downloadRate", (long)(download.Value * 1000000) } });
            Close();
        }); save.AutoSize = false; save.SetBounds(272, 339, 205, 40); Controls.Add(save);
        DesktopAppearance.Register(this);
    }
    /// <summary>
    /// The label sits 4 px lower than the control at x=320 so their text lines up.
    /// </summary>
    void AddField(string title, Control field, int top) { Controls.Add(new Label() { Text = title, Bounds = new Rectangle(22, top + 4, 260, 25) }); field.SetBounds(320, top, 157, 30); Controls.Add(field); }
}
public sealed class TransferEstimate
{
    public bool verifying;
    public double generatedAt;
    public long bytesPerSecond, remainingBytes;
    public double? etaSeconds;
    public int active, waiting, count;
    /// <summary>
    /// Rounds up to whole minutes, so 30 s shows as "1 min" and zero or negative input shows "&lt;
    /// 1 min". 90 minutes gives "1 h 30 min". Past a day, the leftover hours round up: 2879 minutes
    /// is 1 day plus 23.98 h, which rolls over to "2 dny". The day suffix changes for 1, for 2–4
    /// and for 5 or more.
    /// </summary>
    public static string Duration(double seconds)
    {
        long minutes = (long)Math.Ceiling(Math.Max(0, seconds) / 60);
        if (minutes < 1) return "< 1 min";
        if (minutes < 60) return minutes + " min";
        if (minutes < 1440)
        {
            long remainingMinutes = minutes % 60;
            return minutes / 60 + " h" + (remainingMinutes > 0 ? " " + remainingMinutes + " min" : "");
        }
        long days = minutes / 1440;
        long remainingHours = (long)Math.Ceiling(minutes % 1440 / 60.0);
        if (remainingHours == 24) { days++; remainingHours = 0; }
        return days + (days == 1 ? " den" : days < 5 ? " dny" : " dní") + (remainingHours > 0 ? " " + remainingHours + " h" : "");
    }
    /// <summary>
    /// The order of checks decides the text. Complete and Paused come first, then a phase
    /// mentioning Solo, then an active row whose bytes are all sent, which is being verified. Only
    /// an active row with a positive rate gets an estimate: 600 MB left at 2 MB/s is 300 s, shown
    /// as "5 min".
    /// </summary>
    public static string Row(TransferActivity row, long rate)
    {
        if (row.Status == "Complete") return "Ověřeno a uloženo";
        if (row.Status == "Paused") return "Pozastaveno";
        if (row.Phase != null && row.Phase.Contains("Solo")) return "Čeká na Solo";
        if (row.Status == "Active" && row.Total > 0 && row.Done >= row.Total) return "Kontroluji uložený soubor";
        if (row.Status != "Active") return row.Status == "Waiting" ? "Načasován automatický opakovaný pokus" : "Ve frontě";
        if (rate <= 0 || row.Total <= row.Done) return "Měřím rychlost pro odhad dokončení";
        return "Zbývá asi " + Duration((row.Total - row.Done) / (double)rate);
    }
    /// <summary>
    /// A pause in settings wins over everything. A shared estimate is used only if it was generated
    /// less than 30 s ago, measured in Unix seconds.
    /// </summary>
    public static string Summary(Store store, IEnumerable<TransferActivity> rows, IDictionary<string, long> rates)
    {
        if (!store.GetSettings().Running) return "Přenosy pozastaveny";
        TransferEstimate shared = store.SharedTransfers;
        double now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        if (shared != null && now - shared.generatedAt < 30) return shared.verifying ? "Kontroluji dokončení souborů" : shared.etaSeconds.HasValue ? "Celkem zbývá asi " + Duration(shared.etaSeconds.Value) : shared.count == 0 ? "Fronta je prázdná" : "Celkový čas: měřím";
        // Otherwise every upload that is not Complete and not metadata is counted, including
        // Waiting and Paused rows.
        var active = rows.Where(i => i.Direction == "upload" && i.Status != "Complete" && i.Kind != "metadata").ToList();
        if (active.Count == 0) return "Fronta je prázdná";
        // Rows with no rate entry add 0. With 100 MB and 50 MB left and rates of 1 MB/s and
        // nothing, the total is 150 s, shown as "3 min".
        long bytesPerSecond = active.Sum(i => rates.ContainsKey(i.Id) ? rates[i.Id] : 0);
        long bytes = active.Sum(i => Math.Max(0, i.Total - i.Done));
        return bytesPerSecond <= 0 ? "Celkový čas: měřím" : "Celkem zbývá asi " + Duration(bytes / (double)bytesPerSecond);
    }
}
public sealed class TransferActivity
{
    /// <summary>
    /// The Shared* fields hold the last shared observation apart from the local values. SharedRate
    /// is -1 when no rate was given.
    /// </summary>
    public string Id, Name, Target, Direction, Kind, Phase, Status, StartedUtc, UpdatedUtc, SoloKey = "", Scope = "", Error = "", SharedState = "", SharedPhase = "";
    public long Done, Total, SharedRate = -1;
    public double SharedAt;
    public long SharedDone, SharedTotal;
    public bool Measured;
}
public sealed class TransferHistory
{
    public int Schema = 1;
    public List<TransferActivity> Items = new List<TransferActivity>();
}
public sealed class TransferJournal
{
    /// <summary>
    /// Every read and change of items happens under this lock. Changed handlers are called after it
    /// is released.
    /// </summary>
    private readonly object gate = new object();
    private readonly List<TransferActivity> items = new List<TransferActivity>();
    private readonly string path;
    private DateTime lastSave;
    /// <summary>
    /// Set when an existing journal cannot be loaded. Save then never writes, so the unreadable
    /// file is left as it is.
    /// </summary>
    private bool preserveInvalid;
    public string PersistenceError = "";
    public event Action<TransferActivity> Changed;
    /// <summary>
    /// A missing file means an empty journal. A file larger than 1 MiB, a wrong schema, a null list
    /// or more than 200 items is rejected before use.
    /// </summary>
    public TransferJournal(string root)
    {
        path = Path.Combine(root, "transfer-activity.json");
        if (!File.Exists(path)) return;
        try
        {
            if (new FileInfo(path).Length > 1048576) throw new InvalidDataException();
            TransferHistory history = Json.Decode<TransferHistory>(File.ReadAllText(path));
            if (history == null || history.Schema != 1 || history.Items == null || history.Items.Count > 200) throw new InvalidDataException();
            // Entries that are null or have no Id are dropped.
            items.AddRange(history.Items.Where(i => i != null && !string.IsNullOrEmpty(i.Id)));
            // No transfer is running when the journal is loaded, so entries left Active are moved
            // to Waiting and lose their measured flag.
            foreach (var item in items.Where(i => i.Status == "Active")) { item.Status = "Waiting"; item.Measured = false; item.Phase = "Přerušeno · automaticky navážu"; }
            // Writes the cleaned list back at once, forced past the throttle.
            Save(true);
        }
        catch (Exception error) when (error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is ArgumentException || error is InvalidOperationException) { preserveInvalid = true; PersistenceError = "Původní deník aktivity nelze načíst; zůstává zachovaný."; }
    }
    /// <summary>
    /// Joins up to three labels with " · ". Blank values, values starting with "http" and
    /// 32-character lowercase hex values are skipped, and exact duplicates are collapsed. For
    /// example, Name "Photos", account "Photos" and an http path give just "Photos". If nothing
    /// passes, the result is an empty string.
    /// </summary>
    public static string DestinationName(Destination target)
    {
        string[] candidates = { target.Name, target.CloudAccountName, target.DisplayPath };
        var visible = candidates.Where(v => !string.IsNullOrWhiteSpace(v) && !v.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(v, "^[a-f0-9]{32}$")).Distinct();
        return string.Join(" · ", visible);
    }
    /// <summary>
    /// A null error gets a generic resume message. URLs become "cloud", runs of 32–64 hex
    /// characters are replaced, and the result is capped at 240 characters.
    /// </summary>
    public static string ErrorText(Exception error)
    {
        string text = error == null ? "Přenos přerušen; automaticky navážu" : error.Message;
        text = Regex.Replace(text, "https?://\\S+", "cloud");
        text = Regex.Replace(text, "\\b[a-fA-F0-9]{32,64}\\b", "interní záznam");
        return Short(text, 240);
    }
    /// <summary>
    /// Null becomes "" and line breaks become spaces. Longer text keeps length−1 characters plus
    /// "…", so 300 characters become 239 + "…" = 240.
    /// </summary>
    static string Short(string text, int length)
    {
        text = (text ?? "").Replace('\r', ' ').Replace('\n', ' ');
        return text.Length <= length ? text : text.Substring(0, length - 1) + "…";
    }
    public ActivityTicket Begin(string id, string name, string direction, string target, long total, string phase, string kind, string scope = "")
    {
        TransferActivity item;
        lock (gate)
        {
            // A new start supersedes older Waiting entries with the same scope and kind by marking
            // them Resolved. This is skipped for backups and for an empty scope.
            if (kind != "backup" && !string.IsNullOrEmpty(scope))
                foreach (var old in items.Where(i => i.Id != id && i.Scope == scope && i.Kind == kind && i.Status == "Waiting")) { old.Status = "Resolved"; old.Phase = "Navázáno novějším přenosem"; }
            item = items.FirstOrDefault(i => i.Id == id);
            // An existing id is reused, so it keeps its original StartedUtc. Its progress and
            // error are reset below.
            if (item == null) { item = new TransferActivity { Id = id, StartedUtc = DateTime.UtcNow.ToString("o") }; items.Add(item); }
            item.Name = Short(name, 240); item.Target = Short(target, 240); item.Direction = direction; item.Kind = kind; item.Scope = scope;
            item.Total = total;
            item.Done = 0; item.Measured = false; item.Phase = phase; item.Status = "Active"; item.Error = ""; item.UpdatedUtc = DateTime.UtcNow.ToString("o");
            // Metadata entries are not forced to disk and go through the 500 ms throttle.
            Save(kind != "metadata");
            item = Json.Clone(item);
        }
        // Notify runs outside the lock with the object returned by Json.Clone.
        Notify(item);
        return new ActivityTicket(this, id);
    }
    /// <summary>
    /// An unknown id is ignored without notification. Done is clamped to at least 0, but total is
    /// stored as given.
    /// </summary>
    internal void Update(string id, string phase, long? done, long? total, bool measured, string status, Exception error = null)
    {
        TransferActivity item;
        lock (gate)
        {
            item = items.FirstOrDefault(i => i.Id == id);
            if (item == null) return;
            if (phase != null) item.Phase = phase;
            if (done.HasValue) item.Done = Math.Max(0, done.Value);
            if (total.HasValue) item.Total = total.Value;
            item.Measured = measured; item.Status = status;
            // Completion forces Done to equal Total when Total is not negative.
            if (status == "Complete" && item.Total >= 0)
                item.Done = item.Total;
            // A measured active transfer that has reached its total switches to a verifying phase.
            // Measured is cleared so estimates stop using it.
            if (status == "Active" && measured && item.Total > 0 && item.Done >= item.Total)
            {
                item.Measured = false;
                item.Phase = item.Direction == "upload" ? "Data odeslána · ověřuji dokončení" : item.Direction == "download" ? "Data stažena · ověřuji obsah" : "Kopie vytvořena · ověřuji obsah";
            }
            item.Error = error == null ? "" : ErrorText(error);
            item.UpdatedUtc = DateTime.UtcNow.ToString("o");
            // Measured progress ticks are throttled. State changes and unmeasured updates are
            // forced, except for metadata.
            Save((status != "Active" || !measured) && item.Kind != "metadata");
            item = Json.Clone(item);
        }
        Notify(item);
    }
    void Notify(TransferActivity item) { if (Changed != null) Changed(item); }
    void Save(bool force)
    {
        // Sorts Active first, then Waiting, then the rest, newest UpdatedUtc first within each
        // group. The timestamps are compared as strings, which matches time order for the "o" UTC
        // timestamps set here.
        var ordered = items.OrderBy(i => i.Status == "Active" ? 0 : i.Status == "Waiting" ? 1 : 2).ThenByDescending(i => i.UpdatedUtc).ToList();
        // Keeps at most 180 non-metadata and 20 metadata entries, 200 in total, which matches the
        // load limit. Trimming happens even when the write below is skipped.
        var retained = ordered.Where(i => i.Kind != "metadata").Take(180).Concat(ordered.Where(i => i.Kind == "metadata").Take(20)).ToList();
        items.Clear(); items.AddRange(retained);
        // A write is skipped within 500 ms of the last successful write unless forced. lastSave
        // only moves on success, so after a failure the next call tries again.
        if (preserveInvalid || (!force && (DateTime.UtcNow - lastSave).TotalMilliseconds < 500)) return;
        try
        {
            Json.Atomic(path, new TransferHistory { Items = items });
            lastSave = DateTime.UtcNow;
            // A successful write clears any earlier error message.
            PersistenceError = "";
        }
        catch (IOException) { PersistenceError = "Historii aktivity nyní nelze uložit."; }
        catch (UnauthorizedAccessException) { PersistenceError = "Historii aktivity nyní nelze uložit."; }
    }
    public List<TransferActivity> Snapshot()
    {
        // Returns the same ordering as Save but does not trim.
        lock (gate) return Json.Clone(items.OrderBy(i => i.Status == "Active" ? 0 : i.Status == "Waiting" ? 1 : 2).ThenByDescending(i => i.UpdatedUtc).ToList());
    }
    public void ClearNotice(string id)
    {
        // Only entries of kind "notice" are removed. A forced save runs only if something was
        // removed.
        lock (gate) if (items.RemoveAll(i => i.Id == id && i.Kind == "notice") > 0) Save(true);
    }
    public void Observe(string id, string name, string direction, string target, long total, long done, bool measured, string status, string phase, string kind, double observedAt = 0, string soloKey = "")
    {
        TransferActivity item;
        lock (gate)
        {
            item = items.FirstOrDefault(i => i.Id == id);
            if (item == null) { item = new TransferActivity { Id = id, StartedUtc = DateTime.UtcNow.ToString("o") }; items.Add(item); }
            item.SoloKey = soloKey ?? "";
            // Done is clamped into 0..max(0,total). So total 100 with done 130 gives 100, and
            // total −1 with done 5 gives 0.
            item.Name = Short(name, 240); item.Direction = direction; item.Target = Short(target, 240); item.Total = total; item.Done = Math.Min(Math.Max(0, total), Math.Max(0, done));
            // observedAt is Unix seconds. A value of 0 or less uses the current time.
            item.Measured = measured; item.Status = status; item.Phase = Short(phase, 240); item.Kind = kind; item.Error = ""; item.UpdatedUtc = (observedAt > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(observedAt) : DateTime.UtcNow).ToString("o");
            Save(false);
            item = Json.Clone(item);
        }
        Notify(item);
    }
    public void ObserveShared(TransferActivity shared, double observedAt, long? rate)
    {
        lock (gate)
        {
            TransferActivity item = items.FirstOrDefault(i => i.Id == shared.Id);
            // An unknown id starts as the Json.Clone result of the shared entry.
            if (item == null) { item = Json.Clone(shared); items.Add(item); }
            // Status, progress, phase and time are taken from the shared entry only when either
            // side is Complete. Otherwise the local values stay and the shared ones go into the
            // Shared* fields below.
            if (shared.Status == "Complete" || item.Status == "Complete") { item.Status = shared.Status; item.Done = shared.Done; item.Total = shared.Total; item.Phase = shared.Phase; item.UpdatedUtc = shared.UpdatedUtc; }
            item.Measured = shared.Measured; item.SoloKey = shared.SoloKey; item.Name = shared.Name; item.Target = shared.Target; item.SharedState = shared.Status; item.SharedPhase = shared.Phase;
            // A missing rate is stored as -1. This method never raises Changed.
            item.SharedDone = shared.Done; item.SharedTotal = shared.Total; item.SharedAt = observedAt; item.SharedRate = rate ?? -1;
            Save(false);
        }
    }
    public void Flush()
    {
        // Forces a write past the throttle, though still not while preserveInvalid is set.
        lock (gate) Save(true);
    }
}
}
