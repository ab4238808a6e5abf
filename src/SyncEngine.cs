/*
 * Connects a local folder to the Windows Cloud Files API as an on-demand sync root, keeping a JSON
 * manifest that maps opaque tokens, stored as placeholder identities, to remote file versions. The
 * sync engine calls Pull, CreateFolder, Baseline, Hash, Confirmed and Remove to create, update,
 * fingerprint and delete placeholders. Windows calls OnFetch, OnCancel and OnRename on its own
 * threads. Fetch requests go into a shared request table and are hydrated on the thread pool:
 * Acquire downloads and verifies the file into a per-token cache folder, then Hydrate rehashes it
 * and streams it to Windows in chunks. The manifest is read and changed only under gate and is
 * saved after each change.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SelnoLia
{
    /// <summary>
    /// Owns one sync-root connection for one rule. Construction registers and connects the root.
    /// Dispose or DetachKeepingFiles ends it.
    /// </summary>
    public sealed class OnDemandFiles : IVirtualSync, IDisposable
    {
        /// <summary>
        /// Guards the manifest and its saves. It is separate from the store-wide cache gate taken
        /// in Acquire.
        /// </summary>
        readonly object gate = new object();
        readonly Store store;
        readonly SyncRule rule;
        readonly Destination location;
        readonly string manifestPath;
        readonly string cache;
        /// <summary>
        /// Versions is keyed by token, and each token is also the identity written into a
        /// placeholder.
        /// </summary>
        readonly VirtualManifest manifest;
        /// <summary>
        /// Per-token lock objects, created on first use. Acquire and CollectCache share them, so a
        /// cache folder is not deleted while it is being filled.
        /// </summary>
        readonly ConcurrentDictionary<string, object> fileLocks = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// In-flight fetches keyed "transfer:request". OnCancel finds work here, and TryAdd drops a
        /// repeated fetch for the same key.
        /// </summary>
        readonly ConcurrentDictionary<string, Request> requests = new ConcurrentDictionary<string, Request>();
        readonly Func<ISyncRemote> remote;
        /// <summary>
        /// Arguments are the remote file, its cache directory, a cancel check and a progress
        /// callback. The result is the path of the downloaded file.
        /// </summary>
        readonly Func<CloudFile, string, Func<bool>, Action<long,long>, string> acquire;
        /// <summary>
        /// These delegates stay in fields because native code holds function pointers to them.
        /// Dispose also keeps them alive up to the disconnect.
        /// </summary>
        CloudFilesNative.Callback fetch, cancel, rename;
        CloudFilesNative.CallbackRegistration[] callbacks;
        /// <summary>
        /// Set by CfConnectSyncRoot and reset to zero by Dispose. Callbacks carrying any other
        /// value are rejected.
        /// </summary>
        long connection;
        /// <summary>
        /// Counts hydrations queued but not yet finished. CollectCache does nothing while it is
        /// above zero.
        /// </summary>
        int activeRequests;
        volatile bool stopped;
        public readonly ConcurrentDictionary<string, HydrationActivity> Activity = new ConcurrentDictionary<string, HydrationActivity>();
        /// <summary>
        /// One native callback. It holds a copy of the callback info, the manifest version, the
        /// byte range, and a progress value read by the keep-alive timer. Canceled is set by
        /// OnCancel or Dispose.
        /// </summary>
        sealed class Request { public CloudFilesNative.CallbackInfo Native; public VirtualVersion Version; public string Key, Path; public long Offset, Length, Progress; public volatile bool Canceled; }
        public OnDemandFiles(Store s, SyncRule sync, Destination target, Func<ISyncRemote> source = null, Func<CloudFile, string, Func<bool>, Action<long,long>, string> downloader = null)
        {
            // The rule is cloned, so later changes to the caller's object do not affect this
            // instance.
            store = s; rule = Json.Clone(sync); location = Store.LocationOnly(target);
            remote = source ?? new Func<ISyncRemote>(() => new ManagedSyncRemote(store.Resolve(location)));
            acquire = downloader ?? new Func<CloudFile, string, Func<bool>, Action<long,long>, string>((file, directory, stop, progress) => new CloudClient(store.Resolve(location)).DownloadVerified(file, directory, stop, progress));
            string folder = Path.Combine(store.Root, "virtual", rule.Id); Safety.PrivateDirectory(folder);
            manifestPath = Path.Combine(folder, "manifest.json"); cache = Path.Combine(folder, "cache"); Directory.CreateDirectory(cache);
            // Loads the saved manifest, or starts a new one that records this rule's folder and
            // the target's server, account and root.
            manifest = File.Exists(manifestPath) ? Json.Decode<VirtualManifest>(File.ReadAllText(manifestPath)) : new VirtualManifest { RuleId = rule.Id, LocalRoot = rule.LocalFolder, TargetId = target.Id, Server = target.ServerUrl, Account = target.CloudAccountId, RemoteRoot = target.Root };
            // A saved manifest bound to another target or folder stops construction, so
            // placeholders are never served from a different remote root. Files on disk are left
            // untouched.
            if (manifest == null || manifest.Schema != 1 || manifest.Versions == null || manifest.RuleId != rule.Id || manifest.LocalRoot != rule.LocalFolder || manifest.TargetId != target.Id || manifest.Server != target.ServerUrl || manifest.Account != target.CloudAccountId || manifest.RemoteRoot != target.Root) throw new IOException("Původní cloudový kořen má jiné umístění. Jeho soubory zůstaly zachované.");
            // Each entry must have a key that passes CloudClient.Id, a token equal to its key, and
            // a file. A damaged catalogue fails here, before any connection is made.
            foreach (KeyValuePair<string, VirtualVersion> p in manifest.Versions) { CloudClient.Id(p.Key); if (p.Value == null || p.Value.Token != p.Key || p.Value.File == null) throw new IOException("Poškozený katalog souborů na vyžádání."); }
            // Writes the manifest back, so a new manifest exists on disk before the root is
            // registered.
            Save();
            CloudFilesNative.Register(rule.LocalFolder, rule.Id, rule.Name, typeof(OnDemandFiles).Assembly.Location);
            fetch = OnFetch; cancel = OnCancel; rename = OnRename;
            // Each delegate is paired with its callback type code, and the final entry with Type
            // -1 ends the table.
            callbacks = new CloudFilesNative.CallbackRegistration[] { new CloudFilesNative.CallbackRegistration { Type = 0, Callback = Marshal.GetFunctionPointerForDelegate(fetch) }, new CloudFilesNative.CallbackRegistration { Type = 2, Callback = Marshal.GetFunctionPointerForDelegate(cancel) }, new CloudFilesNative.CallbackRegistration { Type = 11, Callback = Marshal.GetFunctionPointerForDelegate(rename) }, new CloudFilesNative.CallbackRegistration { Type = -1 } };
            // The connection key returned here is what Capture and FailCallback compare incoming
            // callbacks against.
            CloudFilesNative.Check(CloudFilesNative.CfConnectSyncRoot(rule.LocalFolder, callbacks, IntPtr.Zero, 4, out connection), "Nelze připojit poskytovatele souborů na vyžádání");
        }
        /// <summary>
        /// Monitor locks are re-entrant, so callers already holding gate (Remember, Confirmed,
        /// Hydrate) can save.
        /// </summary>
        void Save() { lock (gate) Json.Atomic(manifestPath, manifest); }
        /// <summary>
        /// Returns a clone, so callers cannot change the manifest outside the lock. An unknown
        /// token throws, which is how placeholders not listed in this manifest are rejected.
        /// </summary>
        VirtualVersion Version(string token) { lock (gate) { VirtualVersion v; if (!manifest.Versions.TryGetValue(token, out v)) throw new IOException("Soubor nepatří tomuto cloudovému kořeni."); return Json.Clone(v);} }
        /// <summary>
        /// Reuses the token when path, file id and revision all match. Otherwise it adds a new GUID
        /// token and saves. Pulling the same revision to the same path twice gives one token; a new
        /// revision gets a new token, and the old entry remains.
        /// </summary>
        VirtualVersion Remember(string path, CloudFile file) { lock (gate) { VirtualVersion exact = manifest.Versions.Values.FirstOrDefault(v => v.Path == path && v.File.id == file.id && v.File.revision == file.revision); if (exact != null) return Json.Clone(exact); VirtualVersion v = new VirtualVersion { Token = Guid.NewGuid().ToString("N"), Path = path, File = Json.Clone(file) }; manifest.Versions.Add(v.Token, v); Save(); return Json.Clone(v); } }
        /// <summary>
        /// Turns an absolute path inside the root into the text after the root's full path, with
        /// backslashes changed to forward slashes.
        /// </summary>
        string Relative(string full)
        {
            string child = Path.GetFullPath(full);
            // The root itself is rejected, not only paths outside it.
            if (!Safety.Within(child, rule.LocalFolder) || String.Equals(Safety.Full(child), Safety.Full(rule.LocalFolder), StringComparison.OrdinalIgnoreCase)) throw new IOException("Cesta míří mimo cloudový kořen.");
            return child.Substring(Safety.Full(rule.LocalFolder).Length).Replace('\\', '/');
        }
        public void VerifyRoot()
        {
            // Checks the root's parent path with Safety.NoReparseAncestors, then checks that the
            // folder is still registered under this rule's id.
            Safety.NoReparseAncestors(Path.GetDirectoryName(Path.GetFullPath(rule.LocalFolder)));
            if (!CloudFilesNative.Registered(rule.LocalFolder, rule.Id)) throw new IOException("Cloudový kořen ztratil svoji registraci. Obsah zůstává zachovaný.");
        }
        public string PathFor(string relative)
        {
            // Rejects empty text, colons, rooted paths, "." and ".." segments, and empty segments,
            // so "a//b" and a trailing slash both fail.
            if (String.IsNullOrWhiteSpace(relative) || relative.IndexOf(':') >= 0 || relative.StartsWith("/") || relative.StartsWith("\\") || relative.Split('/','\\').Any(x => x == ".." || x == "." || x.Length == 0)) throw new IOException("Neplatná cesta cloudového souboru.");
            string full = Path.GetFullPath(Path.Combine(rule.LocalFolder, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!Safety.Within(full, rule.LocalFolder)) throw new IOException("Cesta míří mimo cloudový kořen.");
            string current = rule.LocalFolder;
            // Walks each existing segment. A placeholder whose identity is missing from the
            // manifest makes Version throw, so paths through foreign placeholders are refused.
            foreach (string part in relative.Split('/','\\')) { current = Path.Combine(current, part); if (File.Exists(current) || Directory.Exists(current)) { CloudFilesNative.State state = CloudFilesNative.Inspect(current); if (state.Placeholder) Version(state.Identity); } }
            return full;
        }
        public Dictionary<string, string> Scan()
        {
            // Walks the tree with an explicit stack and returns relative paths mapped to "folder"
            // or "file". The dictionary ignores case.
            VerifyRoot(); Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); Stack<string> stack = new Stack<string>(); stack.Push(rule.LocalFolder);
            while (stack.Count > 0)
            {
                string folder = stack.Pop();
                foreach (string child in Directory.GetFileSystemEntries(folder))
                {
                    // Entries with the ".talnorex-" prefix are skipped, including the recovery
                    // folders that Remove creates. Every other name must pass ValidateName.
                    string name = Path.GetFileName(child); if (name.StartsWith(".talnorex-", StringComparison.OrdinalIgnoreCase)) continue; ManagedSyncRemote.ValidateName(name); CloudFilesNative.State state = CloudFilesNative.Inspect(child); string relative = Relative(child);
                    if (state.Placeholder)
                    {
                        VirtualVersion version = Version(state.Identity);
                        // A partial file placeholder whose current path differs from its recorded
                        // path has its content acquired into the cache.
                        if (!state.Folder && state.Partial && !String.Equals(version.Path, relative, StringComparison.OrdinalIgnoreCase)) Acquire(version, () => stopped, null);
                    }
                    // Two entries whose names differ only by case map to one key, and the scan
                    // fails.
                    if (result.ContainsKey(relative)) throw new IOException("Nejednoznačné názvy souborů.");
                    result.Add(relative, state.Folder ? "folder" : "file"); if (state.Folder) stack.Push(child);
                }
            }
            return result;
        }
        public void Baseline(SyncEntry entry, string full)
        {
            CloudFilesNative.State state = CloudFilesNative.Inspect(full); if (!state.Placeholder) return; VirtualVersion version = Version(state.Identity);
            // Fills the entry only when it has no remote id yet and the recorded path matches.
            // Files get "cf:" plus the token as their local hash; folders get an empty hash.
            if (String.IsNullOrEmpty(entry.RemoteId) && String.Equals(version.Path, entry.Path, StringComparison.OrdinalIgnoreCase)) { entry.RemoteId = version.File.id; entry.RemoteRevision = version.File.revision; entry.Kind = version.File.kind; entry.LocalHash = state.Folder ? "" : "cf:" + version.Token; }
        }
        public string Hash(string full, SyncEntry entry, Func<string> ordinaryHash)
        {
            CloudFilesNative.State state = CloudFilesNative.Inspect(full);
            // An in-sync placeholder whose id, revision and path match the entry keeps its stored
            // hash without calling ordinaryHash. All other cases are hashed normally.
            if (state.Placeholder) { VirtualVersion version = Version(state.Identity); if (state.InSync && version.File.id == entry.RemoteId && version.File.revision == entry.RemoteRevision && String.Equals(version.Path, entry.Path, StringComparison.OrdinalIgnoreCase)) return entry.LocalHash; }
            return ordinaryHash();
        }
        /// <summary>
        /// Treats modified as Unix seconds in UTC, so 60 gives one minute after the epoch. Zero or
        /// negative values fall back to the current time.
        /// </summary>
        static DateTime Modified(CloudFile file) { return file.modified > 0 ? new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(file.modified) : DateTime.UtcNow; }
        /// <summary>
        /// Folder placeholders are created with size zero and the folder flag set.
        /// </summary>
        public void CreateFolder(string full, CloudFile file) { VirtualVersion version = Remember(Relative(full), file); CloudFilesNative.Create(Path.GetDirectoryName(full), Path.GetFileName(full), version.Token, 0, true, Modified(file)); }
        public string Pull(ISyncRemote source, CloudFile file, string full, string expected)
        {
            // Remember runs before PathFor, so the token exists before the path's placeholders are
            // checked.
            string path = Relative(full); VirtualVersion version = Remember(path, file); PathFor(path);
            // A missing file becomes a dehydrated placeholder with the remote size. No data is
            // downloaded, and its hash is "cf:" plus the token.
            if (!File.Exists(full)) { CloudFilesNative.Create(Path.GetDirectoryName(full), Path.GetFileName(full), version.Token, file.size, false, Modified(file)); return "cf:" + version.Token; }
            // Only an in-sync placeholder may be replaced. A plain file or a changed placeholder
            // throws, keeping the local data.
            CloudFilesNative.State state = CloudFilesNative.Inspect(full); if (!state.Placeholder || !state.InSync) throw new IOException("Místní soubor byl upravený; novější data zůstala zachovaná.");
            // For pin state 1, the new content is acquired into the cache before the placeholder
            // is updated, and the pin is set again after the update.
            bool pinned = state.Pin == 1; if (pinned) Acquire(version, () => stopped, null);
            CloudFilesNative.Update(full, version.Token, file.size, Modified(file), true); if (pinned) CloudFilesNative.Pin(full);
            return "cf:" + version.Token;
        }
        public void Confirmed(SyncEntry entry, CloudFile file, string full)
        {
            // Acts only when the file exists and the local hash is 64 lowercase hex characters,
            // the form Hydrate writes for SHA-256.
            if (!File.Exists(full) || !Regex.IsMatch(entry.LocalHash ?? "", "^[a-f0-9]{64}$")) return; VirtualVersion version = Remember(Relative(full), file);
            // The manifest records the verified hash only when MarkVerified reports success.
            if (CloudFilesNative.MarkVerified(full, version.Token, entry.LocalHash)) lock (gate) { manifest.Versions[version.Token].VerifiedHash = entry.LocalHash; Save(); }
        }
        public void Remove(string full, string expected)
        {
            // Only an in-sync placeholder can be removed. Pending local changes make this throw.
            CloudFilesNative.State state = CloudFilesNative.Inspect(full); if (!state.Placeholder || !state.InSync) throw new IOException("Místní změna čeká na odeslání; soubor nelze odstranit."); VirtualVersion version = Version(state.Identity);
            // Each removal gets a fresh folder under the skipped ".talnorex-" prefix to receive
            // recovered content.
            string recovery = PathFor(".talnorex-recovery/" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(recovery);
            // With no stored hash, a full fingerprint supplies one from its part before the colon,
            // the "hash:length" form checked in Hydrate; "ab12:5" gives "ab12".
            string verified = version.VerifiedHash; if (String.IsNullOrEmpty(verified) && VerifiedDownloads.FullFingerprint(version.File)) verified = version.File.fingerprint.Split(':')[0];
            CloudFilesNative.RemoveUnchanged(full, version.Token, verified, Path.Combine(recovery, Safety.StorageName(full)));
        }
        string Acquire(VirtualVersion version, Func<bool> canceled, Action<long,long> progress)
        {
            // Locks the token first, then the store-wide cache gate. Every caller takes them in
            // this order, and each download for a token runs one at a time.
            object fileLock = fileLocks.GetOrAdd(version.Token, _ => new object());
            lock (fileLock) lock (store.VirtualCacheGate) {
                if (canceled()) throw new OperationCanceledException();
                // A single file larger than the queue limit is refused outright.
                if (version.File.size > store.GetSettings().QueueLimitMB * 1024L * 1024L) throw new IOException("Soubor přesahuje nastavený limit místní pracovní fronty. Zvyšte limit v nastavení.");
                string partialRoot = Path.Combine(store.Root, "virtual"); string cacheDirectory = Path.Combine(cache, version.Token);
                // Sums .bin files under the store's virtual folder, leaving out this token's own
                // cache folder, and adds the store's queued bytes.
                long partial = Directory.GetFiles(partialRoot, "*.bin", SearchOption.AllDirectories).Where(p => !Safety.Within(p, cacheDirectory)).Sum(p => new FileInfo(p).Length) + store.QueuedBytes();
                // With a 100 MB limit, 70 MB already used and a 40 MB file, 70 exceeds 60 and the
                // call throws.
                if (partial > store.GetSettings().QueueLimitMB * 1024L * 1024L - version.File.size) throw new IOException("Pracovní fronta je plná. Ověřené části zůstaly zachované; stahování lze zopakovat po uvolnění místa.");
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(cache));
                // Requires the file size plus 16 MiB of free space on the cache drive.
                if (drive.AvailableFreeSpace < version.File.size + 16 * 1024 * 1024) throw new IOException("Na disku není dost místa pro bezpečné ověření celého souboru.");
                string result = acquire(version.File, cacheDirectory, canceled, progress);
                VerifiedDownloads.Verify(result, version.File); return result;
            }
        }
        Request Capture(IntPtr pointer, IntPtr parameters, bool data = true)
        {
            // Runs on a Windows callback thread and reads the native callback info structure.
            CloudFilesNative.CallbackInfo info = (CloudFilesNative.CallbackInfo)Marshal.PtrToStructure(pointer, typeof(CloudFilesNative.CallbackInfo));
            // A zero connection after Dispose fails this check as well. Identity lengths outside 1
            // to 4096 bytes are refused before copying.
            if (info.Connection != connection || info.IdentityLength < 1 || info.IdentityLength > 4096) throw new IOException("Neplatná žádost Windows o data.");
            byte[] raw = new byte[checked((int)info.IdentityLength)]; Marshal.Copy(info.Identity, raw, 0, raw.Length);
            VirtualVersion version = Version(Encoding.UTF8.GetString(raw));
            // The identity bytes are decoded as UTF-8 and looked up as a token. Offset and length
            // are read from the parameter block only for data requests.
            return new Request { Native = info, Version = version, Key = info.Transfer + ":" + info.Request, Path = version.Path, Offset = data ? Marshal.ReadInt64(parameters, 16) : 0, Length = data ? Marshal.ReadInt64(parameters, 24) : 0 };
        }
        void OnFetch(IntPtr info, IntPtr parameters)
        {
            Request request = null;
            try {
                // The placeholder must be a file whose manifest size equals the size Windows
                // reports.
                request = Capture(info, parameters); if (request.Version.File.kind != "file" || request.Version.File.size != request.Native.FileSize) throw new IOException("Placeholder patří jiné velikosti souboru.");
                // A duplicate key returns without completing anything, leaving the first request
                // to answer.
                if (!requests.TryAdd(request.Key, request)) return;
                // The counter is raised before queuing, so CollectCache sees the work before it
                // starts.
                Interlocked.Increment(ref activeRequests);
                ThreadPool.QueueUserWorkItem(_ => Hydrate(request));
            } catch (Exception error) { if (request != null) FinishError(request, error); else FailCallback(info, parameters, 0, error); }
        }
        void FailCallback(IntPtr info, IntPtr parameters, int type, Exception error) {
            // Used when no Request could be built. If the connection still matches, it completes
            // the range with a failure status and logs. Every exception is swallowed.
            try { CloudFilesNative.CallbackInfo native = (CloudFilesNative.CallbackInfo)Marshal.PtrToStructure(info, typeof(CloudFilesNative.CallbackInfo)); if (native.Connection == connection) { Request failed = new Request { Native = native, Path = "Neplatná cloudová identita", Offset = type == 0 ? Marshal.ReadInt64(parameters, 16) : 0, Length = type == 0 ? Marshal.ReadInt64(parameters, 24) : 0, Key = native.Transfer + ":" + native.Request }; Complete(failed, type, unchecked((int)0xC000CF11), IntPtr.Zero, failed.Offset, failed.Length); store.Log("Cloudová operace byla bezpečně odmítnuta: " + error.Message); } } catch (Exception) { }
        }
        void OnCancel(IntPtr info, IntPtr parameters)
        {
            // Marks the request canceled, so Hydrate's loops stop, and completes it at once with a
            // cancel status. Unknown keys are ignored.
            try { CloudFilesNative.CallbackInfo native = (CloudFilesNative.CallbackInfo)Marshal.PtrToStructure(info, typeof(CloudFilesNative.CallbackInfo)); Request request; if (requests.TryGetValue(native.Transfer + ":" + native.Request, out request)) { request.Canceled = true; Complete(request, 0, unchecked((int)0xC000CF1B), IntPtr.Zero, 0, 0); } } catch (Exception) { }
        }
        void Hydrate(Request work)
        {
            // Registers a store activity ticket for this token and path, and publishes a
            // HydrationActivity under the token.
            ActivityTicket ticket = store.Activity.Begin("hydrate:" + rule.Id + ":" + work.Version.Token, work.Path, "download", TransferJournal.DestinationName(location), work.Version.File.size, "Stahuji a ověřuji soubor na vyžádání", "hydrate", rule.Id + ":" + Safety.TextHash(work.Path.ToUpperInvariant()));
            HydrationActivity item = new HydrationActivity { Path = work.Path, State = "Stahuji a ověřuji", Total = work.Version.File.size };
            Activity[work.Version.Token] = item;
            // Keeps at most ten finished entries, whichever ten enumeration yields first.
            foreach (KeyValuePair<string,HydrationActivity> old in Activity.Where(a => a.Value.Finished).Skip(10).ToArray()) { HydrationActivity ignored; Activity.TryRemove(old.Key, out ignored); }
            // Reports the last known progress to Windows every ten seconds until disposed, and
            // ignores errors.
            Timer keepAlive = new Timer(_ => { try { CloudFilesNative.CfReportProviderProgress(work.Native.Connection, work.Native.Transfer, work.Version.File.size, Interlocked.Read(ref work.Progress)); } catch (Exception) { } }, null, 0, 10000);
            try {
            try {
            // Progress updates the ticket, the request value the timer reads, the activity item
            // and Windows.
            string local = Acquire(work.Version, () => stopped || work.Canceled, (done, total) => { ticket.Progress(done, total); Interlocked.Exchange(ref work.Progress, done); item.Done = done; CloudFilesNative.CfReportProviderProgress(work.Native.Connection, work.Native.Transfer, total, done); });
            ticket.Phase("Ověřuji a zpřístupňuji data ve Windows"); using (FileStream stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read)) using (SHA256 sha = SHA256.Create()) {
                string verified = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                // The file is rehashed after Acquire. Its length must match, and a full
                // fingerprint must equal "hash:length", so a 5-byte file hashing to h needs "h:5".
                if (stream.Length != work.Version.File.size || (VerifiedDownloads.FullFingerprint(work.Version.File) && verified + ":" + stream.Length != work.Version.File.fingerprint)) throw new IOException("Obsah neprošel kontrolou před zpřístupněním.");
                // The hash is stored before any data reaches Windows.
                lock (gate) { manifest.Versions[work.Version.Token].VerifiedHash = verified; Save(); }
                stream.Position = 0; byte[] buffer = new byte[1024*1024]; long offset = 0; int read; item.State = "Zpřístupňuji ověřená data";
                // A 2.5 MiB file goes out at offsets 0, 1 MiB and 2 MiB with lengths 1, 1 and 0.5
                // MiB. The request is removed just before the last chunk. The buffer is pinned
                // only during each CfExecute.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { if (stopped || work.Canceled) throw new OperationCanceledException(); GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned); try { if (offset + read == stream.Length) RemoveRequest(work); Complete(work, 0, 0, pin.AddrOfPinnedObject(), offset, read); } finally { pin.Free(); } offset += read; }
            }
            item.State = "Dostupné v počítači"; item.Done = item.Total; item.Finished = true; ticket.Complete("Ověřeno · dostupné v počítači");
            } catch (Exception error) { ticket.Wait(error); item.Error = error.Message; item.State = work.Canceled ? "Stažení zrušeno · ověřené části zachovány" : "Čeká na opakování"; FinishError(work, error); }
            finally { ticket.Dispose(); RemoveRequest(work); Interlocked.Decrement(ref activeRequests); }
            } finally { keepAlive.Dispose(); }
        }
        /// <summary>
        /// Removes only when the stored value is this exact Request, so a newer request with the
        /// same key survives.
        /// </summary>
        void RemoveRequest(Request work) { ((ICollection<KeyValuePair<string, Request>>)requests).Remove(new KeyValuePair<string, Request>(work.Key, work)); }
        static void Complete(Request work, int type, int status, IntPtr buffer, long offset, long length)
        {
            // Check throws if CfExecute fails, so callers choose whether to catch.
            CloudFilesNative.OperationInfo op = new CloudFilesNative.OperationInfo { Size = (uint)Marshal.SizeOf(typeof(CloudFilesNative.OperationInfo)), Type = type, Connection = work.Native.Connection, Transfer = work.Native.Transfer, Request = work.Native.Request };
            // Parameter size is 40 for type 0 and 16 otherwise.
            CloudFilesNative.TransferParameters done = new CloudFilesNative.TransferParameters { Size = (uint)(type == 0 ? 40 : 16), Status = status, Buffer = buffer, Offset = offset, Length = length };
            CloudFilesNative.Check(CloudFilesNative.CfExecute(ref op, ref done), "Windows nepotvrdil cloudovou operaci");
        }
        /// <summary>
        /// Fails the whole requested range with a cancel status when Canceled is set, and a failure
        /// status otherwise. Only IOException from logging is swallowed.
        /// </summary>
        void FinishError(Request work, Exception error) { RemoveRequest(work); try { Complete(work, 0, work.Canceled ? unchecked((int)0xC000CF1B) : unchecked((int)0xC000CF11), IntPtr.Zero, work.Offset, work.Length); } catch (Exception) { } try { store.Log("Na vyžádání: " + work.Path + ": " + error.Message); } catch (IOException) { } }
        void OnRename(IntPtr info, IntPtr parameters)
        {
            Request request = null;
            try {
                // A destination starting with one backslash is prefixed with the volume's DOS
                // name. It is then tested against the root.
                request = Capture(info, parameters, false); string destination = Marshal.PtrToStringUni(Marshal.ReadIntPtr(parameters, 16)); string volume = Marshal.PtrToStringUni(request.Native.VolumeDos); string destinationPath = destination.StartsWith("\\") && !destination.StartsWith("\\\\") ? volume + destination : destination; bool outside = !Safety.Within(destinationPath, rule.LocalFolder);
                ThreadPool.QueueUserWorkItem(_ => { try {
                    // Finds partial file placeholders that are the renamed file, or that lie under
                    // the renamed folder. Moving any of them outside the root throws; otherwise
                    // each is acquired first.
                    foreach (string child in Scan().Where(p => p.Value == "file").Select(p => p.Key)) { CloudFilesNative.State state = CloudFilesNative.Inspect(PathFor(child)); if (!state.Placeholder || !state.Partial) continue; VirtualVersion version = Version(state.Identity); bool target = request.Version.File.kind == "file" ? version.Token == request.Version.Token : child.StartsWith(request.Version.Path + "/", StringComparison.OrdinalIgnoreCase); if (target) { if (outside) throw new IOException("Před přesunem mimo cloud nejdřív zvolte Dostupné offline. Soubory zůstaly zachované."); Acquire(version, () => stopped, null); } }
                    // Type 7 with status zero accepts the rename. Any error above completes it
                    // with a failure status instead.
                    Complete(request, 7, 0, IntPtr.Zero, 0, 0);
                } catch (Exception error) { try { Complete(request, 7, unchecked((int)0xC000CF12), IntPtr.Zero, 0, 0); } catch (Exception) { } store.Log("Přesun cloudového souboru: " + error.Message); } });
            } catch (Exception error) { if (request != null) { try { Complete(request, 7, unchecked((int)0xC000CF12), IntPtr.Zero, 0, 0); } catch (Exception) { } } else FailCallback(info, parameters, 7, error); }
        }
        public void ApplyPinIntent()
        {
            // Pin state 1 with a partial file pins it again. Pin state 2 on a full, in-sync file
            // dehydrates it.
            foreach (string relative in Scan().Where(p => p.Value == "file").Select(p => p.Key)) { string full = PathFor(relative); CloudFilesNative.State state = CloudFilesNative.Inspect(full); if (!state.Placeholder) continue; if (state.Pin == 1 && state.Partial) CloudFilesNative.Pin(full); else if (state.Pin == 2 && !state.Partial && state.InSync) CloudFilesNative.Dehydrate(full); }
        }
        public void CollectCache()
        {
            // CompareExchange with 0 and 0 is only an atomic read of the counter.
            if (Interlocked.CompareExchange(ref activeRequests, 0, 0) > 0) return;
            HashSet<string> protectedCache = new HashSet<string>();
            // Tokens of partial placeholders keep their cache folders.
            foreach (string relative in Scan().Where(p => p.Value == "file").Select(p => p.Key)) { CloudFilesNative.State state = CloudFilesNative.Inspect(PathFor(relative)); if (state.Placeholder && state.Partial) protectedCache.Add(state.Identity); }
            foreach (string folder in Directory.GetDirectories(cache)) {
                // The folder name is checked with CloudClient.Id, like manifest keys.
                string token = Path.GetFileName(folder); CloudClient.Id(token); if (protectedCache.Contains(token)) continue;
                object fileLock = fileLocks.GetOrAdd(token, _ => new object());
                // Under the token's lock, the counter is checked again, and the folder must be a
                // direct child of the cache, without reparse ancestors, before it is deleted.
                lock (fileLock) { if (Interlocked.CompareExchange(ref activeRequests, 0, 0) > 0) break; string full = Path.GetFullPath(folder); if (!Safety.Within(full, cache) || Path.GetDirectoryName(full) != Path.GetFullPath(cache)) throw new IOException("Neplatná cesta pracovní cache."); Safety.NoReparseAncestors(full); Directory.Delete(full, true); }
            }
        }
        public void DetachKeepingFiles()
        {
            Dictionary<string, string> paths = Scan();
            // Placeholder files are pinned first, so their content is kept after detaching.
            foreach (string relative in paths.Where(p => p.Value == "file").Select(p => p.Key)) { string full = PathFor(relative); if (CloudFilesNative.Inspect(full).Placeholder) CloudFilesNative.Pin(full); }
            // Deepest paths revert first: "a/b/c.txt" before "a/b" before "a".
            foreach (string relative in paths.Keys.OrderByDescending(p => p.Count(c => c == '/'))) CloudFilesNative.RevertResident(PathFor(relative));
            // Disconnects through Dispose before unregistering the root.
            Dispose(); CloudFilesNative.UnregisterOwned(rule.LocalFolder, rule.Id);
        }
        public void Dispose()
        {
            // Cancels queued and running hydrations through the flags their loops check.
            stopped = true; foreach (Request request in requests.Values) request.Canceled = true;
            // Exchange makes only the first call disconnect, and a zero connection makes later
            // callbacks fail Capture's check.
            long active = Interlocked.Exchange(ref connection, 0);
            if (active != 0) CloudFilesNative.Check(CloudFilesNative.CfDisconnectSyncRoot(active), "Nelze odpojit cloudový kořen");
            GC.KeepAlive(callbacks); GC.KeepAlive(fetch); GC.KeepAlive(cancel); GC.KeepAlive(rename);
        }
    }
}
