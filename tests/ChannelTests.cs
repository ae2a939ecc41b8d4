/*
 * Drives the plugin's browser protocol end to end from a Browser client, answering the plugin's
 * dialogs through Kit on KeePass's UI thread. A request that opens a dialog is sent with Start on
 * another thread. The test answers the dialog and only then reads the task's Result. Every test
 * uses the one KeePass instance and open database from the KeePass collection fixture, so entries
 * one test adds stay visible to later ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using KeePassLib;
using Xunit;

namespace AlveTor.Tests
{
    // The browser protocol over the encrypted channel: pairing, logins, TOTP and saving.
    [Collection("KeePass")]
    public class ChannelTests
    {
        /// <summary>
        /// Taking the fixture makes xUnit start KeePassHost before the first test; the instance
        /// itself is not used.
        /// </summary>
        public ChannelTests(KeePassHost kp) { }

        /// <summary>
        /// Builds a request body with url and, when more is given, one extra field set to value.
        /// </summary>
        static Dictionary<string, object> Url(string url, string more = null, object value = null)
        {
            var d = new Dictionary<string, object> { { "url", url } };
            if (more != null) d[more] = value;
            return d;
        }

        static List<Dictionary<string, object>> Entries(Dictionary<string, object> r)
        {
            // Each element of the entries array is cast to a dictionary as JavaScriptSerializer
            // produced it.
            return ((System.Collections.IEnumerable)r["entries"]).Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public void ChangePublicKeysGivesANewKeyAndTheNonceIncrementedWithCarry()
        {
            using (var b = new Browser())
            {
                var nonce = new byte[24];
                // Bytes 0 and 1 are 0xFF, so the little-endian increment carries twice: FF FF 00 …
                // becomes 00 00 01 …, which is the expected nonce built below.
                nonce[0] = nonce[1] = 0xFF;
                var req = new Dictionary<string, object> { { "action", "change-public-keys" }, { "publicKey", Convert.ToBase64String(b.Pk) },
                    { "nonce", Convert.ToBase64String(nonce) }, { "clientID", b.ClientId } };
                var r = b.Raw(req);
                Assert.Equal(32, Convert.FromBase64String((string)r["publicKey"]).Length);
                nonce[0] = nonce[1] = 0; nonce[2] = 1;
                Assert.Equal(Convert.ToBase64String(nonce), r["nonce"]);
                // A 31-byte client key in the same request is rejected with error 9.
                req["publicKey"] = Convert.ToBase64String(new byte[31]);
                Assert.Equal("9", b.Raw(req)["errorCode"]);
            }
        }

        [Fact]
        public void GetDatabaseHashIsTheSha256OfTheRootGroupUuid()
        {
            using (var b = new Browser())
            {
                b.ChangeKeys();
                // Lowercase hex without separators of SHA-256 over the root group's UUID bytes,
                // computed on the UI thread.
                string hash = Kit.Ui(() => BitConverter.ToString(SHA256.Create().ComputeHash(Kit.Db.RootGroup.Uuid.UuidBytes)).Replace("-", "").ToLowerInvariant());
                Assert.Equal(hash, b.Call("get-databasehash")["hash"]);
            }
        }

        [Fact]
        public void AssociateStoresTheKeyUnderTheNameConfirmedInTheDialog()
        {
            using (var first = Browser.Paired())
            using (var b = new Browser())
            {
                b.ChangeKeys();
                string idKey = Convert.ToBase64String(Browser.Random(32));
                // associate waits until the dialog is accepted, so it runs as a task while the
                // loop below types names into the dialog.
                var t = b.Start("associate", new Dictionary<string, object> { { "key", Convert.ToBase64String(b.Pk) }, { "idKey", idKey } });
                // A name with a slash and the name already held by first are both refused; only
                // the third is accepted.
                foreach (string name in new[] { "bad/name", first.Id, "Work laptop" })
                {
                    Kit.Answer("New connection", true, f => f.Controls.OfType<TextBox>().Single().Text = name);
                    if (name == "Work laptop") break;
                    // The refusal is picked out as a form whose type is not plain Form, which is
                    // the type Answer matches.
                    var box = Kit.Dialog(f => f.GetType() != typeof(Form) && f.Text.Contains("New connection"));   // a message box
                    Kit.Ui(() => box.Close());   // refused: the dialog stays open
                    Kit.Wait(() => Kit.Ui(() => box.IsDisposed || !box.Visible));
                    System.Threading.Thread.Sleep(300);   // lets the dialog's closing handler return
                }
                Assert.Equal("Work laptop", t.Result["id"]);
                // The pairing key is stored in the database's CustomData under KPXC_BROWSER_
                // followed by the confirmed name.
                Assert.Equal(idKey, Kit.Ui(() => Kit.Db.CustomData.Get("KPXC_BROWSER_Work laptop")));
            }
        }

        [Fact]
        public void TestAssociateAcceptsOnlyTheStoredKey()
        {
            using (var b = Browser.Paired())
            {
                var msg = new Dictionary<string, object> { { "id", b.Id }, { "key", b.IdKey } };
                Assert.Equal(b.Id, b.Call("test-associate", msg)["id"]);
                msg["key"] = Convert.ToBase64String(Browser.Random(32));
                // A key that differs from the stored one for the same id gives error 8.
                Assert.Equal("8", b.Call("test-associate", msg)["errorCode"]);
            }
        }

        [Fact]
        public void GetLoginsServesTheBestMatchesTheUserAllowsAndRemembersTheDecision()
        {
            Kit.Entry("Tier A", "https://tier.example", "ann", "pa", "TimeOtp-Secret-Base32", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ");
            Kit.Entry("Tier C", "https://tier.example/other", "cid", "pc");
            Kit.Entry("Tier sub", "https://sub.tier.example", "sue", "ps");   // a lower tier: never offered
            using (var b = Browser.Paired())
            {
                var t = b.Start("get-logins", Url("https://www.tier.example/"));
                // Unchecks the second listed item, leaving Tier A as the only granted entry; the
                // returned dialog text feeds the check below.
                string asked = Kit.Answer("Access request", true, f => f.Controls.OfType<CheckedListBox>().Single().SetItemChecked(1, false));
                Assert.DoesNotContain("Tier sub", asked);
                var e = Entries(t.Result).Single();
                Assert.Equal(new[] { "Tier A", "ann", "pa" }, new[] { e["name"], e["login"], e["password"] });
                Assert.Matches("^[0-9]{6}$", (string)e["totp"]);

                // The grant is remembered, so Call returns directly; a dialog here would leave the
                // read waiting until its timeout.
                e = Entries(b.Call("get-logins", Url("https://www.tier.example/"))).Single();   // no dialog now
                Assert.Equal("Tier A", e["name"]);
            }
        }

        [Fact]
        public void GetTotpServesOnlyAnEntryThatGetLoginsReturnedOnTheChannel()
        {
            // other holds a TOTP secret but is never returned by get-logins on this channel.
            var other = Kit.Entry("Totp other", "https://totp-other.example", "o", "o", "otp", "key=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ");
            Kit.Entry("Totp", "https://totp.example", "tom", "pt", "otp", "key=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ");
            using (var b = Browser.Paired())
            {
                var t = b.Start("get-logins", Url("https://totp.example"));
                Kit.Answer("Access request", true);
                string uuid = (string)Entries(t.Result).Single()["uuid"];
                Assert.Matches("^[0-9]{6}$", (string)b.Call("get-totp", new Dictionary<string, object> { { "uuid", uuid } })["totp"]);
                string otherUuid = Kit.Ui(() => other.Uuid.ToHexString());
                // Asking by the hex UUID of an entry the channel never received gives error 18.
                Assert.Equal("18", b.Call("get-totp", new Dictionary<string, object> { { "uuid", otherUuid } })["errorCode"]);
            }
        }

        [Fact]
        public void SetLoginSavesANewEntryAndUpdatesAGrantedOneAfterAsking()
        {
            using (var b = Browser.Paired())
            {
                // Saves first so that disk and memory agree; SavedHas reads the file, so the new
                // entry can show up there only if set-login itself saved.
                Kit.Ui(() => Kit.Main.SaveDatabase(Kit.Db, null));   // no unsaved changes before
                var msg = new Dictionary<string, object> { { "url", "https://setlogin.example/signup" }, { "login", "sam" }, { "password", "p1" }, { "id", b.Id } };
                Assert.False(b.Call("set-login", msg).ContainsKey("errorCode"));
                // The new entry lands in a CalvoLia Connect group under the root, titled with the
                // URL's host.
                Assert.True(Kit.SavedHas(db => db.RootGroup.Groups.Single(g => g.Name == "CalvoLia Connect").Entries
                    .Any(pe => pe.Strings.ReadSafe(PwDefs.TitleField) == "setlogin.example" && pe.Strings.ReadSafe(PwDefs.PasswordField) == "p1")));

                var t = b.Start("get-logins", Url("https://setlogin.example"));
                Kit.Answer("Access request", true);
                // With the uuid of an entry that get-logins returned, set-login becomes an update,
                // which asks through an Update entry dialog naming the host.
                msg["uuid"] = Entries(t.Result).Single()["uuid"];
                msg["password"] = "p2";
                t = b.Start("set-login", msg);
                Assert.Contains("setlogin.example", Kit.Answer("Update entry", true));
                Assert.False(t.Result.ContainsKey("errorCode"));
                var pe2 = Kit.Ui(() => Kit.Db.RootGroup.GetEntries(true).Single(x => x.Strings.ReadSafe(PwDefs.TitleField) == "setlogin.example"));
                Assert.Equal("p2", Kit.Read(pe2, PwDefs.PasswordField));
                // The old password stays in the entry's history as its first item.
                Assert.Equal("p1", Kit.Ui(() => pe2.History.GetAt(0).Strings.ReadSafe(PwDefs.PasswordField)));
            }
        }

        [Fact]
        public void GetDomainsListsTheHostsOfUrlsAndPasskeys()
        {
            // The URL host has capitals, and the entry also holds a second URL and a passkey
            // relying party; all three should come back as lowercase hosts.
            Kit.Entry("Domains", "https://Domains.example/login", "d", "d", "KP2A_URL_1", "other-domains.example", "KPEX_PASSKEY_RELYING_PARTY", "rp-domains.example");
            using (var b = Browser.Paired())
            {
                var hosts = ((System.Collections.IEnumerable)b.Call("get-domains")["domains"]).Cast<string>().ToList();
                // Subset rather than equality, since entries added by other tests are listed too.
                Assert.Subset(new HashSet<string>(hosts), new HashSet<string> { "domains.example", "other-domains.example", "rp-domains.example" });
            }
        }

        [Fact]
        public void ForgetAccessMakesThePluginAskAgainForThatSite()
        {
            Kit.Entry("Forget", "https://forget.example", "fox", "pf");
            using (var b = Browser.Paired())
            {
                var t = b.Start("get-logins", Url("https://forget.example"));
                Kit.Answer("Access request", true);
                Assert.Equal(1, t.Result["count"]);
                Assert.Equal(1, b.Call("forget-access", Url("https://forget.example"))["forgotten"]);
                t = b.Start("get-logins", Url("https://forget.example"));
                // The dialog shows again, so the grant was dropped; denying it gives error 15.
                Kit.Answer("Access request", false);
                Assert.Equal("15", t.Result["errorCode"]);
            }
        }

        [Fact]
        public void RequestsThatFailTheChannelChecksGetTheirErrorCodes()
        {
            using (var b = new Browser())
            {
                Assert.Equal("3", b.Call("get-databasehash")["errorCode"]);   // no key exchange yet
                b.ChangeKeys();
                var nonce = Browser.Random(24);
                // A copy is passed because Call increments the given nonce in place; the original
                // keeps the first value for the reuse below.
                b.Call("get-databasehash", null, (byte[])nonce.Clone());
                Assert.Equal("4", b.Call("get-databasehash", null, nonce)["errorCode"]);   // reused nonce
                // Random bytes in place of a box fail to open and also give error 4, even under a
                // fresh nonce.
                var bad = b.Raw(new Dictionary<string, object> { { "action", "get-databasehash" }, { "clientID", b.ClientId },
                    { "nonce", Convert.ToBase64String(Browser.Random(24)) }, { "message", Convert.ToBase64String(Browser.Random(40)) } });
                Assert.Equal("4", bad["errorCode"]);
                var inner = new Dictionary<string, object> { { "action", "lock-database" } };
                // An inner action that differs from the outer one gives error 12.
                Assert.Equal("12", b.Call("get-databasehash", inner)["errorCode"]);
            }
        }

        [Fact]
        public void TotpReadsEachStoredFormatAndSkipsSteam()
        {
            // Totp is found by reflection in the loaded AlveTor assembly, and its static Generate
            // is invoked with an entry and a time.
            var totp = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "AlveTor").GetType("AlveTor.Totp");
            Func<string[], string> code = f =>
            {
                var pe = new PwEntry(true, true);
                for (int i = 0; i < f.Length; i += 2) pe.Strings.Set(f[i], new KeePassLib.Security.ProtectedString(false, f[i + 1]));
                // Every case is generated at 59 s after the Unix epoch, the first time in the RFC
                // 6238 test table.
                return (string)totp.GetMethod("Generate").Invoke(null, new object[] { pe, new DateTime(1970, 1, 1, 0, 0, 59, DateTimeKind.Utc) });
            };
            const string B32 = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";   // RFC 6238's SHA-1 key
            Assert.Equal("94287082", code(new[] { "TimeOtp-Secret-Base32", B32, "TimeOtp-Length", "8" }));
            Assert.Equal("46119246", code(new[] { "TimeOtp-Secret-Hex", "3132333435363738393031323334353637383930313233343536373839303132",
                "TimeOtp-Length", "8", "TimeOtp-Algorithm", "HMAC-SHA-256" }));
            Assert.Equal("90693936", code(new[] { "TimeOtp-Secret", "1234567890123456789012345678901234567890123456789012345678901234",
                "TimeOtp-Length", "8", "TimeOtp-Algorithm", "HMAC-SHA-512" }));
            Assert.Equal("94287082", code(new[] { "otp", "otpauth://totp/x?secret=" + B32 + "&digits=8" }));
            Assert.Equal("", code(new[] { "otp", "otpauth://totp/x?secret=" + B32 + "&encoder=steam" }));
            // Without a length, key= falls back to 6 digits: the last six of the 8-digit code
            // 94287082.
            Assert.Equal("287082", code(new[] { "otp", "key=" + B32 }));
            // TOTP Settings holds period;digits, here 30 s and 8 digits; S in the digits place
            // gives an empty code, like the steam encoder.
            Assert.Equal("94287082", code(new[] { "TOTP Seed", B32, "TOTP Settings", "30;8" }));
            Assert.Equal("", code(new[] { "TOTP Seed", B32, "TOTP Settings", "30;S" }));
        }
    }
}
