/*
 * Starts KeePass.exe and the AlveTorProxy.exe proxy as separate mono processes, each in a
 * throw-away home and TMPDIR, and drives them over a Unix socket and over the proxy's stdin and
 * stdout. Frame and ReadFrame write and read the proxy's messages: a 4-byte length followed by
 * UTF-8 JSON. The tests check that the plugin listens, answers, locks the database, and removes
 * its socket on exit. They also check that neither program uses a temp folder owned by another
 * user, and that the proxy reports "not-running" when nothing listens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace AlveTor.Tests
{
    // KeePass started as its own program with the plugin installed, and the proxy as the browser
    // starts it.
    [Collection("KeePass")]
    public class ProgramTests
    {
        /// <summary>
        /// The test assembly's directory, where both executables are looked up.
        /// </summary>
        static readonly string Bin = Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location);

        static Process Run(string exe, string args, string home, string socket)
        {
            // Runs the executable under mono with redirected stdin and stdout, so tests can
            // exchange framed messages with the proxy.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // HOME and TMPDIR both point to the test's own folder. The two XDG variables are
            // removed so the runner's values do not reach the child. TW_SOCKET names the socket,
            // and a test passes null to leave the choice of path to the program.
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["TMPDIR"] = home;
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables.Remove("XDG_RUNTIME_DIR");
            psi.EnvironmentVariables["TW_SOCKET"] = socket;
            return Process.Start(psi);
        }

        /// <summary>
        /// The length prefix is written by BitConverter, in the machine's byte order.
        /// </summary>
        static byte[] Frame(string json)
        {
            var b = Encoding.UTF8.GetBytes(json);
            var r = new byte[b.Length + 4];
            BitConverter.GetBytes(b.Length).CopyTo(r, 0);
            b.CopyTo(r, 4);
            return r;
        }

        static string ReadFrame(Stream s)
        {
            var r = new BinaryReader(s);
            // BinaryReader reads the 4-byte length as little-endian, then exactly that many bytes.
            return Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
        }

        // KeePass with a new test database in home.
        static Process KeePass(string home, string socket)
        {
            // Each call creates a new database at home/t.kdbx and opens it with the host's
            // password from the command line.
            string db = Path.Combine(home, "t.kdbx");
            Kit.NewDb(db);
            return Run("KeePass.exe", "\"" + db + "\" -pw:" + KeePassHost.Password, home, socket);
        }

        static Process KeePass(out string socket)
        {
            string home = Kit.TempDir();
            socket = Path.Combine(home, "sock");
            var kp = KeePass(home, socket);
            // An out parameter cannot be captured by a lambda, so the path is copied to a local
            // first. The wait allows up to 60 seconds for the socket to accept connections.
            string s = socket;
            Kit.Wait(() => Kit.Listening(s), 60000);
            return kp;
        }

        [Fact]
        public void KeePassLoadsThePluginWhichListensAnswersAndRemovesItsSocketOnExit()
        {
            string socket;
            var kp = KeePass(out socket);
            try
            {
                using (var b = new Browser(socket))
                    Assert.Equal("true", b.ChangeKeys()["success"]);

                // the proxy relays a framed request to the running plugin and frames its reply
                var proxy = Run("AlveTorProxy.exe", "", Path.GetDirectoryName(socket), socket);
                // The public key and nonce are all-zero bytes of 32 and 24; the test only needs a
                // well-formed request that the plugin answers.
                var req = Frame("{\"action\":\"change-public-keys\",\"publicKey\":\"" + Convert.ToBase64String(new byte[32])
                    + "\",\"nonce\":\"" + Convert.ToBase64String(new byte[24]) + "\",\"clientID\":\"p\"}");
                proxy.StandardInput.BaseStream.Write(req, 0, req.Length);
                proxy.StandardInput.BaseStream.Flush();
                // The proxy's reply is framed like the request, so one ReadFrame gives the
                // plugin's whole JSON answer.
                var reply = Kit.Obj(Kit.Json.DeserializeObject(ReadFrame(proxy.StandardOutput.BaseStream)));
                Assert.Equal("AQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", reply["nonce"]);
                proxy.Kill();

                // A second KeePass started with -exit-all makes the running one exit. After up to
                // 30 seconds, its socket file must be gone.
                Run("KeePass.exe", "-exit-all", Path.GetDirectoryName(socket), socket).WaitForExit();
                Assert.True(kp.WaitForExit(30000));
                Assert.False(File.Exists(socket));
            }
            finally { if (!kp.HasExited) kp.Kill(); }
        }

        [Fact]
        public void LockDatabaseLocksKeePassAndAnswersNotOpened()
        {
            string socket;
            var kp = KeePass(out socket);
            try
            {
                using (var b = new Browser(socket))
                {
                    b.ChangeKeys();
                    // Kit.Wait repeats the request until a hash appears, since KeePass may answer
                    // before the database has finished opening.
                    Kit.Wait(() => b.Call("get-databasehash").ContainsKey("hash"));   // once the database is open
                    // Locking answers "1", and the hash request then gets the same code because no
                    // database is open.
                    Assert.Equal("1", b.Call("lock-database")["errorCode"]);
                    Assert.Equal("1", b.Call("get-databasehash")["errorCode"]);
                }
            }
            finally { kp.Kill(); }
        }

        [Fact]
        public void ATempFolderOfAnotherUserIsNeitherListenedInNorConnectedTo()
        {
            // Since TMPDIR is home, this is the folder and socket path the programs are expected
            // to use when given no socket. The test creates that folder itself and gives it to
            // another owner.
            string home = Kit.TempDir(), dir = Path.Combine(home, "calvolia-connect-" + Environment.UserName);
            string socket = Path.Combine(dir, "de.calvolia.connect"), control;
            Directory.CreateDirectory(dir);
            Assert.Equal(0, Mono.Unix.Native.Syscall.chown(dir, 65534, 65534));   // nobody's; the tests run as root
            // This KeePass gets no socket path, so it would use the folder above if it accepted
            // it.
            var other = KeePass(home, null);
            // Once the second instance is listening, the first has had time to start, and its
            // socket must not have appeared.
            var kp = KeePass(out control);   // started just after, and listening
            try { Assert.False(File.Exists(socket)); }
            finally { other.Kill(); kp.Kill(); }

            using (var listener = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified))
            {
                // Now a listener in that foreign-owned folder is made to look like a running
                // plugin. The proxy, with no socket path and its stdin closed, must refuse to
                // connect and answer "not-running".
                listener.Bind(new Mono.Unix.UnixEndPoint(socket));
                listener.Listen(1);
                Mono.Unix.Native.Syscall.chown(socket, 65534, 65534);
                var proxy = Run("AlveTorProxy.exe", "", home, null);
                proxy.StandardInput.Close();
                Assert.Equal("not-running", Kit.Obj(Kit.Json.DeserializeObject(ReadFrame(proxy.StandardOutput.BaseStream)))["errorCode"]);
            }
        }

        [Fact]
        public void ProxyWithNoPluginListeningWritesTheNotRunningErrorAndExits1()
        {
            string home = Kit.TempDir();
            var proxy = Run("AlveTorProxy.exe", "", home, Path.Combine(home, "none"));
            // The reply is read before waiting for exit, so the test gets the frame the proxy
            // wrote before ending. The exit code is checked last.
            var reply = Kit.Obj(Kit.Json.DeserializeObject(ReadFrame(proxy.StandardOutput.BaseStream)));
            Assert.True(proxy.WaitForExit(10000));
            Assert.Equal("not-running", reply["errorCode"]);
            Assert.Equal(1, proxy.ExitCode);
        }
    }
}
