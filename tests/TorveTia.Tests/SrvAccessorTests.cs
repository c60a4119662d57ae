/*
 * Checks how EduLibSrvAccessor and EduLibWebClient turn HTTP failures into results. A 401 raises
 * Event401 and marks the result instead of throwing, a 503 gives the maintenance result, and an
 * unreachable server gives CELE0001, or CELE0010 for device deregistration. Any other HTTP error
 * still throws WebException.
 */
using System;
using System.Net;
using TorveTia.Params;
using TorveTia.Params.Request;
using Xunit;

namespace TorveTia.Tests
{
    /// <summary>サーバーアクセサ（EduLibWebClient）の 401・503・接続エラーの扱い</summary>
    public class SrvAccessorTests
    {
        public SrvAccessorTests()
        {
            TestHelper.WriteConfig();
            EduLibConfig.Initialize();
            EduLibConstant.Initialize();
        }

        /// <summary>
        /// Each accessor counts its own Event401 raises in a local captured by the returned
        /// delegate, so counts never mix between accessors.
        /// </summary>
        private static EduLibSrvAccessor Accessor(string token, out Func<int> count401)
        {
            var accessor = new EduLibSrvAccessor(typeof(EducationalLibrary).Assembly.Location, EduLibConstant.AUTH_SERVER_BASE_URL, token, new ProxyInfo());
            int raised = 0;
            accessor.Event401 += e => raised++;
            count401 = () => raised;
            return accessor;
        }

        [Fact]
        public void UnauthorizedMaintenanceAndRefusedConnectionBecomeResults()
        {
            var device = new DeviceInfo { device_id = "D1", product_model_name = "DY300" };
            using (var server = TestHelper.StartServer())
            {
                // 401: 例外にせずイベントを上げ、成功コードに 401 の印を付ける
                var res401 = Accessor("unknown-token", out var count401).RequestDeviceSync(device);
                Assert.Equal(1, count401());
                Assert.Equal(EduLibConstant.RESULT_CODE[0], res401.result_status);
                Assert.Equal(EduLibConstant.RESULT_CODE_OPTION_401, res401.result_status_option);

                // 503: メンテナンス中の結果と CELI0019
                server.Maintenance = true;
                var res503 = Accessor("", out _).RequestContentCheckDownload(new ContentCheckDownloadRequest { func_num = "0012" });
                // The maintenance result is RESULT_CODE index 7, and the connection failure
                // checked below is index 8.
                Assert.Equal(EduLibConstant.RESULT_CODE[7], res503.result_status);
                Assert.Equal(Properties.Resources.CELI0019, res503.result_message);
            }

            // 接続できない: CELE0001（登録解除だけは CELE0010）
            var refused = Accessor("", out _);
            Assert.Equal(Properties.Resources.CELE0001, refused.RequestContentAllDelete(device).result_message);
            // Deregistration is called twice, and each call makes its own failed request.
            Assert.Equal(EduLibConstant.RESULT_CODE[8], refused.RequestDeviceDeregister(device).result_status);
            Assert.Equal(Properties.Resources.CELE0010, refused.RequestDeviceDeregister(device).result_message);
        }

        [Fact]
        public void OtherHttpErrorsAreThrown()
        {
            using (TestHelper.StartServer())
            {
                // 401/503 以外の失敗（ここでは 404 を返すアドレス）は従来どおり例外
                var client = new EduLibWebClient();
                // The 404 reaches the caller as a WebException with the response attached, so its
                // status code can be read.
                var ex = Assert.Throws<WebException>(() => client.UploadString("http://localhost:" + TestHelper.PORT + "/no-such-api", "{}"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);
                // ResponseStatusCode stays null after a thrown error.
                Assert.Null(client.ResponseStatusCode);
            }
        }
    }
}
