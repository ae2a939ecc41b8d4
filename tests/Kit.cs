/*
 * Hosts a real KeePass in the test process and gives tests two ways to reach it. Kit runs code on
 * KeePass's UI thread, adds entries, finds and answers plugin dialogs and reads saved files.
 * Browser is a client that talks to the plugin's Unix socket using libsodium's crypto_box.
 * KeePassHost, the one collection fixture, sets the plugin's socket path, creates a
 * password-protected database and starts KeePass, returning once the socket answers and the
 * database is open. Tests run one at a time because they share that instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using KeePass;
using KeePass.Forms;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Security;
using KeePassLib.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlveTor.Tests
{
    /// <summary>
    /// Binds the KeePass collection name to one KeePassHost shared by every test class that joins
    /// the collection.
    /// </summary>
    [CollectionDefinition("KeePass")]
    public class KeePassCollection : ICollectionFixture<KeePassHost> { }

    // KeePass itself, run in the test process on its own UI thread with a test database open;
    // it loads the plugin from Plugins/AlveTor beside the tests, as it does for a user.
    public sealed class KeePassHost
    {
        public const string Password = "pw";
        /// <summary>
        /// A fresh folder per run holds the socket, config and database, so separate runs do not
        /// share files.
        /// </summary>
        public static readonly string Dir = Kit.TempDir();
        public static readonly string Socket = Path.Combine(Dir, "sock");
        public static readonly string DbPath = Path.Combine(Dir, "test.kdbx");

        public KeePassHost()
        {
            // Set before KeePass starts, so the plugin's UnixSocketPath returns Socket through
            // TW_SOCKET.
            Environment.SetEnvironmentVariable("TW_SOCKET", Socket);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            Kit.NewDb(DbPath);
            // The -pw: argument gives KeePass the database password on its command line.
            var t = new Thread(() => Program.Main(new[] { DbPath, "-pw:" + Password })) { IsBackground = true };
            // WinForms needs a single-threaded apartment on its UI thread.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Ready once a client can connect, the main form has a handle so Invoke works, and the
            // database is open.
            Kit.Wait(() => Kit.Listening(Socket) && Program.MainForm != null && Program.MainForm.IsHandleCreated
                && Kit.Ui(() => Program.MainForm.ActiveDatabase.IsOpen));
        }
    }

    public static class Kit
    {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public static MainForm Main { get { return Program.MainForm; } }
        public static PwDatabase Db { get { return Main.ActiveDatabase; } }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "alvetor-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        // The key of every test database.
        private static CompositeKey Key()
        {
            var key = new CompositeKey();
            key.AddUserKey(new KcpPassword(KeePassHost.Password));
            return key;
        }

        public static void NewDb(string path)
        {
            var db = new PwDatabase();
            db.New(IOConnectionInfo.FromPath(path), Key());
            db.Save(null);
            db.Close();
        }

        public static void Wait(Func<bool> cond, int ms = 20000)
        {
            // Polls every 50 ms and throws TimeoutException once ms (20 s by default) have passed;
            // cond always runs at least once.
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); !cond(); Thread.Sleep(50))
                if (DateTime.UtcNow > end) throw new TimeoutException();
        }

        public static bool Listening(string socket)
        {
            // A successful connect counts as listening, and the Browser is closed again at once.
            try { new Browser(socket).Dispose(); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Invoke runs f on KeePass's UI thread and blocks until it returns.
        /// </summary>
        public static T Ui<T>(Func<T> f) { return (T)Main.Invoke(f); }
        public static void Ui(Action a) { Main.Invoke(a); }

        // Adds an entry to the root group of the open database: title, url, user, password, then
        // further name/value pairs.
        public static PwEntry Entry(string title, string url, string user, string password, params string[] more)
        {
            return Ui(() =>
            {
                var pe = new PwEntry(true, true);
                // The four fixed fields come first and then more, all read as name/value pairs; a
                // null value leaves its field unset.
                var f = new[] { PwDefs.TitleField, title, PwDefs.UrlField, url, PwDefs.UserNameField, user, PwDefs.PasswordField, password }.Concat(more).ToArray();
                for (int i = 0; i < f.Length; i += 2)
                    if (f[i + 1] != null) pe.Strings.Set(f[i], new ProtectedString(false, f[i + 1]));
                Db.RootGroup.AddEntry(pe, true);
                // Refreshes the main window so the new entry is listed.
                Main.UpdateUI(false, null, true, Db.RootGroup, true, null, false);
                return pe;
            });
        }

        public static string Read(PwEntry pe, string field) { return Ui(() => pe.Strings.ReadSafe(field)); }

        public static Form Dialog(Func<Form, bool> match)
        {
            Form f = null;
            // Takes the last matching visible form in OpenForms, retrying until one appears or
            // Wait times out.
            Wait(() => (f = Ui(() => Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && match(x)))) != null);
            return f;
        }

        // Waits for a plugin dialog whose title holds the text, lets fill change it, clicks its
        // OK or Cancel button and returns the dialog's text.
        public static string Answer(string title, bool ok, Action<Form> fill = null)
        {
            // Matches only instances of exactly Form, so message boxes and dialogs of derived form
            // types are skipped.
            Form f = Dialog(x => x.GetType() == typeof(Form) && x.Text.Contains(title));
            string text = Ui(() =>
            {
                if (fill != null) fill(f);
                // The returned text is every label's text, then every list item, each on its own
                // line.
                return string.Join("\n", f.Controls.OfType<Label>().Select(l => l.Text)
                    .Concat(f.Controls.OfType<ListBox>().SelectMany(l => l.Items.Cast<object>().Select(o => o.ToString()))));
            });
            // as the button's click does; PerformClick does nothing while the form is still disabled
            Main.BeginInvoke(new Action(() => f.DialogResult = ((Button)(ok ? f.AcceptButton : f.CancelButton)).DialogResult));
            // Returns before the dialog closes, because the button's result is set asynchronously
            // on the UI thread.
            return text;
        }

        // Clicks a plugin menu item without waiting for what it opens; EndInvoke waits for it.
        public static IAsyncResult Click(ToolStripItemCollection menu, string item)
        {
            var it = Ui(() => Find(menu, item));
            return Main.BeginInvoke(new Action(() => it.PerformClick()));
        }

        private static ToolStripMenuItem Find(ToolStripItemCollection items, string text)
        {
            foreach (var it in items.OfType<ToolStripMenuItem>())
            {
                // Searches depth-first through items and their submenus; the first item whose text
                // starts with text wins, and null means none matched.
                if (it.Text.StartsWith(text)) return it;
                var sub = Find(it.DropDownItems, text);
                if (sub != null) return sub;
            }
            return null;
        }

        public static void Select(params PwEntry[] entries)
        {
            Ui(() =>
            {
                // Shows the root group first so the entries are in the list when they are
                // selected.
                Main.UpdateUI(false, null, true, Db.RootGroup, true, null, false);
                var l = new KeePassLib.Collections.PwObjectList<PwEntry>();
                foreach (var e in entries) l.Add(e);
                Main.SelectEntries(l, true, true);
            });
        }

        // Opens another test database in KeePass beside the first, which stays the active one.
        public static PwDatabase OpenSecond(string path)
        {
            NewDb(path);
            return Ui(() =>
            {
                var first = Main.DocumentManager.ActiveDocument;
                // Opening makes the new database active, so Db is read straight after and the
                // first document is then made active again.
                Main.OpenDatabase(IOConnectionInfo.FromPath(path), Key(), false);
                var db = Db;
                Main.MakeDocumentActive(first);
                return db;
            });
        }

        public static void Close(PwDatabase db)
        {
            Ui(() => { Main.DocumentManager.CloseDatabase(db); Main.UpdateUI(true, null, true, null, true, null, false); });
        }

        public static bool SavedHas(Func<PwDatabase, bool> test, string path = null)
        {
            var db = new PwDatabase();
            // Opens the file apart from KeePass, so only saved state is seen; the path defaults to
            // the main test database.
            db.Open(IOConnectionInfo.FromPath(path ?? KeePassHost.DbPath), Key(), null);
            try { return test(db); } finally { db.Close(); }
        }

        public static Dictionary<string, object> Obj(object o) { return (Dictionary<string, object>)o; }
        public static byte[] B64u(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Maps base64url to base64 and restores the padding: a 6-character input gets (4 − 2)
            // % 4 = 2 '=', and an 8-character input gets (4 − 0) % 4 = 0.
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
        /// <summary>
        /// Standard base64 with the padding removed and + and / replaced by - and _.
        /// </summary>
        public static string B64u(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    }

    // The browser side: a connection to the plugin's socket speaking the extension's protocol,
    // boxing with libsodium, an implementation of its own.
    public sealed class Browser : IDisposable
    {
        [DllImport("libsodium.so.23")] static extern int sodium_init();
        [DllImport("libsodium.so.23")] static extern int crypto_box_keypair(byte[] pk, byte[] sk);
        [DllImport("libsodium.so.23")] static extern int crypto_box_easy(byte[] c, byte[] m, ulong mlen, byte[] n, byte[] pk, byte[] sk);
        [DllImport("libsodium.so.23")] static extern int crypto_box_open_easy(byte[] m, byte[] c, ulong clen, byte[] n, byte[] pk, byte[] sk);

        /// <summary>
        /// Sent as clientID with every request.
        /// </summary>
        public readonly string ClientId = Guid.NewGuid().ToString();
        public readonly byte[] Pk = new byte[32], Sk = new byte[32];
        /// <summary>
        /// Replaced by ChangeKeys with the plugin's public key, which Box and Call use to open the
        /// channel.
        /// </summary>
        public byte[] ServerPk = new byte[32];
        /// <summary>
        /// Set by Paired; once IdKey is set, Call adds both to every message as keys.
        /// </summary>
        public string Id, IdKey;
        private readonly NetworkStream stream;

        public Browser(string socket = null)
        {
            sodium_init();
            crypto_box_keypair(Pk, Sk);
            var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            s.Connect(new Mono.Unix.UnixEndPoint(socket ?? KeePassHost.Socket));
            stream = new NetworkStream(s, true);
            // A read blocks at most 60 s, so an unanswered dialog makes the request fail instead
            // of hanging.
            stream.ReadTimeout = 60000;
        }

        public void Dispose() { stream.Dispose(); }

        public static byte[] Random(int n) { var b = new byte[n]; new System.Security.Cryptography.RNGCryptoServiceProvider().GetBytes(b); return b; }

        public Dictionary<string, object> Raw(object req)
        {
            // Sends one unencrypted JSON object and reads back one reply object.
            var b = Encoding.UTF8.GetBytes(Kit.Json.Serialize(req));
            stream.Write(b, 0, b.Length);
            var reply = new List<byte>();
            int depth = 0;
            do
            {
                int c = stream.ReadByte();
                if (c < 0) throw new EndOfStreamException();
                if (c == '{') depth++;
                if (c == '}') depth--;
                // Counts braces byte by byte and stops when the count falls back to zero on a
                // closing brace; bytes before the first opening brace are dropped.
                if (depth > 0 || c == '}') reply.Add((byte)c);
            } while (depth > 0);
            return Kit.Obj(Kit.Json.DeserializeObject(Encoding.UTF8.GetString(reply.ToArray())));
        }

        public Dictionary<string, object> ChangeKeys()
        {
            var r = Raw(new Dictionary<string, object> { { "action", "change-public-keys" }, { "publicKey", Convert.ToBase64String(Pk) },
                { "nonce", Convert.ToBase64String(Random(24)) }, { "clientID", ClientId } });
            ServerPk = Convert.FromBase64String((string)r["publicKey"]);
            return r;
        }

        public byte[] Box(byte[] m, byte[] nonce)
        {
            // crypto_box_easy writes the 16-byte tag followed by the ciphertext, so the output is
            // 16 bytes longer than m.
            var c = new byte[m.Length + 16];
            crypto_box_easy(c, m, (ulong)m.Length, nonce, ServerPk, Sk);
            return c;
        }

        // Sends an encrypted request; returns the opened reply, or the clear error reply.
        public Dictionary<string, object> Call(string action, Dictionary<string, object> msg = null, byte[] nonce = null)
        {
            msg = msg ?? new Dictionary<string, object>();
            // The inner message repeats the action and, once the browser is paired, also carries
            // the id and key.
            if (!msg.ContainsKey("action")) msg["action"] = action;
            if (IdKey != null && !msg.ContainsKey("keys"))
                msg["keys"] = new[] { new Dictionary<string, object> { { "id", Id }, { "key", IdKey } } };
            nonce = nonce ?? Random(24);
            var r = Raw(new Dictionary<string, object> { { "action", action }, { "clientID", ClientId }, { "nonce", Convert.ToBase64String(nonce) },
                { "message", Convert.ToBase64String(Box(Encoding.UTF8.GetBytes(Kit.Json.Serialize(msg)), nonce)) } });
            // Error replies arrive unencrypted and are returned as they are.
            if (r.ContainsKey("errorCode")) return r;
            var c = Convert.FromBase64String((string)r["message"]);
            var n = Convert.FromBase64String((string)r["nonce"]);
            var m = new byte[c.Length - 16];
            // Fails the test when the reply does not open with the returned nonce.
            Assert.Equal(0, crypto_box_open_easy(m, c, (ulong)c.Length, n, ServerPk, Sk));
            var inner = Kit.Obj(Kit.Json.DeserializeObject(Encoding.UTF8.GetString(m)));
            // Increments the caller's array in place, so a nonce that is to be reused must be
            // passed in as a copy.
            for (int i = 0; ++nonce[i] == 0; i++) { }   // the reply nonce is the request nonce plus one
            Assert.Equal(Convert.ToBase64String(nonce), (string)inner["nonce"]);
            return inner;
        }

        public Task<Dictionary<string, object>> Start(string action, Dictionary<string, object> msg = null)
        {
            // Runs Call on the thread pool, leaving the test thread free to answer any dialog the
            // request opens.
            return Task.Run(() => Call(action, msg));
        }

        // A browser that exchanged keys and was paired through the dialog.
        public static Browser Paired()
        {
            var b = new Browser();
            b.ChangeKeys();
            b.IdKey = Convert.ToBase64String(Random(32));
            var t = b.Start("associate", new Dictionary<string, object> { { "key", Convert.ToBase64String(b.Pk) }, { "idKey", b.IdKey } });
            // Accepting without a fill keeps whatever name the dialog shows, and that name comes
            // back as id.
            Kit.Answer("New connection", true);
            b.Id = (string)t.Result["id"];
            return b;
        }
    }
}
