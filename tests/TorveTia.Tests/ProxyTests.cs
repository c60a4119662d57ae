using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TorveTia.Tests
{
    /// <summary>
    /// 資格情報を求めるプロキシ（tinyproxy の BasicAuth）越しの通信。
    /// .NET は localhost への通信にプロキシを使わないため、サーバーは別名 edulib.test（/etc/hosts で 127.0.0.1）で呼ぶ。
    /// </summary>
    public class ProxyTests : IDisposable
    {
        private const int PROXY_PORT = 18888;
        private const string HOST = "edulib.test";
        private readonly Process proxy;

        public ProxyTests()
        {
            TestHelper.WriteConfig(HOST);
            // The device is marked as not connected, so startup shows no device dialog that would
            // have to be answered before the proxy form.
            TestHelper.WriteMock("{\"isConnectedToOSLayer\": false}");
            TestHelper.WritePreferences("user_pref(\"network.proxy.type\", 1);", "user_pref(\"network.proxy.http\", \"127.0.0.1\");",
                "user_pref(\"network.proxy.http_port\", " + PROXY_PORT + ");");
            string conf = Path.Combine(TestHelper.BaseDir, "tinyproxy.conf");
            File.WriteAllText(conf, "Port " + PROXY_PORT + "\nListen 127.0.0.1\nTimeout 60\nAllow 127.0.0.1\nBasicAuth proxyuser proxypass\n");
            // With -d, tinyproxy stays in the foreground, so the started Process is the one
            // Dispose kills.
            proxy = Process.Start(new ProcessStartInfo("tinyproxy", "-d -c " + conf) { UseShellExecute = false, RedirectStandardError = true });
            TestHelper.WaitUntil(() =>
            {
                // A successful TCP connect is the readiness signal; refused attempts are retried
                // every 50 ms for up to 20 seconds.
                try { using (new System.Net.Sockets.TcpClient("127.0.0.1", PROXY_PORT)) { return true; } }
                catch (System.Net.Sockets.SocketException) { return false; }
            }, "tinyproxy");
        }

        public void Dispose()
        {
            proxy.Kill();
            File.Delete(TestHelper.PreferencesPath);
            // Config.ini is rewritten for localhost so that later test classes do not go through
            // the alias host.
            TestHelper.WriteConfig();
        }

        /// <summary>表示されるまで待った FormProxy</summary>
        private static FormProxy VisibleProxyForm()
        {
            FormProxy form = null;
            // Only a visible instance counts, so a form that was closed but is still listed is not
            // picked up.
            TestHelper.WaitUntil(() => (form = TestHelper.OpenForms().OfType<FormProxy>().FirstOrDefault(f => f.Visible)) != null, "FormProxy");
            return form;
        }

        /// <summary>表示された FormProxy に入力してボタンを押す</summary>
        private static void AnswerProxy(string user, string password, string buttonName)
        {
            FormProxy form = VisibleProxyForm();
            form.Invoke(new MethodInvoker(() =>
            {
                // Controls.Find also searches nested containers; indexing [0] throws if no control
                // has that name.
                form.Controls.Find("textUserName", true)[0].Text = user;
                form.Controls.Find("textPassword", true)[0].Text = password;
                ((Button)form.Controls.Find(buttonName, true)[0]).PerformClick();
            }));
            // After the button the form may be hidden rather than disposed, so either one counts
            // as closed.
            TestHelper.WaitUntil(() => !form.Visible || form.IsDisposed, "FormProxy closed");
        }

        /// <summary>表示された FormProxy のユーザー名</summary>
        private static string ProxyUserName()
        {
            FormProxy form = VisibleProxyForm();
            string name = null;
            // Text is read inside Invoke because the form belongs to another thread.
            form.Invoke(new MethodInvoker(() => name = form.Controls.Find("textUserName", true)[0].Text));
            return name;
        }

        [Fact]
        public void FormProxyCredentialsLetServerCallsThroughTheProxy()
        {
            // Server and app are disposed in reverse order, so the main screen closes before the
            // server stops.
            using (var server = TestHelper.StartServerAt(HOST))
            using (var app = new RunningApp())
            {
                // キャンセルでは何も変わらない
                AnswerProxy("someone", "secret", "buttonCancel");
                Assert.Equal("", app.Form.ProxyServerInfo.user_id);
                Assert.Equal("", app.Form.ProxyServerInfo.proxy_authenticate);

                // 別の応答（localhost はプロキシを通らない）のあとの最初の 407 でまた尋ねる
                app.Browser.Navigate("http://localhost:" + TestHelper.PORT + "/help");
                app.WaitForPage("ヘルプ");
                app.Browser.Navigate(server.BaseUrl);
                AnswerProxy("proxyuser", "proxypass", "buttonLogin");
                // user_id can be asserted at once, unlike proxy_authenticate, which needs the wait
                // below.
                Assert.Equal("proxyuser", app.Form.ProxyServerInfo.user_id);
                // 認証ありの印は、フォームが閉じたあとにメイン画面が付ける
                TestHelper.WaitUntil(() => app.Form.ProxyServerInfo.proxy_authenticate != "", "proxy_authenticate");

                // 再読み込みでも 407 が続くが、同じ状態の繰り返し（LoopCount 1）なのでフォームは出ない
                System.Threading.Thread.Sleep(1000);
                Assert.DoesNotContain(TestHelper.OpenForms(), f => f is FormProxy && f.Visible);

                // サーバーの呼び出しはプロキシを資格情報付きで通り、サーバーの答え（機種なし）が表示される
                app.Browser.Navigate(EduLibConstant.FIRMWARE_UPD_REQUEST);
                Assert.Equal("機種が見つかりません。", TestHelper.Answer("buttonOk"));

                // 次に尋ねるときはユーザー名が入っている
                app.Browser.Navigate("http://localhost:" + TestHelper.PORT + "/help");
                app.WaitForPage("ヘルプ");
                app.Browser.Navigate(server.BaseUrl);
                // The remembered user name is read before the form is answered again, so the app
                // is not left with an open form.
                Assert.Equal("proxyuser", ProxyUserName());
                AnswerProxy("proxyuser", "proxypass", "buttonLogin");
            }
        }
    }
}
