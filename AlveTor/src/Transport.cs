/*
 * Serves the browser connection on a per-user local endpoint: a named pipe on Windows, a Unix
 * domain socket elsewhere. Start creates the endpoint and a background accept thread. Each
 * accepted connection gets its own background thread and a fresh Handler, and a JsonSplitter
 * passes every complete JSON message to Handle and writes back any non-null reply. Stop sets the
 * shared stopping flag and then wakes the blocked accept, either by connecting a throwaway pipe
 * client or by closing the socket.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace AlveTor {
    public sealed class Transport {
        public const string Name = "de.calvolia.connect";

        private readonly Func<Handler> newHandler;
        /// <summary>
        /// Volatile because the accept and client threads read it while Stop writes it from another
        /// thread.
        /// </summary>
        private volatile bool stopping;
        private Thread acceptThread;
        private System.Net.Sockets.Socket unixListener;
        private string unixPath;

        public Transport(Func<Handler> newHandler) { this.newHandler = newHandler; }

        public static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
        public static string PipeName { get { return "de.calvolia.connect_" + Environment.UserName; } }

        /// <summary>
        /// Checked in order: TW_SOCKET as given; else XDG_RUNTIME_DIR when it is set and exists;
        /// else calvolia-connect-&lt;user&gt; under the temp path. A refused foreign directory
        /// throws out to the caller of Start.
        /// </summary>
        public static string UnixSocketPath() {
            var p = Environment.GetEnvironmentVariable("TW_SOCKET"); // path override
            if (!string.IsNullOrEmpty(p)) { return p; }
            var dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
                dir = Path.Combine(Path.GetTempPath(), "calvolia-connect-" + Environment.UserName);
                // in the shared temp folder a directory of another user is refused, and an own one
                // gets owner-only rights again
                if (Directory.Exists(dir)) {
                    if (!UnixSock.Owned(dir)) { throw new UnauthorizedAccessException(dir + " belongs to another user"); }
                    UnixSock.Chmod(dir, UnixSock.S_IRWXU);
                }
            }
            return Path.Combine(dir, Name);
        }

        public void Start() {
            if (IsWindows) {
                acceptThread = new Thread(AcceptPipes);
            } else {
                // The socket is bound before the thread starts, so a bind or permission failure
                // throws out of Start instead of being retried in the loop.
                StartUnix();
                acceptThread = new Thread(AcceptUnix);
            }
            acceptThread.IsBackground = true;
            acceptThread.Name = "AlveTor accept";
            acceptThread.Start();
        }

        public void Stop() {
            stopping = true;
            try {
                if (IsWindows) {
                    // WaitForConnection blocks the accept thread; this connection releases it, and
                    // the loop then sees stopping. 200 ms bounds the wait, and a timeout is
                    // swallowed by the catch.
                    using (var c = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.InOut)) { c.Connect(200); }
                } else {
                    // Closing makes the blocked Accept throw, and AcceptUnix then finds stopping
                    // set and exits; the socket file is removed with it.
                    unixListener.Close();
                    File.Delete(unixPath);
                }
            } catch (Exception) { }
        }

        private void AcceptPipes() {
            while (!stopping) {
                System.IO.Pipes.NamedPipeServerStream stream = null;
                try {
                    var sec = new System.IO.Pipes.PipeSecurity();
                    var me = System.Security.Principal.WindowsIdentity.GetCurrent().User;
                    sec.AddAccessRule(new System.IO.Pipes.PipeAccessRule(me, System.IO.Pipes.PipeAccessRights.ReadData | System.IO.Pipes.PipeAccessRights.WriteData | System.IO.Pipes.PipeAccessRights.ReadAttributes | System.IO.Pipes.PipeAccessRights.WriteAttributes | System.IO.Pipes.PipeAccessRights.ReadExtendedAttributes | System.IO.Pipes.PipeAccessRights.WriteExtendedAttributes | System.IO.Pipes.PipeAccessRights.CreateNewInstance | System.IO.Pipes.PipeAccessRights.ReadPermissions, System.Security.AccessControl.AccessControlType.Allow));
                    // The current user gets only the listed data, attribute and new-instance
                    // rights, and the network SID is denied outright, so remote pipe clients are
                    // refused.
                    sec.AddAccessRule(new System.IO.Pipes.PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkSid, null), System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
                    // -1 allows as many instances as the system permits; a new instance is created
                    // on each pass once the previous one is handed to Serve.
                    stream = new System.IO.Pipes.NamedPipeServerStream(PipeName, System.IO.Pipes.PipeDirection.InOut, -1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous, 65536, 65536, sec);
                    stream.WaitForConnection();
                    if (stopping) { stream.Dispose(); break; }
                    Serve(stream);
                } catch (Exception) {
                    if (stream != null) { stream.Dispose(); }
                    // A failure while creating or waiting disposes the instance and retries after
                    // a second, so a lasting error loops slowly instead of spinning.
                    Thread.Sleep(1000);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void StartUnix() {
            unixPath = UnixSocketPath();
            var dir = Path.GetDirectoryName(unixPath);
            if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); UnixSock.Chmod(dir, UnixSock.S_IRWXU); }
            // A socket file left from an earlier run would make Bind fail, so it is removed first.
            if (File.Exists(unixPath)) { File.Delete(unixPath); }
            unixListener = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified);
            // Masks group and other bits while Bind creates the socket file; the old mask is
            // restored in finally even when Bind throws, and Chmod then narrows the file to owner
            // read and write.
            var old = UnixSock.Umask(UnixSock.S_IRWXG | UnixSock.S_IRWXO); // owner-only right from creation
            try { unixListener.Bind(UnixSock.EndPoint(unixPath)); }
            finally { UnixSock.Umask(old); }
            UnixSock.Chmod(unixPath, UnixSock.S_IRUSR | UnixSock.S_IWUSR);
            unixListener.Listen(8);
        }

        private void AcceptUnix() {
            while (!stopping) {
                try {
                    var client = unixListener.Accept();
                    // The stream owns the socket, so disposing it in Serve closes the connection;
                    // handing off at once lets the next Accept run.
                    Serve(new System.Net.Sockets.NetworkStream(client, true));
                } catch (Exception) {
                    if (!stopping) { Thread.Sleep(500); }
                }
            }
        }

        private void Serve(Stream s) {
            var t = new Thread(delegate() {
                // A new Handler per connection, so any state a Handler keeps belongs to that one
                // client.
                var h = newHandler();
                var lockW = new object();
                var splitter = new JsonSplitter(delegate(string json) {
                    string resp;
                    // A throwing Handle is treated like a null reply: nothing is written and the
                    // connection stays open.
                    try { resp = h.Handle(json); } catch (Exception) { resp = null; }
                    if (resp == null) { return; }
                    var bytes = System.Text.Encoding.UTF8.GetBytes(resp);
                    // Write and Flush happen under one lock, so one reply's bytes are never
                    // interleaved with another's.
                    lock (lockW) { s.Write(bytes, 0, bytes.Length); s.Flush(); }
                });
                var buf = new byte[65536];
                try {
                    int n;
                    // Raw bytes go to the splitter, which reassembles messages across reads. The
                    // loop ends when the peer closes, a read fails or stopping is set, and the
                    // stream is disposed in every case.
                    while (!stopping && (n = s.Read(buf, 0, buf.Length)) > 0) { splitter.Feed(buf, n); }
                } catch (Exception) { } finally { s.Dispose(); }
            });
            t.IsBackground = true;
            t.Name = "AlveTor client";
            t.Start();
        }
    }
}
