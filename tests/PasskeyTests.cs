/*
 * Exercises the passkey actions of the browser protocol end to end. Small helpers build
 * WebAuthn-style request dictionaries (D, Reg, Get), pull fields out of the nested replies (Resp,
 * Id), and check signatures with BouncyCastle (Verify). Each test creates entries or registers a
 * key, sends a request through a paired Browser, and answers the plugin's dialog where one
 * appears. It then checks the reply bytes, the stored KPEX_PASSKEY_* fields, or whether an entry
 * went to the recycle bin. Requests sent with b.Call and no Kit.Answer are ones the test expects
 * to complete without any dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using KeePassLib;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

namespace AlveTor.Tests
{
    // Passkeys over the encrypted channel: registering, signing in, listing, deleting, signals.
    [Collection("KeePass")]
    public class PasskeyTests
    {
        public PasskeyTests(KeePassHost kp) { }

        /// <summary>
        /// Builds a dictionary from alternating keys and values. With an odd count the last key
        /// reads past the array and throws, a non-string key fails the cast, and a repeated key
        /// keeps its last value.
        /// </summary>
        static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        static Dictionary<string, object> Reg(string rpId, string user, string origin = null, byte[] challenge = null, string exclude = null)
        {
            return D("origin", origin ?? "https://" + rpId, "publicKey", D("rp", D("id", rpId), "user", D("id", Kit.B64u(Encoding.UTF8.GetBytes(user)), "name", user),
                "challenge", Kit.B64u(challenge ?? Browser.Random(32)), "pubKeyCredParams", new[] { D("type", "public-key", "alg", -7) },
                "excludeCredentials", exclude == null ? new object[0] : new object[] { D("type", "public-key", "id", exclude) }));
        }

        /// <summary>
        /// Builds a passkeys-get request. With no ids, allowCredentials is empty and the plugin
        /// must find passkeys by rpId alone.
        /// </summary>
        static Dictionary<string, object> Get(string rpId, params string[] allow)
        {
            return D("origin", "https://" + rpId, "publicKey", D("rpId", rpId, "challenge", Kit.B64u(Browser.Random(32)),
                "allowCredentials", allow.Select(id => D("type", "public-key", "id", id)).ToArray()));
        }

        /// <summary>
        /// The credential sits under reply["response"], and its authenticator response one level
        /// deeper under another "response" key.
        /// </summary>
        static Dictionary<string, object> Resp(Dictionary<string, object> r) { return Kit.Obj(Kit.Obj(r["response"])["response"]); }
        static string Id(Dictionary<string, object> r) { return (string)Kit.Obj(r["response"])["id"]; }
        static byte[] Sha(byte[] b) { return SHA256.Create().ComputeHash(b); }

        /// <summary>
        /// Checks a WebAuthn assertion: the signed data is authenticatorData followed by the
        /// SHA-256 of clientDataJSON, verified with ECDSA over SHA-256. Passing false to Init
        /// selects verification.
        /// </summary>
        static void Verify(AsymmetricKeyParameter key, Dictionary<string, object> r)
        {
            byte[] auth = Kit.B64u((string)Resp(r)["authenticatorData"]);
            byte[] data = auth.Concat(Sha(Kit.B64u((string)Resp(r)["clientDataJSON"]))).ToArray();
            var s = SignerUtilities.GetSigner("SHA-256withECDSA");
            s.Init(false, key);
            s.BlockUpdate(data, 0, data.Length);
            Assert.True(s.VerifySignature(Kit.B64u((string)Resp(r)["signature"])));
        }

        /// <summary>
        /// Creates a passkey-only entry titled with the relying party, with no URL, username or
        /// password. The "pem" default is not a real key, so only tests that never sign may keep
        /// it.
        /// </summary>
        static PwEntry Passkey(string rp, string cred, string user, string handle, string pem = "pem")
        {
            return Kit.Entry(rp, null, null, null, "KPEX_PASSKEY_PRIVATE_KEY_PEM", pem, "KPEX_PASSKEY_RELYING_PARTY", rp,
                "KPEX_PASSKEY_CREDENTIAL_ID", cred, "KPEX_PASSKEY_USERNAME", user, "KPEX_PASSKEY_USER_HANDLE", handle);
        }

        /// <summary>
        /// Reads the parent group on the UI thread; an entry moved to the recycle bin has the bin
        /// as its parent.
        /// </summary>
        static bool Recycled(PwEntry pe) { return Kit.Ui(() => pe.ParentGroup.Uuid.Equals(Kit.Db.RecycleBinUuid)); }

        [Fact]
        public void RegisterIntoANewEntryAttestsTheNewKey()
        {
            using (var b = Browser.Paired())
            {
                var t = b.Start("passkeys-register", Reg("reg.example", "pat"));
                Assert.Contains("New entry", Kit.Answer("Save passkey", true));
                // The authenticatorData layout checked below is: 32-byte rpId hash at 0, flags at
                // 32, a 4-byte counter at 33, a 16-byte authenticator id at 37, the 2-byte
                // big-endian credential-id length at 53, the credential id from 55, then the COSE
                // public key.
                byte[] cred = Kit.B64u(Id(t.Result)), auth = Kit.B64u((string)Resp(t.Result)["authenticatorData"]);
                // Skip(27) leaves 64 bytes: X is the first 32, Y the last 32.
                byte[] xy = Kit.B64u((string)Resp(t.Result)["publicKey"]).Skip(27).ToArray();   // SPKI: 26 bytes, 0x04, X, Y
                Assert.Equal(Sha(Encoding.UTF8.GetBytes("reg.example")), auth.Take(32));
                Assert.Equal(0x5D, auth[32]);
                Assert.Equal("5EE2C01C7E504A7E9E7C7EC0B5C0A1E1", BitConverter.ToString(auth, 37, 16).Replace("-", ""));
                // Because only one length byte is written as cred.Length after a zero high byte,
                // this holds while the credential id is shorter than 256 bytes.
                Assert.Equal(new byte[] { 0, (byte)cred.Length }.Concat(cred), auth.Skip(53).Take(2 + cred.Length));
                // The expected COSE key is rebuilt from the SPKI's X and Y, so the assert ties
                // authData to the public key returned separately.
                var cose = new byte[] { 0xA5, 1, 2, 3, 0x26, 0x20, 1, 0x21, 0x58, 0x20 }.Concat(xy.Take(32)).Concat(new byte[] { 0x22, 0x58, 0x20 }).Concat(xy.Skip(32));
                Assert.Equal(cose, auth.Skip(55 + cred.Length));
                // The attestation object is compared byte for byte, so its map order and encodings
                // are fixed. The single length byte after 0x58 requires authData to be under 256
                // bytes.
                var att = new byte[] { 0xA3, 0x63 }.Concat(Encoding.ASCII.GetBytes("fmt")).Concat(new byte[] { 0x64 }).Concat(Encoding.ASCII.GetBytes("none"))
                    .Concat(new byte[] { 0x67 }).Concat(Encoding.ASCII.GetBytes("attStmt")).Concat(new byte[] { 0xA0, 0x68 }).Concat(Encoding.ASCII.GetBytes("authData"))
                    .Concat(new byte[] { 0x58, (byte)auth.Length }).Concat(auth);
                Assert.Equal(att, Kit.B64u((string)Resp(t.Result)["attestationObject"]));
                // Single also asserts that exactly one entry in the database carries the new
                // credential id.
                var pe = Kit.Ui(() => Kit.Db.RootGroup.GetEntries(true).Single(x => x.Strings.ReadSafe("KPEX_PASSKEY_CREDENTIAL_ID") == Id(t.Result)));
                // With no matching login, the new entry is created in a group of that name.
                Assert.Equal("CalvoLia Connect", Kit.Ui(() => pe.ParentGroup.Name));
                Assert.Equal("pat", Kit.Read(pe, PwDefs.UserNameField));
            }
        }

        [Fact]
        public void RegisterIntoTheChosenLoginKeepsAHistoryCopyAndRefusesAnExcludedCredential()
        {
            var login = Kit.Entry("Reg2", "https://login.reg2.example", "pat", "pw");
            using (var b = Browser.Paired())
            {
                var t = b.Start("passkeys-register", Reg("reg2.example", "pat"));
                // The login's host login.reg2.example lies under the rpId reg2.example, which is
                // why it is offered and preselected.
                Assert.Contains("Reg2 (pat)", Kit.Answer("Save passkey", true));   // preselected
                Assert.Equal(Id(t.Result), Kit.Read(login, "KPEX_PASSKEY_CREDENTIAL_ID"));
                Assert.Equal(1u, Kit.Ui(() => login.History.UCount));
                // A second registration that excludes the id just stored is refused with "21" and
                // no dialog.
                Assert.Equal("21", b.Call("passkeys-register", Reg("reg2.example", "pat", exclude: Id(t.Result)))["errorCode"]);
            }
        }

        [Fact]
        public void ANewEntryBesideTheBestLoginOfAnotherDatabaseIsSavedInThatDatabase()
        {
            string path = Path.Combine(KeePassHost.Dir, "second.kdbx");
            var second = Kit.OpenSecond(path);
            try
            {
                using (var b = Browser.Paired())
                {
                    Kit.Ui(() =>
                    {   // paired with both databases, with a login for the site in the second only
                        // Copying the pairing key into the second database's CustomData pairs the
                        // browser with it as well.
                        second.CustomData.Set("KPXC_BROWSER_" + b.Id, b.IdKey);
                        var pe = new PwEntry(true, true);
                        pe.Strings.Set(PwDefs.UrlField, new KeePassLib.Security.ProtectedString(false, "https://two.example"));
                        second.RootGroup.AddEntry(pe, true);
                    });
                    // The only login for two.example is in the second database, so the new entry
                    // is expected beside it there rather than in the first.
                    var t = b.Start("passkeys-register", Reg("two.example", "newcomer"));
                    Kit.Answer("Save passkey", true);   // the new entry is preselected
                    string id = Id(t.Result);
                    // Kit.SavedHas checks the file at path, so the passkey must have been saved to
                    // disk in the second database, in its root group.
                    Assert.True(Kit.SavedHas(db => db.RootGroup.GetEntries(true).Any(pe => pe.Strings.ReadSafe("KPEX_PASSKEY_CREDENTIAL_ID") == id
                        && pe.ParentGroup.Uuid.Equals(db.RootGroup.Uuid)), path));
                }
            }
            finally { Kit.Close(second); }
        }

        [Fact]
        public void RegisterRefusesABadOriginRpIdOrChallengeBeforeAnyDialog()
        {
            using (var b = Browser.Paired())
            {
                // The same rpId fails differently per fault: an http origin gives "26", an origin
                // of another site "28", and an 8-byte challenge "32". None of them answers a
                // dialog.
                Assert.Equal("26", b.Call("passkeys-register", Reg("bad.example", "x", "http://bad.example"))["errorCode"]);
                Assert.Equal("28", b.Call("passkeys-register", Reg("bad.example", "x", "https://other.example"))["errorCode"]);
                Assert.Equal("32", b.Call("passkeys-register", Reg("bad.example", "x", null, new byte[8]))["errorCode"]);
            }
        }

        [Fact]
        public void GetSignsWithTheRegisteredKeyAndThenWithoutAskingOnTheRememberedOrigin()
        {
            using (var b = Browser.Paired())
            {
                var t = b.Start("passkeys-register", Reg("get.example", "gil"));
                Kit.Answer("Save passkey", true);
                // The SPKI public key from registration is the one both later assertions must
                // verify against.
                var key = PublicKeyFactory.CreateKey(Kit.B64u((string)Resp(t.Result)["publicKey"]));
                t = b.Start("passkeys-get", Get("get.example"));
                Kit.Answer("Sign in with passkey", true);   // "don't ask again" is checked
                Verify(key, t.Result);
                // No Kit.Answer here: the origin decision remembered above lets this request sign
                // without a dialog.
                Verify(key, b.Call("passkeys-get", Get("get.example")));
            }
        }

        [Fact]
        public void GetSignsWithAPemWrittenByAnotherProgram()
        {
            // openssl writes a P-256 EC private key as PEM, the format a program other than the
            // plugin would store.
            var psi = new ProcessStartInfo("openssl", "genpkey -algorithm EC -pkeyopt ec_paramgen_curve:P-256") { UseShellExecute = false, RedirectStandardOutput = true };
            string pem = Process.Start(psi).StandardOutput.ReadToEnd();
            // The PEM holds only the private scalar, so the public point for Verify is computed
            // below as G multiplied by d.
            var d = (ECPrivateKeyParameters)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(pem)).ReadObject();
            Passkey("pem.example", "pemcred", "pam", "aGFuZGxl", pem);
            using (var b = Browser.Paired())
            {
                var t = b.Start("passkeys-get", Get("pem.example", "pemcred"));
                Kit.Answer("Sign in with passkey", true);
                Verify(new ECPublicKeyParameters(d.Parameters.G.Multiply(d.D), d.Parameters), t.Result);
                // The stored user handle is returned unchanged as userHandle.
                Assert.Equal("aGFuZGxl", Resp(t.Result)["userHandle"]);
            }
        }

        [Fact]
        public void ListNamesThePasskeysOfTheRpId()
        {
            Passkey("list.example", "listcred", "lou", "h");
            Passkey("sub.list.example", "subcred", "sid", "h");
            using (var b = Browser.Paired())
            {
                // Single asserts that only the list.example passkey is returned; the one for
                // sub.list.example is not listed for its parent rpId.
                var list = ((System.Collections.IEnumerable)b.Call("passkeys-list", D("origin", "https://list.example", "publicKey", D("rpId", "list.example")))["passkeys"])
                    .Cast<Dictionary<string, object>>().Single();
                Assert.Equal(new[] { "lou", "listcred" }, new[] { list["username"], list["id"] });
            }
        }

        [Fact]
        public void SiteListsThePasskeysOfThePageHostAndItsParentDomains()
        {
            Passkey("site.example", "sitecred", "sue", "h");
            Passkey("other-site.example", "othercred", "oz", "h");
            using (var b = Browser.Paired())
            {
                // The page host login.site.example yields the passkey of its parent domain
                // site.example. other-site.example shares only a suffix, not a domain label, and
                // is left out.
                var list = ((System.Collections.IEnumerable)b.Call("passkeys-site", D("url", "https://login.site.example/"))["passkeys"])
                    .Cast<Dictionary<string, object>>().Single();
                Assert.Equal(new[] { "sue", "sitecred", "site.example" }, new[] { list["username"], list["id"], list["rpId"] });
            }
        }

        [Fact]
        public void DeleteRemovesThePasskeyAfterConfirmation()
        {
            var pe = Passkey("del.example", "delcred", "dan", "h");
            using (var b = Browser.Paired())
            {
                var t = b.Start("passkeys-delete", D("url", "https://del.example", "id", "delcred"));
                Assert.Contains("dan", Kit.Answer("Delete passkey", true));
                Assert.Equal(1, t.Result["deleted"]);
                Assert.True(Recycled(pe));
            }
        }

        [Fact]
        public void SignalsDeleteAnUnknownPasskeyKeepARefusedOneAndFollowARename()
        {
            var unknown = Passkey("sig.example", "sig1", "una", "h1");
            var accepted = Passkey("sig.example", "sig2", "ace", "h2");
            var renamed = Passkey("sig.example", "sig3", "old", "h3");
            using (var b = Browser.Paired())
            {
                // Every signal targets sig.example; the lambda sets rpId on each payload before
                // wrapping it.
                Func<string, Dictionary<string, object>, Dictionary<string, object>> signal = (kind, pk) =>
                {
                    pk["rpId"] = "sig.example";
                    return D("origin", "https://sig.example", "signal", kind, "publicKey", pk);
                };
                // An "unknown" signal names one credential id; once confirmed, that entry goes to
                // the recycle bin.
                var t = b.Start("passkeys-signal", signal("unknown", D("credentialId", "sig1")));
                Assert.Contains("una", Kit.Answer("Passkey removed on the website", true));
                Assert.Equal(1, t.Result["deleted"]);
                Assert.True(Recycled(unknown));

                // An "accepted" signal with an empty list means none of user h2's credentials is
                // still accepted. Refusing the dialog keeps the entry.
                t = b.Start("passkeys-signal", signal("accepted", D("userId", "h2", "allAcceptedCredentialIds", new string[0])));
                Assert.Contains("ace", Kit.Answer("Passkey removed on the website", false));   // keep it
                Assert.Equal(0, t.Result["deleted"]);
                // Sent again without an answer, the same signal raises no dialog and deletes
                // nothing, so the refusal is remembered.
                Assert.Equal(0, b.Call("passkeys-signal", signal("accepted", D("userId", "h2", "allAcceptedCredentialIds", new string[0])))["deleted"]);
                Assert.Equal("sig2", Kit.Read(accepted, "KPEX_PASSKEY_CREDENTIAL_ID"));

                // A "details" signal renames the stored username without any dialog.
                Assert.Equal(1, b.Call("passkeys-signal", signal("details", D("userId", "h3", "name", "new")))["updated"]);
                Assert.Equal("new", Kit.Read(renamed, "KPEX_PASSKEY_USERNAME"));
            }
        }

        [Fact]
        public void MergePasskeysOverTheProtocolMovesThePasskeyIntoItsLogin()
        {
            var login = Kit.Entry("MP login", "https://mp.example", "max", "pw");
            var pk = Passkey("mp.example", "mpcred", "max", "h");
            using (var b = Browser.Paired())
            {
                var t = b.Start("merge-passkeys");
                Assert.Contains("mp.example (max)", Kit.Answer("Merge passkeys", true));
                // The check allows more than one merge, since the shared database may hold other
                // passkey and login pairs.
                Assert.True((int)t.Result["merged"] >= 1);
                Assert.Equal("mpcred", Kit.Read(login, "KPEX_PASSKEY_CREDENTIAL_ID"));
                Assert.True(Recycled(pk));
            }
        }
    }
}
