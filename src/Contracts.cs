/*
 * Declares the seams the sync and transfer code works through: a transport that copies files to
 * and from relative paths with a cancellation check and a progress callback, a remote that scans,
 * uploads, downloads, trashes and creates folders as CloudFile records, optional phase and
 * progress hooks, and a local virtual-sync side that hashes, pulls, confirms and removes files.
 */
using System;
using System.Collections.Generic;
namespace SelnoLia {
    public interface ITransport { void Put(string local, string relative, Func<bool> cancelled, Action<long,long> progress); void Get(string relative, string local, Func<bool> cancelled, Action<long,long> progress); void DeleteProbe(string relative); }
    public interface ITransferPhases { Action<string> Phase { get; set; } }
    public interface ISyncRemote { Dictionary<string,CloudFile> Scan(); CloudFile Recover(string operation); CloudFile Put(string path, string file, string hash, string operation, CloudFile replaces); void Get(CloudFile file, string destination); void Trash(CloudFile file); CloudFile Folder(string path); }
    public interface IProgressSyncRemote { Action<long,long> Progress { get; set; } Action<string> Phase { get; set; } }
    public interface IVirtualSync { void VerifyRoot(); Dictionary<string,string> Scan(); string PathFor(string relative); void Baseline(SyncEntry entry, string full); string Hash(string full, SyncEntry entry, Func<string> ordinaryHash); void CreateFolder(string full, CloudFile file); string Pull(ISyncRemote source, CloudFile file, string full, string expected); void Confirmed(SyncEntry entry, CloudFile file, string full); void Remove(string full, string expected); }
}
