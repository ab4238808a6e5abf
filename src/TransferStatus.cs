/*
 * Turns transfer activity rows into what the tray shows: a per-row speed meter, counts of running
 * and waiting transfers with a tooltip line, and the compact panel's heading. The meter keeps
 * samples between calls to Update, so it has to be fed the rows repeatedly; the other two are
 * rebuilt from scratch on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace SelnoLia {
    // Bytes per second of each active row, measured from its Done over the last few seconds; a web upload with a fresh server rate takes that.
    public sealed class ActivityRateMeter {
        const double Window = 8;
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Per row id, the (time, Done) samples still inside the averaging window; Rates holds the
        /// last speed computed for each active row.
        /// </summary>
        readonly Dictionary<string, List<KeyValuePair<DateTime, long>>> samples = new Dictionary<string, List<KeyValuePair<DateTime, long>>>();
        public readonly Dictionary<string, long> Rates = new Dictionary<string, long>();
        public long Update(List<TransferActivity> rows, DateTime now) {
            var active = new HashSet<string>(); double unix = (now - Epoch).TotalSeconds;
            foreach (var row in rows.Where(r => r.Status == "Active")) {
                active.Add(row.Id); List<KeyValuePair<DateTime, long>> seen;
                // A server rate is used only if it was reported under 30 seconds ago, comparing
                // SharedAt with now in Unix seconds; local samples are dropped so that a later
                // switch back to measuring starts fresh.
                if (row.Kind == "web-upload" && row.SharedAt > 0 && row.SharedRate >= 0 && unix - row.SharedAt < 30) { Rates[row.Id] = row.SharedRate; samples.Remove(row.Id); continue; }
                // A first sighting, or a Done that went down as in a restarted transfer, restarts
                // the history with one sample and withholds a rate until time has passed.
                if (!samples.TryGetValue(row.Id, out seen) || row.Done < seen[seen.Count - 1].Value) { samples[row.Id] = new List<KeyValuePair<DateTime, long>> { new KeyValuePair<DateTime, long>(now, row.Done) }; Rates.Remove(row.Id); continue; }
                seen.Add(new KeyValuePair<DateTime, long>(now, row.Done));
                while (seen.Count > 2 && (now - seen[1].Key).TotalSeconds >= Window) seen.RemoveAt(0);
                double seconds = (now - seen[0].Key).TotalSeconds;
                // The oldest sample is dropped only while the next one is itself at least 8
                // seconds old, so the span stays a little over the window and keeps at least two
                // samples; for example, 8,000,000 bytes more over 4 seconds gives 2,000,000 B/s. A
                // span under a second gives no new rate.
                if (seconds >= 1) Rates[row.Id] = (long)((row.Done - seen[0].Value) / seconds);
            }
            // Rows that finished or vanished lose both their rate and their samples, so the
            // returned sum covers only active rows.
            foreach (var id in Rates.Keys.Where(id => !active.Contains(id)).ToList()) Rates.Remove(id);
            foreach (var id in samples.Keys.Where(id => !active.Contains(id)).ToList()) samples.Remove(id);
            return Rates.Values.Sum();
        }
    }
    // Counts behind the tray icon's text and the panels' summaries.
    public sealed class DesktopTransferStatus {
        public int Active, Waiting, Watches; public long BytesPerSecond;
        public static DesktopTransferStatus Build(List<TransferActivity> rows) {
            var transfers = rows.Where(i => i.Kind != "metadata" && i.Kind != "watch" && i.Kind != "notice" && i.Kind != "snapshot").ToList();
            // Watches counts over all rows, because transfers excludes the watch kind; Build
            // leaves BytesPerSecond at zero.
            return new DesktopTransferStatus { Active = transfers.Count(i => i.Status == "Active"), Waiting = transfers.Count(i => i.Status == "Queued" || i.Status == "Waiting" || i.Status == "Paused"), Watches = rows.Count(i => i.Kind == "watch" && i.Status != "Complete") };
        }
        // Windows refuses a NotifyIcon text longer than 63 characters.
        public string Tooltip(Settings settings) {
            string text = "DravoNia · " + (!settings.Running ? SharedTransferControls.PauseDescription(settings) + (Waiting > 0 ? " · " + Waiting + " čeká" : "")
                : Active > 0 ? Active + " běží · " + Waiting + " čeká" + (BytesPerSecond > 0 ? " · " + TrayTransferList.FormatSize(BytesPerSecond) + "/s" : "")
                : Waiting > 0 ? Waiting + " čeká na přenos" : "vše připraveno");
            // Keeps 62 characters and adds the one-character ellipsis, so the result is at most 63
            // characters.
            return text.Length <= 63 ? text : text.Substring(0, 62) + "…";
        }
    }
    // The compact panel's welcome heading and what it offers first.
    public sealed class TrayViewState {
        public bool CanStart, NeedsLogin, HasError; public string Title, Detail;
        public static TrayViewState Build(Settings settings, List<VersionRecord> versions, bool signedIn, string accountError, string[] statuses) {
            // A null statuses array counts as empty and null entries are skipped; the Čeká prefix
            // is matched ignoring case.
            bool retrying = versions.Any(v => v.Status == "Pending" && v.Attempts > 0) || (statuses ?? new string[0]).Any(v => v != null && v.StartsWith("Čeká", StringComparison.OrdinalIgnoreCase));
            var state = new TrayViewState {
                CanStart = settings.Jobs.Any(j => j.Enabled) || settings.SyncRules.Any(r => r.Enabled) || (settings.ResumeWebUploads && settings.WebUploadRoots.Count > 0) || versions.Any(v => v.Status == "Pending"),
                NeedsLogin = !signedIn, HasError = !string.IsNullOrEmpty(accountError) || retrying
            };
            // The first match wins: account error, then retrying, then sign-in, then nothing to
            // start, then running or paused.
            if (!string.IsNullOrEmpty(accountError)) { state.Title = "Účet se nepodařilo ověřit"; state.Detail = accountError; }
            else if (retrying) { state.Title = "Něco čeká na opakování"; state.Detail = "Zkusím to znovu automaticky. Podrobnosti najdeš v přehledu."; }
            else if (state.NeedsLogin) { state.Title = "Připoj svůj DravoNia"; state.Detail = "Přihlas se a propoj počítač s webem. Pak vyber, co chceš chránit."; }
            else if (!state.CanStart) { state.Title = "Vše je připravené"; state.Detail = "Přidej zálohu nebo složku v PC. Webové přenosy uvidíš i bez nich."; }
            else { state.Title = settings.Running ? "Přenosy běží" : "Přenosy jsou pozastavené"; state.Detail = SharedTransferControls.PauseDescription(settings); }
            return state;
        }
    }
}
