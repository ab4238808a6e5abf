/*
 * Resumes cloud uploads that began in a web browser by sending the file's chunks from a local
 * original on this desktop, and reports this device's activity to each cloud server. An observer
 * thread polls each distinct server URL. It posts local transfers, watched-folder jobs, sync rules
 * and resume states, then reads the shared snapshot. It mirrors other devices' items into the
 * store's activity list and replaces the pending list and file tree under the gate lock. A worker
 * thread handles stalls and long idle waits, then starts upload threads in persisted cursor order
 * up to the concurrency limit. Call Start after construction; Dispose stops both loops.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace SelnoLia {
public sealed class ServiceCoordinator : IDisposable {
	/// <summary>
	/// Persists the file ids this device has claimed, in claim order, so those uploads are picked
	/// first again after a restart.
	/// </summary>
	string CursorPath { get { return Path.Combine(store.Root, "web-upload-cursor.json"); } }
	/// <summary>
	/// Persists the local source path chosen for each target and file pair, so a later resume reads
	/// the same original.
	/// </summary>
	string BindingPath { get { return Path.Combine(store.Root, "web-upload-sources.json"); } }
		readonly Store store; Thread observer, worker; volatile bool stopping;
		/// <summary>
		/// Lets the observer poll early instead of waiting the full 10 seconds.
		/// </summary>
		readonly AutoResetEvent observerWake = new AutoResetEvent(false);
		/// <summary>
		/// Last status seen for each web-upload activity id, so only a real status change wakes the
		/// observer.
		/// </summary>
		readonly Dictionary<string,string> observedWorkerStates = new Dictionary<string,string>();
		readonly Engine engine; readonly SyncEngine sync; readonly OnDemandManager virtualFiles;
		/// <summary>
		/// gate guards pending, files, retry, health, connected, polling, bindings, active and
		/// cursor; each poll replaces pending and files as whole lists.
		/// </summary>
		readonly object gate = new object(); List<ServiceItem> pending = new List<ServiceItem>();
		List<CloudFile> files = new List<CloudFile>();
		/// <summary>
		/// Earliest UTC time at which each file id may be started again.
		/// </summary>
		readonly Dictionary<string,DateTime> retry = new Dictionary<string,DateTime>();
		readonly Dictionary<string,UploadHealth> health = new Dictionary<string,UploadHealth>();
		/// <summary>
		/// idleSince marks when continuous waiting with no running upload began; lastRecovery
		/// limits forced recoveries to one per minute.
		/// </summary>
		DateTime idleSince = DateTime.UtcNow, lastRecovery = DateTime.MinValue;
		/// <summary>
		/// recoveryRequested is a 0/1 flag changed only through Interlocked; recoveryRevision is
		/// the highest server recovery revision acted on so far.
		/// </summary>
		Destination connected; int recoveryRequested; long recoveryRevision; DateTime pollStarted;
		CloudClient polling;
		readonly Dictionary<string,SourceBinding> bindings = new Dictionary<string,SourceBinding>();
		/// <summary>
		/// Maps the file id of each running upload thread to its target id.
		/// </summary>
		readonly Dictionary<string,string> active = new Dictionary<string,string>();
		readonly List<string> cursor = new List<string>();
		DateTime nextLog;
		public ServiceCoordinator(Store value, Engine backupEngine = null, SyncEngine syncEngine = null,
			OnDemandManager onDemand = null) {
			store = value; store.Activity.Changed += WorkerStateChanged;
			store.RecoveryRequested += RequestRecovery;
			engine = backupEngine; sync = syncEngine; virtualFiles = onDemand;
			// A corrupt cursor file makes the constructor throw instead of starting with an empty
			// order. Duplicate ids keep their first position.
			if (File.Exists(CursorPath)) {
				var saved = Json.Decode<UploadCursor>(File.ReadAllText(CursorPath));
				if (saved == null || saved.Schema != 1 || saved.Files == null)
					throw new InvalidDataException("Pořadí rozpracovaných uploadů nelze načíst.");
				foreach (string id in saved.Files) { CloudClient.Id(id); if (!cursor.Contains(id)) cursor.Add(id); }
			}
			if (File.Exists(BindingPath)) {
				var saved = Json.Decode<SourceBindings>(File.ReadAllText(BindingPath));
				// More than 10000 saved items, or a wrong schema, rejects the whole file and
				// leaves it on disk unchanged.
				if (saved == null || saved.Schema != 1 || saved.Items == null || saved.Items.Count > 10000)
					throw new InvalidDataException("Původní zdroje webových uploadů nelze načíst; nebyly přepsány.");
				foreach (var binding in saved.Items) {
					CloudClient.Id(binding.FileId);
					// One non-rooted path or negative size aborts the load. For a repeated
					// TargetId:FileId key, the later entry replaces the earlier one.
					if (!Path.IsPathRooted(binding.Source) || binding.Size < 0) throw new InvalidDataException("Neplatný uložený zdroj uploadu.");
					bindings[binding.TargetId + ":" + binding.FileId] = binding;
				}
			}
		}
		public void Start() {
			// Both threads are background threads and leave their loops once stopping is set.
			observer = new Thread(ObserveLoop) { IsBackground = true, Name = "DravoNia unified activity" };
			worker = new Thread(WorkLoop) { IsBackground = true, Name = "DravoNia resumable uploads" };
			observer.Start(); worker.Start();
		}
		/// <summary>
		/// Ignores other activity kinds and repeats of the same status. A change wakes the observer
		/// so the server hears about it without the 10-second wait.
		/// </summary>
		void WorkerStateChanged(TransferActivity item) { if (stopping || item.Kind != "web-upload") return; string previous; lock (observedWorkerStates) { if (observedWorkerStates.TryGetValue(item.Id, out previous) && previous == item.Status) return; observedWorkerStates[item.Id] = item.Status; } observerWake.Set(); }
		/// <summary>
		/// The flag is consumed by CheckRecovery on the worker thread, which runs roughly every two
		/// seconds.
		/// </summary>
		void RequestRecovery() { Interlocked.Exchange(ref recoveryRequested, 1); observerWake.Set(); }
		void ObserveLoop() {
			while (!stopping) {
				// After the stored configuration recovers, the engines present are refreshed
				// before polling. Any exception is logged and the loop continues.
				try { if (store.RecoverInitialConfiguration()) { if (engine != null) engine.Reconfigure(); if (sync != null) sync.ScanNow(); if (virtualFiles != null) virtualFiles.Refresh(); store.Log("Obnoveno uložené nastavení po dočasné nedostupnosti profilu."); } Poll(); } catch (Exception ex) { Log(ex); }
				if (!stopping) observerWake.WaitOne(10000);
			}
		}
		/// <summary>
		/// Sleeps about 2 s in 100 ms steps so a stop request ends the loop quickly.
		/// </summary>
		void WorkLoop() { while (!stopping) { try { CheckRecovery(); WorkOnce(); } catch (Exception ex) { Log(ex); } for (int i = 0; i < 20 && !stopping; i++) Thread.Sleep(100); } }
		internal void CheckRecovery() {
			// Reads and clears the request in one step, so a request is never handled twice.
			bool force = Interlocked.Exchange(ref recoveryRequested, 0) != 0;
			var settings = store.GetSettings(); DateTime now = DateTime.UtcNow;
			lock (gate) {
				// While paused, the idle clock keeps restarting, so the 60-second wait only counts
				// time spent running.
				if (!settings.Running) { idleSince = now; return; }
				// A stalled upload is marked Aborting so ShouldYield stops it, and its pending
				// HTTP call is aborted.
				foreach (var handle in health.Values) if (handle.Stalled(now, SharedTransferControls.UploadTimeout(8388608))) { handle.Aborting = true; if (handle.Api != null) handle.Api.AbortPending(); force = true; }
				// A poll running longer than 180 s is aborted, and its timer restarts so it is not
				// aborted again at once.
				if (polling != null && (now - pollStarted).TotalSeconds > 180) { polling.AbortPending(); pollStarted = now; force = true; }
				// waiting is true when some pending item passes the Solo filter and its file is
				// unfinished, not trashed, and lies under a web-upload root of the connected
				// target.
				bool waiting = settings.ResumeWebUploads && connected != null && pending.Any(i =>
					(settings.TransferSolo.Count == 0 || settings.TransferSolo.Contains("upload:" + i.fileId)) &&
					files.Any(f => f.id == i.fileId && !f.ready && !f.trashed &&
						settings.WebUploadRoots.Any(r => r.TargetId == connected.Id && Relative(files, f, r.CloudFolderId) != null)));
				// Any running upload, or nothing waiting, restarts the idle clock, so only
				// uninterrupted idle waiting counts toward the 60 s.
				if (active.Count > 0 || !waiting) idleSince = now;
				if (waiting && active.Count == 0 && (now - idleSince).TotalSeconds >= 60 &&
					(now - lastRecovery).TotalSeconds >= 60) force = true;
				// Clearing retry lets every backed-off file start on the next WorkOnce.
				if (!force) return; retry.Clear(); lastRecovery = idleSince = now;
			}
			// The other engines are called outside the lock.
			if (engine != null) engine.RetryNow();
			if (sync != null) sync.ScanNow();
			if (virtualFiles != null) virtualFiles.Refresh();
			observerWake.Set();
			store.Log("Obnovuji čekající přenosy; potvrzené části, pauza a Solo zůstávají zachované.");
		}
		/// <summary>
		/// Logs at most one error per minute; IOException thrown while logging is swallowed.
		/// </summary>
		void Log(Exception ex) { if (DateTime.UtcNow < nextLog) return; nextLog = DateTime.UtcNow.AddMinutes(1); try { store.Log("Společné přenosy: " + TransferJournal.ErrorText(ex)); } catch (IOException) { } }
		static string WorkerPhase(TransferActivity item) {
			// Pulls a status code such as "HTTP 503" from the phase so the waiting text can show
			// it.
			var detail = Regex.Match(item.Phase ?? "", @"HTTP\s+\d{3}");
			if (item.Status == "Waiting") return "Ceka na automaticke opakovani" + (detail.Success ? " · " + detail.Value : "");
			return item.Status == "Paused" ? "Pozastaveno" : item.Status == "Active" ? "Nahrava se" : "Ve fronte";
		}
		public void Poll() {
			var settings = store.GetSettings();
			// Keeps only the first connection for each server URL, so one server is polled once
			// even with several targets.
			var targets = CloudConnections.All(settings).GroupBy(t => t.ServerUrl).Select(g => g.First()).ToList();
			foreach (var target in targets) {
				var api = new CloudClient(target);
				// Records the client in use so CheckRecovery can abort a poll that hangs.
				lock (gate) { polling = api; pollStarted = DateTime.UtcNow; }
				try {
					SharedTransferControls.Sync(store, api);
					// Settings are read again after Sync so the steps below use current values.
					settings = store.GetSettings();
					// Mirrored "service:" entries are left out so the server does not get its own
					// items back. At most 150 entries are sent; done is capped at total, or at 0
					// when total is negative.
					var localActivity = store.Activity.Snapshot().Where(i => !i.Id.StartsWith("service:", StringComparison.Ordinal))
						.Take(150).Select(i => new { localId = i.Id, name = i.Name, target = i.Target, kind = i.Kind, direction = i.Direction,
							status = i.Status, phase = i.Phase, total = i.Total, done = Math.Min(Math.Max(0, i.Total), i.Done),
							updated = Unix(i.UpdatedUtc), measured = i.Measured }).ToList();
					// Each enabled backup job is reported as a watch entry with total -1.
					foreach (var job in settings.Jobs.Where(j => j.Enabled)) {
						string status = "";
						bool running = engine != null && engine.JobStatus.TryGetValue(job.Id, out status);
						if (!running) status = "Čekám na první kontrolu složky";
						localActivity.Add(new { localId = "watch:" + job.Id, name = job.Name,
							target = "Hlídaná složka", kind = "watch", direction = "watch",
							status = !settings.Running ? "Paused" : running ? "Active" : "Waiting",
							phase = settings.Running ? status : "Sledování pozastaveno", total = -1L,
							done = 0L, updated = Unix(DateTime.UtcNow.ToString("o")), measured = false });
					}
					foreach (var rule in settings.SyncRules.Where(r => r.Enabled)) {
						string status = "";
						// Any stops at the first target with a status, so status holds that
						// target's text; otherwise the on-demand status for the rule id is tried.
						bool running = sync != null && rule.TargetIds.Any(id => sync.Status.TryGetValue(rule.Id + "-" + id, out status));
						if (!running && virtualFiles != null) running = virtualFiles.Status.TryGetValue(rule.Id, out status);
						if (!running) status = "Čekám na první kontrolu synchronizace";
						localActivity.Add(new { localId = "watch-sync:" + rule.Id, name = rule.Name,
							target = "Synchronizovaná složka", kind = "watch", direction = "watch",
							status = !settings.Running ? "Paused" : running ? "Active" : "Waiting",
							phase = settings.Running ? status : "Synchronizace pozastavena", total = -1L,
							done = 0L, updated = Unix(DateTime.UtcNow.ToString("o")), measured = false });
					}
					// Mirrored upload entries that belong to this server.
					var managed = store.Activity.Snapshot().Where(i => i.Id.StartsWith("service:" + target.ServerUrl + ":upload:", StringComparison.Ordinal)).ToList();
					string[] uploading;
					lock (gate) uploading = active.Where(p => p.Value == target.Id).Select(p => p.Key).ToArray();
					// The upload id is the last 32 characters of the activity id. It is "running"
					// only when this device runs it and it is Active. Uploads running here with no
					// mirrored entry are added as running too.
					var result = api.Call("/api/service-activity", new { deviceId = settings.DeviceId,
						deviceName = Environment.MachineName, app = "desktop",
						activity = localActivity,
						openRoots = settings.ResumeWebUploads ? settings.WebUploadRoots.Where(r => r.TargetId == target.Id).Select(r => r.CloudFolderId).ToArray() : new string[0],
							resume = managed.Where(i => i.Status != "Complete").Select(i => new {
							uploadId = i.Id.Substring(i.Id.Length - 32), state = uploading.Contains(i.Id.Substring(i.Id.Length - 32)) && i.Status == "Active" ? "running" : i.Status == "Waiting" ? "awaiting" : "queued",
							phase = WorkerPhase(i)
						}).Concat(uploading.Where(id => !managed.Any(i => i.Id.EndsWith(":upload:" + id,
							StringComparison.Ordinal)))
							.Select(id => new { uploadId = id, state = "running",
								phase = "Desktop automaticky navazuje" })).ToArray() }, "POST");
					var snapshot = api.Read<ServiceSnapshot>("/api/service-activity");
					// A higher server revision triggers one recovery; the revision field is shared
					// by all polled servers.
					if (snapshot.recovery != null && snapshot.recovery.revision > recoveryRevision) {
						recoveryRevision = snapshot.recovery.revision; RequestRecovery(); }
					store.SharedTransfers = snapshot.summary;
					var all = api.Files();
					// This device's own items are skipped. Uploads go through ObserveShared when
					// the snapshot has a generation time, and their seconds timestamp becomes ISO
					// text.
					foreach (var item in snapshot.items.Where(i => i.clientId != settings.DeviceId)) {
						string id = "service:" + target.ServerUrl + ":" + item.id;
						if (item.kind == "upload" && snapshot.generatedAt > 0)
							store.Activity.ObserveShared(new TransferActivity { Id = id, Name = item.name,
								Direction = "upload", Target = item.target, Total = item.total,
								Done = item.done, Measured = item.measured, Status = item.state,
								Phase = item.phase, Kind = "web-upload",
								SoloKey = item.soloKey ?? "", UpdatedUtc =
								new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
								.AddSeconds(item.updated).ToString("o") }, snapshot.generatedAt, item.rate);
						else store.Activity.Observe(id, item.name, item.direction ?? (item.kind == "watch" ? "watch" : "upload"),
							item.target + (string.IsNullOrEmpty(item.device) ? "" : " · " + item.device), item.total, item.done,
							item.measured, item.state, item.phase, item.kind == "upload" ? "web-upload" : item.kind, item.updated, item.soloKey);
					}
					lock (gate) {
						// Claimed files that are now ready or trashed leave the cursor before it
						// is saved.
						cursor.RemoveAll(id => all.Any(f => f.id == id && (f.ready || f.trashed)));
						Json.Atomic(CursorPath, new UploadCursor { Files = cursor.ToList() });
						// The last server polled without error becomes connected, and pending
						// keeps unfinished, unpaused uploads in creation order.
						connected = target;
						pending = snapshot.items.Where(i => i.kind == "upload" && i.state != "Complete" && i.state != "Paused").OrderBy(i => i.created).ToList();
						files = all;
					}
				} finally { lock (gate) { if (polling == api) polling = null; } }
			}
		}
		public int ActiveUploads { get { lock (gate) return active.Count; } }
		public void WorkOnce() {
			var settings = store.GetSettings();
			if (stopping || !settings.Running || !settings.ResumeWebUploads) return;
			lock (gate) {
				if (connected == null || active.Count >= settings.ConcurrentUploads) return;
				// Files already in the cursor come first in cursor order; the rest follow by
				// creation time.
				var candidates = pending.OrderBy(i => cursor.Contains(i.fileId) ? cursor.IndexOf(i.fileId) : int.MaxValue).ThenBy(i => i.created).ToList();
				foreach (var item in candidates) {
					if (settings.TransferSolo.Count > 0 && !settings.TransferSolo.Contains("upload:" + item.fileId)) continue;
					if (active.ContainsKey(item.fileId)) continue;
					DateTime when;
					// A backed-off file outside the cursor is skipped. One inside it stops the
					// scan, so later files do not overtake a claimed upload. With cursor [A,B] and
					// A waiting 10 s, nothing starts this round.
					if (retry.TryGetValue(item.fileId, out when) && when > DateTime.UtcNow) { if (!cursor.Contains(item.fileId)) continue; break; }
					var file = files.FirstOrDefault(f => f.id == item.fileId);
					// Files marked external are never uploaded from here.
					if (file == null || file.ready || file.trashed || file.external) continue;
					var root = settings.WebUploadRoots.FirstOrDefault(r => r.TargetId == connected.Id && Relative(files, file, r.CloudFolderId) != null);
					if (root == null) continue;
					// The thread gets the result of Json.Clone instead of the shared connected
					// reference, which the next poll may replace.
					var target = Json.Clone(connected); string relative = Relative(files, file, root.CloudFolderId);
					// Registered under the lock before the thread starts, so the next round and
					// ShouldYield already count it.
					active[file.id] = target.Id; health[file.id] = new UploadHealth();
					var upload = new Thread(() => UploadOne(target, root, item, file, relative)) { IsBackground = true, Name = "DravoNia upload " + file.id };
					upload.Start();
					if (active.Count >= settings.ConcurrentUploads) break;
				}
			}
		}
		/// <summary>
		/// Yields when stopping, paused, excluded by Solo or aborted, or when the file's rank among
		/// active uploads in cursor order reaches the limit. With a limit of 2 and active A(cursor
		/// 0), B(cursor 1) and C(not in cursor), C ranks 2 and yields.
		/// </summary>
		bool ShouldYield(string id) {
			var settings = store.GetSettings();
			if (stopping || !settings.Running || (settings.TransferSolo.Count > 0 && !settings.TransferSolo.Contains("upload:" + id))) return true;
			lock (gate) return health.ContainsKey(id) && health[id].Aborting ||
				active.Keys.OrderBy(key => cursor.Contains(key) ? cursor.IndexOf(key) : int.MaxValue).ToList().IndexOf(id) >= settings.ConcurrentUploads;
		}
		void UploadOne(Destination target, WebUploadRoot root, ServiceItem item, CloudFile file, string relative) {
			CloudClient api = null; string token = "";
			try {
				// The default source is the root's local folder joined with the cloud-relative
				// path.
				string source = Safety.CombineSafe(root.LocalFolder, relative);
				string key = target.Id + ":" + file.id; SourceBinding saved;
				// A saved source is reused only if fingerprint and size still match and it stays
				// inside the root.
				lock (gate) if (bindings.TryGetValue(key, out saved) && saved.Fingerprint == file.fingerprint && saved.Size == file.size && Safety.Within(saved.Source, root.LocalFolder)) source = saved.Source;
				// Opening and closing the original checks size and fingerprint before the upload
				// is claimed. A mismatch throws IOException and leads to a retry.
				using (ServiceCoordinator.OpenOriginal(source, file.size, file.fingerprint)) { }
				lock (gate) { bindings[key] = new SourceBinding { FileId = file.id, TargetId = target.Id, Source = source, Fingerprint = file.fingerprint, Size = file.size }; Json.Atomic(BindingPath, new SourceBindings { Items = bindings.Values.ToList() }); }
				// Storing the client lets stall detection abort its pending call.
				api = new CloudClient(target); lock (gate) health[file.id].Api = api;
				var claim = api.Call("/api/upload/" + file.id + "/claim", new { deviceId = store.GetSettings().DeviceId, fingerprint = file.fingerprint, size = file.size }, "POST");
				// The server reports the file as already complete; finally still clears the
				// bookkeeping.
				if (CloudClient.Flag(claim, "ready")) { return; }
				token = api.UploadWorkerToken = CloudClient.Text(claim, "token");
				if (string.IsNullOrEmpty(token)) throw new IOException("Cloud nepotvrdil předání přenosu.");
				// A file joins the cursor only after a successful claim.
				lock (gate) { if (!cursor.Contains(file.id)) cursor.Add(file.id); Json.Atomic(CursorPath, new UploadCursor { Files = cursor.ToList() }); }
				ServiceCoordinator.Resume(api, file, source, () => ShouldYield(file.id), (done, total) => { lock (gate) health[file.id].Progress(done); store.Activity.Observe("service:" + target.ServerUrl + ":upload:" + file.id, file.name, "upload", item.target, total, done, true, "Active", "Desktop automaticky navazuje", "web-upload", 0, ""); });
				// After a finished pass, the file cannot be picked again for 15 seconds.
				lock (gate) retry[file.id] = DateTime.UtcNow.AddSeconds(15);
			} catch (Exception ex) {
				// Other exception types are logged and set no retry time.
				if (!(ex is IOException || ex is UnauthorizedAccessException || ex is OperationCanceledException || ex is System.Security.SecurityException)) { Log(ex); return; }
				// Backoff: 0 s after a cancel or yield, 3 s for a CloudException with status 423,
				// 30 s for everything else.
				lock (gate) retry[file.id] = DateTime.UtcNow.AddSeconds(ex is OperationCanceledException ? 0 : ex is CloudException && ((CloudException)ex).Status == 423 ? 3 : 30);
				store.Activity.Observe("service:" + target.ServerUrl + ":upload:" + file.id, file.name, "upload", item.target, file.size, item.done, true, "Waiting", !store.GetSettings().Running ? SharedTransferControls.PauseDescription(store.GetSettings()) : ex is OperationCanceledException ? "Ve frontě · potvrzené části zachovány" : TransferJournal.ErrorText(ex), "web-upload", 0, "");
			} finally {
				// The claim is released only if a token was received; an IOException from the
				// release is ignored.
				if (api != null && !string.IsNullOrEmpty(token)) { try { api.Call("/api/upload/" + file.id + "/release", new { token = token }, "POST"); } catch (IOException) { } }
				lock (gate) { active.Remove(file.id); health.Remove(file.id); }
			}
		}
		/// <summary>
		/// Builds the slash-separated path from root down to the file. It returns null on an empty
		/// parent, a cycle, or a parent that is missing, trashed, external or not a folder. A file
		/// "a.txt" in folder "docs" whose parent is root gives "docs/a.txt".
		/// </summary>
		public static string Relative(IList<CloudFile> files, CloudFile file, string root) {
			var path = new List<string> { file.name }; var seen = new HashSet<string>();
			for (string parent = file.parent; parent != root; ) {
				if (string.IsNullOrEmpty(parent) || !seen.Add(parent)) return null;
				var item = files.FirstOrDefault(f => f.id == parent && f.kind == "folder" && !f.trashed && !f.external);
				if (item == null) return null; path.Insert(0, item.name); parent = item.parent;
			}
			return string.Join("/", path);
		}
		/// <summary>
		/// Text that cannot be parsed counts as the current time.
		/// </summary>
		static double Unix(string text) { DateTime value; if (!DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out value)) value = DateTime.UtcNow; return (value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
		/// <summary>
		/// Returns an open read stream that the caller must dispose; on a size or fingerprint
		/// mismatch the stream is disposed before the throw.
		/// </summary>
		public static FileStream OpenOriginal(string path, long size, string fingerprint) {
			Safety.NoReparseAncestors(path); var info = new FileInfo(path);
			if (!info.Exists) throw new FileNotFoundException("Původní soubor zatím není dostupný.");
			if ((info.Attributes & FileAttributes.Offline) != 0) throw new IOException("Původní disk není připraven. Automaticky počkám.");
			var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.RandomAccess);
			try { if (stream.Length != size || ServiceCoordinator.Fingerprint(stream, info.LastWriteTimeUtc) != fingerprint) throw new IOException("Zdroj se změnil; původní upload se nepřepíše."); return stream; }
			catch { stream.Dispose(); throw; }
		}
		public static string Fingerprint(FileStream stream, DateTime modified) {
			// Hashes the first and last min(65536, length) bytes together. A file shorter than
			// that has both halves equal to the whole file, and an empty file hashes an empty
			// array. The last-write time in milliseconds is then appended.
			int part = (int)Math.Min(65536, stream.Length); byte[] bytes = new byte[part * 2];
			stream.Position = 0; ReadExact(stream, bytes, 0, part); stream.Position = Math.Max(0, stream.Length - part); ReadExact(stream, bytes, part, part);
			using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() + ":" + (long)(modified.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
		}
		/// <summary>
		/// Loops until count bytes are read; a file shorter than expected throws
		/// EndOfStreamException.
		/// </summary>
		static void ReadExact(Stream input, byte[] bytes, int start, int count) { while (count > 0) { int got = input.Read(bytes, start, count); if (got == 0) throw new EndOfStreamException(); start += got; count -= got; } }
		public static void Resume(CloudClient api, CloudFile file, string source, Func<bool> cancelled, Action<long, long> progress) {
			string path = "/api/upload/" + CloudClient.Id(file.id);
			var status = api.Call(path + "/status", null, "GET");
			if (CloudClient.Flag(status, "ready")) return;
			// A paused or cancelled upload throws OperationCanceledException, which UploadOne
			// treats as a zero-delay requeue.
			if (CloudClient.Text(status, "state") == "paused" || CloudClient.Text(status, "state") == "cancelled") throw new OperationCanceledException();
			// The chunk count is rounded up. With size 10 and ChunkSize 4, total is 3, and
			// confirmed chunks {0,2} give done = 4 + min(4, 10 - 8) = 6.
			var complete = CloudTransport.Numbers(status, "chunks"); int total = (int)((file.size + api.ChunkSize - 1) / api.ChunkSize);
			long done = complete.Sum(n => Math.Min(api.ChunkSize, file.size - (long)n * api.ChunkSize)); progress(done, file.size);
			for (int i = 0; i < total; i++) {
				if (cancelled()) throw new OperationCanceledException();
				if (complete.Contains(i)) continue;
				// The original is reopened for each chunk, so a change in the source mid-upload
				// fails its check.
				byte[] bytes; using (var input = ServiceCoordinator.OpenOriginal(source, file.size, file.fingerprint)) bytes = CloudTransport.ReadPart(input, i, api.ChunkSize);
				api.Part(file.id, i, bytes); done += Math.Min(api.ChunkSize, file.size - (long)i * api.ChunkSize); progress(done, file.size);
			}
			// Completion is sent only after every missing chunk has been sent.
			api.Call(path + "/complete", new { overwrite = true }, "POST");
		}
		/// <summary>
		/// Waits up to 3 s for each loop thread; running upload threads are not joined.
		/// </summary>
		public void Dispose() { stopping = true; store.Activity.Changed -= WorkerStateChanged; store.RecoveryRequested -= RequestRecovery; observerWake.Set(); if (observer != null) observer.Join(3000); if (worker != null) worker.Join(3000); store.Activity.Flush(); }
}
}
