/*
 * Builds the transfer activity list shown to the user and moves files to backup targets.
 * TransferPresentation merges journal rows with stored backup versions, applies freshness, Solo
 * and pause rules, then orders the result. ActivityTicket and ActivitySyncRemote write progress
 * and outcome rows into the journal around each sync call. Transports picks a local-folder, rclone
 * or other adapter by destination kind and runs a round-trip connection test. TransferSharing
 * opens a share dialog for an upload row whose id names a configured cloud connection.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using Windows.Storage;

namespace SelnoLia
{
    public static class TransferPresentation
    {
        /// <summary>
        /// Returns one list that mixes journal rows with rows made from backup versions, then
        /// reshapes statuses for display.
        /// </summary>
        public static List<TransferActivity> Rows(Store store)
        {
            var rows = store.Activity.Snapshot();
            var versions = store.Versions();
            // Every pending version is included, plus only the 20 complete versions with the
            // newest DeliveredUtc, so old finished backups do not flood the list.
            foreach (var version in versions.Where(item => item.Status == "Pending")
                .Concat(versions.Where(item => item.Status == "Complete").OrderByDescending(item => item.DeliveredUtc).Take(20))) {
                var id = "backup:" + version.Id;
                // A journal row is kept only if its completion state agrees with the version's: a
                // complete version needs a complete row, a pending one needs a non-complete row.
                // Otherwise every row with that id is dropped and a fresh one is made from the
                // version.
                if (!rows.Any(item => item.Id == id && (version.Status == "Complete" ? item.Status == "Complete" : item.Status != "Complete"))) {
                    rows.RemoveAll(item => item.Id == id);
                    // The row is first built as queued or waiting, depending on whether any
                    // delivery attempt has failed.
                    rows.Add(new TransferActivity {
                        Id = id, Name = version.RelativePath, Target = TransferJournal.DestinationName(version.Target),
                        Direction = version.Target.Kind == "local" ? "local" : "upload", Kind = "backup",
                        Phase = version.Attempts > 0 ? "Čeká na opakování" : "Ve frontě doručení", Status = version.Attempts > 0 ? "Waiting" : "Queued",
                        Total = version.Length, Error = version.Attempts > 0 ? TransferJournal.ErrorText(new IOException(version.LastError)) : "", StartedUtc = version.CapturedUtc, UpdatedUtc = version.CapturedUtc
                    });
                    if (version.Status == "Complete") {
                        // rows.Last() is the row just added; a complete version is shown fully
                        // done and falls back to CapturedUtc when no delivery time is stored.
                        var completed = rows.Last(); completed.Status = "Complete"; completed.Phase = "Ověřeno a uloženo"; completed.Done = completed.Total; completed.Error = "";
                        completed.UpdatedUtc = string.IsNullOrEmpty(version.DeliveredUtc) ? version.CapturedUtc : version.DeliveredUtc;
                    }
                }
            }
            // The server heartbeat is the authority. Never let a stopped helper
            // leave a previous rate measurement on screen indefinitely.
            double now = (DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
            // SharedAt is in seconds since the Unix epoch, the same scale as now.
            foreach (var row in rows.Where(item => item.Kind == "web-upload" && item.SharedAt > 0)) {
                // A shared state counts as fresh if it is final or under 30 seconds old; a report
                // 45 seconds old is shown as waiting, with its rate cleared.
                bool fresh = row.SharedState == "Complete" || now - row.SharedAt < 30;
                row.Status = fresh ? row.SharedState : "Waiting";
                row.Phase = fresh ? row.SharedPhase : "Cekam na aktualni stav serveru";
                row.Done = row.SharedDone; row.Total = row.SharedTotal; if (!fresh) row.SharedRate = 0;
            }
            var settings = store.GetSettings();
            // Solo runs before the pause check, so a row held for Solo while the app is stopped
            // ends up Paused.
            if (settings.TransferSolo.Count > 0) {
                foreach (var item in rows.Where(x => x.Status == "Active" || x.Status == "Queued" || x.Status == "Waiting")) {
                    string key = SharedTransferControls.SoloKey(item);
                    // Rows with an empty Solo key are never held back.
                    if (!string.IsNullOrEmpty(key) && !settings.TransferSolo.Contains(key)) { item.Status = "Queued"; item.Phase = "Ceka na Solo"; }
                }
            }
            if (!settings.Running) {
                foreach (var item in rows.Where(x => x.Status == "Active" || x.Status == "Queued")) { item.Status = "Paused"; item.Phase = SharedTransferControls.PauseDescription(settings); }
            }
            // Active rows sort first, then waiting, then queued, then everything else; within each
            // group the newest update comes first.
            return rows.OrderBy(i => i.Status == "Active" ? 0 : i.Status == "Waiting" ? 1 : i.Status == "Queued" ? 2 : 3)
                .ThenByDescending(i => i.UpdatedUtc).ToList();
        }
        /// <summary>
        /// Maps a row's kind and direction to a display label; a web upload wins over any
        /// direction, and unknown directions get the generic check label.
        /// </summary>
        public static string Direction(TransferActivity item)
        {
            if (item.Kind == "web-upload") return "Web / desktop → cloud";
            if (item.Direction == "cloud-copy") return "Cloud → cloud";
            if (item.Direction == "watch") return "Sledování složky";
            if (item.Direction == "upload") return "Počítač → cloud";
            if (item.Direction == "download") return "Cloud → počítač";
            if (item.Direction == "local") return "Příprava / místní kopie";
            if (item.Direction == "metadata") return "Metadata složky";
            return "Kontrola přenosu";
        }
        /// <summary>
        /// Returns null when no percentage makes sense. A negative Total means unknown size and
        /// yields null even for a complete row. Otherwise a complete row is 100, and an unmeasured
        /// or zero-size row is null. For example, Done 50 of Total 200 gives 25, clamped to 0..100.
        /// </summary>
        public static int? Percent(TransferActivity item)
        {
            if (item.Kind == "metadata" || item.Kind == "notice" || item.Total < 0) return null;
            if (item.Status == "Complete") return 100;
            if (!item.Measured || item.Total <= 0) return null;
            return (int)Math.Max(0, Math.Min(100, item.Done * 100.0 / item.Total));
        }
        public static string Bytes(TransferActivity item)
        {
            // A negative Total is the unknown-size marker that metadata rows are started with.
            return item.Total >= 0 ? Ui.Size(item.Done) + " / " + Ui.Size(item.Total) : "Objem zatím není znám";
        }
    }

    /// <summary>
    /// A handle on one journal row. The first call to Complete, Wait or Dispose ends it, and every
    /// later Complete, Wait, Dispose, Progress or Phase call is ignored.
    /// </summary>
    public sealed class ActivityTicket : IDisposable
    {
        readonly TransferJournal journal; readonly string id; bool ended;
        internal ActivityTicket(TransferJournal value, string key){journal=value;id=key;}
        /// <summary>
        /// Only Progress passes true, marking the row as measured so Percent can report a value.
        /// </summary>
        public void Progress(long done,long total){ if(!ended) journal.Update(id,null,done,total,true,"Active",null); }
        public void Phase(string phase){ if(!ended) journal.Update(id,phase,null,null,false,"Active",null); }
        public void Complete(string phase){ if(ended) return; ended=true; journal.Update(id,phase,null,null,false,"Complete",null); }
        /// <summary>
        /// A cancellation is shown as paused with its data kept; any other error is shown as
        /// waiting for a retry, with the error attached.
        /// </summary>
        public void Wait(Exception error){ if(ended) return; ended=true; journal.Update(id,error is OperationCanceledException ? "Pozastaveno · data zachována" : "Čeká na opakování",null,null,false,"Waiting",error); }
        /// <summary>
        /// Runs only if neither Complete nor Wait ended the ticket, so an abandoned operation shows
        /// as interrupted instead of staying active.
        /// </summary>
        public void Dispose(){ if(!ended){ ended=true; journal.Update(id,"Přerušeno · automaticky navážu",null,null,false,"Waiting",null); } }
    }

    /// <summary>
    /// Records visible activity rows for sync operations while delegating
    /// every provider operation to the wrapped adapter.
    /// </summary>
    internal sealed class ActivitySyncRemote : ISyncRemote, IDisposable
    {
        /// <summary>
        /// The wrapped adapter, the rule and target that name each row, and the entry whose pending
        /// length sizes a recovery upload.
        /// </summary>
        readonly ISyncRemote source; readonly Store store; readonly SyncRule rule; readonly Destination target; readonly string name; readonly SyncEntry entry;
        /// <summary>
        /// The previous callbacks of a progress-reporting source, kept so they can still be called
        /// and restored in Dispose.
        /// </summary>
        readonly IProgressSyncRemote progress; readonly Action<long,long> priorProgress; readonly Action<string> priorPhase;
        /// <summary>
        /// current receives progress callbacks; tickets pairs every ticket begun with the phase
        /// Succeed writes for it.
        /// </summary>
        ActivityTicket current; readonly List<KeyValuePair<ActivityTicket,string>> tickets = new List<KeyValuePair<ActivityTicket,string>>();
        readonly List<ActivityTicket> downloads = new List<ActivityTicket>();
        /// <summary>
        /// When the source reports progress, its callbacks are wrapped so both the current ticket
        /// and any earlier handler receive each update.
        /// </summary>
        public ActivitySyncRemote(ISyncRemote value, Store s, SyncRule r, Destination t, string path, SyncEntry e) { source=value; store=s; rule=r; target=t; name=path; entry=e; progress = value as IProgressSyncRemote; if(progress!=null){priorProgress=progress.Progress;priorPhase=progress.Phase;progress.Progress=(done,total)=>{ if(current!=null) current.Progress(done,total); if(priorProgress!=null) priorProgress(done,total); }; progress.Phase=phase=>{ if(current!=null) current.Phase(phase); if(priorPhase!=null) priorPhase(phase); };} }
        /// <summary>
        /// Makes the new ticket current and records its finishing phase. The last Begin argument
        /// combines rule, target, direction and a hash of the upper-cased path.
        /// </summary>
        ActivityTicket Begin(string id,string direction,long total,string phase,string finish,string kind="sync"){ current=store.Activity.Begin(id,name,direction,TransferJournal.DestinationName(target),total,phase,kind,rule.Id+":"+target.Id+":"+direction+":"+Safety.TextHash(name.ToUpperInvariant())); tickets.Add(new KeyValuePair<ActivityTicket,string>(current,finish)); return current; }
        public Dictionary<string,CloudFile> Scan(){return source.Scan();}
        /// <summary>
        /// Opens an upload row before asking the source, so a later Put in the same run reuses it
        /// instead of starting a second one.
        /// </summary>
        public CloudFile Recover(string operation){ Begin("sync-upload:"+rule.Id+":"+operation,"upload",entry.PendingLength,"Ověřuji předchozí odeslání","Ověřeno a potvrzeno cloudem"); return source.Recover(operation); }
        public void Recovered(){ if(current!=null) current.Complete("Ověřeno a potvrzeno cloudem"); current=null; }
        public CloudFile Put(string path,string file,string hash,string operation,CloudFile replaces){
            if(current==null) Begin("sync-upload:"+rule.Id+":"+operation,"upload",new FileInfo(file).Length,"Odesílám soubor do cloudu","Ověřeno a potvrzeno cloudem"); else current.Phase("Odesílám soubor do cloudu");
            // An upload the cloud has not marked ready throws, leaving the ticket open for Fail or
            // Dispose to settle.
            var result=source.Put(path,file,hash,operation,replaces); if(!result.ready) throw new IOException("Cloud dosud nepotvrdil uložený soubor."); current.Phase("Cloud potvrdil soubor · ukládám stav pravidla"); return result;
        }
        /// <summary>
        /// Download tickets are also kept apart so CompleteDownloads can finish them early.
        /// </summary>
        public void Get(CloudFile file,string destination){ var ticket=Begin("sync-download:"+rule.Id+":"+file.id+":"+file.revision,"download",file.size,"Stahuji z cloudu","Ověřeno a uloženo v počítači"); downloads.Add(ticket); source.Get(file,destination); ticket.Phase("Ověřuji stažený soubor a jeho revizi"); }
        /// <summary>
        /// Records a metadata row only; nothing is passed to the wrapped source.
        /// </summary>
        public void Metadata(CloudFile file){ Begin("sync-metadata:"+rule.Id+":"+file.id+":"+file.revision,"metadata",-1,"Aktualizuji zástupný soubor","Zástupný soubor dostupný · data zůstávají v cloudu","metadata"); }
        /// <summary>
        /// Because a ticket ends only once, these download rows keep this phase even if Succeed
        /// runs later.
        /// </summary>
        public void CompleteDownloads(){ foreach(var item in downloads) item.Complete("Staženo · zachována konfliktní kopie"); current=null; }
        public void Trash(CloudFile file){ Begin("sync-trash:"+rule.Id+":"+file.id+":"+file.revision,"metadata",-1,"Přesouvám položku do cloudového koše","Položka přesunuta do cloudového koše","metadata"); source.Trash(file); }
        public CloudFile Folder(string path){ Begin("sync-folder:"+Guid.NewGuid().ToString("N"),"metadata",-1,"Připravuji cloudovou složku","Složka připravena v cloudu","metadata"); return source.Folder(path); }
        /// <summary>
        /// Tickets already ended, such as finished downloads or a recovered upload, keep their
        /// earlier outcome.
        /// </summary>
        public void Succeed(){foreach(var item in tickets) item.Key.Complete(item.Value);}
        public void Fail(Exception error){foreach(var item in tickets)item.Key.Wait(error);}
        /// <summary>
        /// Settles any ticket still open as interrupted, then restores the source's original
        /// callbacks.
        /// </summary>
        public void Dispose(){foreach(var item in tickets)item.Key.Dispose();if(progress!=null){progress.Progress=priorProgress;progress.Phase=priorPhase;}}
    }

    public static class Transports
    {
        /// <summary>
        /// Chooses the adapter from the destination's kind string; any other kind throws.
        /// </summary>
        public static ITransport Open(Destination t)
        {
            if (t.Kind == "shared") return new SharedTransport(t);
            if (t.Kind == "cloud") return new CloudTransport(t);
            if (t.Kind == "local") return new LocalTransport(t.Root);
            if (t.Kind == "rclone") return new RcloneTransport(t);
            throw new InvalidOperationException("Adaptér není podporován: " + t.Kind);
        }
        public static void Copy(string source, string destination, Func<bool> cancelled, Action<long,long> progress)
        {
            // FileMode.CreateNew makes the copy fail rather than overwrite an existing
            // destination.
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024*1024, FileOptions.SequentialScan))
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024*1024))
            {
                byte[] buffer = new byte[1024*1024]; long done=0; int n;
                while ((n = input.Read(buffer,0,buffer.Length))!=0)
                {
                    // Cancellation is checked after each 1 MiB read and before writing it; an
                    // empty source writes nothing and reports no progress.
                    if (cancelled()) throw new OperationCanceledException();
                    output.Write(buffer,0,n); done+=n; if (progress!=null) progress(done,input.Length);
                }
                // Flush(true) asks the OS to write the data to disk before the stream closes.
                output.Flush(true);
            }
        }
        /// <summary>
        /// Checks a destination by uploading a small unique file, downloading it back, comparing
        /// hashes and deleting it. Only local files are cleaned up in finally, so a failure after
        /// Put can leave the remote probe in place.
        /// </summary>
        public static void Test(Destination t, string workdir)
        {
            Directory.CreateDirectory(workdir);
            string id = Guid.NewGuid().ToString("N");
            string src = Path.Combine(workdir, id + ".probe"), dst = src + ".download";
            string relative = "_connection-tests/" + id + ".txt";
            // This changes the caller's Destination, and Open reads it afterward.
            t.SessionDirectory = Path.Combine(workdir, "native-sessions");
            var transport = Open(t);
            try {
                File.WriteAllText(src, "SelnoLia test " + id, new UTF8Encoding(false));
                transport.Put(src, relative, () => false, null);
                transport.Get(relative, dst, () => false, null);
                if (Safety.Hash(src) != Safety.Hash(dst)) throw new IOException("Testovací soubor má jiný kontrolní součet.");
                transport.DeleteProbe(relative);
            } finally {
                if (File.Exists(src)) File.Delete(src);
                if (File.Exists(dst)) File.Delete(dst);
            }
        }
    }

    public sealed class LocalTransport : ITransport
    {
        private readonly string root;
        public LocalTransport(string root) { this.root=root; }
        private string Resolve(string relative)
        {
            // The root is checked on every call, so a drive that went away fails with a clear
            // message.
            if (!Directory.Exists(root)) throw new IOException("Cílová složka není dostupná: " + root);
            return Safety.CombineSafe(root, relative);
        }
        public void Put(string local, string relative, Func<bool> cancelled, Action<long,long> progress)
        {
            // The destination's parent folders are created before they are checked for reparse
            // points.
            string dest=Resolve(relative); Directory.CreateDirectory(Path.GetDirectoryName(dest)); Safety.NoReparseAncestors(dest);
            // An existing file with the same content counts as already stored; different content
            // is never overwritten.
            if (File.Exists(dest)) { if (Safety.Hash(local)!=Safety.Hash(dest)) throw new IOException("Verze již existuje s jiným obsahem. Nebyla přepsána."); return; }
            // Data is copied under a unique partial name, checked, then moved, so dest never holds
            // a half-written file.
            string temp=dest+".partial-"+Guid.NewGuid().ToString("N");
            try
            {
                Transports.Copy(local,temp,cancelled,progress);
                if (Safety.Hash(local)!=Safety.Hash(temp)) throw new IOException("Kontrolní součet po kopírování nesouhlasí.");
                File.Move(temp,dest);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) {} }
        }
        public void Get(string relative, string local, Func<bool> cancelled, Action<long,long> progress)
        {
            // Copy opens the local file with CreateNew, so restoring over an existing file fails.
            Transports.Copy(Resolve(relative),local,cancelled,progress);
        }
        public void DeleteProbe(string relative)
        {
            // Deletion is limited to probe files written by Test.
            if (!relative.StartsWith("_connection-tests/", StringComparison.Ordinal)) throw new InvalidOperationException("Mazání povoleno jen pro vlastní testovací soubory.");
            File.Delete(Resolve(relative));
        }
    }

    public sealed class RcloneTransport : ITransport
    {
        private readonly Destination target;
        /// <summary>
        /// The destination is cloned, so later changes to the caller's object do not reach this
        /// transport.
        /// </summary>
        public RcloneTransport(Destination t) { target=Json.Clone(t); }
        /// <summary>
        /// Quotes one argument for a Windows command line. Backslashes before a quote are doubled
        /// plus one and trailing ones are doubled: a\"b becomes "a\\\"b", and C:\dir\ becomes
        /// "C:\dir\\".
        /// </summary>
        public static string Quote(string arg)
        {
            StringBuilder b=new StringBuilder("\""); int slashes=0;
            foreach (char ch in arg)
            {
                if (ch=='\\') { slashes++; continue; }
                if (ch=='"') { b.Append('\\', slashes*2+1); b.Append('"'); slashes=0; continue; }
                b.Append('\\', slashes); slashes=0; b.Append(ch);
            }
            b.Append('\\', slashes*2); b.Append('"'); return b.ToString();
        }
        private string Remote(string relative)
        {
            // The combined path is discarded; only the check on relative is wanted.
            Safety.CombineSafe(Path.GetTempPath(), relative);
            string root=target.Root.TrimEnd('/');
            // A root that is just a remote name ending in a colon takes the path directly; other
            // roots get a slash, so remote:backup/ plus x gives remote:backup/x.
            return root.EndsWith(":", StringComparison.Ordinal)? root+relative : root+"/"+relative;
        }
        public void Put(string local, string relative, Func<bool> cancelled, Action<long,long> progress)
        {
            Run(new[]{"copyto",local,Remote(relative),"--immutable","--checksum"},cancelled);
        }
        public void Get(string relative,string local,Func<bool> cancelled,Action<long,long> progress)
        {
            if (File.Exists(local)) throw new IOException("Soubor pro obnovu už existuje.");
            Run(new[]{"copyto",Remote(relative),local,"--immutable","--checksum"},cancelled);
            if (!File.Exists(local)) throw new IOException("rclone nevrátil soubor.");
        }
        public void DeleteProbe(string relative)
        {
            if (!relative.StartsWith("_connection-tests/", StringComparison.Ordinal)) throw new InvalidOperationException();
            Run(new[]{"deletefile",Remote(relative)},()=>false);
        }
        public void Run(string[] args, Func<bool> cancelled)
        {
            if (!File.Exists(target.ConfigFile)) throw new IOException("Chybí rclone konfigurace.");
            // The first line that is not blank and not a comment must be rclone's encrypted-config
            // header, otherwise nothing runs.
            if (File.ReadLines(target.ConfigFile).FirstOrDefault(l=>l.Trim().Length>0 && !l.StartsWith("#"))!="RCLONE_ENCRYPT_V0:") throw new IOException("rclone konfigurace musí být šifrovaná.");
            var all=args.Concat(new[]{"--config",target.ConfigFile,"--ask-password=false","--retries","1","--low-level-retries","2","--contimeout","15s","--timeout","60s","--log-level","ERROR"});
            var startInfo=new ProcessStartInfo(target.RcloneExe,string.Join(" ",all.Select(Quote))){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
            // Inherited RCLONE_ variables are removed so they cannot change rclone's behavior;
            // then only the config password is supplied.
            foreach (var key in startInfo.EnvironmentVariables.Keys.Cast<string>().Where(x=>x.StartsWith("RCLONE_",StringComparison.OrdinalIgnoreCase)).ToList()) startInfo.EnvironmentVariables.Remove(key);
            startInfo.EnvironmentVariables["RCLONE_CONFIG_PASS"]=Safety.Unprotect(target.ProtectedPassword);
            using (var process=new Process{StartInfo=startInfo})
            {
                // The empty handlers read and discard the output, which keeps the pipes drained.
                process.OutputDataReceived += (s,e)=>{}; process.ErrorDataReceived += (s,e)=>{};
                process.Start();
                // Read the child output concurrently. Reading only after exit can
                // deadlock rclone if its stderr pipe fills first.
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                var timer=Stopwatch.StartNew();
                // Polls every 150 ms so cancellation and the 12-hour limit are checked while
                // rclone runs.
                while (!process.WaitForExit(150))
                {
                    // The process is killed and given 5 seconds to exit. Cancellation is reported
                    // as OperationCanceledException, the time limit as IOException.
                    if (cancelled() || timer.Elapsed.TotalHours>12) { try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) {} if (cancelled()) throw new OperationCanceledException(); throw new IOException("rclone překročil limit 12 hodin na jeden přenos."); }
                }
                // The wait without a timeout also lets the asynchronous output readers finish.
                process.WaitForExit();
                if (process.ExitCode!=0) throw new IOException("rclone skončil s kódem " + process.ExitCode + ". Ověřte síť, kvótu a konfiguraci účtu. Detail lze zjistit ručně pomocí rclone; přihlašovací údaje se do deníku aplikace nezapisují.");
            }
        }
    }
    internal static class TransferSharing
    {
        /// <summary>
        /// Returns the 32-character lowercase hex file id from an upload row id with an http or
        /// https server, or an empty string for null or any other shape.
        /// </summary>
        internal static string FileId(string id) {
            var match=System.Text.RegularExpressions.Regex.Match(id??"","^service:https?://.+:upload:([a-f0-9]{32})$");
            return match.Success?match.Groups[1].Value:"";
        }
        public static void Show(Store store, IWin32Window owner, string id) {
            string fileId=FileId(id); if(fileId=="") return;
            // The connection must rebuild the exact row id from its ServerUrl; if none does,
            // nothing is shown.
            var connection=CloudConnections.All(store.GetSettings()).FirstOrDefault(t => id=="service:"+t.ServerUrl+":upload:"+fileId);
            if(connection==null) return;
            using(var dialog=new TransferShareDialog(connection,fileId)) dialog.ShowDialog(owner);
        }
    }
}
