/*
 * Checks calculator firmware updates end to end. Each UI test writes a calculator description file
 * with a chosen firmware version, signs a user in against the local stub server, and answers the
 * dialogs the main screen shows at start. The constructor rewrites Config.ini, and Dispose deletes
 * the calculator file so the next test starts with no calculator. The last test skips the main
 * screen and drives EduLibSrvAccessor directly, checking the reported version, the downloaded file
 * name and the progress text.
 */
using System.IO;
using TorveTia.Params;
using Xunit;

namespace TorveTia.Tests
{
    /// <summary>ファームウェア：接続時の案内・要求によるアップデート・強制アップデート（電卓）</summary>
    public class FirmwareTests : System.IDisposable
    {
        public FirmwareTests()
        {
            TestHelper.WriteConfig();
        }

        public void Dispose()
        {
            File.Delete(TestHelper.CalculatorPath);
        }

        private static void WriteCalculator(string version)
        {
            // Only FirmwareVersion varies between tests, so it is the one value that decides which
            // offer the app makes.
            File.WriteAllText(TestHelper.CalculatorPath, "Model=fx-CG50\nFirmwareVersion=" + version + "\nMacAddress=00:1A:2B:3C:4D:5E\nFreeSize=1048576\nUsedSize=0\n");
        }

        [Fact]
        public void OfferedAtConnectionAndUpdatedOnRequest()
        {
            WriteCalculator("3.60");
            using (var server = TestHelper.StartServer())
            {
                TestHelper.SignInAs(server, "alice");
                using (var app = new RunningApp())
                {
                    // An earlier dialog comes first and is declined; only the second one is
                    // checked.
                    TestHelper.Answer("buttonNo");
                    Assert.Equal(Properties.Resources.CELI0023 + "@@@ファームウェア 版 3.60 → 3.70", TestHelper.Answer("buttonNo"));
                    // Declining the offer leaves the page showing the old version.
                    app.WaitForPage("ファームウェア: 3.60");

                    app.Click("ファームウェアのアップデート");
                    TestHelper.Answer("buttonYes");
                    // The update gets 60 seconds instead of the default 20, because the page shows
                    // 3.70 only after it has finished.
                    app.WaitForPage("ファームウェア: 3.70", 60000);

                    // 最新なら最新と伝える
                    app.Click("ファームウェアのアップデート");
                    // A second press after reaching 3.70 gives CELI0024 with no body text, so
                    // there is no @@@ part and only an OK button.
                    Assert.Equal(Properties.Resources.CELI0024, TestHelper.Answer("buttonOk"));
                }
            }
        }

        [Fact]
        public void ForcedUpdateRunsAfterItsMessage()
        {
            // With 2.50 the app shows CELI0025 with only an OK button instead of a Yes/No offer,
            // and updates without being asked.
            WriteCalculator("2.50");
            using (var server = TestHelper.StartServer())
            {
                TestHelper.SignInAs(server, "alice");
                using (var app = new RunningApp())
                {
                    TestHelper.Answer("buttonNo");
                    Assert.Equal(Properties.Resources.CELI0025 + "@@@ファームウェア 版 2.50 → 3.70", TestHelper.Answer("buttonOk"));
                    app.WaitForPage("ファームウェア: 3.70", 60000);
                    // The update also writes the new version back into the calculator file, not
                    // only onto the page.
                    Assert.Contains("FirmwareVersion=3.70", File.ReadAllText(TestHelper.CalculatorPath));
                }
            }
        }

        [Fact]
        public void FirmwareDownloadReadsVersionAndShowsProgressByBytes()
        {
            // Config is loaded before the constants, so AUTH_SERVER_BASE_URL points at the stub
            // server even without the main screen.
            EduLibConfig.Initialize();
            EduLibConstant.Initialize();
            string tmpDir = EduLibCommon.CreateTempDlDirectory();
            // The progress form runs on its own STA thread, so it keeps drawing while this thread
            // polls.
            var form = TestHelper.RunOnOwnThread(() => new FormProgress());
            using (var server = TestHelper.StartServer())
            {
                var accessor = new EduLibSrvAccessor(typeof(EducationalLibrary).Assembly.Location, EduLibConstant.AUTH_SERVER_BASE_URL, "", new ProxyInfo());
                // Completion is checked by polling IsDownloadEnd below, with the default 20-second
                // limit.
                accessor.RequestForcedFirmwareDownload(new DeviceInfo { product_model_name = "FX-CG50", firmware_version = "2.50" }, form, tmpDir, EduLibConstant.FILE_TYPE_ROM);
                TestHelper.WaitUntil(() => accessor.IsDownloadEnd, "download");
                Assert.Equal("3.70", accessor.FwVersion);
                // The file name is built from the model name and the version the server sent:
                // FX-CG50 and 3.70 give FX-CG50_3.70.rom.
                Assert.Equal("FX-CG50_3.70.rom", Path.GetFileName(EduLibCommon.GetDlFileName(tmpDir)));
                // 最後の読み込みで 100%、強制アップデートでは注意文も出る
                TestHelper.WaitUntil(() => TestHelper.ProgressText(form).Contains(string.Format(Properties.Resources.CELI0003, 100) + "|" + Properties.Resources.CELI0005), "progress 100%");
            }
            // Closing goes through Invoke because the form belongs to its own thread.
            TestHelper.Close(form);
            EduLibCommon.DeleteTempDlDirectory(tmpDir);
        }
    }
}
