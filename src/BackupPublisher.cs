/*
 * Mirrors completed backup versions into readable "Aktuální" and "Historie" folders on a cloud
 * target, then trashes published copies and version folders that fall outside the retention
 * window. Maintain drives this: Keep picks the retained records for each source, each one is
 * verified in the cloud store and published through ManagedSyncRemote, and every published file is
 * written to a per-job, per-target JSON state. A signature in that state lets an unchanged run
 * return early. BackupSelection separately walks a job's source tree and reports each file or
 * folder, with a reason, to a visitor callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SelnoLia {
 public sealed class BackupPublication {
  /// <summary>
  /// Record is the version record Id, File the cloud file id and Hash the SHA-256 the published
  /// copy was verified against.
  /// </summary>
  public string Record,Path,File,Hash;
 }
 public sealed class BackupPublications {
  public int Schema=1;
  public List<BackupPublication> Items=new List<BackupPublication>();
  /// <summary>
  /// Hash of the record set and retention setting saved at the end of Maintain; a new state starts
  /// empty, so the first run never matches it.
  /// </summary>
  public string Signature="";
 }
 public static class BackupPublisher {
  /// <summary>
  /// Returns the newest complete, unretired records, ordered by CapturedUtc and then Id as ordinal
  /// strings. The count is PreviousVersions clamped to 1..3, plus one for the current copy:
  /// previous 0 gives 2 and previous 5 gives 4.
  /// </summary>
  public static List<VersionRecord> Keep(IEnumerable<VersionRecord> records,int previous) {
   return records.Where(r=>r.Status=="Complete"&&!r.Retired).OrderByDescending(r=>r.CapturedUtc,StringComparer.Ordinal).ThenByDescending(r=>r.Id,StringComparer.Ordinal).Take(Math.Max(1,Math.Min(3,previous))+1).ToList();
  }
  public static void Maintain(Store store,BackupJob job,Destination target) {
   // Any target that is not cloud, or any job without readable history, is left untouched.
   if(!job.ReadableHistory||target.Kind!="cloud")return;
   var records=store.Versions().Where(r=>r.JobId==job.Id&&r.Target.Id==target.Id&&r.Status=="Complete"&&!r.Retired).ToList();
   if(records.Count==0)return;
   string state=Path.Combine(store.Root,"backup-publication-"+job.Id+"-"+target.Id+".json");
   var publication=File.Exists(state)?Json.Decode<BackupPublications>(File.ReadAllText(state)):new BackupPublications();
   // A missing state file starts empty, but an unreadable state, or one with another schema, stops
   // the run before anything is deleted.
   if(publication==null||publication.Schema!=1||publication.Items==null)throw new IOException("Nelze načíst potvrzení přehledných záloh. Nic se nemaže.");
   // Covers each record's Id and hash plus the retention count. Adding, retiring or rehashing a
   // version, or changing PreviousVersions, therefore forces a full pass.
   string signature=Safety.TextHash(Json.Encode(records.OrderBy(r=>r.Id).Select(r=>new{r.Id,r.Sha256}))+job.PreviousVersions);
   if(signature==publication.Signature)return;
   var remote=new ManagedSyncRemote(target); var files=remote.Scan();
   var api=new CloudTransport(target);
   string jobFolder=Safety.StorageName(job.Name)+"-"+job.Id;
   var desired=new HashSet<string>();var orphaned=new List<VersionRecord>();
   // Records are grouped by source path case-insensitively, so each source keeps its own retention
   // window.
   foreach(var group in records.GroupBy(r=>r.Source,StringComparer.OrdinalIgnoreCase)) {
    var keep=Keep(group,job.PreviousVersions);
    if(keep.Count==0)continue;
    foreach(var r in keep) {
     // Records whose stored object lies outside this job's versions prefix stop the run.
     if(!r.ObjectPath.StartsWith("versions/"+job.Id+"/",StringComparison.Ordinal))throw new IOException("Neznámý původ historické verze; údržba byla zastavena.");
     var source=api.Find(r.ObjectPath,false);
     if(source==null||!source.ready||source.fingerprint!=r.Sha256+":"+r.Length)throw new IOException("Historická kopie není ověřená. Starší verze zůstávají zachované.");
     string rel=r.RelativePath.Replace('\\','/');Safety.CombineSafe(store.Root,rel);
     // The newest kept record goes to Aktuální under its relative path. Older ones go to Historie,
     // with the extension moved after a local-time stamp and the first 12 hash characters:
     // docs/a.pdf becomes docs/a/<stamp>_<hash12>.pdf.
     string publishedPath=r.Id==keep[0].Id?"Aktuální/"+jobFolder+"/"+rel:"Historie/"+jobFolder+"/"+rel.Substring(0,rel.Length-Path.GetExtension(rel).Length)+"/"+DateTime.Parse(r.CapturedUtc,null,System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime().ToString("yyyy-MM-dd_HH-mm-ss")+"_"+r.Sha256.Substring(0,12)+Path.GetExtension(rel);
     desired.Add(publishedPath);
     var old=publication.Items.FirstOrDefault(x=>x.Record==r.Id&&x.Path==publishedPath);
     // Republishes when the file is absent, untracked, replaced by another id, not ready, or
     // differs in hash or length.
     CloudFile existing;if(!files.TryGetValue(publishedPath,out existing)||old==null||existing.id!=old.File||!existing.ready||existing.fingerprint!=r.Sha256+":"+r.Length) {
      // The token is the same for each job, target, record and path, so repeated runs pass the
      // same token to Recover before downloading again.
      string token=Safety.TextHash(job.Id+target.Id+r.Id+publishedPath).Substring(0,32);
      var recovered=remote.Recover(token);
      if(recovered==null) {
       // A file already at the path is replaced only if the state lists it by id with a matching
       // fingerprint; otherwise the run stops.
       if(existing!=null&&!publication.Items.Any(x=>x.Path==publishedPath&&x.File==existing.id&&existing.fingerprint==x.Hash+":"+existing.size))throw new IOException("V cíli je jiný soubor. Nebyl přepsán: "+publishedPath);
       string temp=Path.Combine(store.Root,"queue",Guid.NewGuid().ToString("N")+".publication.tmp");
       try {
        // The download aborts once the Running setting turns false, and the temp file is deleted
        // in every outcome.
        api.Get(r.ObjectPath,temp,()=>!store.GetSettings().Running,null);
        if(Safety.Hash(temp)!=r.Sha256)throw new IOException("Kontrolní součet stažené zálohy nesouhlasí.");
        if(!store.GetSettings().Running)throw new OperationCanceledException();
        recovered=remote.Put(publishedPath,temp,r.Sha256,token,existing);
       } finally {
        if(File.Exists(temp))File.Delete(temp);
       }
      }
      // A fresh scan confirms that the uploaded or recovered id actually sits at the path before
      // the state is updated.
      var check=remote.Scan();CloudFile created;
      if(!check.TryGetValue(publishedPath,out created)||created.id!=recovered.id)throw new IOException("Publikovaná kopie byla přesunuta nebo odstraněna. Starší verze zůstávají.");
      if(!recovered.ready||recovered.fingerprint!=r.Sha256+":"+r.Length)throw new IOException("Cloud nepotvrdil aktuální kopii.");
      publication.Items.RemoveAll(x=>x.Path==publishedPath);
      publication.Items.Add(new BackupPublication{Record=r.Id,Path=publishedPath,File=recovered.id,Hash=r.Sha256});
      // State is saved after each published file, so a later failure keeps the record of files
      // already placed.
      Json.Atomic(state,publication);
      files[publishedPath]=recovered;
     }
    }
    // Records outside the window are only collected here; deletion waits until every group has
    // been published.
    orphaned.AddRange(group.Where(r=>!keep.Any(k=>k.Id==r.Id)));
   }
   // Published files that are no longer wanted are trashed only while their id and fingerprint
   // still match the state; an entry whose file is already gone is simply dropped.
   foreach(var old in publication.Items.Where(x=>!desired.Contains(x.Path)).ToList()) {
    CloudFile file;
    if(files.TryGetValue(old.Path,out file)) {
     if(file.id!=old.File||file.fingerprint!=old.Hash+":"+file.size)throw new IOException("Historie byla změněna mimo aplikaci; mazání zastaveno.");
     remote.Trash(file);
    }
    publication.Items.Remove(old);Json.Atomic(state,publication);
   }
   foreach(var old in orphaned) {
    if(!store.GetSettings().Running)throw new OperationCanceledException();
    var cloud=api.Api.Files();var folder=target.Root;CloudFile current=null;
    // The owner folder is versions/<job>/<PayloadId>/, or uses Id when PayloadId is empty.
    string owner="versions/"+job.Id+"/"+(string.IsNullOrEmpty(old.PayloadId)?old.Id:old.PayloadId)+"/";
    if(!old.ObjectPath.StartsWith(owner,StringComparison.Ordinal))throw new IOException("Nelze potvrdit vlastníka historické složky.");
    string payloadFolder=owner.TrimEnd('/');
    // Walks each segment from the target root and needs one matching non-external folder at each
    // level; SingleOrDefault throws when there are duplicates.
    foreach(string name in payloadFolder.Split('/')) {
     current=cloud.SingleOrDefault(f=>f.parent==folder&&f.name==name&&f.kind=="folder"&&!f.external);
     if(current==null)throw new IOException("Historická složka není dostupná.");
     folder=current.id;
    }
    var children=cloud.Where(f=>f.parent==current.id).ToList();var file=children.SingleOrDefault(f=>f.name==Path.GetFileName(old.ObjectPath)&&f.kind=="file");
    // Among untrashed items, the folder may hold only the version file and version.json; anything
    // else stops deletion.
    if(file==null||file.fingerprint!=old.Sha256+":"+old.Length||children.Any(f=>!f.trashed&&(f.kind!="file"||(f.id!=file.id&&f.name!="version.json"))))throw new IOException("Historická složka obsahuje jiná data; nebyla odstraněna.");
    // version.json must match the manifest encoded from this record, compared by text hash and
    // UTF-8 byte count.
    string manifest=Json.Encode(PortableVersion.From(old));string manifestFingerprint=Safety.TextHash(manifest)+":"+Encoding.UTF8.GetByteCount(manifest);
    if(children.Any(f=>!f.trashed&&f.name=="version.json"&&f.fingerprint!=manifestFingerprint))throw new IOException("Manifest historie byl změněn. Nic se nemaže.");
    foreach(var item in children.Where(f=>!f.trashed))api.Api.Mutate(item,"trash",new{revision=item.revision});
    // The record is retired before the folder is trashed, so a failed folder trash still leaves it
    // retired.
    old.Retired=true;store.Put(old);
    if(!current.trashed) {
     // A 409 status when trashing the folder is tolerated; other errors propagate.
     try{api.Api.Mutate(current,"trash",new{revision=current.revision});}
     catch(CloudException ex){if(ex.Status!=409)throw;}
    }
   }
   // Recomputed from the store instead of records because orphans were just retired, so an
   // unchanged next run matches and returns early.
   publication.Signature=Safety.TextHash(Json.Encode(store.Versions().Where(r=>r.JobId==job.Id&&r.Target.Id==target.Id&&r.Status=="Complete"&&!r.Retired).OrderBy(r=>r.Id).Select(r=>new{r.Id,r.Sha256}))+job.PreviousVersions);
   Json.Atomic(state,publication);
  }
 }
  /// <summary>
  /// Selected is set only when both filters pass; Error marks entries whose read failed, and Reason
  /// then carries the message.
  /// </summary>
  sealed class SelectionEntry {
   public string File,Relative,Reason;
   public bool Selected,Directory,Error;
   public long? Length;
   public DateTime? Modified;
  }
  static class BackupSelection {
   /// <summary>
   /// Problems with single items become error entries passed to visit. Only an invalid or missing
   /// source, or cancellation, throws.
   /// </summary>
   public static void Read(BackupJob job,Action<SelectionEntry> visit,Func<bool> cancelled) {
    if(string.IsNullOrWhiteSpace(job.Source)||!Path.IsPathRooted(job.Source))throw new IOException("Vyberte úplnou cestu zdroje.");
    string path=Path.GetFullPath(job.Source);Safety.NoReparseAncestors(path);
    if(job.Folder?!Directory.Exists(path):!File.Exists(path))throw new IOException("Zdroj není dostupný. Zkontrolujte cestu a přístupová práva.");
    if(!job.Folder){CheckCancelled(cancelled);FileEntry(job,path,Path.GetFileName(path),visit);return;}
    // Iterative depth-first walk over an explicit stack; unreadable folders are reported and
    // skipped.
    string root=Safety.Full(path);var pending=new Stack<string>();pending.Push(path);
    while(pending.Count>0) {
     CheckCancelled(cancelled);string folder=pending.Pop();
     try{Safety.NoReparseAncestors(folder);}
     catch(Exception ex){visit(new SelectionEntry{File=folder,Relative=folder==path?".":folder.Substring(root.Length),Directory=true,Error=true,Reason=ex.Message});continue;}
     IEnumerator<string> entries;
     try{entries=Directory.EnumerateFileSystemEntries(folder).GetEnumerator();}
     catch(Exception ex){visit(new SelectionEntry{File=folder,Relative=folder==path?".":folder.Substring(root.Length),Directory=true,Error=true,Reason="Nelze načíst složku: "+ex.Message});continue;}
     using(entries) {
      while(true) {
       // MoveNext is guarded on its own, so a failure partway through a folder keeps the entries
       // already visited.
       CheckCancelled(cancelled); bool readItem;try{readItem=entries.MoveNext();}
       catch(Exception ex){visit(new SelectionEntry{File=folder,Relative=folder==path?".":folder.Substring(root.Length),Directory=true,Error=true,Reason="Nelze dočíst složku: "+ex.Message});break;}
       if(!readItem)break;
       string item=entries.Current;string relative=item.Substring(root.Length).Replace('\\','/');
       FileAttributes attributes;try{attributes=File.GetAttributes(item);}
       catch(Exception ex){visit(new SelectionEntry{File=item,Relative=relative,Error=true,Reason=ex.Message});continue;}
       bool directory=(attributes&FileAttributes.Directory)!=0;
       // Reparse points are reported but never followed or selected.
       if((attributes&FileAttributes.ReparsePoint)!=0){visit(new SelectionEntry{File=item,Relative=relative,Directory=directory,Reason="Odkaz nebo cloudový zástupce – nezálohuje se"});continue;}
       if(!directory)FileEntry(job,item,relative,visit);
       else if(!job.Recursive)visit(new SelectionEntry{File=item,Relative=relative+"/",Directory=true,Reason="Podsložky jsou vypnuté (obsah neprocházen)"});
       else if(Engine.Matches(relative+"/",job.Exclude,false))visit(new SelectionEntry{File=item,Relative=relative+"/",Directory=true,Reason="Složka odpovídá filtru Vynechat (obsah neprocházen)"});
       else pending.Push(item);
      }
     }
    }
   }
   static void FileEntry(BackupJob job,string path,string relative,Action<SelectionEntry> visit) {
    var entry=new SelectionEntry{File=path,Relative=relative};
    try {
     Safety.NoReparseAncestors(path);var info=new FileInfo(path);if(!info.Exists)throw new IOException("Soubor během kontroly zmizel.");
     entry.Length=info.Length;entry.Modified=info.LastWriteTimeUtc;
     // Include is tested before Exclude, so an included file can still be excluded.
     if(!Engine.Matches(relative,job.Include,true))entry.Reason="Neodpovídá filtru Zahrnout";
     else if(Engine.Matches(relative,job.Exclude,false))entry.Reason="Odpovídá filtru Vynechat";
     else{entry.Selected=true;entry.Reason="Odpovídá výběru";}
    } catch(Exception ex){entry.Error=true;entry.Reason=ex.Message;}
    visit(entry);
   }
   static void CheckCancelled(Func<bool> cancelled) {
    if(cancelled())throw new OperationCanceledException();
   }
  }
}
