/*
 * Keeps a transfer policy (pause, solo list, upload concurrency and rate limits) in step between
 * local settings and the server's /api/transfer-policy endpoint, and moves files through a linked
 * shared drive. Change writes a pending policy into settings right away and schedules Sync, which
 * holds the network lock while it posts that pending change, copies the server state back into
 * settings and refreshes the static rate fields that UploadTimeout and RequestRate read. Solo
 * changes run one after another on a chained task and also go through Sync. SharedTransport
 * resolves slash-separated paths folder by folder and uploads in chunks, resuming through receipt
 * files, and StudioIcons turns label text into small vector icons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SelnoLia {
    /// <summary>
    /// Shape of the JSON read from /api/transfer-policy; pauseUntil and updated are compared with
    /// Unix-second timestamps, and revision is the server counter that posts must quote.
    /// </summary>
    public sealed class TransferPolicyState{public string clientId;public bool paused;public double pauseUntil;public double updated;public List<string> solo=new List<string>();public int maxUploads=1;public long uploadRate;public long downloadRate;public long revision;}
    public static class SharedTransferControls {
        /// <summary>
        /// network serialises Sync and solo posts, and networkConcurrency is the server's
        /// maxUploads as of the last Sync.
        /// </summary>
        static readonly object network=new object(); static int networkConcurrency=1;
        /// <summary>
        /// Runs the background Sync started by Change, on the thread pool by default; it is
        /// internal and assignable, so it can be swapped to run the work differently.
        /// </summary>
        internal static Action<Action> Schedule=delegate(Action action){Task.Run(action);};
        /// <summary>
        /// soloQueue is replaced under soloGate by a continuation of itself, so solo requests run
        /// strictly in the order they were queued.
        /// </summary>
        static long networkUploadRate,networkDownloadRate; static readonly object soloGate=new object(); static Task soloQueue=Task.FromResult(0);
        /// <summary>
        /// With a known rate the timeout in ms is chunk*concurrency*1000/rate+120000, clamped to
        /// 240000..86400000; e.g. chunk 8388608, concurrency 2, rate 100000 gives
        /// 167772+120000=287772. A rate of zero gives the 240000 floor.
        /// </summary>
        public static int UploadTimeout(int chunk){long rate=Interlocked.Read(ref networkUploadRate);return rate!=0?(int)Math.Min(24*3600000L,Math.Max(240000L,chunk*(long)Math.Max(1,networkConcurrency)*1000L/rate+120000L)):240000;}
        /// <summary>
        /// The upload limit is split evenly across concurrent uploads, while the download limit is
        /// returned whole.
        /// </summary>
        public static long RequestRate(bool upload){return upload?Interlocked.Read(ref networkUploadRate)/Math.Max(1,networkConcurrency):Interlocked.Read(ref networkDownloadRate);}
        /// <summary>
        /// Finished, watch and metadata items never take part in solo. Otherwise an explicit
        /// SoloKey wins, and only web-upload items fall back to an id ending in "upload:" plus 32
        /// lowercase hex digits, which yields "upload:&lt;hex&gt;".
        /// </summary>
        public static string SoloKey(TransferActivity item){if(item==null||item.Status=="Complete"||item.Kind=="watch"||item.Kind=="metadata")return"";if(!String.IsNullOrEmpty(item.SoloKey))return item.SoloKey;if(item.Kind!="web-upload")return"";var m=Regex.Match(item.Id??"","(?:^|:)upload:([a-f0-9]{32})$");return m.Success?"upload:"+m.Groups[1].Value:"";}
        public static void ToggleSolo(Store store,string key){if(!String.IsNullOrEmpty(key))QueueSolo(store,key);}
        public static void ClearSolo(Store store){QueueSolo(store,"");}
        /// <summary>
        /// Each attempt syncs first to get the current revision and then posts either an empty solo
        /// list or a toggle. A 409 on the first attempt retries with a fresh revision, and any
        /// other error is logged rather than faulting the queue. The final Sync copies the result
        /// into settings; re-entering the network lock from Sync is allowed on the same thread.
        /// </summary>
        static void QueueSolo(Store store,string key){lock(soloGate)soloQueue=soloQueue.ContinueWith(delegate(Task previous){try{lock(network){Destination target=CloudConnections.First(store.GetSettings());if(target==null)return;var api=new CloudClient(target);for(int attempt=0;attempt<2;attempt++){var state=Sync(store,api);var change=new Dictionary<string,object>{{"revision",state.revision},{"clientId",store.GetSettings().DeviceId}};if(key=="")change["solo"]=new string[0];else change["soloToggle"]=key;try{api.Call("/api/transfer-policy",change,"POST");break;}catch(CloudException exception){if(exception.Status!=409||attempt==1)throw;}}Sync(store,api);}}catch(Exception exception){store.Log("Solo: "+TransferJournal.ErrorText(exception));}},TaskScheduler.Default);}
        public static string PauseDescription(Settings settings){
            if(settings.Running)return"Přenosy jsou zapnuté";
            if(!(settings.PauseUntil>0))return"Pozastaveno na neurčito";
            // PauseUntil is Unix seconds in UTC, shown in local time.
            return"Pozastaveno do "+new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(settings.PauseUntil).ToLocalTime().ToString("HH:mm · d. M.");
        }
        public static void Change(Store store,Dictionary<string,object> change){
            var settings=store.GetSettings();
            // Fields of an earlier unsent change survive unless this change sets them again, so
            // two quick edits go out as one merged request.
            if(!String.IsNullOrEmpty(settings.PendingTransferPolicy)){var pending=Json.Decode<Dictionary<string,object>>(settings.PendingTransferPolicy);foreach(var field in pending)if(!change.ContainsKey(field.Key))change[field.Key]=field.Value;}
            // requestedAt and expectedRevision let Sync tell whether another client changed the
            // policy after this request was made.
            change["clientId"]=settings.DeviceId;change["requestedAt"]=(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;change["expectedRevision"]=settings.TransferRevision;
            // Applied to local settings at once so the UI reflects it before the server confirms;
            // a pause without pauseUntil means indefinite (0).
            if(change.ContainsKey("paused")){settings.Running=!(bool)change["paused"];settings.PauseUntil=change.ContainsKey("pauseUntil")?Convert.ToDouble(change["pauseUntil"]):0;}
            if(change.ContainsKey("maxUploads"))settings.ConcurrentUploads=Convert.ToInt32(change["maxUploads"]);
            if(change.ContainsKey("uploadRate"))settings.UploadRate=Convert.ToInt64(change["uploadRate"]);
            if(change.ContainsKey("downloadRate"))settings.DownloadRate=Convert.ToInt64(change["downloadRate"]);
            // The pending record stays in settings until Sync clears it, so a change survives a
            // failed or offline sync.
            settings.PendingTransferPolicy=Json.Encode(change);store.SaveSettings(settings);
            Schedule(delegate(){try{var target=CloudConnections.First(store.GetSettings());if(target!=null)Sync(store,new CloudClient(target));}catch(Exception exception){store.Log("Nastavení přenosů čeká na spojení: "+TransferJournal.ErrorText(exception));}});
        }
        /// <summary>
        /// hours above 0 become an absolute Unix time, e.g. 2 hours from now; 0 or less pauses
        /// indefinitely.
        /// </summary>
        public static void Pause(Store store,double hours){Change(store,new Dictionary<string,object>{{"paused",true},{"pauseUntil",hours>0?(DateTime.UtcNow.AddHours(hours)-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds:0}});}
        public static void Resume(Store store){Change(store,new Dictionary<string,object>{{"paused",false},{"pauseUntil",0}});}
        public static TransferPolicyState Sync(Store store,CloudClient api){
            lock(network){
                var state=api.Read<TransferPolicyState>("/api/transfer-policy");
                var settings=store.GetSettings();var pendingText=settings.PendingTransferPolicy;
                if(!String.IsNullOrEmpty(pendingText)){
                    var pending=Json.Decode<Dictionary<string,object>>(pendingText);
                    double requestedAt=Convert.ToDouble(pending["requestedAt"]);
                    long expectedRevision=Convert.ToInt64(pending["expectedRevision"]);
                    // The local change is dropped only when all three hold: another client wrote
                    // last, the server revision moved past the one this change expected, and the
                    // server update is newer than the request.
                    if(state.clientId!=settings.DeviceId&&state.revision>expectedRevision&&state.updated>requestedAt){
                        store.Log("Novější nastavení přenosů z jiného okna bylo zachováno.");
                    }else{
                    // The bookkeeping fields are stripped and the current server revision is
                    // quoted, and the state is re-read so the copy below reflects the accepted
                    // post.
                    pending.Remove("requestedAt");pending.Remove("expectedRevision");pending["revision"]=state.revision;api.Call("/api/transfer-policy",pending,"POST");state=api.Read<TransferPolicyState>("/api/transfer-policy");
                    }
                }
                Interlocked.Exchange(ref networkUploadRate,state.uploadRate);Interlocked.Exchange(ref networkDownloadRate,state.downloadRate);networkConcurrency=state.maxUploads;
                var current=store.GetSettings();
                // A Change made while this Sync was talking to the server left a newer pending
                // record, so settings are not overwritten and that record waits for its own
                // scheduled Sync.
                if(current.PendingTransferPolicy!=pendingText)return state;
                // Running==paused means the local flag disagrees with the server; any pending text
                // also forces the copy, so that even a discarded change is cleared.
                bool changed=current.TransferRevision!=state.revision||current.Running==state.paused||current.PauseUntil!=state.pauseUntil||!String.IsNullOrEmpty(pendingText);
                if(changed){
                    current.PendingTransferPolicy="";
                    current.Running=!state.paused;
                    current.PauseUntil=state.paused?state.pauseUntil:0;
                    current.TransferSolo=state.solo??new List<string>();
                    current.ConcurrentUploads=state.maxUploads;
                    current.UploadRate=state.uploadRate;
                    current.DownloadRate=state.downloadRate;
                    current.TransferRevision=state.revision;
                    store.SaveSettings(current);
                }
                return state;
            }
        }
    }
    /// <summary>
    /// source_account is snake_case, presumably matching the JSON field name.
    /// </summary>
    public sealed class SharedLink{public string id,folder,name,provider,source_account,url;}
    public sealed class SharedAccount{public string id,name,provider;}
    public sealed class SharedLinks{public List<SharedLink> links=new List<SharedLink>();public List<SharedAccount> sourceAccounts=new List<SharedAccount>();}
    public sealed class SharedFile{public string id,name,mimeType;public long size;public bool ready,canDownload;}
    public sealed class SharedListing{public List<SharedFile> items=new List<SharedFile>();public SharedFile folder;public string next;public bool canUpload;}
    /// <summary>
    /// Resume record for a chunked upload, stored as JSON in the session directory; every field
    /// except Id must match on retry.
    /// </summary>
    public sealed class NativeReceipt{public string Id,Link,Parent,Name,Fingerprint;public long Size;}
    public sealed class SharedTransport:ITransport,ITransferPhases {
        readonly Destination target;public readonly CloudClient Api;
        public Action<string> Phase{get;set;}
        public string LinkId{get{return target.SharedLinkId;}}
        string Prefix{get{return "/api/linked-drive/"+CloudClient.Id(target.SharedLinkId);}}
        public SharedTransport(Destination destination){target=destination;Api=new CloudClient(target);}
        /// <summary>
        /// Follows next-page tokens and merges their items into the first page, whose folder and
        /// canUpload are kept. A repeated token or more than 1000 pages throws, as does any id that
        /// appears twice.
        /// </summary>
        public SharedListing Listing(string folder){var listing=Api.Read<SharedListing>(Prefix+"/list?folder="+Uri.EscapeDataString(folder));var next=listing.next;var seen=new HashSet<string>();while(!String.IsNullOrEmpty(next)){if(!seen.Add(next)||seen.Count>1000)throw new IOException("Neúplný nebo cyklický seznam sdílené složky. Nebude provedena změna.");var page=Api.Read<SharedListing>(Prefix+"/list?folder="+Uri.EscapeDataString(folder)+"&page="+Uri.EscapeDataString(next));listing.items.AddRange(page.items);next=page.next;}if(listing.items.GroupBy(delegate(SharedFile f){return f.id;}).Any(delegate(IGrouping<string,SharedFile> g){return g.Count()>1;}))throw new IOException("Sdílené úložiště vrátilo duplicitní položky.");return listing;}
        public void RequireWrite(){if(!Listing(target.Root).canUpload)throw new IOException("Sdílený odkaz je pouze ke čtení. Pro zálohy je potřeba připojený účet s oprávněním editor/zápis; u Dropboxu přijatá složka přidaná do tohoto účtu. Veřejný odkaz ani file-request sám o sobě takový cíl nenahrazuje.");}
        /// <summary>
        /// CombineSafe is called only for its check of the relative path, and its result is
        /// discarded. At the last segment an unmatched name returns a placeholder with an empty id
        /// and mimeType set to the parent id; missing intermediate folders are created only when
        /// create is true.
        /// </summary>
        SharedFile Resolve(string relative,bool create){Safety.CombineSafe(Path.GetTempPath(),relative);var parent=target.Root;var parts=relative.Split('/');for(int i=0;i<parts.Length;i++){var listing=Listing(parent);if(create&&!listing.canUpload)throw new IOException("V této sdílené složce nebylo potvrzeno právo zápisu.");var matches=listing.items.Where(delegate(SharedFile f){return f.name==parts[i];}).ToList();if(matches.Count>1)throw new IOException("Sdílená složka obsahuje více stejně pojmenovaných položek. Vyberte jednoznačnou složku.");var item=matches.FirstOrDefault();if(i==parts.Length-1)return item??new SharedFile{name=parts[i],id="",mimeType=parent};if(item==null){if(!create)return null;item=Json.Decode<SharedFile>(Json.Encode(Api.Call(Prefix+"/folder",new{parent=parent,name=parts[i]},"POST")));}if(item.mimeType!="application/vnd.google-apps.folder")throw new IOException("Cílová cesta není složka.");parent=item.id;} throw new IOException("Neplatná sdílená cesta.");}
        /// <summary>
        /// Returns the id of the folder that holds the last segment, looking only at folder
        /// entries; SingleOrDefault throws if two folders share a name.
        /// </summary>
        string Parent(string relative){var parent=target.Root;var parts=relative.Split('/');for(int i=0;i<parts.Length-1;i++){var listing=Listing(parent);var item=listing.items.SingleOrDefault(delegate(SharedFile f){return f.name==parts[i]&&f.mimeType=="application/vnd.google-apps.folder";});if(item==null)throw new IOException("Cílová složka nebyla nalezena.");parent=item.id;}return parent;}
        public void Put(string local,string relative,Func<bool> cancel,Action<long,long> progress){
            RequireWrite();
            // The fingerprint is the content hash and byte length joined by a colon, which lets
            // the server and the receipt detect a different file under the same path.
            var hash=Safety.Hash(local);long length=new FileInfo(local).Length;var fingerprint=hash+":"+length;
            var existing=Resolve(relative,true);
            // An existing ready file is never replaced: it is downloaded to a temp file and
            // compared by length and hash, and the upload then counts as done, or throws if they
            // differ.
            if(!String.IsNullOrEmpty(existing.id)&&existing.ready){
                var verify=Path.Combine(Path.GetTempPath(),"DravoNia-verify-"+Guid.NewGuid().ToString("N"));
                try{Download(existing,verify,cancel,progress);if(new FileInfo(verify).Length!=length||Safety.Hash(verify)!=hash)throw new IOException("Historická verze ve sdílené složce má jiná data. Nebude přepsána.");}finally{if(File.Exists(verify))File.Delete(verify);}
                return;
            }
            if(String.IsNullOrEmpty(target.SessionDirectory))throw new IOException("Chybí soukromý trvalý adresář fronty sdílených přenosů.");
            Safety.PrivateDirectory(target.SessionDirectory);
            // The receipt name hashes the destination id, link, root and path, so each target path
            // has exactly one resume file.
            var receipt=Path.Combine(target.SessionDirectory,Safety.TextHash(target.Id+"|"+target.SharedLinkId+"|"+target.Root+"|"+relative)+".json");
            var parent=Parent(relative);var name=relative.Split('/').Last();
            var retry=File.Exists(receipt)?Json.Decode<NativeReceipt>(File.ReadAllText(receipt)):null;
            // A leftover receipt for different contents or a different location stops the upload
            // instead of resuming into the wrong remote file.
            if(retry!=null && (retry.Link!=target.SharedLinkId || retry.Parent!=parent || retry.Name!=name || retry.Fingerprint!=fingerprint || retry.Size!=length))throw new IOException("Trvalý přenos neodpovídá původnímu snímku.");
            var start=Api.Call(Prefix+"/upload",new{parent=parent,name=name,size=length,mimeType="application/octet-stream",fingerprint=fingerprint,existingId=retry==null?"":retry.Id},"POST");
            // The receipt is written before any chunk is sent, so an interrupted upload resumes
            // with existingId on the next run.
            var id=CloudClient.Text(start,"id");Json.Atomic(receipt,new NativeReceipt{Id=id,Link=target.SharedLinkId,Parent=parent,Name=name,Size=length,Fingerprint=fingerprint});
            if(CloudClient.Flag(start,"ready")){if(CloudClient.Text(start,"name")!=name)throw new IOException("Poskytovatel uložil soubor pod jiným názvem. Snímek zůstává ve frontě.");return;}
            int chunk=Convert.ToInt32(start["chunkSize"]);if(chunk<1||chunk>16777216)throw new IOException("Nepodporovaná velikost přenosové části.");
            // parts is the ceiling of length/chunk, e.g. 20000000 bytes with chunk 8388608 gives
            // 3.
            var uploaded=CloudTransport.Numbers(start,"chunks");int parts=(int)((length+chunk-1)/chunk);
            // An empty file has zero parts, so a single empty chunk 0 is sent to let the server
            // finish the upload.
            if(length==0 && CloudClient.Text(start,"status")=="uploading")Api.PutPath("/api/linked-upload/"+CloudClient.Id(id)+"/0",new byte[0]);
            using(var input=new FileStream(local,FileMode.Open,FileAccess.Read,FileShare.Read)){
                for(int i=0;i<parts;i++){
                    if(cancel()) throw new OperationCanceledException();
                    if(!uploaded.Contains(i))Api.PutPath("/api/linked-upload/"+CloudClient.Id(id)+"/"+i,CloudTransport.ReadPart(input,i,chunk));
                    // Progress is reported for skipped parts too and capped at the length, e.g.
                    // the third part reports min(20000000, 25165824).
                    if(progress!=null) progress(Math.Min(length,(long)(i+1)*chunk),length);
                }
            }
            if(Phase!=null)Phase("Ověřuji a potvrzuji sdílené úložiště");
            var status=Api.Call("/api/linked-upload/"+id+"/status",null,"GET");
            if(CloudClient.Flag(status,"ready")){if(CloudClient.Text(status,"name")!=name)throw new IOException("Poskytovatel změnil název uloženého souboru.");return;}
            // In the checking state each chunk not yet listed as verified must be confirmed before
            // complete is called; one unconfirmed chunk throws.
            if(CloudClient.Text(status,"status")=="checking"){
                var verified=CloudTransport.Numbers(status,"verifiedChunks");
                for(int i=0;i<parts;i++){if(cancel())throw new OperationCanceledException();if(!verified.Contains(i)&&!CloudClient.Flag(Api.Call("/api/linked-upload/"+id+"/verify/"+i,new{},"POST"),"verified"))throw new IOException("Sdílený server dosud nepotvrdil kontrolní součet.");}
                Api.Call("/api/linked-upload/"+id+"/complete",new{},"POST");status=Api.Call("/api/linked-upload/"+id+"/status",null,"GET");if(CloudClient.Flag(status,"ready")&&CloudClient.Text(status,"name")==name)return;
            }
            // The receipt is left in place here, so a later call resumes or re-checks the same
            // upload.
            throw new IOException("Sdílené úložiště přenos zpracovává. Snímek i stav pokračování jsou uložené; další cíle mohou pokračovat.");
        }
        void Download(SharedFile file,string local,Func<bool> cancel,Action<long,long> progress){
            // Ids are limited to 10–4003 characters of letters, digits, underscore and hyphen
            // before being placed in the request path.
            if(!Regex.IsMatch(file.id??"", "^[A-Za-z0-9_-]{10,4003}$"))throw new InvalidDataException("Neplatná položka sdíleného úložiště.");
            Api.DownloadPath(Prefix+"/file/"+file.id+"/download?checked=1",file.size,local,cancel,progress);
        }
        /// <summary>
        /// The placeholder that Resolve returns for a missing file has an empty id, so it is
        /// rejected here as not available.
        /// </summary>
        public void Get(string relative,string local,Func<bool> cancel,Action<long,long> progress){var file=Resolve(relative,false);if(file==null||String.IsNullOrEmpty(file.id)||!file.ready)throw new IOException("Sdílená ověřená verze není dostupná.");Download(file,local,cancel,progress);}
        public void DeleteProbe(string relative){
            // Only paths under the _connection-tests/ prefix, compared ordinally, are accepted.
            if(!relative.StartsWith("_connection-tests/",StringComparison.Ordinal))throw new InvalidOperationException("Neplatný testovací soubor.");
        }
    }
    public static class StudioIcons {
        /// <summary>
        /// Substring checks run in order and the first match wins, so "odebrat nastavení" yields
        /// remove rather than edit; text with no match gets more.
        /// </summary>
        public static string For(string text){
            text=(text??"").ToLowerInvariant();
            if(text.Contains("odebrat")||text.Contains("odpojit")||text.Contains("ukončit"))return"remove";
            if(text.Contains("upravit")||text.Contains("nastavení"))return"edit";
            if(text.Contains("přidat")||text.Contains("připojit")||text.Contains("propojit")||text.Contains("nová záloha"))return"add";
            if(text.Contains("ověřit")||text.Contains("test")||text.Contains("kontrola"))return"check";
            if(text.Contains("otevřít")||text.Contains("složku"))return"folder";
            if(text.Contains("načíst")||text.Contains("opakovat")||text.Contains("obnovit přenosy"))return"refresh";
            return"more";
        }
        /// <summary>
        /// Draws into an 18×18 area inset by 2 px on a 22×22 bitmap; the caller owns the returned
        /// Bitmap.
        /// </summary>
        public static Bitmap Image(string kind){var bitmap=new Bitmap(22,22);using(var g=Graphics.FromImage(bitmap))Draw(g,kind,new Rectangle(2,2,18,18),DesktopAppearance.Muted);return bitmap;}
        /// <summary>
        /// Shapes are written on a 20×20 grid and scaled to bounds, e.g. width 18 scales by 0.9.
        /// The graphics state is restored so the caller's transform is unchanged. storage is drawn
        /// here though For never returns it, and any unknown kind draws three dots.
        /// </summary>
        public static void Draw(Graphics g,string kind,Rectangle bounds,Color ink){var state=g.Save();g.TranslateTransform(bounds.X,bounds.Y);g.ScaleTransform(bounds.Width/20f,bounds.Height/20f);g.SmoothingMode=SmoothingMode.AntiAlias;using(var pen=new Pen(ink,1.4f){StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round}){if(kind=="add"){g.DrawLine(pen,10,3,10,17);g.DrawLine(pen,3,10,17,10);}else if(kind=="edit"){g.DrawPolygon(pen,new[]{new Point(4,13),new Point(13,4),new Point(16,7),new Point(7,16),new Point(3,17)});g.DrawLine(pen,11,6,14,9);}else if(kind=="check"){g.DrawEllipse(pen,2,2,16,16);g.DrawLines(pen,new[]{new Point(6,10),new Point(9,13),new Point(14,7)});}else if(kind=="folder"){g.DrawLines(pen,new[]{new Point(2,16),new Point(2,5),new Point(8,5),new Point(10,7),new Point(18,7),new Point(18,16),new Point(2,16)});}else if(kind=="storage"){g.DrawEllipse(pen,3,2,14,5);g.DrawLine(pen,3,5,3,16);g.DrawLine(pen,17,5,17,16);g.DrawArc(pen,3,12,14,6,0,180);g.DrawArc(pen,3,6,14,6,0,180);}else if(kind=="remove"){g.DrawLine(pen,5,5,15,15);g.DrawLine(pen,15,5,5,15);g.DrawEllipse(pen,1,1,18,18);}else if(kind=="refresh"){g.DrawArc(pen,3,3,14,14,45,290);g.DrawLines(pen,new[]{new Point(17,3),new Point(17,8),new Point(12,8)});}else{g.DrawEllipse(pen,3,9,1,1);g.DrawEllipse(pen,9,9,1,1);g.DrawEllipse(pen,15,9,1,1);}}g.Restore(state);}
    }
}
