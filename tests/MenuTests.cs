using System.Linq;
using KeePassLib;
using Xunit;

namespace AlveTor.Tests
{
    // The plugin's menu items in KeePass's Tools menu and entry context menu.
    [Collection("KeePass")]
    public class MenuTests
    {
        public MenuTests(KeePassHost kp) { }

        [Fact]
        public void MergePasskeysMovesAPasskeyOnlyEntryIntoTheLoginOfTheSameSiteAndUser()
        {
            var login = Kit.Entry("Merge login", "https://merge.example", "mia", "pw1");
            var pk = Kit.Entry("merge.example", null, "mia", null, "KPEX_PASSKEY_PRIVATE_KEY_PEM", "pem",
                "KPEX_PASSKEY_RELYING_PARTY", "merge.example", "KPEX_PASSKEY_USERNAME", "mia", "KPEX_PASSKEY_CREDENTIAL_ID", "mergecred");
            Kit.Click(Kit.Main.MainMenuStrip.Items, "Merge passkeys");
            Assert.Contains("merge.example (mia)", Kit.Answer("Merge passkeys", true));
            Assert.Equal("mergecred", Kit.Read(login, "KPEX_PASSKEY_CREDENTIAL_ID"));
            Assert.Equal("pw1", Kit.Read(login, PwDefs.PasswordField));
            Assert.True(Kit.Ui(() => pk.ParentGroup.Uuid.Equals(Kit.Db.RecycleBinUuid)));
        }
    }
}
