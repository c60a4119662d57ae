/*
 * Checks sign-in, logout, error pages and the version check by starting the stub server and the
 * main screen, then clicking page links and answering dialogs. The constructor writes a localhost
 * Config.ini, marks the device as not connected and deletes the Gecko preferences, so each test
 * starts with no stored token. Tokens are read back from the preferences file through
 * TestHelper.StoredToken.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TorveTia.Tests
{
    /// <summary>サインイン・ログアウト・ページのエラー・バージョン確認（メイン画面とスタブサーバー）</summary>
    public class SignInTests
    {
        public SignInTests()
        {
            TestHelper.WriteConfig();
            TestHelper.WriteMock("{\"isConnectedToOSLayer\": false}");
            File.Delete(TestHelper.PreferencesPath);
        }

        [Fact]
        public void SignInStoresTokenAndOpensMyLibraryAlsoAfterRestart()
        {
            // ログを出す設定でも、トークンはログに書かれない
            TestHelper.WriteConfig(log: true);
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            using (TestHelper.StartServer())
            {
                using (var app = new RunningApp())
                {
                    app.WaitForPage("TorveTia スタート");
                    app.Click("サインイン");
                    app.Click("alice");
                    app.WaitForPage("利用者: alice");
                    // After sign-in the browser ends on the my-library URL from EduLibConstant.
                    Assert.Equal(EduLibConstant.AUTH_MYLIBRARY_REQUEST_URL, app.Url);
                    // 観測者が付けたヘッダーをページが受け取っている
                    Assert.Contains("User-Agent: " + System.Environment.OSVersion, app.Text);
                    Assert.Contains("機器: 接続されていません", app.Text);
                    // A non-empty token in the preferences file is what lets the second run open
                    // the library directly.
                    Assert.NotEqual("", TestHelper.StoredToken());
                }
                using (var app = new RunningApp())
                {
                    // The second app reads the stored token and shows the user page with no
                    // sign-in clicks.
                    app.WaitForPage("利用者: alice");
                }
            }
            Trace.Listeners.Remove(listener);
            Assert.Contains("add token", trace.ToString());
            // The trace must mention adding the token but never contain the token string itself.
            Assert.DoesNotContain(TestHelper.StoredToken(), trace.ToString());
        }

        [Fact]
        public void LogoutRemovesTokenAndLoginCancelOpensStartPage()
        {
            using (TestHelper.StartServer())
            using (var app = new RunningApp())
            {
                app.WaitForPage("TorveTia スタート");
                app.Click("サインイン");
                app.Click("bob");
                app.WaitForPage("利用者: bob");
                app.Click("ログアウト");
                app.WaitForPage("ログアウトしました");
                // Logout clears the token in the preferences file, not only the page.
                Assert.Equal("", TestHelper.StoredToken());

                app.Click("スタートへ");
                app.Click("サインイン");
                // Going back from the sign-in page returns to the start page.
                app.Click("戻る");
                app.WaitForPage("TorveTia スタート");
            }
        }

        [Fact]
        public void UnauthorizedPageRemovesTokenAndErrorPagesShowStaticHtml()
        {
            // The stored token value is not one the stub server issued, so the first page load
            // gets 401.
            TestHelper.WritePreferences("user_pref(\"edulib.Authorization.localhost.access_token\", \"expired\");");
            using (var server = TestHelper.StartServer())
            using (var app = new RunningApp())
            {
                // 保存済みの（無効な）トークンでマイライブラリを開くと 401 になり、サインイン画面へ
                app.WaitForPage("alice としてサインイン");
                // The 401 also clears the stored token.
                Assert.Equal("", TestHelper.StoredToken());

                app.Browser.Navigate(server.BaseUrl + "no-such-page");
                app.WaitForPage("ページを表示できませんでした");
                // The error page is a local file, so its URL scheme is file rather than http.
                Assert.Equal("file", app.Browser.Url.Scheme);

                app.Browser.Navigate(server.BaseUrl + "JWTIssuer");
                app.WaitForPage("alice としてサインイン");
                // A server error path also ends on the same local error page.
                app.Browser.Navigate(server.BaseUrl + "error");
                app.WaitForPage("ページを表示できませんでした");
            }
        }

        [Fact]
        public void ServerCallErrorsShowTheirMessages()
        {
            // つながらないサーバー
            using (var app = new RunningApp())
            {
                // No server is started here, so the first server call fails and shows CELE0001.
                Assert.Equal(Properties.Resources.CELE0001, TestHelper.Answer("buttonOk"));
            }
            // メンテナンス中（機器をつないだまま）
            TestHelper.WriteMock(null);
            using (var server = TestHelper.StartServer())
            using (var app = new RunningApp())
            {
                // With a device connected, the CELI0023 dialog appears at start; StartsWith
                // ignores any body text after @@@.
                Assert.StartsWith(Properties.Resources.CELI0023, TestHelper.Answer("buttonNo"));
                app.Click("サインイン");
                app.Click("alice");
                app.WaitForPage("利用者: alice");
                // Maintenance is set after sign-in, so only the next server call, the firmware
                // update request, meets it.
                server.Maintenance = true;
                app.Click("ファームウェアのアップデート");
                Assert.Equal(Properties.Resources.CELI0019, TestHelper.Answer("buttonOk"));
            }
        }

        [Fact]
        public void NewerVersionIsOfferedAndStartGoesOn()
        {
            using (TestHelper.StartServer("App=9.0.0.0,/help"))
            using (var app = new RunningApp())
            {
                Assert.Equal(Properties.Resources.CELI0020, TestHelper.Answer("buttonYes"));
                // Answering Yes still lets start-up go on to the start page.
                app.WaitForPage("TorveTia スタート");
            }
        }
    }
}
