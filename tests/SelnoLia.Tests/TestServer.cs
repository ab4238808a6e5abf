/*
 * Starts the DravoNiaServer executable as a child process and polls it until it answers, so tests
 * can talk to a real server. Port, data folder, credentials, two storages and chunk size all go to
 * it on the command line. Its stdout and stderr are gathered into one log, which is shown if
 * startup fails. SignedIn and WithRoot build Destinations that log in as User on the first
 * storage, and Dispose kills the process and deletes the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
namespace SelnoLia.Tests {
    /// <summary>The DravoNia server stand-in (stubs/DravoNiaServer) started as a process on a free loopback port with a
    /// temp data folder; Dispose stops it. Uploaded chunks lie in DataDir/uploads/&lt;id&gt;/&lt;n&gt;, ready files in DataDir/files/&lt;id&gt;.</summary>
    public sealed class TestServer : IDisposable {
        /// <summary>
        /// User and Password are both passed to the server and used by SignedIn, so the two always
        /// match.
        /// </summary>
        public readonly string Url, User = "anna", Password = "tajne-heslo", DataDir;
        public readonly string StorageId = "5f1d0c7a9e2b4c6d8e0f1a2b3c4d5e6f", OtherStorageId = "a0b1c2d3e4f5061728394a5b6c7d8e9f";
        public const string StorageName = "Hlavní disk", OtherStorageName = "Archiv";
        public readonly int ChunkSize;
        readonly Process process; readonly System.Text.StringBuilder log = new System.Text.StringBuilder();
        public TestServer(int chunkSize = 4096) {
            ChunkSize = chunkSize; DataDir = Path.Combine(Path.GetTempPath(), "dravonia-server-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(DataDir);
            // Binding to port 0 makes the OS pick a free port. The listener is stopped at once so
            // the server can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            Url = "http://127.0.0.1:" + port;
            // The executable is looked for next to the test assembly; CodeBase is a URI, and
            // LocalPath turns it into a file path.
            var exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(TestServer).Assembly.CodeBase).LocalPath), "DravoNiaServer.exe");
            var args = "--port " + port + " --data \"" + DataDir + "\" --user " + User + " --password " + Password + " --storage \"" + StorageId + ":" + StorageName + "\" --storage \"" + OtherStorageId + ":" + OtherStorageName + "\" --chunk " + chunkSize;
            // Under Mono the .exe cannot be launched directly, so "mono" is started with the
            // quoted exe path before the arguments.
            process = Process.Start(new ProcessStartInfo(Type.GetType("Mono.Runtime") != null ? "mono" : exe, (Type.GetType("Mono.Runtime") != null ? "\"" + exe + "\" " : "") + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // The handlers run on other threads, hence the lock. Reading both streams
            // asynchronously also keeps full pipe buffers from blocking the server.
            process.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); }; process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); }; process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // Polls every 100 ms for up to 20 seconds.
            for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100)) {
                // Any HTTP answer counts as ready, even an error status that arrives as a
                // WebException with a Response. Errors with no response keep the loop going until
                // the process exits or the deadline passes.
                try { var r = (HttpWebRequest)WebRequest.Create(Url + "/api/me"); r.Timeout = 1000; using (r.GetResponse()) { } break; }
                catch (WebException e) when (e.Response != null) { e.Response.Dispose(); break; }
                catch (WebException) { if (process.HasExited || DateTime.UtcNow > until) { Dispose(); throw new InvalidOperationException("DravoNiaServer se nespustil: " + log); } }
            }
        }
        /// <summary>A cloud Destination of this server, signed in through CloudClient (session stored protected).</summary>
        public Destination SignedIn(bool keepPassword = false) {
            var d = new Destination { Name = "Test", Kind = "cloud", ServerUrl = Url, CloudAccountId = StorageId, CloudAccountName = StorageName };
            // Login stores the session in d itself, so the returned Destination is usable as is.
            new CloudClient(d).Login(User, Password, keepPassword); return d;
        }
        /// <summary>A signed-in Destination whose Root is a new folder `name` at the top.</summary>
        public Destination WithRoot(string name = "Zálohy") { var d = SignedIn(); d.Root = new CloudClient(d).CreateFolder("", name); return d; }
        /// <summary>
        /// All errors are swallowed, so Dispose also works on an exited process or a second call.
        /// Waiting for exit before deleting keeps the server from holding files in DataDir.
        /// </summary>
        public void Dispose() { try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (Exception) { } try { Directory.Delete(DataDir, true); } catch (Exception) { } }
    }
}
