/*
 * Answers JSON requests from a browser extension. After a key exchange sent in the clear, each
 * page gets its own encrypted channel, and every later request is decrypted, checked for a fresh
 * nonce and a matching inner action, then dispatched on the KeePass UI thread. The handlers pair a
 * browser by storing its identification key in database custom data, find logins by scoring URLs,
 * remember allow and deny decisions per host, save logins, and create, sign with, list, merge and
 * remove passkeys kept as entry strings. Channel state lives only in memory, so get-totp and
 * set-login work only after get-logins or an association on the same channel. Every change goes
 * through Persist, which marks the database modified and saves it if it had no earlier unsaved
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using KeePass.Forms;
using KeePass.Plugins;
using KeePass.UI;
using KeePass.Util.Spr;
using KeePassLib;
using KeePassLib.Security;

namespace AlveTor
{
    // The KeePassXC browser protocol: connection management, logins, TOTP and passkeys.
    public sealed class Handler
    {
        /// <summary>
        /// Sent back as "version" in the key-exchange reply and inside every encrypted success
        /// reply.
        /// </summary>
        public const string Version = "0.1.1";
        /// <summary>
        /// The full custom-data key is this prefix plus the name picked when pairing; its value is
        /// the browser's identification key in base64, which Associated compares against later
        /// requests.
        /// </summary>
        public const string AssocPrefix = "KPXC_BROWSER_"; // custom-data key, as in KeePassXC

        private readonly IPluginHost host;
        /// <summary>
        /// One serializer reads requests and writes replies and the stored custom-data JSON, capped
        /// at 2 MiB of JSON text.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };

        // One Nacl channel per connected page (clientID); keys do not survive a restart.
        private sealed class Client
        {
            /// <summary>
            /// The page's public key from change-public-keys, always 32 bytes; associate also
            /// requires the submitted "key" to equal it.
            /// </summary>
            public byte[] Pk;       // browser key
            /// <summary>
            /// This side's key pair, generated anew on every change-public-keys, so a second
            /// exchange for the same clientID replaces the whole channel and empties its sets.
            /// </summary>
            public byte[] MyPk, MySk;
            /// <summary>
            /// Base64 of every request nonce accepted on the channel; a repeat is refused, and the
            /// set is emptied once it passes 100000 entries to bound memory.
            /// </summary>
            public HashSet<string> Seen = new HashSet<string>();
            /// <summary>
            /// Lowercase hex uuids of entries already returned by get-logins on this channel;
            /// get-totp and updates in set-login accept only these.
            /// </summary>
            public HashSet<string> Granted = new HashSet<string>();
            /// <summary>
            /// Filled by associate and test-associate; set-login requires the active database's
            /// hash together with the given id to be here.
            /// </summary>
            public HashSet<string> Linked = new HashSet<string>();   // "hash:id" confirmed with its key on this channel
        }
        /// <summary>
        /// Channels by clientID; ChangeKeys keeps at most 64 by dropping one other client when a
        /// new one pushes the count over.
        /// </summary>
        private readonly Dictionary<string, Client> clients = new Dictionary<string, Client>();
        /// <summary>
        /// Custom-data key of the remembered access decisions: a JSON object mapping an entry's
        /// lowercase hex uuid to lists of allowed ("a") and denied ("d") hosts.
        /// </summary>
        private const string AccessKey = "TelvoroConnect.Access";
        /// <summary>
        /// Name of the root subgroup that receives logins created by set-login and new passkey
        /// entries that have no better group.
        /// </summary>
        private const string NewEntryGroup = "CalvoLia Connect";

        public Handler(IPluginHost host) { this.host = host; }

        internal static string Data(PwDatabase db, string key)
        {
            // The key is looked up as given first, and the older prefix is tried only when that
            // fails; writes always use the given key, so the older value stops mattering after the
            // first save.
            string v = db.CustomData.Get(key);
            return v ?? db.CustomData.Get(key.Replace("TelvoroConnect.", "SyvibexConnect.")); // older name
        }
        internal static PwGroup EntryGroup(PwDatabase db)
        {   // one shared group; a group of the old name is renamed
            // Only direct children of the root group are searched, by exact name; an existing
            // group with the new name wins over one with the old name.
            PwGroup g = db.RootGroup.Groups.FirstOrDefault(x => x.Name == NewEntryGroup);
            if (g != null) return g;
            g = db.RootGroup.Groups.FirstOrDefault(x => x.Name == "Telvoro Connect");
            // The old-named group is renamed in place, keeping its entries, and touched so the
            // change counts as a modification.
            if (g != null) { g.Name = NewEntryGroup; g.Touch(true, false); return g; }
            g = new PwGroup(true, true, NewEntryGroup, PwIcon.World);
            // Created only when neither name exists; the caller's Persist saves it together with
            // the entry put into it.
            db.RootGroup.AddGroup(g, true);
            return g;
        }

        // KeePassXC error codes, as understood by the browser extension.
        private const int E_DB_NOT_OPENED = 1, E_NO_PUBKEY = 3, E_DECRYPT = 4,
                          E_DENIED = 6, E_ASSOC = 8, E_KEY_CHANGE = 9,
                          E_ACTION = 12, E_EMPTY = 13, E_NO_URL = 14, E_NO_LOGINS = 15,
                          E_UUID = 18;
        private const int E_PK_EXCLUDED = 21, E_PK_CANCELED = 22, E_PK_BAD_URL = 25, E_PK_DOMAIN = 27,
                          E_PK_RPID = 28, E_PK_ALG = 29, E_PK_UNKNOWN = 31, E_PK_CHALLENGE = 32,
                          E_PK_USER_ID = 33;

        /// <summary>
        /// Returns the JSON reply text, or null when the request is not a JSON object. A ProtoError
        /// becomes a reply with action, errorCode and error, while success replies are encrypted
        /// with the channel keys.
        /// </summary>
        public string Handle(string text)
        {
            var req = json.DeserializeObject(text) as Dictionary<string, object>;
            if (req == null) return null;
            // Read before the try so that error replies can echo it; it may be null.
            string action = Str(req, "action");
            try
            {
                // The key exchange needs no existing channel and skips the decryption below.
                if (action == "change-public-keys")
                    return ChangeKeys(req);
                string cid = Str(req, "clientID");
                Client c;
                // An unknown clientID, for example after a restart emptied the dictionary, means
                // the extension has to redo the key exchange.
                if (cid == null || !clients.TryGetValue(cid, out c)) throw new ProtoError(E_NO_PUBKEY, "Client public key not received");

                byte[] nonce = B64(Str(req, "nonce"));
                byte[] message = B64(Str(req, "message"));
                if (message == null) throw new ProtoError(E_EMPTY, "Empty message received");
                // The nonce must decode to exactly 24 bytes; malformed base64 gives null from B64
                // and ends here too.
                if (nonce == null || nonce.Length != 24) throw new ProtoError(E_DECRYPT, "Cannot decrypt message");
                string nk = Convert.ToBase64String(nonce);
                // The nonce is recorded before decryption, so even a request that fails to decrypt
                // uses it up.
                if (!c.Seen.Add(nk)) throw new ProtoError(E_DECRYPT, "Nonce reused");
                if (c.Seen.Count > 100000) c.Seen.Clear();
                // Opened with the page's public key and this side's secret key; a null result is
                // reported as a decryption error.
                byte[] plain = Nacl.BoxOpen(message, nonce, c.Pk, c.MySk);
                if (plain == null) throw new ProtoError(E_DECRYPT, "Cannot decrypt message");

                var msg = json.DeserializeObject(Encoding.UTF8.GetString(plain)) as Dictionary<string, object>;
                // The inner message must repeat the outer action, so an outer action cannot be
                // paired with an encrypted body meant for another.
                if (msg == null || Str(msg, "action") != action) throw new ProtoError(E_ACTION, "Incorrect action");

                // Everything past the encrypted envelope touches the database, so it runs
                // on the UI thread. The channel itself (ids, nonces) changes on this thread only.
                Dictionary<string, object> res = null;
                ProtoError err = null;
                // Dispatch runs synchronously on the main window thread; a ProtoError is caught
                // there and rethrown here, so it still produces the error reply below.
                OnUi(() =>
                {
                    try { res = Dispatch(action, msg, c, req); }
                    catch (ProtoError pe) { err = pe; }
                });
                if (err != null) throw err;

                // The reply uses the incremented request nonce, both inside the encrypted body and
                // in the clear wrapper.
                byte[] respNonce = Nacl.Increment(nonce);
                // Dispatch either throws or returns a dictionary, so these fields are added to the
                // handler's own result.
                res["version"] = Version;
                res["success"] = "true";
                res["nonce"] = Convert.ToBase64String(respNonce);
                string replyJson = json.Serialize(res);
                // Sealed with the same key pair that opened the request, under the response nonce.
                byte[] box = Nacl.Box(Encoding.UTF8.GetBytes(replyJson), respNonce, c.Pk, c.MySk);
                return json.Serialize(new Dictionary<string, object> {
                    { "action", action },
                    { "message", Convert.ToBase64String(box) },
                    { "nonce", Convert.ToBase64String(respNonce) } });
            }
            catch (ProtoError pe)
            {
                // The error reply goes out in the clear, with no nonce and no version.
                return json.Serialize(new Dictionary<string, object> {
                    { "action", action },
                    { "errorCode", pe.Code.ToString() },
                    { "error", pe.Message } });
            }
        }

        // change-public-keys is the only message handled before a channel exists.
        private string ChangeKeys(Dictionary<string, object> req)
        {
            // Both values must be valid base64, the key 32 bytes and the nonce 24 bytes; the
            // clientID must be non-empty and at most 256 characters.
            byte[] pk = B64(Str(req, "publicKey")), nonce = B64(Str(req, "nonce"));
            string id = Str(req, "clientID");
            if (pk == null || pk.Length != 32 || nonce == null || nonce.Length != 24
                || string.IsNullOrEmpty(id) || id.Length > 256)
                throw new ProtoError(E_KEY_CHANGE, "Key change was not successful");
            // A new Client for an existing clientID replaces the old one, so its seen nonces,
            // grants and confirmed associations start empty.
            var cl = new Client { Pk = pk };
            Nacl.KeyPair(out cl.MyPk, out cl.MySk);
            clients[id] = cl;
            // When a 65th channel arrives, the first other key the dictionary enumerates is
            // dropped; the channel just added is never the one removed.
            if (clients.Count > 64) clients.Remove(clients.Keys.First(k => k != id));
            // This reply is plain JSON with this side's new public key and the incremented nonce;
            // nothing is encrypted yet.
            return json.Serialize(new Dictionary<string, object> {
                { "action", "change-public-keys" },
                { "version", Version },
                { "publicKey", Convert.ToBase64String(cl.MyPk) },
                { "nonce", Convert.ToBase64String(Nacl.Increment(nonce)) },
                { "success", "true" } });
        }

        /// <summary>
        /// Runs on the UI thread and maps the decrypted action to its handler. m is the decrypted
        /// message, outer the clear request, and c the channel whose sets the handlers update.
        /// </summary>
        private Dictionary<string, object> Dispatch(string action, Dictionary<string, object> m, Client c, Dictionary<string, object> outer)
        {
            switch (action)
            {
                case "get-databasehash":
                    return new Dictionary<string, object> { { "hash", Hash(ActiveDb()) } };
                case "associate":
                    // Both association actions record their hash:id pair on the channel, which
                    // set-login later requires.
                    return Linked(Associate(m, c), c);
                case "test-associate":
                    return Linked(TestAssociate(m), c);
                case "get-logins":
                    return GetLogins(m, c);
                case "get-totp":
                    return GetTotp(m, c);
                case "set-login":
                    return SetLogin(m, c);
                case "passkeys-register":
                    return PasskeyRegister(m);
                case "passkeys-get":
                    return PasskeyGet(m);
                case "passkeys-list":
                    return PasskeyList(m);
                case "get-domains":
                    return GetDomains(m);
                case "merge-passkeys":
                    return MergePasskeysAction(m);
                case "forget-access":
                    return ForgetAccessAction(m);
                case "passkeys-site":
                    return PasskeySite(m);
                case "passkeys-delete":
                    return PasskeyDelete(m);
                case "passkeys-signal":
                    return PasskeySignal(m);
                case "lock-database":
                    // Locks every open document and then answers with the not-opened error, so
                    // this action never gets a success reply.
                    host.MainWindow.LockAllDocuments();
                    throw new ProtoError(E_DB_NOT_OPENED, "Database not opened");
                default:
                    throw new ProtoError(E_ACTION, "Incorrect action");
            }
        }

        /// <summary>
        /// Builds the "hash:id" key from the reply of associate or test-associate; a missing field
        /// becomes an empty string through concatenation.
        /// </summary>
        private static Dictionary<string, object> Linked(Dictionary<string, object> res, Client c)
        {
            c.Linked.Add(Str(res, "hash") + ":" + Str(res, "id"));
            return res;
        }

        // ---- messages ------------------------------------------------------

        private Dictionary<string, object> Associate(Dictionary<string, object> m, Client c)
        {
            // Pairs with the active database only; with no active or open database it throws the
            // not-opened error.
            PwDatabase db = ActiveDb();
            byte[] key = B64(Str(m, "key")), idKey = B64(Str(m, "idKey"));
            // The key the browser submits must equal the channel key from the key exchange, and
            // the identification key must be 32 bytes.
            if (key == null || !key.SequenceEqual(c.Pk) || idKey == null || idKey.Length != 32)
                throw new ProtoError(E_ASSOC, "Association failed");
            string fp;
            // Fingerprint shown to the user: the first 8 bytes of SHA-256 over the identification
            // key, as 16 uppercase hex digits.
            using (var sha = SHA256.Create()) fp = BitConverter.ToString(sha.ComputeHash(idKey), 0, 8).Replace("-", "");
            // Split into four groups of four for reading, e.g. "3F2A9C01D4E5B678" becomes "3F2A
            // 9C01 D4E5 B678".
            fp = string.Join(" ", Enumerable.Range(0, 4).Select(i => fp.Substring(i * 4, 4)));

            // The dialog returns the name chosen for the pairing, or null on cancel; the callback
            // tells it whether a name already has a stored key.
            string id = Dialogs.Associate(host.MainWindow, DbName(db), fp,
                n => db.CustomData.Get(AssocPrefix + n) != null);
            if (id == null) throw new ProtoError(E_DENIED, "Action cancelled or denied");

            // Setting a name that already exists overwrites its stored key.
            db.CustomData.Set(AssocPrefix + id, Convert.ToBase64String(idKey));
            Persist(db);
            return new Dictionary<string, object> { { "hash", Hash(db) }, { "id", id } };
        }

        private Dictionary<string, object> TestAssociate(Dictionary<string, object> m)
        {
            // Checks only the active database, unlike get-logins, which accepts any open database
            // that knows the browser.
            PwDatabase db = ActiveDb();
            string id = Str(m, "id"), key = Str(m, "key");
            // A missing id or key fails the check as well.
            if (!Associated(db, id, key)) throw new ProtoError(E_ASSOC, "Association failed");
            return new Dictionary<string, object> { { "hash", Hash(db) }, { "id", id } };
        }

        // Matches the current page against the URL field of every open, associated
        // database and returns all entries for that site. The browser decides what to
        // fill: it asks for get-totp only on the entry the user actually picks.
        private Dictionary<string, object> GetLogins(Dictionary<string, object> m, Client c)
        {
            string url = Str(m, "url");
            Uri req;
            // Parsed by TryUrl, so a host without a scheme is taken as https and only http and
            // https pages are served.
            if (string.IsNullOrEmpty(url) || !TryUrl(url, out req))
                throw new ProtoError(E_NO_URL, "No URL provided");
            // with one open database a wrong association fails right away; with several the
            // databases that don't know the browser are simply skipped
            var keys = (m.ContainsKey("keys") ? m["keys"] as System.Collections.IEnumerable : null) ?? new object[0];
            // keys is a list of {id, key} pairs; a database is used when any pair matches its
            // stored identification key, and a value that is not a list counts as no keys.
            var databases = OpenDbs().Where(db => keys.OfType<Dictionary<string, object>>().Any(k =>
                Associated(db, Str(k, "id"), Str(k, "key")))).ToList();
            if (databases.Count == 0) throw new ProtoError(E_ASSOC, "Association failed");
            string reqHost = req.Host.ToLowerInvariant();
            var hits = new List<Tuple<PwEntry, PwDatabase, int>>();
            foreach (PwDatabase db in databases)
            {
                // The recycle bin is looked up once per database so that each entry can be checked
                // for being inside it.
                PwGroup bin = db.RecycleBinEnabled ? db.RootGroup.FindGroup(db.RecycleBinUuid, true) : null;
                foreach (PwEntry pe in db.RootGroup.GetEntries(true))
                {
                    if (bin != null && pe.IsContainedIn(bin)) continue;   // deleted entries keep their URL
                    // Match returns 0 for no match, otherwise a score from 2 to 7.
                    int sc = Match(pe, req);
                    if (sc > 0) hits.Add(Tuple.Create(pe, db, sc));
                }
            }
            // only the best domain match tier is kept
            if (hits.Count > 0)
            {
                // Halving drops the path bonus, so the tier is the domain level: scores 6 and 7
                // are both tier 3 and stay together, while a score of 4 next to them is dropped.
                int top = hits.Max(f => f.Item3 / 2);
                hits = hits.Where(f => f.Item3 / 2 == top).ToList();
            }
            // Remembered decisions per entry: "a" lists allowed hosts, "d" denied ones.
            Dictionary<PwDatabase, Dictionary<string, object>> access =
                new Dictionary<PwDatabase, Dictionary<string, object>>();
            // Loads each database's decisions at most once per request and keeps the parsed
            // object, so the changes below and the save use the same instance.
            Func<PwDatabase, Dictionary<string, object>> acc = db =>
            {
                Dictionary<string, object> a;
                if (!access.TryGetValue(db, out a))
                {
                    string r = Data(db, AccessKey);
                    var dec = r == null ? null : json.DeserializeObject(r) as Dictionary<string, object>;
                    access[db] = a = dec ?? new Dictionary<string, object>();
                }
                return a;
            };
            // Whether the entry's record lists the request host under the given kind; a missing
            // record or list counts as no.
            Func<Tuple<PwEntry, PwDatabase, int>, string, bool> has = (f, kind) =>
            {
                object e;
                var rec = acc(f.Item2).TryGetValue(Id(f.Item1), out e) ? e as Dictionary<string, object> : null;
                var l = rec != null && rec.ContainsKey(kind) ? rec[kind] as System.Collections.IEnumerable : null;
                return l != null && l.OfType<string>().Contains(reqHost);
            };
            // An entry allowed and not denied is served without asking; one denied for this host
            // is dropped without asking.
            var remembered = hits.Where(f => has(f, "a") && !has(f, "d")).ToList();
            var undecided  = hits.Where(f => !has(f, "a") && !has(f, "d")).ToList();
            if (undecided.Count > 0)
            {
                // The dialog gets one label per undecided entry and returns the indexes the user
                // allowed, plus whether to remember the choice.
                List<int> allowed = Dialogs.Access(host.MainWindow, reqHost,
                    undecided.Select(f => Label(f.Item1, f.Item2)).ToList(), out bool remember);
                for (int i = 0; i < undecided.Count; i++)
                {
                    bool yes = allowed.Contains(i);
                    if (yes) remembered.Add(undecided[i]);
                    // Only when remembering is chosen is every undecided entry recorded, as
                    // allowed or as denied.
                    if (remember)
                        Remember(acc(undecided[i].Item2), Id(undecided[i].Item1),
                            yes ? "a" : "d", reqHost);
                }
                // Only databases whose decisions were loaded in this request are written back,
                // each saved through Persist.
                if (remember)
                    foreach (KeyValuePair<PwDatabase, Dictionary<string, object>> kv in access)
                    {
                        kv.Key.CustomData.Set(AccessKey, json.Serialize(kv.Value));
                        Persist(kv.Key);
                    }
            }
            // With no allowed entry the reply is an error, even when matches existed.
            if (remembered.Count == 0) throw new ProtoError(E_NO_LOGINS, "No logins found");
            var entries = new List<object>();
            // Better scores first, then by title as the user sees it.
            foreach (var f in remembered.OrderByDescending(x => x.Item3).ThenBy(x => Field(x.Item1, x.Item2, PwDefs.TitleField)))
            {
                PwEntry pe = f.Item1;
                // Every returned entry is granted on this channel; get-totp and updates in
                // set-login check this set.
                c.Granted.Add(Id(pe));
                entries.Add(new Dictionary<string, object> {
                    { "name", Field(pe, f.Item2, PwDefs.TitleField) },
                    { "login", Field(pe, f.Item2, PwDefs.UserNameField) },
                    { "password", Field(pe, f.Item2, PwDefs.PasswordField) },
                    { "uuid", Id(pe) },
                    { "group", pe.ParentGroup != null ? pe.ParentGroup.Name : "" },
                    { "totp", Totp.Generate(pe, DateTime.UtcNow) },
                    { "expired", pe.Expires && pe.ExpiryTime < DateTime.UtcNow ? "true" : "false" },
                    { "stringFields", new object[0] } });
            }
            // hash names only the first matched database, and id is always empty here.
            return new Dictionary<string, object> {
                { "count", entries.Count },
                { "entries", entries },
                { "hash", Hash(databases[0]) },
                { "id", "" } };
        }

        // Same TOTP as KeePassXC: requested per entry, after get-logins.
        private Dictionary<string, object> GetTotp(Dictionary<string, object> m, Client c)
        {
            // Uuids are compared in lowercase hex, the form Id produces.
            string uuid = (Str(m, "uuid") ?? "").ToLowerInvariant();
            if (!c.Granted.Contains(uuid)) throw new ProtoError(E_UUID, "No valid UUID provided");
            // Searched in all open databases, not only the associated ones; a granted entry that
            // no longer exists gives the uuid error.
            var hit = FindEntry(uuid);
            if (hit == null) throw new ProtoError(E_UUID, "No valid UUID provided");
            return new Dictionary<string, object> { { "totp", Totp.Generate(hit.Item1, DateTime.UtcNow) } };
        }

        // Fill or update the login of a site. With an uuid the entry found is updated
        // after confirmation; without one a new entry is added to the active database.
        private Dictionary<string, object> SetLogin(Dictionary<string, object> m, Client c)
        {
            // Throws when no database is active, even when the update targets an entry of another
            // database.
            PwDatabase db = ActiveDb();
            string url = Str(m, "url"), login = Str(m, "login") ?? "", password = Str(m, "password") ?? "";
            string uuid = (Str(m, "uuid") ?? "").ToLowerInvariant();
            Uri origin;
            if (string.IsNullOrEmpty(url) || !TryUrl(url, out origin))
                throw new ProtoError(E_NO_URL, "No URL provided");
            string id = Str(m, "id");
            // The id must be stored in the active database and confirmed on this channel, through
            // associate or test-associate, for that database's hash.
            if (string.IsNullOrEmpty(id) || db.CustomData.Get(AssocPrefix + id) == null
                || !c.Linked.Contains(Hash(db) + ":" + id))
                throw new ProtoError(E_ASSOC, "Association failed");

            PwEntry pe;
            if (uuid.Length > 0)
            {
                // An update is allowed only for an entry that get-logins returned on this channel.
                if (!c.Granted.Contains(uuid)) throw new ProtoError(E_UUID, "No valid UUID provided");
                var hit = FindEntry(uuid);
                if (hit == null) throw new ProtoError(E_UUID, "No valid UUID provided");
                pe = hit.Item1;
                // The entry's own database replaces the active one for the backup, the memory
                // protection settings and the save.
                db = hit.Item2;
                // the password of an existing entry never changes without asking
                if (!Dialogs.Confirm(host.MainWindow, Dialogs.T("Update entry", "Eintrag aktualisieren"),
                    string.Format(Dialogs.T("Update the password of \"{0}\" ({1})?", "Passwort von \"{0}\" ({1}) aktualisieren?"), Field(pe, db, PwDefs.TitleField), login)))
                    throw new ProtoError(E_DENIED, "Action cancelled or denied");
                // A history copy keeps the old password before it is overwritten below.
                pe.CreateBackup(db);
            }
            else
            {
                PwGroup entryGroup = EntryGroup(db);
                pe = new PwEntry(true, true);
                entryGroup.AddEntry(pe, true);
                pe.Strings.Set(PwDefs.TitleField, new ProtectedString(db.MemoryProtection.ProtectTitle, origin.Host));
                pe.Strings.Set(PwDefs.UrlField, new ProtectedString(db.MemoryProtection.ProtectUrl, origin.GetLeftPart(UriPartial.Authority)));
            }
            // User name and password are set on both paths under the database's memory protection
            // settings; missing values become empty strings.
            pe.Strings.Set(PwDefs.UserNameField, new ProtectedString(db.MemoryProtection.ProtectUserName, login));
            pe.Strings.Set(PwDefs.PasswordField, new ProtectedString(db.MemoryProtection.ProtectPassword, password));
            pe.Touch(true, false);
            // Saved at once unless the database already had unsaved changes.
            Persist(db);
            // count and entries are null in this reply, and hash names the database actually
            // written.
            return new Dictionary<string, object> { { "count", null }, { "entries", null }, { "error", "" }, { "hash", Hash(db) } };
        }

        // ---- helpers -------------------------------------------------------

        private void OnUi(Action a)
        {
            MainForm w = host.MainWindow;
            // Invoke blocks this thread until the action has run on the UI thread, so the values
            // captured by the lambda are ready when it returns.
            if (w.InvokeRequired) w.Invoke(a); else a();
        }

        private PwDatabase ActiveDb()
        {
            // host.Database is the document shown in KeePass, not one chosen by the request.
            PwDatabase db = host.Database;
            if (db == null || !db.IsOpen) throw new ProtoError(E_DB_NOT_OPENED, "Database not opened");
            return db;
        }

        public IEnumerable<PwDatabase> OpenDbs()
        {
            // Locked documents are left out.
            return host.MainWindow.DocumentManager.GetOpenDatabases().Where(d => d.IsOpen);
        }

        // The SHA-256 of the raw UUID bytes of the root group, lowercase hex.
        private static string Hash(PwDatabase db)
        {
            // The 16 uuid bytes give a 32-byte digest written as 64 lowercase hex digits, which
            // stays the same as long as the root group keeps its uuid.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(db.RootGroup.Uuid.UuidBytes)).Replace("-", "").ToLowerInvariant();
        }

        private static string DbName(PwDatabase db)
        {
            // Falls back to the file path when the database has no name set.
            return string.IsNullOrEmpty(db.Name) ? db.IOConnectionInfo.Path : db.Name;
        }

        // Compares the stored identification key in constant time.
        private static bool Associated(PwDatabase db, string id, string key)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(key)) return false;
            string stored = db.CustomData.Get(AssocPrefix + id);
            if (stored == null) return false;
            // Both sides are compared as base64 text, not as decoded bytes.
            var a = Encoding.ASCII.GetBytes(stored);
            var b = Encoding.ASCII.GetBytes(key);
            // Different lengths return early; only keys of equal length reach the loop, which
            // visits every byte.
            if (a.Length != b.Length) return false;
            int d = 0;
            // Differences are OR-ed together and tested once after the loop, so the loop runs the
            // same number of steps wherever the first mismatch lies.
            for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }

        private static string Id(PwEntry pe)
        {
            // This lowercase hex form is the key in the granted sets and access decisions and the
            // uuid sent to the browser.
            return pe.Uuid.ToHexString().ToLowerInvariant();
        }

        private Tuple<PwEntry, PwDatabase> FindEntry(string id)
        {
            // The first match over all open databases wins; returns null when none matches.
            foreach (var db in OpenDbs())
                foreach (var pe in db.RootGroup.GetEntries(true))
                    if (Id(pe) == id) return Tuple.Create(pe, db);
            return null;
        }

        private static string Field(PwEntry pe, PwDatabase db, string name)
        {
            string v = pe.Strings.ReadSafe(name);
            // Placeholders are resolved only when the text contains a brace; plain text is
            // returned as read, and a missing field reads as an empty string.
            if (v.IndexOf('{') >= 0)
                v = SprEngine.Compile(v, new SprContext(pe, db,
                    SprCompileFlags.EntryStrings | SprCompileFlags.EntryStringsSpecial | SprCompileFlags.References));
            return v;
        }

        private static string Label(PwEntry pe, PwDatabase db)
        {
            string user = pe.Strings.ReadSafe(PwDefs.UserNameField);
            // The user name is added in parentheses only when it is non-empty and has no brace, so
            // unresolved placeholders never show in dialogs.
            return Field(pe, db, PwDefs.TitleField)
                + (user.Length > 0 && user.IndexOf('{') < 0 ? " (" + user + ")" : "");
        }

        // ---- URL handling --------------------------------------------------

        // A URL without a scheme is taken as https.
        private static bool TryUrl(string s, out Uri u)
        {
            s = s.Trim();
            if (s.IndexOf("://", StringComparison.Ordinal) < 0) s = "https://" + s;
            // Anything other than http or https, and any URL without a host, is rejected.
            return Uri.TryCreate(s, UriKind.Absolute, out u)
                && (u.Scheme == "https" || u.Scheme == "http")
                && u.Host.Length > 0;
        }

        // Scores an entry against the requested URL: the same host (www. ignored), a
        // subdomain of the stored host, or the same registrable domain (never for public
        // suffixes like github.io). A stored https URL never matches an http page, a
        // stored explicit port must match, and a matching path prefix adds one.
        private static int Match(PwEntry pe, Uri req)
        {
            // Keeps the best score over all URL fields of the entry: domain level times two, plus
            // one for a path match.
            int best = 0;
            string reqBare = Bare(req.Host);
            // Subdomain and registrable matches need a DNS name with at least one dot on both
            // sides; IP addresses and single-label hosts match only exactly.
            bool reqDns = req.HostNameType == UriHostNameType.Dns && reqBare.IndexOf('.') > 0;
            foreach (var kv in pe.Strings)
            {
                // The standard URL field and any string whose name starts with KP2A_URL are both
                // considered.
                if (kv.Key != PwDefs.UrlField && !kv.Key.StartsWith("KP2A_URL", StringComparison.Ordinal)) continue;
                string v = kv.Value.ReadString();
                Uri u;
                // Empty values, and values starting with a brace such as placeholders, are
                // skipped.
                if (v.Length == 0 || v.StartsWith("{") || !TryUrl(v, out u)) continue;

                string bare = Bare(u.Host);
                bool dns = reqDns && u.HostNameType == UriHostNameType.Dns && bare.IndexOf('.') > 0;
                int domain;
                if (bare == reqBare) domain = 3;
                else if (dns && reqBare.EndsWith("." + bare, StringComparison.Ordinal)) domain = 2;
                else if (dns && Registrable(bare) == Registrable(reqBare) && !PublicSuffixes.Contains(Registrable(reqBare))) domain = 1;
                else domain = 0;
                if (domain == 0) continue;
                // A stored https URL is skipped for an http page, while a stored http URL still
                // matches an https page.
                if (u.Scheme == "https" && req.Scheme == "http") continue;
                if (!u.IsDefaultPort && u.Port != req.Port) continue;
                int score = domain * 2;
                // A stored /login matches a request path of /login/step2 and adds one; a stored
                // root path "/" never adds.
                if (u.AbsolutePath.Length > 1 && req.AbsolutePath.StartsWith(u.AbsolutePath, StringComparison.Ordinal)) score++;
                best = Math.Max(best, score);
            }
            return best;
        }

        private static string Bare(string host)
        {
            host = host.ToLowerInvariant().TrimEnd('.');
            return host.StartsWith("www.", StringComparison.Ordinal) && host.IndexOf('.', 4) > 0 ? host.Substring(4) : host;
        }

        /// <summary>
        /// Records host h under kind for entry id and removes it from the other list, so a host is
        /// never both allowed and denied for one entry.
        /// </summary>
        private static void Remember(Dictionary<string, object> a, string id, string kind, string h)
        {
            object o;
            var rec = a.TryGetValue(id, out o) ? o as Dictionary<string, object> : null;
            if (rec == null) a[id] = rec = new Dictionary<string, object>();
            foreach (string k in new[] { "a", "d" })
            {
                var l = rec.ContainsKey(k) ? rec[k] as System.Collections.IEnumerable : null;
                // Existing lists are copied without h and without items that are not strings.
                var list = l == null ? new List<string>() : l.OfType<string>().Where(x => x != h).ToList();
                if (k == kind) list.Add(h);
                rec[k] = list;
            }
        }

        // Marks the database as modified and saves it right away.
        private void Persist(PwDatabase db)
        {
            // the marker belongs to the file on disk: if it already had unsaved changes,
            // leave the save to whoever made them
            bool wasClean = !db.Modified;
            // Set after the old state was read, so the test below still sees whether the changes
            // predate this call.
            db.Modified = true;
            // Refreshes the main window after the change.
            host.MainWindow.UpdateUI(false, null, true, null, true, null, true);
            // When the database already had unsaved changes, it stays marked modified but unsaved.
            if (wasClean) host.MainWindow.SaveDatabase(db, null);
        }

        // ---- misc ----------------------------------------------------------

        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            // Any non-null value is turned into text, so numbers and booleans in the JSON come
            // back as strings, e.g. -7 becomes "-7".
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : null;
        }

        private static byte[] B64(string s)
        {
            // Null, empty and malformed input all give null, so callers need only one null check.
            if (string.IsNullOrEmpty(s)) return null;
            try { return Convert.FromBase64String(s); }
            catch (FormatException) { return null; }
        }

        // ===========================================================
        // passkeys (KPEX_PASSKEY_* custom data, shared with KPEx)
        // ===========================================================

        // KPEx field names so passkeys created here work unchanged in KPEx and KeePassXC
        private const string PK_USERNAME = "KPEX_PASSKEY_USERNAME";
        private const string PK_CRED_ID = "KPEX_PASSKEY_CREDENTIAL_ID";
        /// <summary>
        /// The private key is stored here as PEM text; any entry that has this field is treated as
        /// holding a passkey.
        /// </summary>
        private const string PK_PEM = "KPEX_PASSKEY_PRIVATE_KEY_PEM";
        private const string PK_RP = "KPEX_PASSKEY_RELYING_PARTY";
        private const string PK_USER_HANDLE = "KPEX_PASSKEY_USER_HANDLE";
        private const string PK_FLAG_BE = "KPEX_PASSKEY_FLAG_BE";   // backup eligible / backed up flags
        private const string PK_FLAG_BS = "KPEX_PASSKEY_FLAG_BS";
        // plugin-specific answers to a website: which login a passkey belongs to, and
        // which passkeys to keep although the site reports them missing
        private const string PkAutoKey = "TelvoroConnect.PasskeyAuto";
        /// <summary>
        /// JSON object mapping a credential id to the day the user chose to keep it after a site
        /// reported it gone; only the presence of the id is checked.
        /// </summary>
        private const string PkKeepKey = "TelvoroConnect.PasskeyKeep";

        // the passkey field set (KPEx names, shared with KeePassXC); "Password" is not one
        private static readonly string[] PkFields = { PK_USERNAME, PK_CRED_ID, PK_PEM, PK_RP,
                                                   PK_USER_HANDLE, PK_FLAG_BE, PK_FLAG_BS };

        // private registry suffixes that must not be treated as one site
        private static readonly HashSet<string> PublicSuffixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "co.uk", "org.uk", "ac.uk", "gov.uk", "com.au", "net.au", "org.au", "co.jp", "ne.jp", "or.jp",
            "com.br", "co.in", "co.za", "com.tr", "com.cn", "com.mx", "co.nz", "com.sg", "com.sa", "com.eg",
            "com.sy", "com.lb", "co.il", "com.ua", "in.ua", "github.io", "gitlab.io", "pages.dev",
            "workers.dev", "vercel.app", "netlify.app", "herokuapp.com", "web.app", "firebaseapp.com",
            "azurewebsites.net", "cloudfront.net", "appspot.com", "blogspot.com", "glitch.me",
            "onrender.com", "fly.dev", "repl.co", "ngrok.io", "ngrok-free.app", "s3.amazonaws.com",
            "dyndns.org", "duckdns.org" };

        // AAGUID reported in the attested credential data
        private static readonly byte[] Aaguid = { 0x5E, 0xE2, 0xC0, 0x1C, 0x7E, 0x50, 0x4A, 0x7E,
                                                  0x9E, 0x7C, 0x7E, 0xC0, 0xB5, 0xC0, 0xA1, 0xE1 };

        // ---- read/write helpers --------------------------------------------

        // an entry is a passkey if it both stores one and points at the site
        private static IEnumerable<Tuple<PwEntry, PwDatabase>> PasskeyEntries(IEnumerable<PwDatabase> dbs, string rpId)
        {
            // Lazily yields every entry outside the recycle bin that has a stored private key and
            // whose relying party equals rpId exactly, case ignored; parent and child domains
            // don't count here.
            foreach (var db in dbs)
            {
                PwGroup bin = db.RecycleBinEnabled ? db.RootGroup.FindGroup(db.RecycleBinUuid, true) : null;
                foreach (var pe in db.RootGroup.GetEntries(true))
                {   // deleted passkeys stay invisible
                    if (bin != null && pe.IsContainedIn(bin)) continue;
                    if (pe.Strings.Get(PK_PEM) != null && string.Equals(pe.Strings.ReadSafe(PK_RP), rpId, StringComparison.OrdinalIgnoreCase))
                        yield return Tuple.Create(pe, db);
                }
            }
        }

        // ---- parameter checks ----------------------------------------------

        private static Uri Origin(string s)
        {
            // Parsed as given with no scheme added, unlike TryUrl.
            Uri u;
            if (string.IsNullOrEmpty(s) || !Uri.TryCreate(s, UriKind.Absolute, out u))
                throw new ProtoError(E_PK_BAD_URL, "Invalid URL provided");
            bool local = u.Host == "localhost" || u.Host == "127.0.0.1";
            if (u.Scheme != "https" && !(u.Scheme == "http" && local))
                throw new ProtoError(26, "Origin not allowed");
            return u;
        }

        // the rpId must be the origin's host or one of its parent domains
        private static string RpId(string rpId, Uri origin)
        {
            // An empty rpId defaults to the origin's host.
            string originHost = origin.Host.ToLowerInvariant();
            rpId = string.IsNullOrEmpty(rpId) ? originHost : rpId.ToLowerInvariant().TrimEnd('.');
            // Origin login.example.com allows rpId example.com or login.example.com, but not
            // other.example.com or ample.com, since the match needs the dot.
            if (originHost != rpId && !originHost.EndsWith("." + rpId, StringComparison.Ordinal))
                throw new ProtoError(E_PK_RPID, "Domain and rpId do not match");
            // Apart from localhost, the rpId needs a dot and must not itself be a listed suffix,
            // so com or github.io is refused.
            if (rpId != "localhost" && (rpId.IndexOf('.') < 0 || PublicSuffixes.Contains(rpId)))
                throw new ProtoError(E_PK_DOMAIN, "Domain is not valid");
            return rpId;
        }

        private static byte[] ClientData(string type, byte[] challenge, Uri origin)
        {
            string o = origin.GetLeftPart(UriPartial.Authority);
            // Assembled as text in a fixed key order; the challenge is base64url, so it needs no
            // escaping.
            return Encoding.UTF8.GetBytes("{\"type\":\"" + type + "\",\"challenge\":\"" + B64u(challenge)
                + "\",\"origin\":\"" + o + "\",\"crossOrigin\":false}");
        }

        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            object v;
            // Returns null when the key is missing or its value is not a JSON object.
            return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }

        private static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> d, string k)
        {
            object v;
            // Strings are excluded although they are enumerable, and items that are not objects
            // are dropped; a missing key gives an empty sequence.
            return d != null && d.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string)
                ? ((System.Collections.IEnumerable)v).OfType<Dictionary<string, object>>()
                : Enumerable.Empty<Dictionary<string, object>>();
        }

        private static byte[] Sha256(byte[] b)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(b);
        }

        private static byte[] Sub(byte[] b, int offset, int count)
        {
            byte[] r = new byte[count];
            // Throws when offset plus count runs past the end of the array.
            Buffer.BlockCopy(b, offset, r, 0, count);
            return r;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            // The total length is summed first, then the parts are copied back to back in order.
            byte[] r = new byte[parts.Sum(p => p.Length)];
            int pos = 0;
            foreach (byte[] p in parts)
            {
                Buffer.BlockCopy(p, 0, r, pos, p.Length);
                pos += p.Length;
            }
            return r;
        }

        public static string B64u(byte[] b)
        {
            // Standard base64 turned into its URL-safe form: padding dropped, + to -, / to _.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] B64u(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding: a remainder of 2 gets "==" and 3 gets "=", while a remainder
            // of 1 is left as is and then fails to decode, giving null.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            try { return Convert.FromBase64String(s); }
            catch (FormatException) { return null; }
        }

        // registrable domain: the last two labels, three under a listed suffix
        public static string Registrable(string host)
        {
            // login.example.com gives example.com, and a.b.co.uk gives b.co.uk because co.uk is
            // listed; hosts of one or two labels come back whole.
            string[] l = host.ToLowerInvariant().TrimEnd('.').Split('.');
            if (l.Length <= 2) return string.Join(".", l);
            string suffix = l[l.Length - 2] + "." + l[l.Length - 1];
            return PublicSuffixes.Contains(suffix) ? l[l.Length - 3] + "." + suffix : suffix;
        }

        // ---- merging a passkey into its login entry ------------------------

        public int MergePasskeys(IEnumerable<PwDatabase> dbs)
        {
            // Collects all pairs first and changes nothing until the user confirms the whole list.
            var pairs = new List<Tuple<PwEntry, PwEntry, PwDatabase>>();
            foreach (PwDatabase db in dbs)
            {
                PwGroup bin = db.RecycleBinEnabled ? db.RootGroup.FindGroup(db.RecycleBinUuid, true) : null;
                var all = db.RootGroup.GetEntries(true).Cast<PwEntry>().Where(pe => bin == null || !pe.IsContainedIn(bin)).ToList();
                // Sources are passkey entries without a password; an entry with a password is left
                // where it is.
                foreach (var src in all.Where(pe => pe.Strings.Get(PK_PEM) != null && pe.Strings.ReadSafe(PwDefs.PasswordField).Length == 0))
                {
                    string reg = Registrable(src.Strings.ReadSafe(PK_RP));
                    string user = src.Strings.ReadSafe(PK_USERNAME);
                    // Falls back to the entry's user name when the passkey's own user name field
                    // is empty.
                    if (user.Length == 0) user = src.Strings.ReadSafe(PwDefs.UserNameField);
                    // Targets are other entries of the same database without a passkey, with the
                    // same user name (trimmed, case ignored) and a URL or relying party under that
                    // domain.
                    var targets = all.Where(pe => !ReferenceEquals(pe, src)
                        && pe.Strings.Get(PK_PEM) == null
                        && SameUser(pe, user)
                        && SiteHosts(pe).Any(h => Registrable(h) == reg)).ToList();
                    // only an unambiguous match gets merged, otherwise the passkey would be
                    // glued to a login of the wrong website
                    if (targets.Count == 1 && !pairs.Any(x => ReferenceEquals(x.Item2, targets[0])))
                        pairs.Add(Tuple.Create(src, targets[0], db));
                }
            }
            // An empty list is reported to the user and returns 0 without touching any database.
            if (pairs.Count == 0)
            {
                Dialogs.Info(host.MainWindow, Dialogs.T("Merge passkeys", "Passkeys zusammenführen"),
                    Dialogs.T("Nothing to merge – every passkey already sits in its login entry (or no matching login with the same user name was found).",
                              "Nichts zusammenzuführen – jeder Passkey liegt schon im Login-Eintrag (oder es gibt keinen passenden Eintrag mit gleichem Benutzernamen)."));
                return 0;
            }
            // Each planned move is listed as relying party, passkey user name and target title.
            var lines = pairs.Select(x => x.Item1.Strings.ReadSafe(PK_RP) + " (" + x.Item1.Strings.ReadSafe(PK_USERNAME) + ")  →  " + x.Item2.Strings.ReadSafe(PwDefs.TitleField));
            if (!Dialogs.Confirm(host.MainWindow, Dialogs.T("Merge passkeys", "Passkeys zusammenführen"),
                Dialogs.T("Move these passkeys into the login entry? The separate passkey entries go to the recycle bin.\r\n\r\n",
                          "Diese Passkeys in den Login-Eintrag verschieben? Die getrennten Passkey-Einträge kommen in den Papierkorb.\r\n\r\n")
                + string.Join("\r\n", lines), 200)) return 0;

            foreach (var p in pairs)
            {
                PwEntry src = p.Item1, dst = p.Item2;
                PwDatabase db = p.Item3;
                dst.CreateBackup(db);
                // Only passkey fields present on the source are copied; they overwrite the
                // target's values, and other target fields stay.
                foreach (string pf in PkFields)
                    if (src.Strings.Get(pf) != null) dst.Strings.Set(pf, src.Strings.Get(pf));
                dst.Touch(true, false);
                // The source goes to the recycle bin, or is deleted when the bin is off.
                Recycle(db, src);
            }
            // Each touched database is saved once, after all its moves.
            foreach (PwDatabase db in pairs.Select(x => x.Item3).Distinct()) Persist(db);
            // Returns the number merged, or 0 when the user cancels.
            return pairs.Count;
        }

        // moves the entry to the recycle bin, or deletes it when the bin is switched off
        private static void Recycle(PwDatabase db, PwEntry pe)
        {
            PwGroup g = pe.ParentGroup;
            // An entry outside any group is left untouched.
            if (g == null) return;
            g.Entries.Remove(pe);
            if (db.RecycleBinEnabled)
            {
                PwGroup bin = db.RootGroup.FindGroup(db.RecycleBinUuid, true);
                if (bin == null)   // bin group missing while enabled: create it
                {
                    bin = new PwGroup(true, true, "Recycle Bin", PwIcon.TrashBin);
                    // The new bin is excluded from auto-type and search and shown collapsed.
                    bin.EnableAutoType = false; bin.EnableSearching = false; bin.IsExpanded = false;
                    db.RootGroup.AddGroup(bin, true);
                    // Registers the new group as the database's bin and records when that changed.
                    db.RecycleBinUuid = bin.Uuid;
                    db.RecycleBinChanged = DateTime.UtcNow;
                }
                bin.AddEntry(pe, true, true);
                pe.Touch(false);
            }
            else db.DeletedObjects.Add(new PwDeletedObject(pe.Uuid, DateTime.UtcNow));
        }

        private Dictionary<string, object> MergePasskeysAction(Dictionary<string, object> m)
        {
            // Merges only in databases that know the browser; the reply carries the count, which
            // is 0 when nothing matched or the user cancelled.
            return new Dictionary<string, object> { { "merged", MergePasskeys(AssociatedDbs(m)) } };
        }

        // origins for which a passkey is used without asking, per credential id
        private HashSet<string> RememberedOrigins(PwDatabase db, PwEntry pe)
        {
            // PkAutoKey holds a JSON object mapping a credential id to the origins that may use it
            // without asking.
            var set = new HashSet<string>();
            string raw = Data(db, PkAutoKey);
            var a = raw == null ? null : json.DeserializeObject(raw) as Dictionary<string, object>;
            object e;
            // Values that are not lists and items that are not strings are ignored, so damaged
            // data gives an empty set.
            if (a != null && a.TryGetValue(pe.Strings.ReadSafe(PK_CRED_ID), out e) && e is System.Collections.IEnumerable)
                foreach (string o in ((System.Collections.IEnumerable)e).OfType<string>()) set.Add(o);
            return set;
        }

        private void RememberOrigin(PwDatabase db, PwEntry pe, string originKey)
        {
            // Re-reads the stored object, adds the origin to this credential's set, writes the
            // whole object back and saves.
            string raw = Data(db, PkAutoKey);
            var a = (raw == null ? null : json.DeserializeObject(raw) as Dictionary<string, object>)
                 ?? new Dictionary<string, object>();
            HashSet<string> set = RememberedOrigins(db, pe);
            set.Add(originKey);
            a[pe.Strings.ReadSafe(PK_CRED_ID)] = set.ToList();
            db.CustomData.Set(PkAutoKey, json.Serialize(a));
            Persist(db);
        }

        // every host of the associated databases: URL fields and passkey relying parties
        private Dictionary<string, object> GetDomains(Dictionary<string, object> m)
        {
            // Case-insensitive, so one host written in different cases is listed once.
            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PwDatabase db in AssociatedDbs(m))
            {
                PwGroup bin = db.RecycleBinEnabled ? db.RootGroup.FindGroup(db.RecycleBinUuid, true) : null;
                foreach (PwEntry pe in db.RootGroup.GetEntries(true))
                {
                    if (bin != null && pe.IsContainedIn(bin)) continue;
                    foreach (var kv in pe.Strings)
                    {
                        if (kv.Key != PwDefs.UrlField && !kv.Key.StartsWith("KP2A_URL", StringComparison.Ordinal)) continue;
                        Uri u;
                        // Any value TryUrl accepts counts, including bare hosts it completes with
                        // https.
                        if (TryUrl(kv.Value.ReadString(), out u)) hosts.Add(u.Host.ToLowerInvariant());
                    }
                    string rp = pe.Strings.ReadSafe(PK_RP);
                    // Relying parties are added as stored, lowercased, without parsing.
                    if (rp.Length > 0) hosts.Add(rp.ToLowerInvariant());
                }
            }
            return new Dictionary<string, object> { { "domains", hosts.ToList() } };
        }

        private List<PwDatabase> AssociatedDbs(Dictionary<string, object> m)
        {
            // Same key check as in get-logins: every open database with a matching pair is used,
            // and finding none is an association error.
            var keys = (m.ContainsKey("keys") ? m["keys"] as System.Collections.IEnumerable : null) ?? new object[0];
            var dbs = OpenDbs().Where(db => keys.OfType<Dictionary<string, object>>()
                .Any(k => Associated(db, Str(k, "id"), Str(k, "key")))).ToList();
            if (dbs.Count == 0) throw new ProtoError(E_ASSOC, "Association failed");
            return dbs;
        }

        // ---- forgetting remembered decisions -------------------------------

        // Forgets the access decisions and passkey origins of a host (of all hosts when
        // null), for the entries the filter accepts; returns how many were removed.
        public int ForgetHost(PwDatabase db, string host, Func<string, bool> entryFilter = null)
        {
            int removed = 0;
            string raw = Data(db, AccessKey);
            var access = raw == null ? null : json.DeserializeObject(raw) as Dictionary<string, object>;
            if (access != null)
            {
                foreach (string id in access.Keys.ToList())
                {
                    // For access decisions the filter gets the entry's lowercase uuid.
                    if (entryFilter != null && !entryFilter(id)) continue;
                    var rec = access[id] as Dictionary<string, object>;
                    if (rec == null) continue;
                    foreach (string k in new[] { "a", "d" })
                    {
                        var l = rec.ContainsKey(k) ? rec[k] as System.Collections.IEnumerable : null;
                        if (l == null) continue;
                        var before = l.OfType<string>().ToList();
                        // With a host only that host is dropped; with null every host is dropped,
                        // because the test needs a non-null host.
                        var after = before.Where(h => host != null && h != host).ToList();
                        // A list [a.com, b.com] with host a.com leaves [b.com] and adds 1.
                        removed += before.Count - after.Count;
                        rec[k] = after;
                    }
                }
                // Written back even when nothing changed; only the save below depends on a
                // removal.
                db.CustomData.Set(AccessKey, json.Serialize(access));
            }
            raw = Data(db, PkAutoKey);
            var auto = raw == null ? null : json.DeserializeObject(raw) as Dictionary<string, object>;
            if (auto != null)
            {
                foreach (string cred in auto.Keys.ToList())
                {
                    // Passkey origins pass "pk:" plus the credential id to the filter, so one
                    // filter can cover both kinds of records.
                    if (entryFilter != null && !entryFilter("pk:" + cred)) continue;
                    var l = auto[cred] as System.Collections.IEnumerable;
                    if (l == null) continue;
                    var before = l.OfType<string>().ToList();
                    var after = before.Where(o => host != null && OriginHost(o) != host).ToList();
                    removed += before.Count - after.Count;
                    auto[cred] = after;
                }
                db.CustomData.Set(PkAutoKey, json.Serialize(auto));
            }
            // Saves only when something was removed.
            if (removed > 0) Persist(db);
            return removed;
        }

        private static string OriginHost(string origin)
        {
            Uri u;
            return Uri.TryCreate(origin, UriKind.Absolute, out u) ? u.Host.ToLowerInvariant() : origin;
        }

        private Dictionary<string, object> ForgetAccessAction(Dictionary<string, object> m)
        {
            Uri u;
            // Parsed by TryUrl; the page host is forgotten in every associated database.
            if (!TryUrl(Str(m, "url") ?? "", out u)) throw new ProtoError(E_NO_URL, "No URL provided");
            string pageHost = u.Host.ToLowerInvariant();
            int n = 0;
            foreach (PwDatabase db in AssociatedDbs(m)) n += ForgetHost(db, pageHost, null);
            return new Dictionary<string, object> { { "forgotten", n } };
        }

        // forgets every remembered decision of the given entries and their passkeys
        public int ForgetEntries(PwDatabase db, IList<PwEntry> entries)
        {
            // Entries are identified by uuid for access decisions and by "pk:" plus credential id
            // for passkey origins.
            var ids = new HashSet<string>(entries.Select(Id));
            // The length test drops entries without a credential id, whose key would be just
            // "pk:".
            var creds = new HashSet<string>(entries.Select(e => "pk:" + e.Strings.ReadSafe(PK_CRED_ID)).Where(x => x.Length > 3));
            // A null host removes every host for the matching entries.
            return ForgetHost(db, null, id => ids.Contains(id) || creds.Contains(id));
        }

        // ---- messages ------------------------------------------------------

        private Dictionary<string, object> PasskeyRegister(Dictionary<string, object> m)
        {
            // publicKey holds the creation options from the page; a missing value or one that is
            // not an object gives error 24.
            var pk = m.ContainsKey("publicKey") ? m["publicKey"] as Dictionary<string, object> : null;
            if (pk == null) throw new ProtoError(24, "Empty public key");
            // Origin and rpId are checked before any database is read, so bad values fail without
            // a dialog.
            Uri origin = Origin(Str(m, "origin"));
            var rp = Obj(pk, "rp");
            string rpId = RpId(Str(rp, "id"), origin);
            var user = Obj(pk, "user");
            byte[] userId = B64u(Str(user, "id"));
            byte[] challenge = B64u(Str(pk, "challenge"));
            // The challenge must decode from base64url to at least 16 bytes, and the user id to 1
            // to 64 bytes.
            if (challenge == null || challenge.Length < 16) throw new ProtoError(E_PK_CHALLENGE, "Invalid challenge");
            if (userId == null || userId.Length < 1 || userId.Length > 64) throw new ProtoError(E_PK_USER_ID, "Invalid user id");
            var algs = List(pk, "pubKeyCredParams").Select(p => Str(p, "alg")).ToList();
            // Only -7 is supported; an empty parameter list is not rejected.
            if (algs.Count > 0 && !algs.Contains("-7")) throw new ProtoError(E_PK_ALG, "No supported algorithm (ES256 only)");
            string userName = Str(user, "name") ?? "";
            List<PwDatabase> dbs = AssociatedDbs(m);
            // The active database is used when it is among the associated ones, otherwise the
            // first associated one.
            PwDatabase genDb = dbs.Contains(host.Database) ? host.Database : dbs[0];

            // a passkey on the site's exclusion list is already registered
            var excluded = new HashSet<string>(List(pk, "excludeCredentials").Select(x => Str(x, "id")).Where(x => x != null));
            // Stored base64url credential ids are compared with the listed ids as text, only among
            // passkeys of this exact rpId.
            if (excluded.Count > 0 && PasskeyEntries(dbs, rpId).Any(t => excluded.Contains(t.Item1.Strings.ReadSafe(PK_CRED_ID))))
                throw new ProtoError(E_PK_EXCLUDED, "Credential is excluded");

            // Candidate logins share the rpId's registrable domain, as in the merge matching.
            string reg = Registrable(rpId);
            var candidates = new List<Tuple<PwEntry, PwDatabase>>();
            foreach (PwDatabase db in dbs)
            {
                PwGroup bin = db.RecycleBinEnabled ? db.RootGroup.FindGroup(db.RecycleBinUuid, true) : null;
                foreach (PwEntry pe in db.RootGroup.GetEntries(true))
                {   // deleted entries are no candidates
                    if (bin != null && pe.IsContainedIn(bin)) continue;
                    if (pe.Strings.Get(PK_PEM) == null && SiteHosts(pe).Any(h => Registrable(h) == reg)) candidates.Add(Tuple.Create(pe, db));
                }
            }
            // Entries with the page's user name come first, because true sorts before false in
            // descending order; ties are ordered by raw title.
            candidates = candidates.OrderByDescending(t => SameUser(t.Item1, userName)).ThenBy(t => t.Item1.Strings.ReadSafe(PwDefs.TitleField)).ToList();
            var labels = candidates.Select(t => Label(t.Item1, t.Item2) + "   ·   " +
                (t.Item1.ParentGroup != null ? t.Item1.ParentGroup.Name : "")).ToList();
            labels.Add(Dialogs.T("➕ New entry", "➕ Neuer Eintrag"));
            // The first candidate is preselected when it matches the user name, otherwise the
            // new-entry option at the end.
            int def = candidates.Count > 0 && SameUser(candidates[0].Item1, userName) ? 0 : labels.Count - 1;
            int sel = Dialogs.ChooseEntry(host.MainWindow, rpId, userName, labels, def);
            if (sel < 0) throw new ProtoError(E_PK_CANCELED, "Request canceled");

            // An index past the candidates is the new-entry option; choosing an existing entry
            // switches to that entry's own database.
            PwEntry target = sel < candidates.Count ? candidates[sel].Item1 : null;
            if (target != null) genDb = candidates[sel].Item2;
            // a new entry goes into the group of the best candidate, and so into that candidate's
            // database, else the plugin's group
            PwGroup newGroup = candidates.Count > 0 && candidates[0].Item1.ParentGroup != null ? candidates[0].Item1.ParentGroup : null;
            if (target == null && newGroup != null) genDb = candidates[0].Item2;

            // P-256 key pair and a random credential id
            byte[] pub;
            // pub is read as a point with one leading byte and two 32-byte halves, at offsets 1
            // and 33 below.
            byte[] priv = P256.NewKey(out pub);
            // 32 random bytes; its base64url form is what gets stored and returned as the id.
            byte[] credId = Nacl.RandomBytes(32);
            // The key map carries the algorithm -7 and the two 32-byte halves of the public point
            // after its first byte.
            byte[] alg = Cbor.Encode(Cbor.Map(
                1, 2, 3, -7, -1, 1, -2, Sub(pub, 1, 32), -3, Sub(pub, 33, 32)));
            // Layout: 32-byte SHA-256 of the rpId, one flag byte, a 4-byte zero counter, the
            // 16-byte AAGUID, a 2-byte length with high byte 0 (so ids up to 255 bytes), the
            // credential id and the key map; with a 32-byte id that is 87 bytes before the key
            // map.
            byte[] authData = Concat(Sha256(Encoding.UTF8.GetBytes(rpId)), new[] { (byte)0x5D } /*UP|UV|BE|BS|AT*/,
                new byte[4], Aaguid, new[] { (byte)0, (byte)credId.Length }, credId, alg);
            // Attestation format "none" with an empty statement.
            byte[] attObj = Cbor.Encode(Cbor.Map("fmt", "none", "attStmt", Cbor.Map(), "authData", authData));
            byte[] clientData = ClientData("webauthn.create", challenge, origin);

            if (target == null)
            {
                // A new entry goes into the best candidate's group when there is one, otherwise
                // into the plugin's group in genDb.
                PwGroup group = newGroup ?? EntryGroup(genDb);
                target = new PwEntry(true, true);
                group.AddEntry(target, true);
                target.Strings.Set(PwDefs.TitleField, new ProtectedString(genDb.MemoryProtection.ProtectTitle, rpId));
                target.Strings.Set(PwDefs.UrlField, new ProtectedString(genDb.MemoryProtection.ProtectUrl, "https://" + rpId));
                target.Strings.Set(PwDefs.UserNameField, new ProtectedString(genDb.MemoryProtection.ProtectUserName, userName));
            }
            else target.CreateBackup(genDb);
            // Written on both paths; candidates never hold a private key, so no existing passkey
            // is replaced.
            target.Strings.Set(PK_USERNAME, new ProtectedString(false, userName));
            target.Strings.Set(PK_CRED_ID, new ProtectedString(false, B64u(credId)));
            // The PEM and the user handle are protected strings; the other passkey fields are
            // plain.
            target.Strings.Set(PK_PEM, new ProtectedString(true, P256.ToPem(priv, pub)));
            target.Strings.Set(PK_RP, new ProtectedString(false, rpId));
            target.Strings.Set(PK_USER_HANDLE, new ProtectedString(true, B64u(userId)));
            // Both flags are stored as "1", which PasskeyGet turns into the BE and BS bits.
            target.Strings.Set(PK_FLAG_BE, new ProtectedString(false, "1"));
            target.Strings.Set(PK_FLAG_BS, new ProtectedString(false, "1"));
            target.Touch(true, false);
            // Saved before the reply is built, so the passkey stays in the database even if the
            // page never gets the answer.
            Persist(genDb);

            var extReq = Obj(pk, "extensions");
            var ext = new Dictionary<string, object>();
            // credProps is answered only when the page asked for it.
            if (extReq != null && extReq.ContainsKey("credProps")) ext["credProps"] = new Dictionary<string, object> { { "rk", true } };

            // Every binary value in the reply is base64url, and publicKey is given in SPKI form.
            return new Dictionary<string, object> { { "response", new Dictionary<string, object> {
                { "type", "public-key" },
                { "id", B64u(credId) }, { "rawId", B64u(credId) },
                { "authenticatorAttachment", "platform" },
                { "response", new Dictionary<string, object> {
                    { "clientDataJSON", B64u(clientData) },
                    { "attestationObject", B64u(attObj) },
                    { "authenticatorData", B64u(authData) },
                    { "publicKey", B64u(P256.Spki(pub)) },
                    { "publicKeyAlgorithm", -7 },
                    { "transports", new[] { "internal", "hybrid" } } } },
                { "clientExtensionResults", ext },
            } } };
        }

        private Dictionary<string, object> PasskeyList(Dictionary<string, object> m)
        {
            var pk = m.ContainsKey("publicKey") ? m["publicKey"] as Dictionary<string, object> : null;
            if (pk == null) throw new ProtoError(24, "Empty public key");
            // Here the rpId comes from the top level of publicKey and is checked against the
            // origin as in registration.
            string rpId = RpId(Str(pk, "rpId"), Origin(Str(m, "origin")));
            // An empty allow list lists every passkey of the rpId.
            var allowed = new HashSet<string>(List(pk, "allowCredentials").Select(x => Str(x, "id")).Where(x => x != null));
            var result = PasskeyEntries(AssociatedDbs(m), rpId)
                .Where(t => allowed.Count == 0 || allowed.Contains(t.Item1.Strings.ReadSafe(PK_CRED_ID)))
                .OrderByDescending(t => t.Item1.LastModificationTime)   // newest first
                .Select(t => (object)new Dictionary<string, object> {
                    { "username", t.Item1.Strings.ReadSafe(PK_USERNAME) },
                    { "id", t.Item1.Strings.ReadSafe(PK_CRED_ID) } }).ToList();
            return new Dictionary<string, object> { { "passkeys", result } };
        }

        private Dictionary<string, object> PasskeyGet(Dictionary<string, object> m)
        {
            var pk = m.ContainsKey("publicKey") ? m["publicKey"] as Dictionary<string, object> : null;
            if (pk == null) throw new ProtoError(24, "Empty public key");
            Uri origin = Origin(Str(m, "origin"));
            string rpId = RpId(Str(pk, "rpId"), origin);
            byte[] challenge = B64u(Str(pk, "challenge"));
            if (challenge == null || challenge.Length < 16) throw new ProtoError(E_PK_CHALLENGE, "Invalid challenge");

            var allowed = new HashSet<string>(List(pk, "allowCredentials").Select(x => Str(x, "id")).Where(x => x != null));
            // Candidates from all associated databases, newest modification first, which also
            // orders the dialog.
            var cands = PasskeyEntries(AssociatedDbs(m), rpId)
                .Where(t => allowed.Count == 0 || allowed.Contains(t.Item1.Strings.ReadSafe(PK_CRED_ID)))
                .OrderByDescending(t => t.Item1.LastModificationTime).ToList();
            if (cands.Count == 0) throw new ProtoError(E_NO_LOGINS, "No logins found");

            string originKey = origin.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
            var auto = cands.Where(t => RememberedOrigins(t.Item2, t.Item1).Contains(originKey)).ToList();
            PwEntry chosen;
            // Signs without asking only when exactly one candidate is remembered for this origin;
            // none or several open the dialog.
            if (auto.Count == 1) chosen = auto[0].Item1;
            else
            {
                int sel = Dialogs.ChoosePasskey(host.MainWindow, rpId, cands.Select(
                    t => t.Item1.Strings.ReadSafe(PK_USERNAME) + "  –  " + t.Item1.Strings.ReadSafe(PwDefs.TitleField)).ToList(), out bool rememberOrigin);
                if (sel < 0) throw new ProtoError(E_PK_CANCELED, "Request canceled");
                chosen = cands[sel].Item1;
                // The remembered origin is saved right away, before signing.
                if (rememberOrigin) RememberOrigin(cands[sel].Item2, chosen, originKey);
            }

            string pem = chosen.Strings.ReadSafe(PK_PEM);
            byte[] d = P256.FromPem(pem);
            // A PEM that FromPem cannot read gives the unknown-passkey error.
            if (d == null) throw new ProtoError(E_PK_UNKNOWN, "Unsupported passkey (only ES256)");
            byte fl = 0x05;   // UP | UV
            // Any value but "0", a missing field included, sets the bit: BE "1" and BS "0" give
            // 0x05 | 0x08 = 0x0D.
            if (chosen.Strings.ReadSafe(PK_FLAG_BE) != "0") fl |= 0x08;   // BE
            if (chosen.Strings.ReadSafe(PK_FLAG_BS) != "0") fl |= 0x10;   // BS
            // 37 bytes: the rpId hash, the flag byte and a counter that is always zero, with no
            // credential data when signing in.
            byte[] authData = Concat(Sha256(Encoding.UTF8.GetBytes(rpId)), new[] { fl }, new byte[4]);
            byte[] clientData = ClientData("webauthn.get", challenge, origin);
            // public key from the PEM, else derived from the private key
            // The signed data is the authenticator data followed by the SHA-256 of the client data
            // JSON.
            byte[] sig = P256.Sign(d, P256.PublicFromPem(pem) ?? P256.PublicKey(d),
                Concat(authData, Sha256(clientData)));
            string cred = chosen.Strings.ReadSafe(PK_CRED_ID);
            // userHandle is returned as stored, already in base64url.
            return new Dictionary<string, object> { { "response", new Dictionary<string, object> {
                { "type", "public-key" },
                { "id", cred }, { "rawId", cred },
                { "authenticatorAttachment", "platform" },
                { "response", new Dictionary<string, object> {
                    { "clientDataJSON", B64u(clientData) },
                    { "authenticatorData", B64u(authData) },
                    { "signature", B64u(sig) },
                    { "userHandle", chosen.Strings.ReadSafe(PK_USER_HANDLE) } } },
                { "clientExtensionResults", new Dictionary<string, object>() },
            } } };
        }

        private static bool SameUser(PwEntry pe, string user)
        {
            // An empty user name never matches; otherwise user names compare trimmed and ignoring
            // case.
            return user.Length > 0 && string.Equals(pe.Strings.ReadSafe(PwDefs.UserNameField).Trim(), user.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // every host a login entry says it belongs to: all URL fields plus the passkey RP
        private static IEnumerable<string> SiteHosts(PwEntry pe)
        {
            // Same URL fields as Match; values TryUrl rejects are skipped.
            foreach (var kv in pe.Strings)
            {
                if (kv.Key != PwDefs.UrlField && !kv.Key.StartsWith("KP2A_URL", StringComparison.Ordinal)) continue;
                Uri u;
                if (TryUrl(kv.Value.ReadString(), out u)) yield return u.Host.ToLowerInvariant();
            }
            string rp = pe.Strings.ReadSafe(PK_RP);
            if (rp.Length > 0) yield return rp.ToLowerInvariant();
        }

        // deletes a passkey of the current site after confirmation
        private Dictionary<string, object> PasskeyDelete(Dictionary<string, object> m)
        {
            Uri u;
            if (!TryUrl(Str(m, "url") ?? "", out u)) throw new ProtoError(E_NO_URL, "No URL provided");
            string id = Str(m, "id") ?? "";
            // Looks for the passkey among those of the page host and its parent domains, by exact
            // credential id.
            var hit = SitePasskeys(AssociatedDbs(m), u.Host.ToLowerInvariant()).FirstOrDefault(x => x.Item1.Strings.ReadSafe(PK_CRED_ID) == id);
            if (hit == null) throw new ProtoError(E_NO_LOGINS, "No logins found");
            // The user confirms before anything changes; cancelling gives the canceled error.
            if (!Dialogs.Confirm(host.MainWindow, Dialogs.T("Delete passkey", "Passkey löschen"),
                string.Format(Dialogs.T("Delete the passkey of \"{0}\" for {1} from KeePass?\r\n\r\nEntry: {2}\r\n\r\nAlso remove it in the website's account settings, otherwise the website keeps offering it.",
                    "Passkey von \"{0}\" für {1} aus KeePass löschen?\r\n\r\nEintrag: {2}\r\n\r\nEntfernen Sie ihn auch in den Kontoeinstellungen der Website, sonst bietet sie ihn weiter an."),
                    hit.Item1.Strings.ReadSafe(PK_USERNAME), hit.Item1.Strings.ReadSafe(PK_RP), Field(hit.Item1, hit.Item2, PwDefs.TitleField)), 70))
                throw new ProtoError(E_PK_CANCELED, "Request canceled");
            RemovePasskey(hit.Item2, hit.Item1);
            // RemovePasskey doesn't save, so the save happens here.
            Persist(hit.Item2);
            return new Dictionary<string, object> { { "deleted", 1 } };
        }

        // a deliberate removal also forgets the website's "still here" answer
        public void RemovePasskey(PwDatabase db, PwEntry pe)
        {
            // Read before the fields are removed, because the cleanup below needs it.
            string cred = pe.Strings.ReadSafe(PK_CRED_ID);
            // no password, notes, attachments or own fields: a passkey-only entry goes to
            // the recycle bin
            if (pe.Strings.ReadSafe(PwDefs.PasswordField).Length == 0
                && pe.Strings.All(kv => PkFields.Contains(kv.Key) || PwDefs.IsStandardField(kv.Key))
                && pe.Binaries.UCount == 0 && pe.Strings.ReadSafe(PwDefs.NotesField).Length == 0)
                Recycle(db, pe);
            else
            {
                // Otherwise a history copy is kept and only the passkey fields are removed,
                // leaving the login data in place.
                pe.CreateBackup(db);
                foreach (string pf in PkFields) pe.Strings.Remove(pf);
                pe.Touch(true, false);
            }
            // The credential's remembered origins and its keep mark are dropped from this
            // database; the caller must save.
            foreach (string key in new[] { PkAutoKey, PkKeepKey })
            {
                string raw = Data(db, key);
                var a = raw == null ? null : json.DeserializeObject(raw) as Dictionary<string, object>;
                if (a != null && a.Remove(cred)) db.CustomData.Set(key, json.Serialize(a));
            }
        }

        // ---- signalling: the website tells the manager a passkey is gone ---

        // all passkeys of the page's host and its parent domains
        private Dictionary<string, object> PasskeySite(Dictionary<string, object> m)
        {
            Uri u;
            if (!TryUrl(Str(m, "url") ?? "", out u)) throw new ProtoError(E_NO_URL, "No URL provided");
            // Matched by relying-party suffix and sorted by passkey user name.
            var list = SitePasskeys(AssociatedDbs(m), u.Host.ToLowerInvariant()).OrderBy(t => t.Item1.Strings.ReadSafe(PK_USERNAME))
                .Select(t => (object)new Dictionary<string, object> {
                    { "username", t.Item1.Strings.ReadSafe(PK_USERNAME) },
                    { "id", t.Item1.Strings.ReadSafe(PK_CRED_ID) },
                    { "rpId", t.Item1.Strings.ReadSafe(PK_RP) },
                    { "title", Field(t.Item1, t.Item2, PwDefs.TitleField) } }).ToList();
            return new Dictionary<string, object> { { "passkeys", list } };
        }

        // every passkey of a site, user name ignored (case-insensitive); recycle bin excluded
        private IEnumerable<Tuple<PwEntry, PwDatabase>> SitePasskeys(IEnumerable<PwDatabase> dbs, string pageHost)
        {
            foreach (var db in dbs)
            {
                PwGroup bin = db.RecycleBinEnabled ? db.RootGroup.FindGroup(db.RecycleBinUuid, true) : null;
                foreach (var pe in db.RootGroup.GetEntries(true))
                {
                    // Entries without a private key and entries in the recycle bin are skipped.
                    if (pe.Strings.Get(PK_PEM) == null || (bin != null && pe.IsContainedIn(bin))) continue;
                    string rp = pe.Strings.ReadSafe(PK_RP).ToLowerInvariant();
                    // Page host login.example.com matches relying party example.com, but not
                    // ample.com.
                    if (rp.Length > 0 && (pageHost == rp || pageHost.EndsWith("." + rp, StringComparison.Ordinal)))
                        yield return Tuple.Create(pe, db);
                }
            }
        }

        private Dictionary<string, object> PasskeySignal(Dictionary<string, object> m)
        {
            var pk = m.ContainsKey("publicKey") ? m["publicKey"] as Dictionary<string, object> : null;
            if (pk == null) throw new ProtoError(24, "Empty public key");
            // The rpId is checked against the origin, and only passkeys of that exact rpId are
            // considered.
            string rpId = RpId(Str(pk, "rpId"), Origin(Str(m, "origin")));
            string signal = Str(m, "signal") ?? "";
            var all = PasskeyEntries(AssociatedDbs(m), rpId).ToList();
            List<Tuple<PwEntry, PwDatabase>> miss;
            if (signal == "unknown")
            {
                string cred = Str(pk, "credentialId") ?? "";
                // "unknown" names a single credential id that the site no longer knows.
                miss = all.Where(t => t.Item1.Strings.ReadSafe(PK_CRED_ID) == cred).ToList();
            }
            else if (signal == "accepted")
            {
                string user = Str(pk, "userId") ?? "";
                // The accepted ids must be a JSON array; each item is compared as text.
                var ids = pk.ContainsKey("allAcceptedCredentialIds") && pk["allAcceptedCredentialIds"] is System.Collections.IEnumerable
                    && !(pk["allAcceptedCredentialIds"] is string)
                    ? new HashSet<string>(((System.Collections.IEnumerable)pk["allAcceptedCredentialIds"]).OfType<object>().Select(x => x.ToString())) : null;
                if (ids == null || user.Length == 0) throw new ProtoError(24, "Empty public key");
                // accepted ids are listed: everything else of this user is gone
                miss = all.Where(t => t.Item1.Strings.ReadSafe(PK_USER_HANDLE) == user
                    && !ids.Contains(t.Item1.Strings.ReadSafe(PK_CRED_ID))).ToList();
            }
            else if (signal == "details")
            {
                // user name changed at the site: follow it
                string user = Str(pk, "userId") ?? "", name = Str(pk, "name") ?? "";
                // Renames without asking and saves each changed entry's database at once; returns
                // how many changed.
                int n = 0;
                // The user handle must be given, and the new name must be 1 to 256 characters
                // long.
                if (user.Length > 0 && name.Length > 0 && name.Length <= 256)
                    foreach (var t in all.Where(x => x.Item1.Strings.ReadSafe(PK_USER_HANDLE) == user && x.Item1.Strings.ReadSafe(PK_USERNAME) != name))
                    {
                        t.Item1.CreateBackup(t.Item2);
                        t.Item1.Strings.Set(PK_USERNAME, new ProtectedString(false, name));
                        t.Item1.Touch(true, false);
                        Persist(t.Item2);
                        n++;
                    }
                return new Dictionary<string, object> { { "updated", n } };
            }
            else throw new ProtoError(E_ACTION, "Incorrect action");
            miss = miss.Where(t => !Kept(t.Item2, t.Item1.Strings.ReadSafe(PK_CRED_ID))).ToList();   // kept ones are not asked about again
            // With nothing left to ask about, returns 0 without a dialog.
            if (miss.Count == 0) return new Dictionary<string, object> { { "deleted", 0 } };
            var lines = miss.Select(t => "• " + t.Item1.Strings.ReadSafe(PK_USERNAME) + "  –  " + Field(t.Item1, t.Item2, PwDefs.TitleField));
            // One answer covers the whole list: Yes removes every listed passkey, No marks every
            // one as kept.
            bool del = Dialogs.Confirm(host.MainWindow, Dialogs.T("Passkey removed on the website", "Passkey auf der Website entfernt"),
                string.Format(Dialogs.T("{0} reports that it no longer accepts this passkey:\r\n\r\n{1}\r\n\r\nDelete it from KeePass too? (No = keep it and don't ask again.)",
                    "{0} meldet, dass dieser Passkey dort nicht mehr gilt:\r\n\r\n{1}\r\n\r\nAuch aus KeePass löschen? (Nein = behalten und nicht wieder fragen.)"), rpId, string.Join("\r\n", lines)), 40 + 18 * miss.Count);
            foreach (var t in miss)
            {
                if (del) RemovePasskey(t.Item2, t.Item1);
                else Keep(t.Item2, t.Item1.Strings.ReadSafe(PK_CRED_ID));
            }
            // Each affected database is saved once; RemovePasskey and Keep change data only in
            // memory.
            foreach (PwDatabase db in miss.Select(t => t.Item2).Distinct()) Persist(db);
            return new Dictionary<string, object> { { "deleted", del ? miss.Count : 0 } };
        }

        private bool Kept(PwDatabase db, string cred)
        {
            string raw = Data(db, PkKeepKey);
            var a = raw == null ? null : json.DeserializeObject(raw) as Dictionary<string, object>;
            // Only presence counts; the stored date is never read.
            return a != null && a.ContainsKey(cred);
        }

        private void Keep(PwDatabase db, string cred)
        {
            string raw = Data(db, PkKeepKey);
            var a = (raw == null ? null : json.DeserializeObject(raw) as Dictionary<string, object>)
                 ?? new Dictionary<string, object>();
            // The value is the current UTC date in year-month-day form; the caller saves.
            a[cred] = DateTime.UtcNow.ToString("yyyy-MM-dd");
            db.CustomData.Set(PkKeepKey, json.Serialize(a));
        }

        // removes the passkey of the selected entries after confirmation; entries without
        // a passkey are skipped
        public void RemovePasskeysInteractive(PwDatabase db, IList<PwEntry> entries)
        {
            // Only entries that hold a private key are affected.
            var list = entries.Where(e => e.Strings.Get(PK_PEM) != null).ToList();
            if (list.Count == 0)
            {
                Dialogs.Info(host.MainWindow, Dialogs.T("Remove passkey", "Passkey entfernen"),
                    Dialogs.T("The selected entries hold no passkey.", "Die ausgewählten Einträge enthalten keinen Passkey."));
                return;
            }
            var lines = list.Select(e => "• " + e.Strings.ReadSafe(PK_RP) + " (" + e.Strings.ReadSafe(PK_USERNAME) + ")  –  " + e.Strings.ReadSafe(PwDefs.TitleField));
            if (!Dialogs.Confirm(host.MainWindow, Dialogs.T("Remove passkey", "Passkey entfernen"),
                Dialogs.T("Remove these passkeys? Login data (user name, password) stays; a history copy is kept.\r\n\r\n",
                          "Diese Passkeys entfernen? Zugangsdaten (Benutzername, Passwort) bleiben; eine Verlaufskopie bleibt erhalten.\r\n\r\n") + string.Join("\r\n", lines), 18 * list.Count)) return;
            // Every entry is handled as part of db, which is saved once at the end.
            foreach (var pe in list) RemovePasskey(db, pe);
            Persist(db);
        }

    }
}
