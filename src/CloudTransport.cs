/*
 * Maps slash-separated relative paths to cloud file records, then uploads or downloads files in
 * fixed-size chunks. Find fetches one full file listing, checks that the destination root is a
 * folder with no trashed ancestor, and walks folder names down from it, creating missing folders
 * only when asked. Put hashes the local file, stops early when a ready record already exists, and
 * otherwise starts an upload. It sends only the chunks the server lacks, can verify each chunk,
 * then completes the upload and checks its status. Get and DeleteProbe reuse Find without creating
 * folders, and Phase, when set, receives status text between stages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelnoLia {
    /// <summary>
    /// Bridge between desktop sync and the DravoNia HTTP API.
    /// </summary>
    public sealed class CloudTransport : ITransport, ITransferPhases {
        readonly Destination target;
        public readonly CloudClient Api;
        public System.Action<string> Phase { get; set; }
        public CloudTransport(Destination destination) { target = destination; Api = new CloudClient(target); }
        public CloudFile Find(string relative, bool createFolders) {
            // The combined path is discarded, so this call serves only whatever check CombineSafe
            // applies to relative before it is split.
            Safety.CombineSafe(Path.GetTempPath(), relative);
            // The last piece is the file name; every earlier piece is a folder walked from the
            // root id.
            var pieces = relative.Split('/'); var parent = CloudClient.Id(target.Root);
            var files = Api.Files();
            var root = files.FirstOrDefault(f => f.id == parent && f.kind == "folder");
            if (root == null || !RootVisible(root, files)) {
                throw new IOException("Cílová složka DravoNiau není dostupná. Přenos čeká.");
            }
            for (var i=0;i<pieces.Length-1;i++) {
                var folder = files.FirstOrDefault(f => f.parent == parent && f.name == pieces[i] && f.kind == "folder" && !f.trashed);
                if (folder == null) {
                    if (!createFolders) return null;
                    var folderId = Api.CreateFolder(parent, pieces[i]);
                    folder = new CloudFile { id= folderId, parent= parent, name= pieces[i], kind="folder", ready=true };
                    // Adding the new folder to the listing lets the next piece find it as a parent
                    // without fetching the files again.
                    files.Add(folder);
                }
                parent = folder.id;
            }
            // Only a non-trashed file owned by the destination's account matches; otherwise a
            // fresh record with no id is returned for Put to fill.
            var file = files.FirstOrDefault(f => f.parent == parent && f.name == pieces.Last() && f.account_id == target.CloudAccountId && f.kind=="file" && !f.trashed);
            return file ?? new CloudFile { parent = parent, name = pieces.Last(), account_id = target.CloudAccountId, kind = "file" };
        }
        /// <summary>
        /// Follows parent links up from root and returns true only on reaching a record with an
        /// empty parent with nothing trashed on the way; a missing parent or a repeated id ends the
        /// walk with false.
        /// </summary>
        static bool RootVisible(CloudFile root, List<CloudFile> files) {
            var seen = new HashSet<string>(); var current = root;
            while (current != null && seen.Add(current.id)) {
                if (current.trashed) return false;
                if (string.IsNullOrEmpty(current.parent)) return true;
                current = files.FirstOrDefault(f => f.id == current.parent);
            }
            return false;
        }
        public void Put(string local, string relative, Func<bool> cancel, Action<long,long> progress) {
            var fingerprint = Safety.Hash(local);
            var length = new FileInfo(local).Length;
            // A hash "ab" of a 10-byte file gives "ab:10", so a size change alone also counts as
            // different content.
            var fingerprintWithSize = fingerprint + ":" + length;
            var existing = Find(relative, true);
            // A ready record is never replaced: matching content returns quietly, and any other
            // content throws.
            if (existing.ready) {
                if (existing.fingerprint != fingerprintWithSize || existing.size != length) {
                    throw new IOException("Historická verze už existuje s jiným obsahem. Nebyla přepsána.");
                }
                return;
            }
            var response = Api.Call("/api/upload", new { name = existing.name, parent_id = existing.parent, accountId = target.CloudAccountId, size = length, fingerprint = fingerprintWithSize, verificationMode="after-upload" }, "POST");
            var uploadId = CloudClient.Text(response, "id");
            // chunks holds indices the server already has, which are not resent; verified holds
            // those that need no verify call.
            var chunks = Numbers(response, "chunks");
            var verified = Numbers(response, "verifiedChunks");
            // Ceiling division: 10 MiB with 4 MiB chunks gives (10+3)/4 = 3, and an empty file
            // gives 0 chunks.
            var total = (int)((length + Api.ChunkSize - 1) / Api.ChunkSize);
            using (var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                for (var chunk=0;chunk<total;chunk++) {
                    if (cancel()) throw new OperationCanceledException();
                    if (!chunks.Contains(chunk)) Api.Part(uploadId, chunk, ReadPart(stream, chunk, Api.ChunkSize));
                    // Reported bytes are capped at length, so the last of those three chunks
                    // reports 10 MiB, not 12.
                    if (progress != null) progress(Math.Min(length,(long)(chunk+1)*Api.ChunkSize), length);
                }
                if (CloudClient.Text(response, "verificationMode") == "after-upload") {
                    if (Phase != null) Phase("Ověřuji části na cloudu");
                    for (var chunk=0;chunk<total;chunk++) {
                        if (cancel()) throw new OperationCanceledException();
                        if (!verified.Contains(chunk)) {
                            var verification = Api.Call("/api/upload/"+uploadId+"/verify/"+chunk, new {}, "POST");
                            // An unverified chunk is resent once, and only when the server asks
                            // for the source; if it still fails, the upload stops with an
                            // IOException.
                            if (!CloudClient.Flag(verification,"verified") && CloudClient.Flag(verification,"sourceRequired")) {
                                Api.Part(uploadId, chunk, ReadPart(stream, chunk, Api.ChunkSize));
                                verification = Api.Call("/api/upload/"+uploadId+"/verify/"+chunk, new {}, "POST");
                            }
                            if (!CloudClient.Flag(verification,"verified")) throw new IOException("Server část ještě neověřil. Původní snímek zůstává ve frontě pro automatické pokračování.");
                        }
                    }
                }
            }
            if (Phase != null) Phase("Čekám na potvrzení dokončení cloudu");
            Api.Call("/api/upload/"+uploadId+"/complete", new {}, "POST");
            var status = Api.Call("/api/upload/"+uploadId+"/status", null, "GET");
            if (!CloudClient.Flag(status,"ready")) throw new IOException("Server dosud nepotvrdil dokončení souboru.");
        }
        public static HashSet<int> Numbers(Dictionary<string,object> response, string key) {
            object raw; if (!response.TryGetValue(key, out raw)) return new HashSet<int>();
            var values = new HashSet<int>(); var list = raw as System.Collections.IEnumerable;
            if (list != null) foreach (var item in list) values.Add(Convert.ToInt32(item)); return values;
        }
        /// <summary>
        /// Seeks to index times chunkSize and loops until the buffer is full, because one Read may
        /// return fewer bytes; the final chunk is shorter, and a file that shrinks mid-read throws
        /// EndOfStreamException.
        /// </summary>
        public static byte[] ReadPart(FileStream stream, int index, int chunkSize) {
            stream.Position = (long)index * chunkSize;
            var buffer = new byte[(int)Math.Min(chunkSize, stream.Length-stream.Position)];
            var read=0; while(read<buffer.Length){var n=stream.Read(buffer,read,buffer.Length-read);if(n==0)throw new EndOfStreamException();read+=n;}
            return buffer;
        }
        public void Get(string relative, string local, Func<bool> cancel, Action<long,long> progress) {
            // Downloads only a record that has an id and is marked ready.
            var file = Find(relative, false); if (file == null || string.IsNullOrEmpty(file.id) || !file.ready) throw new IOException("Ověřená cloudová verze není dostupná.");
            Api.Download(file, local, cancel, progress);
        }
        public void DeleteProbe(string relative) {
            // The ordinal prefix check limits deletion to the connection-test folder, and a path
            // that resolves to no stored file is skipped.
            if (!relative.StartsWith("_connection-tests/", StringComparison.Ordinal)) throw new InvalidOperationException("Mazat lze jen vlastní test připojení.");
            var file = Find(relative, false); if (file != null && !string.IsNullOrEmpty(file.id)) Api.Mutate(file, "trash", new {});
        }
    }
}
