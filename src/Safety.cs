/*
 * Checks paths, file systems and the whole settings object before the program uses them. Full and
 * Within are the base for the containment checks, and NoReparseAncestors adds a check of every
 * ancestor for links or junctions. CombineSafe joins untrusted relative paths using both. Validate
 * runs its checks in order and throws at the first problem: global limits first, then web upload
 * roots, targets, sync rules and jobs. Sync rules and jobs are checked against the targets already
 * validated. The other helpers provide hashing, storage names, per-user secret protection and
 * owner-only folders.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.AccessControl; using System.Security.Cryptography; using System.Security.Principal; using System.Text; using System.Text.RegularExpressions;
namespace SelnoLia {
    public static class Safety {
        /// <summary>
        /// Every path ends in exactly one separator, so "C:\ab" becomes "C:\ab\" and does not count
        /// as inside "C:\a\".
        /// </summary>
        public static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar; }
        /// <summary>
        /// The check ignores case, and a path counts as within itself, so any two equal paths also
        /// count as overlapping.
        /// </summary>
        public static bool Within(string path, string root) { return Full(path).StartsWith(Full(root), StringComparison.OrdinalIgnoreCase); }
        public static bool Reparse(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        /// <summary>
        /// The check walks from the full path up to the volume root. Parts that do not exist are
        /// skipped, and the first link found throws an IOException. The loop ends when
        /// GetDirectoryName returns null or the same path.
        /// </summary>
        public static void NoReparseAncestors(string path) { var full = Path.GetFullPath(path); while (!string.IsNullOrEmpty(full)) { if ((Directory.Exists(full) || File.Exists(full)) && Reparse(full)) throw new IOException("Cesta obsahuje odkaz/junction: " + full); var parent = Path.GetDirectoryName(full); if (parent == full) break; full = parent; } }
        public static string CombineSafe(string root, string relative) {
            // The path is rejected if it holds a colon or starts with a slash. Any "..", "." or
            // empty segment also rejects it, so "a//b" and a trailing slash both fail.
            if (string.IsNullOrWhiteSpace(relative) || relative.Contains(":") || relative.StartsWith("/") || relative.StartsWith("\\") || relative.Split('/','\\').Any(x=>x==".."||x=="."||x.Length==0)) throw new InvalidDataException("Neplatná cesta verze.");
            var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The containment check runs on the resolved full path. Reparse points are checked
            // after it, so a link in the path still throws after the text check passes.
            if (!Within(path, root)) throw new InvalidDataException("Cesta míří mimo úložiště."); NoReparseAncestors(path); return path;
        }
        /// <summary>
        /// Gives the SHA-256 of the file contents as 64 lowercase hex characters. The file is read
        /// while others may still read it.
        /// </summary>
        public static string Hash(string path) { using (var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) using (var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// Names of up to 160 characters are kept. A 200-character name ending in ".txt" becomes
        /// 120 characters, a dash, 16 hash characters and ".txt", which is 141 characters. Each
        /// result then gets the "data-" prefix.
        /// </summary>
        public static string StorageName(string path) { var n=Path.GetFileName(path); return "data-"+ (n.Length<=160?n:n.Substring(0,120)+"-"+TextHash(n).Substring(0,16)+Path.GetExtension(n).Substring(0,Math.Min(20,Path.GetExtension(n).Length))); }
        public static string TextHash(string s) { using (var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// The data is bound to the current Windows user through DPAPI and stored as Base64.
        /// Unprotect returns an empty string for null or empty input.
        /// </summary>
        public static string Protect(string s) { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser)); }
        public static string Unprotect(string s) { return string.IsNullOrEmpty(s)?"":Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser)); }
        /// <summary>
        /// On Unix, mode 448 is octal 0700, so only the owner can read, write and enter the folder.
        /// On Windows, inherited rules are dropped and only the current user and LocalSystem get
        /// full control. Both rules apply to subfolders and files.
        /// </summary>
        public static void PrivateDirectory(string path) { Directory.CreateDirectory(path); if (Environment.OSVersion.Platform==PlatformID.Unix) { if (chmod(path, 448)!=0) throw new IOException("Nelze omezit přístup ke složce: " + path); return; } var sec=new DirectorySecurity(); sec.SetAccessRuleProtection(true,false); var flags=InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit; sec.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,FileSystemRights.FullControl,flags,PropagationFlags.None,AccessControlType.Allow)); sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),FileSystemRights.FullControl,flags,PropagationFlags.None,AccessControlType.Allow)); Directory.SetAccessControl(path,sec); }
        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)] static extern int chmod(string path, uint mode);
        /// <summary>
        /// A non-empty TargetIds list wins and is deduplicated. Otherwise the single TargetId is
        /// returned, even when it is null.
        /// </summary>
        public static List<string> TargetsFor(BackupJob j) { return j.TargetIds != null && j.TargetIds.Count>0 ? j.TargetIds.Distinct().ToList() : new List<string>{ j.TargetId }; }
        public static void Validate(Settings s, string dataRoot) {
            Guid _g;
            if (s==null || (s.Schema!=1 && s.Schema!=2) || s.Jobs==null || s.Targets==null || s.SyncRules==null) throw new InvalidDataException("Nepodporovaný formát nastavení.");
            // The settle time must be between 1 and 3600 seconds, and the queue limit at least 1
            // MB.
            if (s.SettleSeconds<1 || s.SettleSeconds>3600 || s.QueueLimitMB<1) throw new InvalidDataException("Neplatné čekání nebo limit fronty.");
            // A rate of 0 is accepted. Any other rate must lie between 1024 and 500,000,000.
            // Concurrent uploads must be between 1 and 10.
            if ((s.Appearance!="dark" && s.Appearance!="light") || s.ConcurrentUploads<1 || s.ConcurrentUploads>10 || (s.UploadRate!=0 && (s.UploadRate<1024 || s.UploadRate>500000000)) || (s.DownloadRate!=0 && (s.DownloadRate<1024 || s.DownloadRate>500000000))) throw new InvalidDataException("Neplatný vzhled nebo limity přenosů.");
            if (!Guid.TryParseExact(s.DeviceId,"N",out _g) || s.WebUploadRoots==null || s.WebUploadRoots.Count>100) throw new InvalidDataException("Neplatná registrace tohoto počítače.");
            if (s.CloudConnection!=null) { CloudClient.ValidateOrigin(s.CloudConnection.ServerUrl); if (string.IsNullOrEmpty(s.CloudConnection.ProtectedSession)) throw new InvalidDataException("Připojení účtu nemá potvrzené přihlášení."); }
            // Each web upload root must point to an existing target of kind "cloud" and have a
            // 32-character lowercase hex folder id. Its local folder must not contain the data
            // root or sit inside it.
            foreach (var root in s.WebUploadRoots) { if (root==null || !s.Targets.Any(t=>t.Id==root.TargetId && t.Kind=="cloud") || !Regex.IsMatch(root.CloudFolderId,"^[a-f0-9]{32}$") || !Path.IsPathRooted(root.LocalFolder) || Within(root.LocalFolder,dataRoot) || Within(dataRoot,root.LocalFolder)) throw new InvalidDataException("Neplatný zdroj webových uploadů."); NoReparseAncestors(root.LocalFolder); }
            if (s.Targets.Select(x=>x.Id).Distinct().Count()!=s.Targets.Count || s.Jobs.Select(x=>x.Id).Distinct().Count()!=s.Jobs.Count) throw new InvalidDataException("Duplicitní ID.");
            foreach (var d in s.Targets) {
                if (!Guid.TryParseExact(d.Id,"N",out _g)) throw new InvalidDataException("Neplatné ID cíle.");
                if (string.IsNullOrWhiteSpace(d.Name)) throw new InvalidDataException("Vyplňte název cíle.");
                // Cloud and shared targets both need a valid server origin and either a stored
                // session or a login password. Each kind also needs its own hex ids.
                if (d.Kind=="cloud" || d.Kind=="shared") { CloudClient.ValidateOrigin(d.ServerUrl); if (d.Kind=="cloud" && (!Regex.IsMatch(d.Root,"^[a-f0-9]{32}$") || string.IsNullOrWhiteSpace(d.CloudAccountId))) throw new InvalidDataException("Připojte účet a vyberte cílovou složku DravoNiau."); if (d.Kind=="shared" && (!Regex.IsMatch(d.SharedLinkId,"^[a-f0-9]{32}$") || !Regex.IsMatch(d.Root,"^[A-Za-z0-9_-]{10,4003}$"))) throw new InvalidDataException("Vyberte připojený sdílený odkaz a složku s právem zápisu."); if (string.IsNullOrEmpty(d.ProtectedSession) && string.IsNullOrEmpty(d.ProtectedLoginPassword)) throw new InvalidDataException("Nejdřív se přihlaste do DravoNiau."); continue; }
                if (d.Kind=="local") { if (!Path.IsPathRooted(d.Root)) throw new InvalidDataException("Cíl musí být úplná cesta."); if (Within(d.Root,dataRoot) || Within(dataRoot,d.Root)) throw new InvalidDataException("Cíl se nesmí překrývat s interními daty aplikace."); NoReparseAncestors(d.Root); continue; }
                // A named remote of two or more characters followed by a colon is required, for
                // example "onedrive:SelnoLia".
                if (d.Kind=="rclone") { if (!Regex.IsMatch(d.Root,"^[A-Za-z0-9_-]{2,}:")) throw new InvalidDataException("Zadejte pojmenovaný rclone cíl, např. onedrive:SelnoLia (název min. 2 znaky).");
                    if (d.Root.Contains("\\") || d.Root.Split('/').Any(x=>x==".."||x==".")) throw new InvalidDataException("V cestě rclone použijte / a vynechte ..");
                    if (!File.Exists(d.RcloneExe) || !File.Exists(d.ConfigFile)) throw new InvalidDataException("Chybí rclone.exe nebo šifrovaný konfigurační soubor.");
                    // The first line that is not blank and not a comment must be the marker rclone
                    // writes for an encrypted configuration.
                    if (File.ReadLines(d.ConfigFile).FirstOrDefault(l=>l.Trim().Length>0 && !l.StartsWith("#"))!="RCLONE_ENCRYPT_V0:") throw new InvalidDataException("Nejdřív zašifrujte rclone konfiguraci pomocí rclone config → s (Set configuration password).");
                    if (string.IsNullOrEmpty(d.ProtectedPassword)) throw new InvalidDataException("Vyplňte heslo šifrované rclone konfigurace.");
                    continue;
                } throw new InvalidDataException("Neznámý adaptér.");
            }
            if (s.SyncRules.Select(r=>r.Id).Distinct().Count()!=s.SyncRules.Count) throw new InvalidDataException("Duplicitní synchronizační pravidlo.");
            foreach (var r in s.SyncRules) {
                if (!Guid.TryParseExact(r.Id,"N",out _g) || string.IsNullOrWhiteSpace(r.Name) || !Path.IsPathRooted(r.LocalFolder) || r.IntervalSeconds<10 || r.TargetIds==null || r.TargetIds.Count<1 || r.TargetIds.Count>32 || r.TargetIds.Distinct().Count()!=r.TargetIds.Count) throw new InvalidDataException("Vyplňte synchronizační složku a cíle; interval musí být alespoň 10 s.");
                if ((r.Materialization!="full" && r.Materialization!="on-demand")) throw new InvalidDataException("Neznámý způsob ukládání místních souborů.");
                if (r.Materialization=="on-demand" && r.TargetIds.Count!=1) throw new InvalidDataException("Jeden virtuální kořen patří jednomu účtu a cloudové složce. Pro další účet přidejte další pravidlo.");
                if (Within(r.LocalFolder,dataRoot) || Within(dataRoot,r.LocalFolder)) throw new InvalidDataException("Synchronizace se nesmí překrývat s profilem aplikace.");
                // For an on-demand folder that already exists and is registered, the folder itself
                // is skipped and only its ancestors are checked for links. Overlap between any two
                // rules is rejected in both directions.
                if (r.Materialization=="on-demand" && Directory.Exists(r.LocalFolder) && CloudFilesNative.Registered(r.LocalFolder,r.Id)) NoReparseAncestors(Path.GetDirectoryName(r.LocalFolder)); else NoReparseAncestors(r.LocalFolder); if (s.SyncRules.Any(other=>other.Id!=r.Id && (Within(other.LocalFolder,r.LocalFolder)||Within(r.LocalFolder,other.LocalFolder)))) throw new InvalidDataException("Synchronizované místní složky se nesmějí překrývat.");
                foreach (var local in s.Targets.Where(t=>t.Kind=="local")) if (Within(r.LocalFolder,local.Root)||Within(local.Root,r.LocalFolder)) throw new InvalidDataException("Synchronizace se nesmí překrývat s místním zálohovacím cílem.");
                // Each sync target must be a cloud target that no backup job and no other sync
                // rule uses, so each cloud folder serves one role only.
                foreach (var id in r.TargetIds) { var t=s.Targets.SingleOrDefault(x=>x.Id==id); if (t==null || t.Kind!="cloud") throw new InvalidDataException("Obousměrná synchronizace nyní podporuje spravované složky DravoNiau. Sdílené odkazy slouží jako zálohovací cíle."); if (s.Jobs.Any(j=>TargetsFor(j).Contains(id))) throw new InvalidDataException("Zálohovací historie a synchronizace potřebují oddělené cílové složky."); if (s.SyncRules.Where(x=>x.Id!=r.Id).Any(x=>x.TargetIds.Contains(id))) throw new InvalidDataException("Cloudový cíl už používá jiné synchronizační pravidlo."); }
            }
            foreach (var j in s.Jobs) {
                if (!Guid.TryParseExact(j.Id,"N",out _g)) throw new InvalidDataException("Neplatné ID úlohy.");
                if (string.IsNullOrWhiteSpace(j.Name) || !Path.IsPathRooted(j.Source)) throw new InvalidDataException("Vyplňte název a úplnou cestu zdroje.");
                // TargetsFor supplies the list here, so a job with no TargetIds and a null
                // TargetId fails the existence check.
                if (TargetsFor(j).Count>32 || TargetsFor(j).Any(id=>!s.Targets.Any(t=>t.Id==id))) throw new InvalidDataException("Každá úloha potřebuje platné cíle (nejvýše 32).");
                if (j.Mode!="watch" && j.Mode!="interval") throw new InvalidDataException("Neplatný režim.");
                if (j.IntervalSeconds<10) throw new InvalidDataException("Interval musí být alespoň 10 sekund.");
                // Because && binds tighter than ||, a source inside the data root is always
                // rejected. The data root inside the source is rejected only for folder jobs.
                if (Within(j.Source,dataRoot) || j.Folder && Within(dataRoot,j.Source)) throw new InvalidDataException("Zdroj se nesmí překrývat s interními daty aplikace.");
                NoReparseAncestors(j.Source);
                // A source is compared with every local target, including those of other jobs. The
                // containment test again counts only in the other direction when the job is a
                // folder.
                foreach (var local in s.Targets.Where(t=>t.Kind=="local")) if (Within(j.Source,local.Root) || j.Folder && Within(local.Root,j.Source)) throw new InvalidDataException("Zdroj a zálohovací cíl se nesmí překrývat (ani u jiné úlohy).");
            }
        }
    }
}
