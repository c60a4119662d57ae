/*
 * Exercises device connection below the UI. MockUsbService maps the mock state written by
 * TestHelper to connect results and SD card callbacks, while VucDrvLibAccessor reads a calculator
 * from its description file. The Connect helper writes a mock, connects, and records every
 * callback state, answering each with a fixed value. Dispose deletes the calculator file and
 * resets the mock so that later tests get the default device.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorveTia.UsbIF;
using TorveTia.UsbIF.Entities;
using Xunit;
using Status = TorveTia.EduLibConstant.eConnectDeviceChangeStatus;

namespace TorveTia.Tests
{
    /// <summary>機器接続の規則：電子辞書のモックの接続状態と SD カードの通知、電卓の応答</summary>
    public class DeviceRulesTests : System.IDisposable
    {
        public DeviceRulesTests()
        {
            TestHelper.WriteConfig();
            // Loads the config just written, for the services these tests call directly.
            EduLibConfig.Initialize();
        }

        public void Dispose()
        {
            File.Delete(TestHelper.CalculatorPath);
            TestHelper.WriteMock(null);
        }

        private static async Task<eUsbResultState_Connect> Connect(string mock, List<eUsbConnectionCallbackState> notified = null, bool answer = true, MockUsbService service = null)
        {
            // A null mock leaves the current mock file in place, so a second call on the same
            // service reconnects to the same state.
            if (mock != null) { TestHelper.WriteMock(mock); }
            service = service ?? new MockUsbService();
            // The callback records each notified state and returns answer, the reply to an SD card
            // prompt.
            return await service.ConnectOnDeviceChange(state => { notified?.Add(state); return answer; });
        }

        [Fact]
        public async Task MockConnectResultsFollowTheStates()
        {
            // Each call below sets one mock field and leaves every other state at 0, so the
            // asserted result comes from that single field.
            Assert.Equal(eUsbResultState_Connect.NotFound, await Connect("{\"isConnectedToOSLayer\": false}"));
            Assert.Equal(eUsbResultState_Connect.NotFound, await Connect(DeviceTests.MockJson(init: 60)));
            Assert.Equal(eUsbResultState_Connect.Fail, await Connect(DeviceTests.MockJson(init: 20)));
            Assert.Equal(eUsbResultState_Connect.Timeout, await Connect(DeviceTests.MockJson(connect: 80)));
            Assert.Equal(eUsbResultState_Connect.Fail, await Connect(DeviceTests.MockJson(internalAuth: 20)));
            Assert.Equal(eUsbResultState_Connect.Fail, await Connect(DeviceTests.MockJson(sdcard: 110)));

            var service = new MockUsbService();
            Assert.Equal(eUsbResultState_Connect.Connected, await Connect(DeviceTests.MockJson(), service: service));
            // Connecting again on the already connected service returns ConnectedAlready instead
            // of Connected.
            Assert.Equal(eUsbResultState_Connect.ConnectedAlready, await Connect(null, service: service));
            // mock.txt のコンテンツ一覧が機器情報に届く
            Assert.Equal(eUsbResultState_BasicInfo.Success, await service.GetBasicInfo());
            Assert.Equal("0012", service.DeviceInfo.AddContents.Single().func_num);
            Assert.Equal("1.00", service.DeviceInfo.AddContents.Single().content_version);
        }

        [Fact]
        public async Task SdCardCallbackDecidesAuthentication()
        {
            var notified = new List<eUsbConnectionCallbackState>();
            var service = new MockUsbService();
            // With sdcard 90 the single callback is SdcardForbidden, and the card stays
            // unauthenticated although the connect succeeds.
            Assert.Equal(eUsbResultState_Connect.Connected, await Connect(DeviceTests.MockJson(sdcard: 90), notified, service: service));
            Assert.Equal(eUsbConnectionCallbackState.SdcardForbidden, Assert.Single(notified));
            Assert.False(service.DeviceInfo.IsAuthenticatedSdcard);

            // 認証要求で「いいえ」：認証しない
            notified.Clear();
            // A new service for each case, since reconnecting an existing one returns
            // ConnectedAlready.
            service = new MockUsbService();
            Assert.Equal(eUsbResultState_Connect.Connected, await Connect(DeviceTests.MockJson(sdcard: 30), notified, false, service));
            Assert.Equal(eUsbConnectionCallbackState.SdcardNoAuth, Assert.Single(notified));
            Assert.False(service.DeviceInfo.IsAuthenticatedSdcard);

            // 「はい」：アカウントを登録して認証済み、登録のタイムアウトはタイムアウト
            service = new MockUsbService();
            Assert.Equal(eUsbResultState_Connect.Connected, await Connect(DeviceTests.MockJson(sdcard: 30), service: service));
            Assert.True(service.DeviceInfo.IsAuthenticatedSdcard);
            // Adding updateAuth 80 turns the same accepted authentication into a Timeout of the
            // whole connect.
            Assert.Equal(eUsbResultState_Connect.Timeout, await Connect(DeviceTests.MockJson(sdcard: 30, updateAuth: 80)));
        }

        [Fact]
        public async Task CalculatorRepliesFillDeviceInfo()
        {
            // 一覧が1パケットに収まらない数のコンテンツ（開始・途中・完了の応答になる）
            var contents = Enumerable.Range(1, 60).Select(i => "Content=" + i.ToString("D4") + ",000,1.0" + (i % 10) + ",100");
            File.WriteAllLines(TestHelper.CalculatorPath, new[] { "Model=fx-CG50", "FirmwareVersion=3.60", "MacAddress=00:1A:2B:3C:4D:5E",
                "FreeSize=1048576", "UsedSize=6000" }.Concat(contents));
            var accessor = new VucDrvLibAccessor();
            try
            {
                // The first connect reports CONNECTED, the second ALRADY_CONNECTED, and the one
                // after LpDisconnect reports DISCONNECT.
                Assert.Equal((int)Status.CONNECTED, accessor.LpConnectOnDeviceChange());
                Assert.Equal((int)Status.ALRADY_CONNECTED, accessor.LpConnectOnDeviceChange());
                Assert.Equal(0, await accessor.LpGetBasicInfo());
                Assert.Equal(0, await accessor.LpGetStorageSize());
                var info = accessor.GetDeviceInfo();
                Assert.Equal("fx-CG50", info.ProductModelName);
                Assert.Equal("00:1A:2B:3C:4D:5E", info.MacAddress);
                Assert.Equal("3.60", info.FirmwareVersion);
                Assert.Equal(1048576UL, info.StorageUnuseSize);
                Assert.Equal(6000UL, info.StorageUseSize);
                string[] lines = info.AddContents.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                // All 60 entries must survive the reply that spans several packets.
                Assert.Equal(60, lines.Length);
                Assert.Equal("0060,000,1.00", lines.Last());

                // 説明ファイルが読めないと一覧はエラー応答
                File.Delete(TestHelper.CalculatorPath);
                // With the description file deleted after connecting, the list request returns -1.
                Assert.Equal(-1, await accessor.LpGetAddContentsList());
            }
            finally
            {
                // Runs even when an assertion fails, so the final check always sees a disconnected
                // accessor.
                accessor.LpDisconnect();
            }
            Assert.Equal((int)Status.DISCONNECT, accessor.LpConnectOnDeviceChange());
        }
    }
}
