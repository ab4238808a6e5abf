// Stand-in for the WinRT contracts (Windows.winmd) that files on demand call: only the members
// CloudFilesNative uses, so the project compiles off Windows. It reports no support: the sync root
// manager is never available here and every Windows-only operation refuses.
using System;
namespace Windows.Foundation {
    public enum AsyncStatus { Started }
}
namespace Windows.Storage.Streams {
    public interface IBuffer { }
    public sealed class DataWriter : IDisposable {
        public void WriteBytes(byte[] value) { throw new PlatformNotSupportedException("Windows Storage API is not available."); }
        public IBuffer DetachBuffer() { throw new PlatformNotSupportedException("Windows Storage API is not available."); }
        public void Dispose() { }
    }
}
namespace Windows.Storage {
    using Windows.Foundation;
    public sealed class FolderOpening {
        public AsyncStatus Status { get { throw new PlatformNotSupportedException("Windows Storage API is not available."); } }
        public void Cancel() { }
        public StorageFolder GetResults() { throw new PlatformNotSupportedException("Windows Storage API is not available."); }
        public void Close() { }
    }
    public sealed class StorageFolder {
        /// <summary>
        /// Returns at once without touching the path; in WinRT this gives an asynchronous operation
        /// for the folder, while here reading Status or the results throws.
        /// </summary>
        public static FolderOpening GetFolderFromPathAsync(string path) { return new FolderOpening(); }
    }
}
namespace Windows.Storage.Provider {
    using Windows.Storage.Streams;
    public enum StorageProviderHydrationPolicy { Full = 2 }
    public enum StorageProviderPopulationPolicy { AlwaysFull = 2 }
    [Flags] public enum StorageProviderHydrationPolicyModifier { None = 0 }
    [Flags] public enum StorageProviderInSyncPolicy { FileCreationTime = 1, DirectoryCreationTime = 16, FileLastWriteTime = 256 }
    [Flags] public enum StorageProviderHardlinkPolicy { None = 0 }
    public sealed class StorageProviderSyncRootInfo {
        public string Id { get; set; }
        public StorageFolder Path { get; set; }
        public string DisplayNameResource { get; set; }
        public string IconResource { get; set; }
        public string Version { get; set; }
        public Guid ProviderId { get; set; }
        public StorageProviderHydrationPolicy HydrationPolicy { get; set; }
        public StorageProviderPopulationPolicy PopulationPolicy { get; set; }
        public StorageProviderHydrationPolicyModifier HydrationPolicyModifier { get; set; }
        public StorageProviderInSyncPolicy InSyncPolicy { get; set; }
        public StorageProviderHardlinkPolicy HardlinkPolicy { get; set; }
        public bool AllowPinning { get; set; }
        public bool ShowSiblingsAsGroup { get; set; }
        public IBuffer Context { get; set; }
    }
    public static class StorageProviderSyncRootManager {
        /// <summary>
        /// Fixed to false here; in WinRT it reports whether the running Windows supports
        /// registering sync roots.
        /// </summary>
        public static bool IsSupported() { return false; }
        public static void Register(StorageProviderSyncRootInfo info) { throw new PlatformNotSupportedException("Cloud sync roots need Windows 10/11."); }
        public static void Unregister(string id) { throw new PlatformNotSupportedException("Cloud sync roots need Windows 10/11."); }
    }
}
