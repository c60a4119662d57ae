/*
 * Shared helpers for the UI and server tests. Config.ini, the server catalogue, the Gecko
 * preferences, the mock file and the calculator file all sit in the test base directory, and the
 * helpers write them before the app or server reads them. Forms run on dedicated STA threads with
 * their own message loops, so the test thread only polls them and touches their controls through
 * Invoke. Parallel test runs are disabled because every test shares these files and the fixed
 * port.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Gecko;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorveTia.Tests
{
    /// <summary>
    /// テストの共通処理：スタブサーバーを指す Config.ini、メイン画面の起動、ダイアログの応答、待機
    /// </summary>
    internal static class TestHelper
    {
        public const int PORT = 18181;

        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>スタブサーバーを指す Config.ini を書く（PaymentDomain は設定値の反映を見るため）</summary>
        public static void WriteConfig(string host = "localhost", bool log = false)
        {
            // AuthBaseUrl and AuthResponseUrl keep a {0} placeholder while the other URLs embed
            // the host directly; the empty PaymentBaseUrl keeps the built-in default.
            File.WriteAllText(Path.Combine(BaseDir, "Config.ini"),
                "[Log]\nOutput=" + (log ? "True" : "") + "\n[Auth]\nAuthServerDomain=" + host + "\nAuthBaseUrl=http://{0}:" + PORT + "/\n"
                + "ExternalLoginUrl=http://" + host + ":" + PORT + "/\nAuthResponseUrl=http://{0}:" + PORT + "/edulib-model/auth/login/success\n"
                + "LogoutPageUrl=http://" + host + ":" + PORT + "/logout\n[GMO]\nPaymentDomain=pay.example\nPaymentBaseUrl=\n[Network]\nUseProxy=\n");
        }

        /// <summary>スタブサーバーを起動する（追加の行はカタログの後ろに足す）</summary>
        public static EduLibServer.Server StartServer(params string[] catalogueLines)
        {
            return StartServerAt("localhost", catalogueLines);
        }

        public static EduLibServer.Server StartServerAt(string host, params string[] catalogueLines)
        {
            string catalogue = Path.Combine(BaseDir, "test-catalogue.txt");
            // The base catalogue is copied into test-catalogue.txt with the extra lines appended,
            // so catalogue.txt itself never changes.
            File.WriteAllLines(catalogue, File.ReadAllLines(Path.Combine(BaseDir, "catalogue.txt")).Concat(catalogueLines));
            var server = new EduLibServer.Server(PORT, catalogue, host);
            // The server is returned already started; callers dispose it with using.
            server.Start();
            return server;
        }

        /// <summary>Gecko の設定ファイルを書く（user_pref の行）</summary>
        public static void WritePreferences(params string[] lines)
        {
            File.WriteAllLines(PreferencesPath, lines);
        }

        /// <summary>スタブサーバーで利用者としてサインインしたトークンを設定ファイルに保存する</summary>
        public static void SignInAs(EduLibServer.Server server, string user)
        {
            // The token goes under the localhost key, which is the key StoredToken reads.
            WritePreferences("user_pref(\"edulib.Authorization.localhost.access_token\", \"" + Token(server, user) + "\");");
        }

        /// <summary>スタブサーバーのサインインで利用者のトークンを得る</summary>
        public static string Token(EduLibServer.Server server, string user)
        {
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(server.BaseUrl + "JWTIssuer?user=" + user);
            // Redirects are not followed, so the token is read from the Location header as the
            // text after the first '=' (a Location ending in ?t=abc gives abc).
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
            {
                return response.Headers["Location"].Split('=')[1];
            }
        }

        /// <summary>電卓の説明ファイル（無ければ電卓はつながらない）</summary>
        public static string CalculatorPath => Path.Combine(BaseDir, "calculator.txt");

        public static string PreferencesPath => Path.Combine(BaseDir, EduLibConstant.GECKO_PREFERENCES);

        /// <summary>保存されたアクセストークン（無ければ空）</summary>
        public static string StoredToken()
        {
            // Only the first line holding the access-token key is used; a missing file or line
            // gives an empty string.
            var line = File.Exists(PreferencesPath) ? File.ReadAllLines(PreferencesPath).FirstOrDefault(l => l.Contains("edulib.Authorization.localhost.access_token")) : null;
            // Splitting user_pref("key", "abc"); on double quotes gives user_pref(, key, a comma,
            // abc and ); so index 3 is the value.
            return line == null ? "" : line.Split('"')[3];
        }

        /// <summary>電子辞書のモック状態を書く（null なら既定値のファイルを作らせる）</summary>
        public static void WriteMock(string json)
        {
            string path = Path.Combine(BaseDir, "mock.txt");
            // The file is deleted first, so a null argument leaves no file at all.
            File.Delete(path);
            if (json != null) { File.WriteAllText(path, json); }
        }

        /// <summary>条件が成り立つまで待つ</summary>
        public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 20000)
        {
            // The condition is polled every 50 ms; once the deadline passes, a TimeoutException
            // carrying the given description is thrown.
            var limit = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > limit) { throw new TimeoutException(what); }
                Thread.Sleep(50);
            }
        }

        /// <summary>表示中のダイアログのボタンを押し、そのダイアログの文を返す</summary>
        public static string Answer(string buttonName, int timeoutMs = 20000)
        {
            FormMessage dialog = null;
            // 読み込みが済んで（レイヤーの上に）表示されてから押す
            WaitUntil(() => (dialog = OpenForms().OfType<FormMessage>().FirstOrDefault(f => f.Visible && f.Owner is FormLayer)) != null, "dialog", timeoutMs);
            string text = null;
            dialog.Invoke(new MethodInvoker(() =>
            {
                string body = dialog.Controls.Find("labelText", true)[0].Text;
                // Heading and body are joined by @@@ only when the body is non-empty, which is why
                // tests compare against resource text plus "@@@" plus the detail.
                text = dialog.Controls.Find("labelMessage", true)[0].Text + (body.Length > 0 ? "@@@" + body : "");
                ((Button)dialog.Controls.Find(buttonName, true)[0]).PerformClick();
            }));
            // Waiting for disposal keeps the next Answer call from finding this same dialog again.
            WaitUntil(() => dialog.IsDisposed, "dialog closed");
            return text;
        }

        /// <summary>フォームを自分のスレッドで表示し、メッセージを回す（メイン画面と同じく UI スレッドで動かす）</summary>
        public static T RunOnOwnThread<T>(Func<T> create) where T : Form
        {
            T form = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // The form is created on the new thread so that it belongs to that thread's
                // message loop.
                form = create();
                form.Shown += (s, e) => ready.Set();
                // ready is set from Shown, so the caller gets the form once it has been displayed;
                // the wait gives up silently after 20 seconds.
                Application.Run(form);
            });
            // Windows Forms and the Gecko browser need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            // As background threads, these do not keep the test process alive after the run.
            thread.IsBackground = true;
            thread.Start();
            ready.Wait(20000);
            return form;
        }

        /// <summary>進捗フォームの表示文（| 区切り）</summary>
        public static string ProgressText(FormProgress form)
        {
            string text = null;
            // The text of each top-level control is joined with |, so tests can look for
            // neighbouring pieces together.
            form.Invoke(new MethodInvoker(() => text = string.Join("|", form.Controls.Cast<Control>().Select(c => c.Text))));
            return text;
        }

        public static void Close(Form form)
        {
            form.Invoke(new MethodInvoker(form.Close));
        }

        public static Form[] OpenForms()
        {
            // Copying OpenForms can throw InvalidOperationException if another thread changes the
            // collection; an empty array is returned so callers that poll simply try again.
            try { return Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { return new Form[0]; }
        }
    }

    /// <summary>
    /// 自分のスレッドでメイン画面を動かす（Program.Main と同じく EducationalLibrary を Application.Run する）
    /// </summary>
    internal sealed class RunningApp : IDisposable
    {
        public EducationalLibrary Form { get; } = TestHelper.RunOnOwnThread(() => new EducationalLibrary());

        /// <summary>
        /// Single throws unless exactly one GeckoWebBrowser is a direct child of the form.
        /// </summary>
        public GeckoWebBrowser Browser => Form.Controls.OfType<GeckoWebBrowser>().Single();

        /// <summary>表示中のページのアドレスと文字</summary>
        public string Url => Browser.Url?.AbsoluteUri ?? "";
        public string Text => Browser.DocumentText;

        /// <summary>ページに指定の文字が出るまで待つ</summary>
        public void WaitForPage(string text, int timeoutMs = 20000)
        {
            // The timeout message includes the current URL, the page text and the open forms, to
            // show where the app stopped.
            TestHelper.WaitUntil(() => Text.Contains(text), "page with " + text + " (now " + Url + ": " + Text + ") forms: " + string.Join(",", TestHelper.OpenForms().Select(f => f.GetType().Name + "/" + f.Visible)), timeoutMs);
        }

        /// <summary>ページのリンクを押す</summary>
        public void Click(string linkText)
        {
            LinkLabel link = null;
            TestHelper.WaitUntil(() => (link = Links().FirstOrDefault(l => l.Text.Contains(linkText))) != null, "link " + linkText);
            // The link's target URL is held in Tag, and the browser navigates to it instead of the
            // label being clicked.
            string href = (string)link.Tag;
            Browser.Navigate(href);
        }

        private LinkLabel[] Links()
        {
            LinkLabel[] links = new LinkLabel[0];
            // Links are read from the browser's first child control, on the form's thread.
            Form.Invoke(new MethodInvoker(() => links = Browser.Controls[0].Controls.OfType<LinkLabel>().ToArray()));
            return links;
        }

        public void Dispose()
        {
            // Closing the main form ends the message loop that RunOnOwnThread started.
            TestHelper.Close(Form);
        }
    }
}
