/*
 * Starts the app against a server with either the default dictionary mock or a calculator
 * described by a file. It answers the startup prompts, then checks the device details on the page
 * and the server's record of registration and sync. The constructor resets the mock and deletes
 * the calculator file, so unless a test writes either one, the dictionary with DICTIONARY_ID is
 * connected. MockJson builds mock states that other test classes also use.
 */
using System.IO;
using Xunit;

namespace TorveTia.Tests
{
    /// <summary>機器の接続（電子辞書のモックと電卓）とサーバーへの登録・同期</summary>
    public class DeviceTests : System.IDisposable
    {
        /// <summary>
        /// Device ID placed in MockJson; the page and the server's records are checked by this
        /// value.
        /// </summary>
        private const string DICTIONARY_ID = "12:34:56:78:90:12:34:56:78:90:12:34:12:34:56:78:90:12:34:56:78:90:12:34";

        public DeviceTests()
        {
            TestHelper.WriteConfig();
            TestHelper.WriteMock(null);
            File.Delete(TestHelper.CalculatorPath);
        }

        public void Dispose()
        {
            File.Delete(TestHelper.CalculatorPath);
        }

        [Fact]
        public void DictionaryConnectShowsDeviceAndSyncsServer()
        {
            using (var server = TestHelper.StartServer())
            {
                TestHelper.SignInAs(server, "alice");
                using (var app = new RunningApp())
                {
                    // The dictionary asks twice at startup: registration (CELI0021), then the
                    // firmware offer from 1.00 to 1.10.
                    Assert.Equal(Properties.Resources.CELI0021, TestHelper.Answer("buttonNo"));
                    Assert.Equal(Properties.Resources.CELI0023 + "@@@ファームウェア 版 1.00 → 1.10", TestHelper.Answer("buttonNo"));
                    app.WaitForPage("利用者: alice");
                    Assert.Contains("機器ID: " + DICTIONARY_ID, app.Text);
                    // 機種はサーバーで構成品番に変換される
                    Assert.Contains("機種: XD-SX4810　ファームウェア: 1.00", app.Text);
                    // The sizes are the MockJson values: internal 104857600 free and 52428800
                    // used, SD card 209715200 free and 157286400 used.
                    Assert.Contains("本体 空き: 104857600　使用: 52428800　SDカード 空き: 209715200　使用: 157286400", app.Text);
                    Assert.Contains("導入済み: XX123 版 123 区分 0", app.Text);
                    Assert.Contains("登録: 未登録", app.Text);
                    // The server must have stored the converted model name, not the mock's DY300.
                    Assert.Equal("XD-SX4810", server.SyncedState(DICTIONARY_ID)["product_model_name"]);
                }
            }
        }

        [Fact]
        public void UnregisteredDeviceIsRegisteredAfterYesAndOtherUsersDeviceIsTold()
        {
            using (var server = TestHelper.StartServer())
            {
                TestHelper.SignInAs(server, "alice");
                using (var app = new RunningApp())
                {
                    Assert.Equal(Properties.Resources.CELI0021, TestHelper.Answer("buttonYes"));
                    // Dismisses the firmware offer that follows registration.
                    TestHelper.Answer("buttonNo");
                    app.WaitForPage("登録: 登録済み");
                    Assert.Equal("alice", server.OwnerOf(DICTIONARY_ID));
                }
                TestHelper.SignInAs(server, "bob");
                using (var app = new RunningApp())
                {
                    // Signed in as bob, the device already owned by alice gives CELI0022 instead
                    // of the registration question.
                    Assert.Equal(Properties.Resources.CELI0022, TestHelper.Answer("buttonOk"));
                    TestHelper.Answer("buttonNo");
                    app.WaitForPage("登録: 他の利用者");
                }
            }
        }

