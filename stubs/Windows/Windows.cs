// Stand-in for the WinRT contracts (Windows.winmd) that files on demand call: only the members
// CloudFilesNative uses, so the project compiles off Windows. It reports no support: the sync root
// manager is never available here and every Windows-only operation refuses.
using System;
namespace Windows.Foundation {
    public enum AsyncStatus { Started, Completed, Canceled, Error }
}
namespace Windows.Storage.Streams {
    public interface IBuffer { uint Length { get; } }
    public sealed class DataWriter : IDisposable {
        sealed class Buffer : IBuffer { public byte[] Bytes; public uint Length { get { return (uint)Bytes.Length; } } }
        readonly System.IO.MemoryStream data = new System.IO.MemoryStream();
        public void WriteBytes(byte[] value) { data.Write(value, 0, value.Length); }
        public IBuffer DetachBuffer() { var result = new Buffer { Bytes = data.ToArray() }; data.SetLength(0); return result; }
        public void Dispose() { data.Dispose(); }
    }
}
namespace Windows.Storage {
    using Windows.Foundation;
    public sealed class FolderOpening {
        public AsyncStatus Status { get { return AsyncStatus.Error; } }
        public void Cancel() { }
        public StorageFolder GetResults() { throw new PlatformNotSupportedException("Windows Storage API is not available."); }
        public void Close() { }
    }
    public sealed class StorageFolder {
        public static FolderOpening GetFolderFromPathAsync(string path) { return new FolderOpening(); }
    }
}
namespace Windows.Storage.Provider {
    using Windows.Storage.Streams;
    public enum StorageProviderHydrationPolicy { Partial, Progressive, Full, AlwaysFull }
    public enum StorageProviderPopulationPolicy { Full = 1, AlwaysFull = 2 }
    [Flags] public enum StorageProviderHydrationPolicyModifier { None = 0, ValidationRequired = 1, StreamingAllowed = 2, AutoDehydrationAllowed = 4 }
    [Flags] public enum StorageProviderInSyncPolicy { Default = 0, FileCreationTime = 1, FileReadOnlyAttribute = 2, FileHiddenAttribute = 4, FileSystemAttribute = 8, DirectoryCreationTime = 16, DirectoryReadOnlyAttribute = 32, DirectoryHiddenAttribute = 64, DirectorySystemAttribute = 128, FileLastWriteTime = 256, DirectoryLastWriteTime = 512 }
    [Flags] public enum StorageProviderHardlinkPolicy { None = 0, Allowed = 1 }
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
        public static bool IsSupported() { return false; }
        public static void Register(StorageProviderSyncRootInfo info) { throw new PlatformNotSupportedException("Cloud sync roots need Windows 10/11."); }
        public static void Unregister(string id) { throw new PlatformNotSupportedException("Cloud sync roots need Windows 10/11."); }
    }
}
