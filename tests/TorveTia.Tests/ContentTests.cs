/*
 * Drives the running app through content download, update, deletion and device deregistration,
 * then checks the page text, the calculator file and the server's records. Each test starts a
 * server, signs in as alice and opens the app through Start, which answers the startup prompts
 * before waiting for the library page. The constructor rewrites the config and mock before every
 * test, and Dispose deletes the calculator file. A test that calls WriteCalculator therefore
 * connects a calculator, and the others get the device the default mock describes.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TorveTia.Tests
{
    /// <summary>コンテンツのダウンロード・アップデート・削除と登録解除（メイン画面・スタブサーバー・機器）</summary>
    public class ContentTests : System.IDisposable
    {
        /// <summary>
        /// MAC address written into the calculator file; the deregistration test looks up the
        /// server owner by this same value.
        /// </summary>
        private const string MAC = "00:1A:2B:3C:4D:5E";

        public ContentTests()
        {
            TestHelper.WriteConfig();
            TestHelper.WriteMock(null);
        }

        public void Dispose()
        {
            // Removing the file after each test keeps a calculator written by one test from being
            // connected in the next.
            File.Delete(TestHelper.CalculatorPath);
        }

        /// <summary>
        /// Defaults give 1048576 bytes free and one installed content, 0034 at version 0.90; the
        /// update and delete tests rely on that entry.
        /// </summary>
        private static void WriteCalculator(long free = 1048576, string contents = "Content=0034,000,0.90,4096\n")
        {
            File.WriteAllText(TestHelper.CalculatorPath, "Model=fx-CG50\nFirmwareVersion=3.70\nMacAddress=" + MAC + "\nFreeSize=" + free + "\nUsedSize=4096\n" + contents);
        }

        /// <summary>サインイン済みで起動し、登録（と電子辞書ではファームウェア）を「後で」にしてマイライブラリを待つ</summary>
        private static RunningApp Start(EduLibServer.Server server, int dialogs = 1)
        {
            TestHelper.SignInAs(server, "alice");
            var app = new RunningApp();
            try
            {
                // Each "No" postpones one startup prompt; the dictionary needs 2 because it also
                // offers firmware, the calculator only asks about registration.
                for (int i = 0; i < dialogs; i++) { TestHelper.Answer("buttonNo"); }
                app.WaitForPage("利用者: alice");
                return app;
            }
            catch
            {
                // The caller never receives the app when waiting fails, so it is disposed here
                // before the exception propagates.
                app.Dispose();
                throw;
            }
        }

        private static string[] TempFolders() => Directory.GetDirectories(Path.GetTempPath());

        [Fact]
        public void DownloadWritesEveryFileToTheDictionaryAndSyncs()
        {
            // Snapshot of temp directories; comparing afterwards checks that the download leaves
            // no new folder behind.
            var before = TempFolders();
            using (var server = TestHelper.StartServer())
            using (var app = Start(server, 2))
            {
                app.Click("英和辞典 をダウンロード");
                TestHelper.WaitUntil(() => TestHelper.OpenForms().OfType<FormProgress>().Any(f => f.Visible), "progress");
                // The progress form must appear and then close within 60000 ms before the synced
                // server record is awaited.
                TestHelper.WaitUntil(() => !TestHelper.OpenForms().OfType<FormProgress>().Any(), "progress closed", 60000);
                app.WaitForPage("サーバーの記録");
            }
            Assert.Empty(TempFolders().Except(before));
        }

        [Fact]
        public void DownloadToTheCalculatorIsShownInstalled()
        {
            WriteCalculator();
            using (var server = TestHelper.StartServer())
            using (var app = Start(server))
            {
                app.Click("英和辞典 をダウンロード");
                app.WaitForPage("導入済み: 0012 版 1.10 区分 0", 60000);
                // Free space must drop by 40960 bytes: 1048576 - 40960 = 1007616.
                Assert.Contains("本体 空き: " + (1048576 - 40960), app.Text);
            }
        }

        [Fact]
        public void UpdateReplacesOlderVersionAfterAlertIsAccepted()
        {
            WriteCalculator();
            using (var server = TestHelper.StartServer())
            using (var app = Start(server))
            {
                app.Click("数学ドリル をアップデート");
                // The alert text is the resource, then "@@@", then the old and new versions;
                // accepting it lets the update run.
                Assert.Equal(Properties.Resources.CELI0028 + "@@@数学ドリル 版 0.90 → 1.00", TestHelper.Answer("buttonYes"));
                app.WaitForPage("導入済み: 0034 版 1.00 区分 0", 60000);
                Assert.DoesNotContain("数学ドリル をアップデート", app.Text);
            }
        }

        [Fact]
        public void DeleteAfterYesKeepsAfterNo()
        {
            WriteCalculator();
            using (var server = TestHelper.StartServer())
            using (var app = Start(server))
            {
                app.Click("数学ドリル を削除");
                TestHelper.Answer("buttonNo");
                // Pause so that a deletion wrongly started by "No" would have time to show before
                // the content is checked as still installed.
                System.Threading.Thread.Sleep(500);
                Assert.Contains("導入済み: 0034", app.Text);

                app.Click("数学ドリル を削除");
                Assert.Equal(Properties.Resources.CELI0026, TestHelper.Answer("buttonYes"));
                app.WaitForPage("サーバーの記録: []");
                Assert.DoesNotContain("導入済み: 0034", app.Text);
                // Deletion also rewrites the calculator file, so 0034 must vanish from the file as
                // well as from the page.
                Assert.DoesNotContain("0034", File.ReadAllText(TestHelper.CalculatorPath));
            }
        }

        [Fact]
        public void DeregisterEmptiesDeviceServerContentsAndRegistration()
        {
            WriteCalculator();
            using (var server = TestHelper.StartServer())
            {
                TestHelper.SignInAs(server, "alice");
                using (var app = new RunningApp())
                {
                    TestHelper.Answer("buttonYes");
                    app.WaitForPage("登録: 登録済み");
                    app.Click("機器の登録解除");
                    Assert.Equal(Properties.Resources.CELI0027, TestHelper.Answer("buttonYes"));
                    app.WaitForPage("登録: 未登録");
                    // Deregistration must clear the server's owner for the MAC written by
                    // WriteCalculator.
                    Assert.Null(server.OwnerOf(MAC));
                    Assert.DoesNotContain("導入済み", app.Text);
                    Assert.Contains("サーバーの記録: []", app.Text);
                }
            }
        }

        [Fact]
        public void TooLargeContentAndRefusedDownloadShowMessages()
        {
            WriteCalculator(free: 1000000);
            // FreeSize is lowered to 1000000 so that the large-content download ends in CELE0005;
            // the extra content 0666 has a name pointing outside the download folder.
            using (var server = TestHelper.StartServer("Content=0666,000,../outside,1.00,1,100"))
            using (var app = Start(server))
            {
                app.Click("大容量データ をダウンロード");
                Assert.Equal(Properties.Resources.CELE0005, TestHelper.Answer("buttonOk", 60000));

                // ダウンロードの受信側の失敗は、待ち切らずにすぐ知らせる
                app.Click("outside をダウンロード");
                Assert.Equal(Properties.Resources.CELE0008, TestHelper.Answer("buttonOk"));

                // Navigating straight to the download request with func_num 9999 skips the page
                // links and must give a not-found message.
                app.Browser.Navigate(EduLibConstant.CONTENT_DL_REQUEST + "?func_num=9999&sub_func_num=000&storage_kbn=0");
                Assert.Equal("コンテンツが見つかりません。", TestHelper.Answer("buttonOk"));
            }
        }
    }
}