        [Fact]
        public void CalculatorIsTheDeviceWhenDescribedAndDisconnectClearsIt()
        {
            // When this file exists the calculator is connected instead of the dictionary, and it
            // asks only the registration question.
            File.WriteAllText(TestHelper.CalculatorPath, "Model=fx-CG50\nFirmwareVersion=3.70\nMacAddress=00:1A:2B:3C:4D:5E\nFreeSize=1048576\nUsedSize=2097152\nContent=0034,000,0.90,4096\n");
            using (var server = TestHelper.StartServer())
            {
                TestHelper.SignInAs(server, "alice");
                using (var app = new RunningApp())
                {
                    Assert.Equal(Properties.Resources.CELI0021, TestHelper.Answer("buttonNo"));
                    app.WaitForPage("利用者: alice");
                    Assert.Contains("機器ID: 00:1A:2B:3C:4D:5E", app.Text);
                    Assert.Contains("機種: fx-CG50　ファームウェア: 3.70", app.Text);
                    Assert.Contains("本体 空き: 1048576　使用: 2097152", app.Text);
                    Assert.Contains("導入済み: 0034 版 0.90 区分 0", app.Text);
                    // With 0.90 installed, the server's newer 0034 is offered as an update link.
                    Assert.Contains("数学ドリル をアップデート", app.Text);

                    app.Click("機器の切断");
                    app.WaitForPage("機器: 接続されていません");
                }
            }
        }

        [Fact]
        public void NoDeviceAndSdCardStates()
        {
            using (var server = TestHelper.StartServer())
            {
                TestHelper.SignInAs(server, "alice");
                // SD カードが書き込み禁止：知らせて接続は続ける
                TestHelper.WriteMock(MockJson(sdcard: 50));
                using (var app = new RunningApp())
                {
                    Assert.Equal(Properties.Resources.CELW0001, TestHelper.Answer("buttonOk"));
                    TestHelper.Answer("buttonNo");
                    TestHelper.Answer("buttonNo");
                    app.WaitForPage("機器ID: " + DICTIONARY_ID);
                }
                // 認証が必要：「はい」で認証してから接続
                TestHelper.WriteMock(MockJson(sdcard: 30));
                using (var app = new RunningApp())
                {
                    Assert.Equal(Properties.Resources.CELI0029, TestHelper.Answer("buttonYes"));
                    TestHelper.Answer("buttonNo");
                    TestHelper.Answer("buttonNo");
                    app.WaitForPage("機器ID: " + DICTIONARY_ID);
                }
            }
        }

        /// <summary>SD カードの認証結果を変えたモック状態</summary>
        internal static string MockJson(int sdcard = 0, int send = 0, int remove = 0, long internalFree = 104857600,
            int init = 0, int connect = 0, int internalAuth = 0, int updateAuth = 0)
        {
            // Every state defaults to 0, and a test passes a value to one field to choose the
            // result of that step. Storage sizes other than internal free space are fixed, and so
            // is the single installed content 0012 at version 1.00.
            return "{\"isConnectedToOSLayer\": true, \"State_OML_Init\": " + init + ", \"State_OML_Connect\": " + connect + ", \"State_OML_AuthChallengeV2_Internal\": " + internalAuth + ","
                + "\"State_OML_AuthChallengeV2_Sdcard\": " + sdcard + ", \"State_OML_Remove\": " + remove + ", \"State_OML_Send\": " + send + ", \"State_OML_UpdateAuthInfo\": " + updateAuth + ","
                + "\"UsbDeviceInfo\": {\"DeviceId\": \"" + DICTIONARY_ID + "\", \"FirmwareVersion\": \"1.00\", \"InternalModelName\": \"DY300\","
                + "\"InternalClusterSize\": 65536, \"SdcardClusterSize\": 8192, \"InternalStorageUnuseSize\": " + internalFree + ", \"InternalStorageUseSize\": 52428800,"
                + "\"SdcardStorageUnuseSize\": 209715200, \"SdcardStorageUseSize\": 157286400, \"IsInstalledSdcard\": true, \"IsAuthenticatedSdcard\": false,"
                + "\"AddContents\": [{\"FuncNum\": \"0012\", \"Version\": \"1.00\"}]}}";
        }
    }
}
