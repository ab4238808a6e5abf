using System;
using System.Collections.Generic;
namespace SelnoLia {
    public sealed class CloudClient {
        public CloudClient(Destination target) { throw new NotImplementedException(); }
        public int ChunkSize { get { throw new NotImplementedException(); } }
        public string UploadWorkerToken { get; set; }
        public static Uri ValidateOrigin(string text) { throw new NotImplementedException(); }
        public static bool Visible(CloudFile f, List<CloudFile> files, string rootId) { throw new NotImplementedException(); }
        public static string Text(Dictionary<string,object> d, string key) { throw new NotImplementedException(); }
        public static bool Flag(Dictionary<string,object> d, string key) { throw new NotImplementedException(); }
        public static string Id(string s) { throw new NotImplementedException(); }
        public Dictionary<string,object> Call(string path, object body, string method) { throw new NotImplementedException(); }
        public T Read<T>(string path) { throw new NotImplementedException(); }
        public List<CloudFile> Files() { throw new NotImplementedException(); }
        public string CreateFolder(string parent, string name) { throw new NotImplementedException(); }
        public void Mutate(CloudFile file, string action, object body) { throw new NotImplementedException(); }
        public void Part(string uploadId, int chunk, byte[] bytes) { throw new NotImplementedException(); }
        public void PutPath(string path, byte[] bytes) { throw new NotImplementedException(); }
        public void Download(CloudFile file, string local, Func<bool> cancel, Action<long,long> progress) { throw new NotImplementedException(); }
        public void DownloadPath(string path, long size, string local, Func<bool> cancel, Action<long,long> progress) { throw new NotImplementedException(); }
        public string DownloadVerified(CloudFile file, string dir, Func<bool> stop, Action<long,long> progress) { throw new NotImplementedException(); }
        public void AbortPending() { throw new NotImplementedException(); }
        public CloudMe Me() { throw new NotImplementedException(); }
        public string Login(string user, string secret, bool keep) { throw new NotImplementedException(); }
        public Dictionary<string,object> PairStart() { throw new NotImplementedException(); }
        public Dictionary<string,object> PairPoll(string secret) { throw new NotImplementedException(); }
        public void AcceptDesktopSession(string session) { throw new NotImplementedException(); }
    }
}
