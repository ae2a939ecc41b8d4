/*
 * Tests the plugin's Tools-menu and entry context-menu commands against the shared KeePass host.
 * Each test builds entries with Kit, starts a menu click on the main window, answers the dialog it
 * opens, then waits for the click to finish and reads the resulting entry fields. The forget test
 * also drives a paired Browser, because remembered decisions only come from earlier access
 * requests.
 */
using System.Collections.Generic;
using KeePassLib;
using Xunit;

namespace AlveTor.Tests
{
    // The plugin's items in KeePass's Tools menu and entry context menu.
    [Collection("KeePass")]
    public class MenuTests
    {
        /// <summary>
        /// Receives the shared "KeePass" collection fixture, so these tests run in the same KeePass
        /// instance and database as the other classes of the collection. The body does not use it.
        /// </summary>
        public MenuTests(KeePassHost kp) { }

        [Fact]
        public void MergePasskeysMovesAPasskeyOnlyEntryIntoTheLoginOfTheSameSiteAndUser()
        {
            // The login has a URL and a password. The passkey entry has no URL and no password, so
            // only the relying party and username can tie it to the login.
            var login = Kit.Entry("Merge login", "https://merge.example", "mia", "pw1");
            var pk = Kit.Entry("merge.example", null, "mia", null, "KPEX_PASSKEY_PRIVATE_KEY_PEM", "pem",
                "KPEX_PASSKEY_RELYING_PARTY", "merge.example", "KPEX_PASSKEY_USERNAME", "mia", "KPEX_PASSKEY_CREDENTIAL_ID", "mergecred");
            // The click is started without waiting because the command opens a modal confirmation.
            // Kit.Answer accepts that confirmation and returns its text, and EndInvoke then waits
            // for the handler to finish, so the asserts below see the merged state.
            var click = Kit.Click(Kit.Main.MainMenuStrip.Items, "Merge passkeys");
            Assert.Contains("merge.example (mia)", Kit.Answer("Merge passkeys", true));
            Kit.Main.EndInvoke(click);
            Assert.Equal("mergecred", Kit.Read(login, "KPEX_PASSKEY_CREDENTIAL_ID"));
            Assert.Equal("pw1", Kit.Read(login, PwDefs.PasswordField));
            // The passkey-only entry is not deleted outright; it ends up in the recycle bin.
            Assert.True(Kit.Ui(() => pk.ParentGroup.Uuid.Equals(Kit.Db.RecycleBinUuid)));
        }

        [Fact]
        public void RemovePasskeyDropsThePasskeyFieldsKeepsTheLoginAndAHistoryCopy()
        {
            var pe = Kit.Entry("Remove", "https://remove.example", "rob", "pw2", "KPEX_PASSKEY_PRIVATE_KEY_PEM", "pem",
                "KPEX_PASSKEY_RELYING_PARTY", "remove.example", "KPEX_PASSKEY_CREDENTIAL_ID", "rmcred");
            // The context-menu command acts on the selected entry, so selection must come before
            // the click.
            Kit.Select(pe);
            var click = Kit.Click(Kit.Main.EntryContextMenu.Items, "Remove passkey");
            Assert.Contains("remove.example", Kit.Answer("Remove passkey", true));
            Kit.Main.EndInvoke(click);
            Assert.Equal("", Kit.Read(pe, "KPEX_PASSKEY_PRIVATE_KEY_PEM"));
            Assert.Equal("", Kit.Read(pe, "KPEX_PASSKEY_CREDENTIAL_ID"));
            Assert.Equal("pw2", Kit.Read(pe, PwDefs.PasswordField));
            // Exactly one history entry is expected, holding the passkey fields as they were
            // before removal.
            Assert.Equal(1u, Kit.Ui(() => pe.History.UCount));
        }

        [Fact]
        public void ForgetSiteDecisionsRemovesTheRememberedDecisionsOfTheSelectedEntries()
        {
            var a = Kit.Entry("Forget A", "https://forget-menu.example", "fay", "x");
            // Entry b's URL has a path under the same host, so both entries match a request for
            // the site.
            var b = Kit.Entry("Forget B", "https://forget-menu.example/b", "fred", "y");
            using (var br = Browser.Paired())
            {
                var get = new Dictionary<string, object> { { "url", "https://forget-menu.example" } };
                var t = br.Start("get-logins", get);
                Kit.Answer("Access request", true);   // both allowed and remembered
                Assert.Equal(2, t.Result["count"]);

                Kit.Select(a);
                var click = Kit.Click(Kit.Main.EntryContextMenu.Items, "Forget site decisions");
                // The dialog text counts only the decisions of the selected entry a, hence "1
                // remembered" although two were stored.
                Assert.StartsWith("1 remembered", Kit.Answer("CalvoLia Connect – CalvoLia Connect", true));
                Kit.Main.EndInvoke(click);

                t = br.Start("get-logins", get);
                Assert.Contains("Forget A", Kit.Answer("Access request", false));
                Assert.Equal(1, t.Result["count"]);   // b still remembered, a now denied
            }
        }
    }
}
