/*
 * Checks that Config.ini values reach EduLibConfig and EduLibConstant, that a missing file or an
 * empty value leaves the defaults in place, and that starting the main screen opens the stub
 * server's start page.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TorveTia.Tests
{
    public class StartTests
    {
        /// <summary>Config.ini の値が kernel32 のスタンドイン経由で EduLibConstant に届き、空の値は既定値のまま</summary>
        [Fact]
        public void ConfigValuesReachConstantsAndEmptyKeepsDefault()
        {
            TestHelper.WriteConfig();

            // EduLibConfig is initialized first because EduLibConstant is built from the values it
            // loaded.
            EduLibConfig.Initialize();
            EduLibConstant.Initialize();

            Assert.Equal("localhost", EduLibConstant.AUTH_SERVER_DOMAIN);
            // LOGIN_PAGE_URL combines ExternalLoginUrl from the config with the JWTIssuer path.
            Assert.Equal("http://localhost:" + TestHelper.PORT + "/JWTIssuer", EduLibConstant.LOGIN_PAGE_URL);
            Assert.Equal("pay.example", EduLibConstant.GMO_PAYMENT_DOMAIN);
            // PaymentBaseUrl は空なので組み込みのテンプレートのまま
            Assert.Equal("https://pay.example/", EduLibConstant.GMO_PAYMENT_BASE_URL);
        }

        /// <summary>ファイルが無ければ既定値、キーの大文字小文字は区別しない</summary>
        [Fact]
        public void MissingFileGivesDefaultsAndKeysIgnoreCase()
        {
            string path = Path.Combine(TestHelper.BaseDir, "Config.ini");
            // Section and key are in lower case and the value in upper case, yet IsLogOutput
            // becomes true.
            File.WriteAllText(path, "[log]\noutput=TRUE\n");
            EduLibConfig.Initialize();
            Assert.True(EduLibConfig.IsLogOutput);

            // Initializing again after the delete resets the values, so earlier state is not kept.
            File.Delete(path);
            EduLibConfig.Initialize();
            Assert.False(EduLibConfig.IsLogOutput);
            Assert.Equal("", EduLibConfig.AuthServerDomain);
            // Config.ini is written again for the tests that follow, since it was deleted above.
            TestHelper.WriteConfig();
        }

        /// <summary>起動するとメイン画面がスタブサーバーのスタート画面を開く</summary>
        [Fact]
        public void StartOpensStartPage()
        {
            TestHelper.WriteConfig();
            TestHelper.WriteMock("{\"isConnectedToOSLayer\": false}");
            File.Delete(Path.Combine(TestHelper.BaseDir, EduLibConstant.GECKO_PREFERENCES));
            using (TestHelper.StartServer())
            using (var app = new RunningApp())
            {
                app.WaitForPage("TorveTia スタート");
                Assert.Equal("http://localhost:" + TestHelper.PORT + "/", app.Url);
                // isLoaded is checked only after the page text appears.
                Assert.True(app.Form.isLoaded);
            }
        }
    }
}
