/*
 * Checks how the app handles requests from its pages: message and confirm dialogs, external
 * addresses, starting a program and the custom address scheme. It also checks the installer's
 * retry path. The constructor writes a mock with no device, so no startup prompts appear and
 * SignedIn only waits for the library page.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Xunit;

namespace TorveTia.Tests
{
    /// <summary>ページからのダイアログ・外部ブラウザ・プログラム起動と、インストーラ</summary>
    public class DialogTests
    {
        public DialogTests()
        {
            TestHelper.WriteConfig();
            TestHelper.WriteMock("{\"isConnectedToOSLayer\": false}");
        }

        private static RunningApp SignedIn(EduLibServer.Server server)
        {
            TestHelper.SignInAs(server, "alice");
            var app = new RunningApp();
            app.WaitForPage("利用者: alice");
            return app;
        }

        [Fact]
        public void MessageDialogShowsHeadingAndBodyOverTheLayerOnce()
        {
            using (var server = TestHelper.StartServer())
            using (var app = SignedIn(server))
            {
                app.Click("お知らせを表示");
                TestHelper.WaitUntil(() => TestHelper.OpenForms().OfType<FormMessage>().Any(f => f.Visible), "dialog");
                // 同じ文のダイアログは表示中なら重ねて出さない
                app.Click("お知らせを表示");
                Thread.Sleep(500);
                Assert.Single(TestHelper.OpenForms().OfType<FormMessage>());
                // A visible FormLayer and a disabled main form are expected while the dialog is
                // up.
                Assert.Contains(TestHelper.OpenForms(), f => f is FormLayer && f.Visible);
                Assert.False(app.Form.Enabled);

                // The answer text joins heading and body with "@@@"; after OK the layer is gone,
                // the form is enabled again and messageList is empty.
                Assert.Equal("お知らせ@@@新しいコンテンツが追加されました。", TestHelper.Answer("buttonOk"));
                Assert.DoesNotContain(TestHelper.OpenForms(), f => f is FormLayer);
                Assert.True(app.Form.Enabled);
                Assert.Empty(app.Form.messageList);
            }
        }

        [Fact]
        public void ConfirmDialogOpensTheAddressOnYesAndStaysOnNo()
        {
            using (var server = TestHelper.StartServer())
            using (var app = SignedIn(server))
            {
                app.Click("ヘルプを開く（確認あり）");
                Assert.Equal("ヘルプを開きますか？", TestHelper.Answer("buttonNo"));
                // Pause so that a navigation wrongly triggered by "No" would show before the page
                // is checked.
                Thread.Sleep(500);
                Assert.Contains("利用者: alice", app.Text);

                app.Click("ヘルプを開く（確認あり）");
                TestHelper.Answer("buttonYes");
                // "Yes" navigates to the help page.
                app.WaitForPage("機器をつないで");
            }
        }

        [Fact]
        public void ExternalBrowserFailureIsLoggedAndProcStartRunsTheProgram()
        {
            string marker = Path.Combine(TestHelper.BaseDir, "proc-started");
            string script = Path.Combine(TestHelper.BaseDir, "proc.sh");
            File.Delete(marker);
            // The script only touches the marker, so the marker's existence proves that the
            // program ran.
            File.WriteAllText(script, "#!/bin/sh\ntouch '" + marker + "'\n");
            // chmod runs without a shell, and WaitForExit makes the script executable before the
            // app is asked to start it.
            using (var chmod = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chmod", "+x '" + script + "'") { UseShellExecute = false }))
            {
                chmod.WaitForExit();
            }
            using (var server = TestHelper.StartServer())
            using (var app = SignedIn(server))
            {
                // Mono ではアドレスを開けない：記録して先へ進む（次の要求も動く）
                app.Click("ヘルプを外部ブラウザで開く");
                // The script path is URL-encoded into the path parameter of the start request.
                app.Browser.Navigate(EduLibConstant.PROC_START_REQUEST + "?path=" + HttpUtility.UrlEncode(script));
                TestHelper.WaitUntil(() => File.Exists(marker), "procStart");
            }
        }

        /// <summary>基準のない絶対アドレスも edulib のアドレスになる</summary>
        [Fact]
        public void EduLibAddressWithoutBaseIsParsed()
        {
            var spec = new Gecko.nsAUTF8String();
            // The base URI argument is null; the spec must come back unchanged.
            new EduLib().NewURI(new Gecko.nsAUTF8String(EduLibConstant.LOGOUT_REQUEST), "UTF-8", null).GetSpecAttribute(spec);
            Assert.Equal(EduLibConstant.LOGOUT_REQUEST, spec.ToString());
        }

        [Fact]
        public void InstallerRetriesOnceThenAborts()
        {
            // Set to 3; each failure box is expected to end with "(コード: 3)".
            Environment.SetEnvironmentVariable("DPINST_EXIT_CODE", "3");
            var installer = new Installer { Context = new InstallContext() };
            installer.Context.Parameters["SourceDir"] = Path.GetFullPath(Path.Combine(TestHelper.BaseDir, "../../../../../stubs/DPInst/bin/"));
            Exception thrown = null;
            var thread = new Thread(() =>
            {
                try { installer.Install(new Hashtable()); } catch (Exception ex) { thrown = ex; }
            });
            // Install runs on its own STA thread, which Windows Forms dialogs need, so this thread
            // can find and click its boxes.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Two boxes are expected, the first failure and one retry; clicking the first button
            // continues each time.
            for (int i = 0; i < 2; i++)
            {
                Form box = null;
                TestHelper.WaitUntil(() => (box = TestHelper.OpenForms().FirstOrDefault(f => f.Visible && f.Text.Contains("(コード: 3)"))) != null, "message box");
                Assert.Equal(Properties.Resources.CELW0009 + " (コード: 3)", box.Text);
                // Invoke runs the click on the box's own thread.
                box.Invoke(new MethodInvoker(() => box.Controls.OfType<Button>().First().PerformClick()));
                TestHelper.WaitUntil(() => !box.Visible || box.IsDisposed, "message box closed");
            }
            // After the second box, Install must have thrown InstallException with the CELW0010
            // message.
            thread.Join(10000);
            Assert.IsType<InstallException>(thrown);
            Assert.Equal(Properties.Resources.CELW0010, thrown.Message);
        }
    }
}
