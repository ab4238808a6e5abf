/*
 * Imports version manifests from a destination's versions folder into a store, and checks
 * downloaded files against their expected size and hash. Local walks the folder tree with an
 * explicit stack and skips reparse-point children. In each folder it reads version.json, validates
 * the manifest's fields, and confirms that the object it names sits in that same folder and
 * matches the recorded length and SHA-256. It then records the version as complete.
 * VerifiedDownloads checks a downloaded file's length against the cloud size, and also checks
 * "hash:size" when the cloud fingerprint carries a full hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SelnoLia {
 public static class CatalogImport {
  /// <summary>
  /// Returns how many versions were newly put into the store. Ids already in the store, or added
  /// earlier in the same walk, are skipped, so running the import again adds nothing twice. A
  /// missing versions folder throws before any work is done.
  /// </summary>
  public static int Local(Store store,Destination target){string root=Safety.CombineSafe(target.Root,"versions");if(!Directory.Exists(root))throw new IOException("V cíli chybí složka versions.");var known=new HashSet<string>(store.Versions().Select(x=>x.Id));int imported=0;var pending=new Stack<string>();pending.Push(root);
   // Any failure aborts the whole walk with an exception: a manifest over 1 MiB, a failed field
   // check, an object path outside its own folder, or a size or hash mismatch. Versions put before
   // that point are not undone here. Validation runs before the known-Id check, so an invalid
   // manifest throws even when its Id is already imported.
   while(pending.Count>0){string folder=pending.Pop();Safety.NoReparseAncestors(folder);foreach(string child in Directory.GetDirectories(folder))if(!Safety.Reparse(child))pending.Push(child);string file=Path.Combine(folder,"version.json");if(!File.Exists(file))continue;Safety.NoReparseAncestors(file);if(new FileInfo(file).Length>1048576)throw new InvalidDataException("Příliš velký manifest: "+file);var version=Json.Decode<PortableVersion>(File.ReadAllText(file));Guid id,job;if(version==null||version.Schema!=1||!Guid.TryParseExact(version.Id,"N",out id)||!Guid.TryParseExact(version.JobId,"N",out job)||version.Sha256==null||!Regex.IsMatch(version.Sha256,"^[0-9a-f]{64}$")||version.Length<0||version.SourceWriteTicks<0||version.SourceWriteTicks>DateTime.MaxValue.Ticks||string.IsNullOrEmpty(version.RelativePath))throw new InvalidDataException("Neplatný manifest: "+file);if(known.Contains(version.Id))continue;string copy=Safety.CombineSafe(target.Root,version.ObjectPath);if(!version.ObjectPath.StartsWith("versions/",StringComparison.Ordinal)||!string.Equals(Path.GetDirectoryName(copy),folder,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Manifest odkazuje mimo svoji složku: "+file);if(new FileInfo(copy).Length!=version.Length||Safety.Hash(copy)!=version.Sha256)throw new InvalidDataException("Poškozená verze: "+copy);store.Put(new VersionRecord{Id=version.Id,JobId=version.JobId,JobName=version.JobName,Source="(import)",RelativePath=version.RelativePath,CapturedUtc=version.CapturedUtc,SourceWriteTicks=version.SourceWriteTicks,Length=version.Length,Sha256=version.Sha256,ObjectPath=version.ObjectPath,Target=Store.LocationOnly(target),Status="Complete"});known.Add(version.Id);imported++;}return imported;}
 }
 public sealed class DownloadCheckpoint{public string FileId;public string Revision;public string Etag;public long Size;public int ChunkSize;public bool Complete;public string Hash="";public System.Collections.Generic.List<string> Parts=new System.Collections.Generic.List<string>();}
 public sealed class DownloadManifest{public string etag;public long size;public int chunkSize;public bool verified;}
 public sealed class VerifiedDownloads {
  /// <summary>
  /// Formats the SHA-256 digest as 64 lowercase hex characters with the dashes removed.
  /// </summary>
  public static string Hash(byte[] bytes){using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// A null fingerprint is treated as empty and fails. A full fingerprint is 64 lowercase hex
  /// digits, a colon and a decimal size, such as a digest followed by ":1024".
  /// </summary>
  public static bool FullFingerprint(CloudFile file){return System.Text.RegularExpressions.Regex.IsMatch(file.fingerprint??"","^[a-f0-9]{64}:[0-9]+$");}
  /// <summary>
  /// Length is checked first. When the fingerprint is not full, only the size is compared.
  /// </summary>
  public static void Verify(string path,CloudFile file){if(new FileInfo(path).Length!=file.size)throw new IOException("Stažený soubor nemá správnou délku.");if(FullFingerprint(file)&&(Safety.Hash(path)+":"+file.size)!=file.fingerprint)throw new IOException("Kontrolní součet celého souboru nesouhlasí. Soubor zůstává jen v cloudu.");}
 }
}
