/*
 * Calls EduLibSrvAccessor and MockUsbService directly to check the download rules and the
 * dictionary update results. Each test instance gets its own temporary download folder, created by
 * the field initializer and removed in Dispose, after the constructor loads config and constants.
 * Downloads report to a FormProgress and are polled through IsDownloadEnd and IsDownloadError.
 * Updates report through SynchronousProgress, so the values can be compared in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorveTia.Params;
using TorveTia.Params.Request;
using TorveTia.UsbIF;
using TorveTia.UsbIF.Entities;
using Xunit;

namespace TorveTia.Tests
{
    /// <summary>ダウンロードの規則（ファイル名・フォルダ外の名前・JSON のエラー・進捗）と電子辞書への書き込みの結果</summary>
    public class DownloadRulesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty folder,
        /// which RefusedDownloadsWriteNothing relies on.
        /// </summary>
        private readonly string tmpDir = EduLibCommon.CreateTempDlDirectory();

        public DownloadRulesTests()
        {
            TestHelper.WriteConfig();
            EduLibConfig.Initialize();
            EduLibConstant.Initialize();
        }

        public void Dispose()
        {
            EduLibCommon.DeleteTempDlDirectory(tmpDir);
        }

        private static EduLibSrvAccessor Accessor(EduLibServer.Server server)
        {
            // Uses alice's token from the server, the app assembly's location and a default
            // ProxyInfo.
            return new EduLibSrvAccessor(typeof(EducationalLibrary).Assembly.Location, EduLibConstant.AUTH_SERVER_BASE_URL, TestHelper.Token(server, "alice"), new ProxyInfo());
        }

        private static ContentDownloadRequest Request(string funcNum, int seq, int count)
        {
            // seq and count are sent as strings; the tests treat seq 1 of 2 as valid and 9 of 2 as
            // out of range.
            return new ContentDownloadRequest { func_num = funcNum, file_seq = seq.ToString(), file_count = count.ToString() };
        }

        [Fact]
        public void DownloadNamesTheFileFromTheHeaderAndShowsProgressPerFile()
        {
            // The form runs on its own thread and is closed with TestHelper.Close once the server
            // is disposed.
            var form = TestHelper.RunOnOwnThread(() => new FormProgress());
            using (var server = TestHelper.StartServer())
            {
                var accessor = Accessor(server);
                accessor.RequestContentDownload(Request("0012", 1, 2), form, tmpDir, "英和辞典", "2");
                TestHelper.WaitUntil(() => accessor.IsDownloadEnd, "download");
                // The saved name is 英和辞典 plus "_1" for file 1, with the .bin extension.
                Assert.Equal(Path.Combine(tmpDir, "英和辞典_1.bin"), EduLibCommon.GetDlFileName(tmpDir));
                Assert.StartsWith("EDULIB func_num=0012", File.ReadAllLines(EduLibCommon.GetDlFileName(tmpDir))[0]);
                // 1ファイル目/2ファイル: 50%
                TestHelper.WaitUntil(() => TestHelper.ProgressText(form).Length > 2, "progress");
                // File 1 of 2 gives 1 / 2 = 50 percent; the text is the CELI0001 title, then the
                // CELI0003 percentage, each followed by "|".
                Assert.Equal(string.Format(Properties.Resources.CELI0001, "英和辞典") + "|" + string.Format(Properties.Resources.CELI0003, 50) + "|", TestHelper.ProgressText(form));
            }
            TestHelper.Close(form);
        }

        [Fact]
        public void RefusedDownloadsWriteNothing()
        {
            using (var server = TestHelper.StartServer("Content=0666,000,../outside,1.00,1,100"))
            using (var form = new FormProgress())
            {
                // メイン画面と同じく同期コンテキストのないスレッドから呼ぶ（受信側の例外は記録だけになる）
                var accessor = Accessor(server);
                var outside = Accessor(server);
                var unauthorized = new EduLibSrvAccessor(typeof(EducationalLibrary).Assembly.Location, EduLibConstant.AUTH_SERVER_BASE_URL, "unknown-token", new ProxyInfo());
                Task.Run(() =>
                {
                    // JSON のエラー本文（ファイル順序が範囲外）
                    accessor.RequestContentDownload(Request("0012", 9, 2), form, tmpDir, "英和辞典", "2");
                    // フォルダの外を指す名前
                    outside.RequestContentDownload(Request("0666", 1, 1), form, tmpDir, "outside", "1");
                    // HTTP のエラー（401）
                    unauthorized.RequestContentDownload(Request("0012", 1, 2), form, tmpDir, "英和辞典", "2");
                }).Wait();
                // 失敗は終了ではなく失敗として知らせる
                foreach (var refused in new[] { accessor, outside, unauthorized })
                {
                    TestHelper.WaitUntil(() => refused.IsDownloadError, "download error");
                    Assert.False(refused.IsDownloadEnd);
                }
                Assert.Empty(Directory.GetFiles(tmpDir));
                // The ../outside name would resolve to the folder above tmpDir, and no
                // outside_1.bin may appear there.
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(tmpDir), "outside_1.bin")));
            }
        }

        /// <summary>時間内に失敗したタスクの例外は、時間切れの待ちからも投げられる</summary>
        [Fact]
        public async Task TimeoutRethrowsTheFailureOfTheTask()
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => Task.Run(() => throw new InvalidOperationException()).TimeoutAsync(10000));
            // A 10000 ms delay under a 10 ms limit must end in TimeoutException instead.
            await Assert.ThrowsAsync<TimeoutException>(() => Task.Delay(10000).TimeoutAsync(10));
        }

        [Fact]
        public async Task DictionaryUpdateResults()
        {
            string file = Path.Combine(tmpDir, "content.bin");
            File.WriteAllText(file, "EDULIB");
            var reported = new List<int>();
            var progress = new SynchronousProgress(reported);

            var service = new MockUsbService();
            // Before any connect the service reports Fail.
            Assert.Equal(eUsbResultState_Update.Fail, await service.Update(EduLibConstant.eUpdSts.UPD_EXTN, file, "0012", "英和辞典", "1.10", null, progress, 1, 1, ""));

            TestHelper.WriteMock(DeviceTests.MockJson());
            await service.ConnectOnDeviceChange(s => true);
            // A missing file gives UpdateErr_FileAccess before any progress is reported.
            Assert.Equal(eUsbResultState_Update.UpdateErr_FileAccess, await service.Update(EduLibConstant.eUpdSts.UPD_EXTN, file + ".none", "0012", "英和辞典", "1.10", null, progress, 1, 1, ""));
            Assert.Empty(reported);

            // 途中のファイルは 90 を通らない
            Assert.Equal(eUsbResultState_Update.Success, await service.Update(EduLibConstant.eUpdSts.UPD_EXTN, file, "0012", "英和辞典", "1.10", null, progress, 2, 3, ""));
            Assert.Equal(new[] { 0, 30, 60, 100 }, reported.ToArray());

            TestHelper.WriteMock(DeviceTests.MockJson(send: 80));
            // With the same file and sequence, send 80 in the mock turns the transfer into a
            // Timeout and send 20 into a Fail.
            Assert.Equal(eUsbResultState_Update.Timeout, await service.Update(EduLibConstant.eUpdSts.UPD_EXTN, file, "0012", "英和辞典", "1.10", null, progress, 2, 3, ""));
            TestHelper.WriteMock(DeviceTests.MockJson(send: 20));
            Assert.Equal(eUsbResultState_Update.Fail, await service.Update(EduLibConstant.eUpdSts.UPD_EXTN, file, "0012", "英和辞典", "1.10", null, progress, 2, 3, ""));
            // Restores the default mock for the tests that follow.
            TestHelper.WriteMock(null);
        }

        /// <summary>報告をその場で記録する IProgress</summary>
        private sealed class SynchronousProgress : IProgress<int>
        {
            private readonly List<int> reported;
            public SynchronousProgress(List<int> reported) { this.reported = reported; }
            /// <summary>
            /// Adds the value at once on the calling thread, unlike Progress&lt;T&gt;, which posts
            /// to a captured synchronization context; the list is therefore complete when Update
            /// returns.
            /// </summary>
            public void Report(int value) { reported.Add(value); }
        }
    }
}
