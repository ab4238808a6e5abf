/*
 * Watches and periodically scans the sources of backup jobs and waits until each changed file
 * stops changing. It then copies the file into a local staging snapshot and queues one delivery
 * record per target. Two background threads upload those deliveries, retrying failures with
 * backoff. The capture thread runs Tick, which rebuilds watchers after a configuration change,
 * scans due jobs into the candidate map and captures candidates that have settled. Transfer
 * threads run TransferTick, which claims the oldest ready Pending record under transferGate so
 * that only one transfer or publication runs per target; when nothing is pending, it maintains
 * published history instead. Restore checks size and SHA-256 before moving a copy to a new path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace SelnoLia {
public sealed class Engine : IDisposable {
    /// <summary>
    /// A file seen as changed but not yet captured. StableSince is reset whenever its length or
    /// write time moves, and capture happens only after SettleSeconds without change.
    /// </summary>
    sealed class Candidate { public BackupJob Job; public string File, Relative; public long WriteTicks, Length; public DateTime StableSince; }
    private readonly Store store; private Thread thread, transferThread, secondTransferThread;
    public volatile string Activity = "Připraveno", LastError = "";
    public readonly ConcurrentDictionary<string, string> JobStatus = new ConcurrentDictionary<string, string>();
    public readonly ConcurrentDictionary<string, TransferProgress> Transfers = new ConcurrentDictionary<string, TransferProgress>();
    /// <summary>
    /// Job ids flagged for an immediate scan by watchers, ScanNow or watcher errors; the byte value
    /// is unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> rescan = new ConcurrentDictionary<string, byte>();
    /// <summary>
    /// Keyed by Key(job, file) and used from Tick and Scan without locks, so those must not run
    /// concurrently.
    /// </summary>
    private readonly Dictionary<string, Candidate> candidates = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// nextPublication is keyed by job id plus target id and limits publication to once per 60 s
    /// per pair.
    /// </summary>
    private readonly Dictionary<string, DateTime> nextScan = new Dictionary<string, DateTime>(), nextPublication = new Dictionary<string, DateTime>();
    private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
    private readonly AutoResetEvent wake = new AutoResetEvent(false);
    private readonly object transferGate = new object();
    /// <summary>
    /// Target ids currently uploading or publishing; it is read and changed only under
    /// transferGate.
    /// </summary>
    private readonly HashSet<string> activeTargets = new HashSet<string>();
    /// <summary>
    /// observedConfiguration starts at -1 so the first Tick always differs from version 0 and
    /// builds watchers.
    /// </summary>
    private int observedConfiguration = -1, configurationVersion = 0;
    private volatile bool stopping;
    private DateTime lastTopError = DateTime.MinValue;
    /// <summary>
    /// Holds the latest progress from whichever copy reported last; TotalBytes is zeroed after each
    /// capture or upload.
    /// </summary>
    public long DoneBytes = 0, TotalBytes = 0;
    public Engine(Store s) { store = s; }
    public void Start() {
        thread = new Thread(Loop) { IsBackground = true, Name = "DravoNia capture" }; thread.Start();
        transferThread = new Thread(TransferLoop) { IsBackground = true, Name = "DravoNia upload" }; transferThread.Start();
        // Both transfer threads run the same loop. Each claims a distinct target, so two uploads
        // to different targets can run at once.
        secondTransferThread = new Thread(TransferLoop) { IsBackground = true, Name = "DravoNia upload second target" }; secondTransferThread.Start();
    }
    /// <summary>
    /// The bumped version makes the next Tick drop watchers, candidates and scan schedules; wake
    /// skips the 700 ms wait.
    /// </summary>
    public void Reconfigure() { Interlocked.Increment(ref configurationVersion); wake.Set(); }
    public void ScanNow() { foreach (var j in store.GetSettings().Jobs) rescan[j.Id] = 1; wake.Set(); }
    /// <summary>
    /// Runs under the gate so records whose target is being transferred right now are left alone.
    /// </summary>
    public void RetryNow() { lock (transferGate) { foreach (var r in store.Versions().Where(x => x.Status == "Pending" && !activeTargets.Contains(x.Target.Id))) { r.NextAttemptUtc = ""; store.Put(r); } } wake.Set(); }
    /// <summary>
    /// Errors are shown at once but logged at most once per 30 s. Watchers are disposed only when
    /// the loop exits.
    /// </summary>
    private void Loop() { while (!stopping) { try { Tick(DateTime.UtcNow); } catch (OperationCanceledException) { } catch (Exception ex) { LastError = ex.Message; Activity = "Chyba – viz deník"; if ((DateTime.UtcNow - lastTopError).TotalSeconds > 30) { TryLog("Chyba: " + ex.Message); lastTopError = DateTime.UtcNow; } } wake.WaitOne(700); } DisposeWatchers(); }
    public void Tick(DateTime now) {
        // CompareExchange with equal arguments serves as an atomic read of the version.
        var st = store.GetSettings(); int config = Interlocked.CompareExchange(ref configurationVersion, 0, 0);
        if (observedConfiguration != config) { DisposeWatchers(); candidates.Clear(); nextScan.Clear(); if (st.Running) MakeWatchers(st); observedConfiguration = config; }
        if (!st.Running) { Activity = "Pozastaveno"; return; }
        // All versions grouped by job and source, so Covered can tell whether a file's current
        // size and write time are already delivered.
        var latest = store.Versions().GroupBy(x => Key(x.JobId, x.Source)).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // A job is scanned if it has no schedule, its time has passed or it is flagged. Because ||
        // short-circuits, the flag is removed again explicitly. Watch jobs also get a full scan
        // every 60 s as a fallback.
        foreach (var j in st.Jobs.Where(x => x.Enabled)) { DateTime due; byte dummy; if (!nextScan.TryGetValue(j.Id, out due) || now >= due || rescan.TryRemove(j.Id, out dummy)) { rescan.TryRemove(j.Id, out dummy); nextScan[j.Id] = now.AddSeconds(j.Mode == "watch" ? 60 : j.IntervalSeconds); try { Scan(j, latest, now); } catch (Exception ex) { ReportJobError(j, ex.Message); } } }
        // A copy is iterated because the loop removes entries from candidates.
        foreach (var c in candidates.Values.ToList()) { if (stopping) return; try {
            var j=st.Jobs.FirstOrDefault(x=>x.Id==c.Job.Id && x.Enabled); if(j==null){candidates.Remove(Key(c.Job.Id, c.File));continue;} Safety.NoReparseAncestors(c.File); var fi=new FileInfo(c.File); if(!fi.Exists){candidates.Remove(Key(c.Job.Id, c.File));continue;}
            // Any change restarts settling. With SettleSeconds 10, a file last written at t=0 is
            // captured on the first tick at or after t=10.
            if(fi.Length!=c.Length || fi.LastWriteTimeUtc.Ticks!=c.WriteTicks){c.Length=fi.Length;c.WriteTicks=fi.LastWriteTimeUtc.Ticks;c.StableSince=now;continue;}
            if((now-c.StableSince).TotalSeconds<st.SettleSeconds) continue;
            // Covered is checked again in case a matching version was recorded since the scan;
            // c.Job is refreshed to the current job settings.
            if(Covered(latest,j,c.File,c.Length,c.WriteTicks)){candidates.Remove(Key(j.Id,c.File));continue;} c.Job=j; Capture(c,st); candidates.Remove(Key(j.Id,c.File));
        } catch(OperationCanceledException){ throw; } catch(Exception ex){c.StableSince=now;ReportJobError(c.Job,ex.Message);} }
        // Without Start, Tick also drives transfers on the caller's thread. After any failure,
        // StableSince is reset, so the file waits a full settle period before the next try.
        if (thread == null) TransferTick(now);
        // Snapshot and transfer status text is left in place; otherwise the status reports how
        // many files are still settling.
        if(!(Activity.StartsWith("Přenos:")||Activity.StartsWith("Snímek:"))) Activity=candidates.Count==0?"Sleduji změny":"Čekám na dokončení zápisu ("+candidates.Count+")";
    }
    /// <summary>
    /// Polls every 500 ms and does not wait on wake.
    /// </summary>
    private void TransferLoop() { while (!stopping) { try { TransferTick(DateTime.UtcNow); } catch (Exception ex) { LastError = ex.Message; TryLog("Fronta: " + ex.Message); } Thread.Sleep(500); } }
    public void TransferTick(DateTime now) {
        if (stopping || !store.GetSettings().Running) return;
        VersionRecord row = null;
        // Round-trip "o" UTC strings have fixed width, so ordinal comparison is chronological. An
        // empty NextAttemptUtc means due now. The target is claimed inside the lock so the other
        // thread skips it.
        lock (transferGate) { row = store.Versions().Where(r => r.Status == "Pending" && !activeTargets.Contains(r.Target.Id) && (string.IsNullOrEmpty(r.NextAttemptUtc) || string.CompareOrdinal(r.NextAttemptUtc, now.ToString("o")) <= 0)).OrderBy(r => r.CapturedUtc).FirstOrDefault(); if (row != null) activeTargets.Add(row.Target.Id); }
        if (row == null) { MaintainPublication(now); return; }
        // The target is released even when Upload throws.
        try { Upload(row, now); } finally { lock(transferGate) activeTargets.Remove(row.Target.Id); }
    }
    private void MaintainPublication(DateTime now) {
        var settings=store.GetSettings();
        // Handles readable-history jobs on cloud targets, throttled per job and target, claiming
        // the target like an upload. It returns after the first attempt, so one call publishes at
        // most once.
        foreach(var job in settings.Jobs.Where(j=>j.Enabled && j.ReadableHistory)) { foreach(var targetId in Safety.TargetsFor(job)) { var d=settings.Targets.FirstOrDefault(t=>t.Id==targetId && t.Kind=="cloud"); if(d==null) continue; string publicationKey=job.Id+targetId; lock(transferGate) { if(activeTargets.Contains(targetId) || (nextPublication.TryGetValue(publicationKey,out var due)&&due>now)) continue; activeTargets.Add(targetId); nextPublication[publicationKey]=now.AddSeconds(60);} try {BackupPublisher.Maintain(store,job,d); JobStatus[job.Id]="Aktuální kopie + "+job.PreviousVersions+" starší · ověřeno";} catch(Exception ex){JobStatus[job.Id]="Přehled záloh čeká: "+ex.Message;TryLog("Přehled záloh: "+ex.Message);} finally {lock(transferGate)activeTargets.Remove(targetId);} return; } }
    }
    /// <summary>
    /// True only when every target of the job has a non-retired record with the same length and
    /// write ticks. If the job has no targets, any existing record counts.
    /// </summary>
    private static bool Covered(Dictionary<string, List<VersionRecord>> latest, BackupJob job, string path, long size, long ticks) {
        List<VersionRecord> old; if (!latest.TryGetValue(Key(job.Id, path), out old)) return false;
        var covered=new HashSet<string>(old.Where(r=>!r.Retired && r.Length==size && r.SourceWriteTicks==ticks).Select(r=>r.Target.Id));
        return Safety.TargetsFor(job).All(covered.Contains);
    }
    /// <summary>
    /// Upper-casing the path makes file keys case-insensitive; the job id stays as is.
    /// </summary>
    private static string Key(string job, string file) { return job + "|" + file.ToUpperInvariant(); }
    private void Scan(BackupJob j, Dictionary<string, List<VersionRecord>> latest, DateTime now) {
        int count = 0, errors = 0;
        BackupSelection.Read(j, entry => {
            if (entry.Error)
            {
                errors++;
                ReportJobError(j, entry.Relative + ": " + entry.Reason);
                return;
            }
            if (!entry.Selected) return;
            var file = entry.File;
            var relative = entry.Relative;
            // Value throws if a selected entry lacks a length or modification time.
            long size = entry.Length.Value;
            long ticks = entry.Modified.Value.Ticks;
            var key = Key(j.Id, file);
            if (Covered(latest, j, file, size, ticks)) return;
            Candidate c;
            // An unchanged candidate keeps its StableSince; a new or changed file starts settling
            // from now.
            if (candidates.TryGetValue(key, out c) && c.WriteTicks == ticks && c.Length == size) return;
            candidates[key] = new Candidate { Job = j, File = file, Relative = relative, WriteTicks = ticks, Length = size, StableSince = now };
            count++;
        }, () => stopping);
        // The status is set only when there were no errors, so error statuses stay visible.
        if (errors == 0) JobStatus[j.Id] = "Kontrola " + DateTime.Now.ToString("HH:mm:ss") + (count > 0 ? " · změn " + count : " · beze změn");
    }
    public static bool Matches(string relative, string patterns, bool emptyDefault) {
        if (string.IsNullOrWhiteSpace(patterns)) return emptyDefault;
        foreach (var raw in patterns.Split(';')) { var p=raw.Trim().Replace('\\','/'); if(p.Length==0)continue; string target = p.Contains("/")?relative:relative.TrimEnd('/').Split('/').Last(); var rx="^"+Regex.Escape(p).Replace("\\*",".*").Replace("\\?",".")+"$"; if(Regex.IsMatch(target,rx,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)) return true; }
        return false;
    }
    private void Capture(Candidate c, Settings settings) {
        // The limit is in MiB: QueueLimitMB 100 allows 104857600 queued bytes including this file.
        if (store.QueuedBytes() + c.Length > settings.QueueLimitMB * 1024L * 1024L) throw new IOException("Fronta dosáhla limitu. Nové snímky čekají; uvolněte prostor nebo zvyšte limit.");
        // kept records whether the snapshot record was written, so the .bin payload it refers to
        // is not deleted.
        string id=Guid.NewGuid().ToString("N"), tmp=Path.Combine(store.Staging,id+".tmp"), bin=Path.Combine(store.Staging,id+".bin"); bool kept=false;
        ActivityTicket capture=store.Activity.Begin("snapshot:"+id, c.Relative, "local", "Místní fronta", c.Length, "Příprava místního snímku", "snapshot", c.Job.Id+":"+Safety.TextHash(c.Relative.ToUpperInvariant()));
        try {
            Activity = "Snímek: " + c.Relative;
            // FileShare.Read makes the open fail while another handle can write and blocks new
            // writers during the copy. The before and after checks reject files that changed since
            // settling.
            using (var src = new FileStream(c.File, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                var beforeInput = new FileInfo(c.File); if(beforeInput.Length!=c.Length || beforeInput.LastWriteTimeUtc.Ticks!=c.WriteTicks) throw new IOException("Soubor se stále mění.");
                Transports.Copy(c.File, tmp, () => stopping, (d,t)=>{Progress(d,t);capture.Progress(d,t);});
                var after = new FileInfo(c.File); if(after.Length!=c.Length || after.LastWriteTimeUtc.Ticks!=c.WriteTicks) throw new IOException("Soubor se během snímku změnil.");
            }
            // The hash is taken before the rename, so a .bin file always holds a fully copied
            // payload.
            capture.Phase("Ověřuji místní snímek"); string hash=Safety.Hash(tmp); File.Move(tmp,bin); var time=DateTime.UtcNow; var snap=new SnapshotRecord{Id=id};
            // One record per target shares the payload and hash. Its id is the first 32 characters
            // of a hash of payload id and target id.
            foreach (var targetId in Safety.TargetsFor(c.Job)) { var d=settings.Targets.First(t=>t.Id==targetId); VersionRecord r=new VersionRecord{Id=Safety.TextHash(id+"|"+d.Id).Substring(0,32), PayloadId=id, JobId=c.Job.Id, JobName=c.Job.Name, Source=c.File, RelativePath=c.Relative, CapturedUtc=time.ToString("o"), SourceWriteTicks=c.WriteTicks, Length=c.Length, Sha256=hash, Target=Store.LocationOnly(d), ObjectPath="versions/"+c.Job.Id+"/"+id+"/"+Safety.StorageName(c.File)}; snap.Deliveries.Add(r); }
            // kept is computed from the snapshot file itself, even when CreateSnapshot throws.
            try { store.CreateSnapshot(snap);
            } finally { kept=File.Exists(Path.Combine(store.Snapshots,id+".json")); }
            capture.Complete("Místní snímek připraven · doručení ve frontě"); JobStatus[c.Job.Id]="Zachyceno "+DateTime.Now.ToString("HH:mm:ss"); TryLog("Zachycena verze: "+c.Job.Name+" / "+c.Relative);
        } catch(Exception ex) { capture.Wait(ex); throw; }
        finally { capture.Dispose(); if(File.Exists(tmp)) File.Delete(tmp); if(!kept && File.Exists(bin)) File.Delete(bin); Activity="Sleduji změny"; Interlocked.Exchange(ref TotalBytes,0);}    
    }
    /// <summary>
    /// Verifies the staged payload, sends the data, then the manifest, and only then marks the
    /// record Complete and releases the payload. On failure the retry delay is 5·2^(Attempts−1) s
    /// with the exponent capped at 10 and the delay at 3600: attempt 1 waits 5 s, attempt 3 waits
    /// 20 s and attempt 11 waits 3600 s.
    /// </summary>
    private void Upload(VersionRecord r, DateTime now) {
        var manifest=Path.Combine(store.Staging,r.Id+".manifest.tmp");
        var transfer=new TransferProgress{Id=r.Id,Name=r.RelativePath,Target=r.Target.Name,Total=r.Length,State="Ověřuji místní snímek"}; Transfers[r.Id]=transfer;
        ActivityTicket ticket=store.Activity.Begin("backup:"+r.Id,r.RelativePath,r.Target.Kind=="local"?"local":"upload",TransferJournal.DestinationName(r.Target),r.Length,"Ověřuji místní snímek","backup","");
        // Cancellation also triggers when the engine is paused.
        try { Activity="Přenos: "+r.RelativePath+" → "+r.Target.Name; string bin=store.Payload(r); if(!File.Exists(bin)) throw new IOException("Chybí lokální snímek fronty. Původní soubor se nepoužije jako náhrada historické verze."); if(new FileInfo(bin).Length!=r.Length || Safety.Hash(bin)!=r.Sha256) throw new IOException("Lokální snímek fronty je poškozen. Přenos zastaven."); var t=Transports.Open(store.Resolve(r.Target)); var phases=t as ITransferPhases; if(phases!=null) phases.Phase=ticket.Phase; transfer.State="Nahrávám a ověřuji"; ticket.Phase(r.Target.Kind=="local"?"Kopíruji do místního cíle":"Odesílám části do cloudu"); t.Put(bin,r.ObjectPath,()=>stopping || !store.GetSettings().Running,(d,total)=>{transfer.Done=d;transfer.Total=total;Progress(d,total);ticket.Progress(d,total);});
            // Phase reports during the manifest upload are folded into a single confirmation
            // phase.
            File.WriteAllText(manifest,Json.Encode(PortableVersion.From(r)),new UTF8Encoding(false)); transfer.State="Potvrzuji uloženou verzi"; ticket.Phase("Potvrzuji uloženou verzi"); if(phases!=null)phases.Phase=phase=>ticket.Phase("Potvrzuji uloženou verzi"); t.Put(manifest,ManifestPath(r.ObjectPath),()=>stopping || !store.GetSettings().Running,null);
            r.Status="Complete";r.DeliveredUtc=DateTime.UtcNow.ToString("o");r.LastError="";r.NextAttemptUtc="";store.Put(r);store.ReleasePayload(r);ticket.Complete("Ověřeno a uloženo");JobStatus[r.JobId]="Uloženo "+DateTime.Now.ToString("HH:mm:ss")+" · "+r.Target.Name;TryLog("Uložena verze: "+r.JobName+" / "+r.RelativePath+" → "+r.Target.Name);
        } catch(OperationCanceledException) { throw; } catch (Exception ex) { r.Attempts++; r.LastError=ex.Message; ticket.Wait(ex); r.NextAttemptUtc=now.AddSeconds(Math.Min(3600,5*Math.Pow(2,Math.Min(r.Attempts-1,10)))).ToString("o"); store.Put(r);LastError=ex.Message;JobStatus[r.JobId]="Čeká na opakování: "+ex.Message;TryLog("Přenos čeká (pokus "+r.Attempts+"): "+r.RelativePath+" → "+r.Target.Name+": "+ex.Message); }
        finally { ticket.Dispose(); TransferProgress removed; Transfers.TryRemove(r.Id,out removed); if(File.Exists(manifest))File.Delete(manifest); Activity="Sleduji změny";Interlocked.Exchange(ref TotalBytes,0);}    
    }
    /// <summary>
    /// Replaces the last path segment, so "versions/j/id/name" becomes
    /// "versions/j/id/version.json"; a path without a slash yields "version.json".
    /// </summary>
    public static string ManifestPath(string objectPath){return objectPath.Substring(0,objectPath.LastIndexOf('/')+1)+"version.json";}
    private void Progress(long done,long total){Interlocked.Exchange(ref DoneBytes,done);Interlocked.Exchange(ref TotalBytes,total);}
    /// <summary>
    /// Watches the job folder, or a single file's parent folder. Events only flag a rescan, and
    /// Scan decides what changed. If the watcher can't be created, the 60 s scan in Tick still
    /// covers the job.
    /// </summary>
    private void MakeWatchers(Settings s) { foreach (var j in s.Jobs.Where(x => x.Enabled && x.Mode == "watch")) { try { var root = j.Folder ? j.Source : Path.GetDirectoryName(j.Source); var w = new FileSystemWatcher(root) { IncludeSubdirectories = j.Folder && j.Recursive, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite, InternalBufferSize = 32768 }; FileSystemEventHandler h = (a, e) => { rescan[j.Id] = 1; wake.Set(); }; w.Changed += h; w.Created += h; w.Renamed += (a, e) => { rescan[j.Id] = 1; wake.Set(); }; w.Error += (a, e) => { rescan[j.Id] = 1; JobStatus[j.Id] = "Výpadek watcheru; provádím úplnou kontrolu."; wake.Set(); }; w.EnableRaisingEvents = true; watchers.Add(w);} catch (Exception ex) { ReportJobError(j, "Sledování nedostupné; kontrola každých 60 s. " + ex.Message); } } }
    private void DisposeWatchers() { foreach (var w in watchers) w.Dispose(); watchers.Clear(); }
    /// <summary>
    /// A log entry is written only when the status text changes, so a repeating error is not logged
    /// every tick.
    /// </summary>
    private void ReportJobError(BackupJob j, string message) { string old; string status = "Chyba: " + message; if (!JobStatus.TryGetValue(j.Id, out old) || old != status) TryLog(j.Name + ": " + message); LastError = message; JobStatus[j.Id] = status; }
    /// <summary>
    /// Only IOException is absorbed; other failures propagate to the caller.
    /// </summary>
    private void TryLog(string message) { try { store.Log(message); } catch (IOException) { LastError = "Nelze zapsat deník."; } }
    /// <summary>
    /// Waits up to 10 s for each thread; the capture loop disposes its watchers on exit.
    /// </summary>
    public void Dispose() { stopping = true; wake.Set(); if (thread != null) thread.Join(10000); if (transferThread != null) transferThread.Join(10000); if (secondTransferThread != null) secondTransferThread.Join(10000); else DisposeWatchers(); }
    public static void Restore(Store store, VersionRecord r, string destination) {
        if (r.Retired) throw new IOException("Starší verze byla přesunuta do cloudového koše.");
        // Refuses existing paths, a missing parent folder, and paths inside internal data or any
        // local target root.
        destination=Path.GetFullPath(destination); Safety.NoReparseAncestors(destination); if(File.Exists(destination)||Directory.Exists(destination)) throw new IOException("Zvolte nový název souboru. Obnova existující soubory nepřepisuje."); if(!Directory.Exists(Path.GetDirectoryName(destination))) throw new IOException("Složka pro obnovu neexistuje."); var settings=store.GetSettings(); if(Safety.Within(destination,store.Root)||settings.Targets.Where(t=>t.Kind=="local").Any(t=>Safety.Within(destination,t.Root))) throw new IOException("Obnovujte mimo interní data a mimo zálohovací úložiště.");
        string temp=destination+".restore-"+Guid.NewGuid().ToString("N"); try {
            // Pending versions come from the local staging payload, delivered ones from their
            // target.
            if(r.Status=="Pending") Transports.Copy(store.Payload(r),temp,()=>false,null); else Transports.Open(store.Resolve(r.Target)).Get(r.ObjectPath,temp,()=>false,null);
            // The write time is restored before the move; the finally removes the temp file on any
            // failure.
            var info=new FileInfo(temp); if(info.Length!=r.Length || Safety.Hash(temp)!=r.Sha256) throw new IOException("Obnova odmítnuta: velikost nebo SHA-256 nesouhlasí."); File.SetLastWriteTimeUtc(temp,new DateTime(r.SourceWriteTicks,DateTimeKind.Utc)); File.Move(temp,destination); store.Log("Obnovena verze "+r.Id+" do "+destination);
        } finally { if(File.Exists(temp)) File.Delete(temp); }
    }
} }
