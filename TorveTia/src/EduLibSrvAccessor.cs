/*
 * Talks to the server's JSON APIs for device sync, content and firmware update checks, content
 * deletion, device registration, version checks and file downloads. Each JSON request method first
 * calls SetRequestHeader, which rebuilds the web client with the user agent, JSON headers, the
 * access_token cookie, an optional Bearer header and an optional proxy. The method then posts the
 * serialized request and turns a 401 (after raising Event401), a 503 or a refused connection into
 * a locally built response that carries a result code, and otherwise deserializes the body.
 * Downloads go through ExecDownload, which posts with HttpWebRequest and receives the reply
 * asynchronously. ReadCallback then chains 4 KB reads into a local file, updates the progress
 * form, and reports through IsDownloadEnd and IsDownloadError, which callers poll. The progress
 * form, file type and per-download properties are instance state, so starting a second download on
 * the same instance overwrites what the first one uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using TorveTia.Params;
using TorveTia.Params.Request;
using TorveTia.Params.Response;
using TorveTia.Properties;

namespace TorveTia
{
    /// <summary>
    /// サーバアクセサ
    /// </summary>
    internal class EduLibSrvAccessor
    {
        #region メンバ変数
        /// <summary>
        /// Webクライアント
        /// </summary>
        private EduLibWebClient eduLibWebClient;

        /// <summary>
        /// User-Agent
        /// </summary>
        private string userAgent;

        /// <summary>
        /// Cookie
        /// </summary>
        private Cookie cookie;

        /// <summary>
        /// Token
        /// </summary>
        private string accessToken;

        /// <summary>
        /// ベースURI
        /// </summary>
        private Uri baseUri;

        /// <summary>
        /// プログレスフォーム
        /// </summary>
        private FormProgress formProgress;

        /// <summary>
        /// プロキシ情報
        /// </summary>
        private ProxyInfo proxyInfo;

        /// <summary>
        /// ファイルタイプ
        /// </summary>
        public string fileType;
        #endregion

        #region プロパティ
        /// <summary>
        /// ダウンロード処理の終了フラグ
        /// </summary>
        public bool IsDownloadEnd { get; private set; }

        /// <summary>
        /// ダウンロード処理の失敗フラグ
        /// </summary>
        public bool IsDownloadError { get; private set; }

        /// <summary>
        /// ダウンロード中のコンテンツ名 
        /// </summary>
        public string DownloadContentName { get; private set; }

        /// <summary>
        /// ダウンロード中のファイル順序 
        /// </summary>
        public string FileSeq { get; private set; }

        /// <summary>
        /// ダウンロード対象のファイル数
        /// </summary>
        public string FileCount { get; private set; }

        /// <summary>
        /// ファームウェアバージョン
        /// </summary>
        public string FwVersion { get; private set; }
        #endregion

        #region デリゲート
        /// <summary>
        /// Signature for Event401; handlers get only an empty EventArgs and no detail about which
        /// request was refused.
        /// </summary>
        public delegate void MyEventHandler(EventArgs e);
        #endregion

        #region イベント
        /// <summary>
        /// Raised synchronously on the calling thread by every JSON request method when the client
        /// reports 401 Unauthorized, before the method builds and returns its substitute response.
        /// </summary>
        public event MyEventHandler Event401;
        #endregion

        #region メソッド
        /// <summary>
        /// リクエストヘッダーを設定します。
        /// </summary>
        /// <param name="host">ホスト名</param>
        private void SetRequestHeader(string host) {
            // A fresh client on every call discards the previous client's headers, cookie
            // container and proxy, so no setting leaks from one request into the next.
            this.eduLibWebClient = new EduLibWebClient();
            this.eduLibWebClient.Headers[HttpRequestHeader.UserAgent] = this.userAgent;
            this.eduLibWebClient.Headers[HttpRequestHeader.ContentType] = "application/json;charset=UTF-8";
            this.eduLibWebClient.Headers[HttpRequestHeader.Accept] = "application/json;charset=UTF-8";
            // UTF-8 here matches the charset named in the Content-Type and Accept headers, so the
            // serialized JSON and the reply text are encoded and decoded consistently.
            this.eduLibWebClient.Encoding = Encoding.UTF8;

            // The container is rebuilt each time, and the access_token cookie is added only when
            // its value is not blank. It is scoped to baseUri, so the container sends it only to
            // requests whose host matches the base URI.
            this.eduLibWebClient.CookieContainer = new CookieContainer();
            if (!String.IsNullOrWhiteSpace(this.cookie.Value)) {
                this.eduLibWebClient.CookieContainer.Add(this.baseUri, this.cookie);
            }

            // Every call to this method in the class passes AUTH_SERVER_DOMAIN, so in practice the
            // Bearer header is set whenever the token is not blank.
            if (host == EduLibConstant.AUTH_SERVER_DOMAIN) {
                if (!String.IsNullOrWhiteSpace(this.accessToken)) {
                    this.eduLibWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + this.accessToken;
                }
            }

            // A proxy is set only when proxy_use equals USE_PROXY. The SSL server and port win
            // over the HTTP ones when both are filled. When neither is filled, server stays empty
            // and port stays 0.
            if (this.proxyInfo != null && this.proxyInfo.proxy_use == EduLibConstant.USE_PROXY) {
                string server = "";
                int    port = 0;
                if (!string.IsNullOrEmpty(this.proxyInfo.ssl_server)) {
                    server = this.proxyInfo.ssl_server;
                    port = this.proxyInfo.ssl_port;
                } else if (!string.IsNullOrEmpty(this.proxyInfo.http_server)) {
                    server = this.proxyInfo.http_server;
                    port = this.proxyInfo.http_port;
                }

                WebProxy proxy = new WebProxy(server, port);
                // Credentials are attached whenever proxy_authenticate holds any non-empty text;
                // its actual value is not inspected.
                if (!string.IsNullOrEmpty(this.proxyInfo.proxy_authenticate)) {
                    proxy.Credentials = new NetworkCredential(this.proxyInfo.user_id, this.proxyInfo.password);
                }
                this.eduLibWebClient.Proxy = proxy;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="execAssembly">現在実行中のアセンブリファイル</param>
        /// <param name="baseUri">ベースURI</param>
        /// <param name="accessToken">認可情報</param>
        public EduLibSrvAccessor(string execAssembly, string baseUri, string accessToken, ProxyInfo proxyInfo) {
            // This instance is replaced by SetRequestHeader before any request uses it.
            this.eduLibWebClient = new EduLibWebClient();
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(execAssembly);
            this.userAgent = string.Format("{0} {1}/{2}", Environment.OSVersion.ToString(), fileVersion.ProductName, fileVersion.FileVersion);
            // The same token travels both as a cookie named access_token and, for the auth host,
            // as a Bearer header.
            this.cookie = new Cookie("access_token", accessToken);
            this.accessToken = accessToken;
            // baseUri must be an absolute URI string; a relative one makes the Uri constructor
            // throw UriFormatException here.
            this.baseUri = new Uri(baseUri);
            // Starting as true means a caller that polls before any download sees no download in
            // progress.
            this.IsDownloadEnd = true;
            this.proxyInfo = proxyInfo;
        }

        /// <summary>
        /// ダウンロード前の認可サーバ同期APIを呼び出します。
        /// リクエスト用のパラメータを元に認可サーバのAPIを呼び出し、
        /// 認可サーバで管理されているデバイスの情報を同期します。
        /// </summary>
        /// <param name="devInfo">デバイス情報</param>
        /// <returns>認可サーバ同期APIのレスポンスデータ</returns>
        public DeviceSyncResponse RequestDeviceSync(DeviceInfo devInfo)
        {
            DeviceSyncResponse resData;
            string response;

            try
            {
                // The client must be rebuilt before the body is sent, because every request method
                // relies on SetRequestHeader for its headers, cookie and proxy.
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                var installedList = new List<InstalledAddContentInfo>();
                // Each entry of installed_add_content_info is read by position: item 0 becomes
                // func_num, item 1 content_version and item 2 storage_kbn, while sub_func_num is
                // always sent empty. An entry with fewer than three items throws here, and that
                // exception is not a WebException, so it leaves the method.
                foreach (var info in devInfo.installed_add_content_info)
                {
                    InstalledAddContentInfo addInfo = new InstalledAddContentInfo {
                        func_num = info[0],
                        sub_func_num = string.Empty,
                        content_version = info[1],
                        storage_kbn = info[2]
                    };
                    installedList.Add(addInfo);
                }

                // Each nullable storage figure is sent as a plain integer string, or as "-1" when
                // absent. For example, 1048576 becomes "1048576" and null becomes "-1".
                DeviceSyncRequest reqData = new DeviceSyncRequest {
                    device_id = devInfo.device_id,
                    installed_add_content_info = installedList,
                    firmware_version = devInfo.firmware_version,
                    internal_storage_available = (devInfo.internal_storage_available?.ToString("D") ?? "-1"),
                    internal_storage_used = (devInfo.internal_storage_used?.ToString("D") ?? "-1"),
                    external_storage_available = (devInfo.external_storage_available?.ToString("D") ?? "-1"),
                    external_storage_used = (devInfo.external_storage_used?.ToString("D") ?? "-1"),
                    internal_storage_cluster_size = (devInfo.internal_storage_cluster_size?.ToString("D") ?? "-1"),
                    external_storage_cluster_size = (devInfo.external_storage_cluster_size?.ToString("D") ?? "-1"),
                    product_model_name = devInfo.product_model_name
                };

                // UploadString posts the JSON body and returns the reply text. The status checks
                // below read the client's ResponseStatusCode afterwards, so which branch is taken
                // depends on that property describing this call.
                response = eduLibWebClient.UploadString(
                    EduLibConstant.SYNC_API_URL,
                    JsonUtility.Serialize(reqData));

                // On 401 the body is not parsed. The handlers are notified and the caller gets
                // RESULT_CODE[0] with RESULT_CODE_OPTION_401 in result_status_option, which tells
                // it apart from the other locally built replies.
                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new DeviceSyncResponse {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message= string.Empty,
                        result_status_option = EduLibConstant.RESULT_CODE_OPTION_401
                    };
                } else if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                    // On 503 the reply body is also ignored, and RESULT_CODE[7] is returned with
                    // the CELI0019 resource text.
                    resData = new DeviceSyncResponse {
                        result_status = EduLibConstant.RESULT_CODE[7],
                        result_message = Resources.CELI0019
                    };
                } else {
                    // Any other status is treated as a normal reply, and its JSON is mapped onto
                    // DeviceSyncResponse.
                    resData = JsonUtility.Deserialize<DeviceSyncResponse>(response);
                }
            }
            catch (WebException webEx) {
                // Only a refused connection is turned into a response (RESULT_CODE[8] with
                // CELE0001). Every other WebException status is rethrown, and exceptions of other
                // types are not caught at all.
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new DeviceSyncResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0001
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        /// <summary>
        /// ダウンロード前必須情報検索サーバ接続APIを呼び出します。
        /// 検索サーバにそのデバイスで使用するための必須情報ファイル群をリクエストし、
        /// 各ファイル群の情報をレスポンスとして受け取ります。
        /// </summary>
        /// <param name="reqData">リクエスト用のパラメータ</param>
        /// <returns>ダウンロード前必須情報検索サーバ接続APIのレスポンスデータ</returns>
        public ContentCheckDownloadResponse RequestContentCheckDownload(ContentCheckDownloadRequest reqData)
        {
            ContentCheckDownloadResponse resData;
            string response;

            try
            {
                // Same header setup as the other JSON calls, including the Bearer token for the
                // auth host.
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                // The caller's request object is serialized unchanged; unlike the sync call, no
                // fields are filled in here.
                response = eduLibWebClient.UploadString(
                    EduLibConstant.CONTENT_CHK_DL_API_URL,
                    JsonUtility.Serialize(reqData));

                // Unlike the sync call, the 401 reply built here has no result_status_option, so
                // callers can only see RESULT_CODE[0] with an empty message.
                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new ContentCheckDownloadResponse {
                        result_status  = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                    resData = new ContentCheckDownloadResponse {
                        result_status = EduLibConstant.RESULT_CODE[7],
                        result_message = Resources.CELI0019
                    };
                } else {
                    resData = JsonUtility.Deserialize<ContentCheckDownloadResponse>(response);
                }
            }
            catch (WebException webEx) {
                // As in the other JSON methods, only ConnectFailure becomes RESULT_CODE[8];
                // timeouts, name resolution errors and the like propagate to the caller.
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new ContentCheckDownloadResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0001
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        /// <summary>
        /// ダウンロードデータ取得サーバ接続APIを呼び出します。
        /// データ取得サーバにリクエスト用のパラメータを送信し、
        /// サーバ上でZipに圧縮されたファイル群を取得します。
        /// </summary>
        /// <param name="reqData">リクエスト用のパラメータ</param>
        /// <param name="formProgress">プログレスバー用のフォーム</param>
        /// <param name="tmpDir">ダウンロード先</param>
        /// <param name="funcName">機能名称(コンテンツ機能名)</param>
        /// <param name="fileCount">ダウンロード対象のファイル数</param>
        public void RequestContentDownload(ContentDownloadRequest reqData, FormProgress formProgress, string tmpDir, string funcName, string fileCount)
        {
            // The form is kept in a field because ReadCallback, running later on an I/O thread,
            // writes progress text to it.
            this.formProgress = formProgress;
            // Clearing fileType means the third progress line stays empty for content downloads,
            // since it appears only when fileType is "rom".
            this.fileType = string.Empty;
            this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

            // file_seq is passed as text, or as null when it is absent. A non-null sequence makes
            // ReadCallback show progress as file position within fileCount instead of bytes
            // received. This call returns as soon as the request is sent, before the file is
            // written.
            this.ExecDownload(
                EduLibConstant.CONTENT_DL_API_URL,
                JsonUtility.Serialize(reqData),
                tmpDir,
                funcName,
                reqData.file_seq?.ToString(),
                fileCount
            );
        }

        /// <summary>
        /// コンテンツ削除APIを呼び出します。
        /// </summary>
        /// <param name="reqData">リクエスト用のパラメータ</param>
        /// <returns>コンテンツ削除APIのレスポンスデータ</returns>
        public ContentDeleteResponse RequestContentDelete(ContentDeleteRequest reqData)
        {
            ContentDeleteResponse resData;
            string response;

            try
            {
                // Fresh client and headers for this request, as with every JSON call.
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                // The delete request is posted as built by the caller; the reply is interpreted
                // through the same 401, 503 and default branches as the other calls.
                response = this.eduLibWebClient.UploadString(
                    EduLibConstant.CONTENT_DEL_API_URL,
                    JsonUtility.Serialize(reqData));

                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new ContentDeleteResponse {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                    resData = new ContentDeleteResponse {
                        result_status = EduLibConstant.RESULT_CODE[7],
                        result_message = Resources.CELI0019
                    };
                } else {
                    // For a normal status the server's JSON decides result_status and
                    // result_message.
                    resData = JsonUtility.Deserialize<ContentDeleteResponse>(response);
                }
            }
            catch (WebException webEx) {
                // A refused connection yields RESULT_CODE[8] with CELE0001, and other web failures
                // reach the caller unchanged.
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new ContentDeleteResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0001
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        /// <summary>
        /// 全コンテンツ削除APIを呼び出します。
        /// </summary>
        /// <param name="devInfo">デバイス情報</param>
        /// <returns>全コンテンツ削除APIのレスポンスデータ</returns>
        public ContentAllDeleteResponse RequestContentAllDelete(DeviceInfo devInfo)
        {
            ContentAllDeleteResponse resData;
            string response;

            try
            {
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                // Only the device id is sent; the rest of devInfo is ignored by this call.
                ContentAllDeleteRequest reqData = new ContentAllDeleteRequest {device_id = devInfo.device_id};
                response = this.eduLibWebClient.UploadString(
                    EduLibConstant.CONTENT_ALL_DEL_API_URL,
                    JsonUtility.Serialize(reqData));

                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new ContentAllDeleteResponse {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                    resData = new ContentAllDeleteResponse {
                        result_status = EduLibConstant.RESULT_CODE[7],
                        result_message = Resources.CELI0019
                    };
                } else {
                    // For a normal status the server's own JSON reply is returned as parsed.
                    resData = JsonUtility.Deserialize<ContentAllDeleteResponse>(response);
                }
            }
            catch (WebException webEx) {
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new ContentAllDeleteResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0001
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        /// <summary>
        /// ファームウェアダウンロードAPIを呼び出します。
        /// </summary>
        /// <param name="devInfo">デバイス情報</param>
        /// <param name="formProgress">プログレスバー用フォーム</param>
        /// <param name="tmpDir">ダウンロード先</param>
        public void RequestFirmwareDownload(DeviceInfo devInfo, FormProgress formProgress, string tmpDir)
        {
            // The form is stored for ReadCallback, and fileType is cleared below so no "rom" line
            // is shown.
            this.formProgress = formProgress;
            this.fileType = string.Empty;
            this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

            // Only the model name and current firmware version are sent; the server picks the file
            // to return.
            FirmwareDownloadRequest reqData = new FirmwareDownloadRequest {
                product_model_name = devInfo.product_model_name,
                firmware_version   = devInfo.firmware_version
            };

            // The label and the null sequence and count are placeholders. ReadCallback overrides
            // the display name for firmware URLs and leaves FileSeq null, so progress is based on
            // bytes received against Content-Length.
            this.ExecDownload(
                EduLibConstant.FIRMWARE_DL_API_URL,
                JsonUtility.Serialize(reqData),
                tmpDir,
                "ファームウェア",
                null,
                null
            );
        }

        /// <summary>
        /// 強制ファームウェアダウンロードAPIを呼び出します。
        /// </summary>
        /// <param name="devInfo">デバイス情報</param>
        /// <param name="formProgress">プログレスバー用フォーム</param>
        /// <param name="tmpDir">ダウンロード先</param>
        /// <param name="fileType">ファイルタイプ</param>
        public void RequestForcedFirmwareDownload(DeviceInfo devInfo, FormProgress formProgress, string tmpDir, string fileType)
        {
            this.formProgress = formProgress;
            // Storing fileType lets ReadCallback add the CELI0005 line to the progress text when
            // the value is "rom". The same value is also sent to the server as file_type.
            this.fileType = fileType;
            this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

            ForcedFirmwareDownloadRequest reqData = new ForcedFirmwareDownloadRequest {
                product_model_name = devInfo.product_model_name,
                file_type          = fileType,
                firmware_version   = devInfo.firmware_version
            };

            // Routed through the same asynchronous download path as ordinary firmware;
            // ReadCallback recognises this URL and uses the firmware display name.
            this.ExecDownload(
                EduLibConstant.FORCED_FIRMWARE_DL_API_URL,
                JsonUtility.Serialize(reqData),
                tmpDir,
                "強制ファームウェア",
                null,
                null
            );
        }

        /// <summary>
        /// コンテンツダウンロードAPIにリクエストを行います。
        /// </summary>
        /// <param name="targetUri">リクエスト先URI</param>
        /// <param name="jsonString">リクエストパラメータ(JSON文字列)</param>
        /// <param name="tmpDir">ダウンロード先</param>
        /// <param name="funcName">機能名称</param>
        /// <param name="fileSeq">ダウンロード対象のファイル順序</param>
        /// <param name="fileCount">ダウンロード対象のファイル数</param>
        private void ExecDownload(string targetUri, string jsonString, string tmpDir, string funcName, string fileSeq, string fileCount)
        {
            try
            {
                // The target directory is logged before anything is sent, so it appears in the log
                // even if the request fails right away.
                EduLibCommon.OutputLog("ダウンロードディレクトリ", new string[] { tmpDir });
                // This is cleared before the request starts and set to true only in ReadCallback
                // at end of stream. Callers poll it to know when the file is complete. A failure
                // in the async chain leaves it false and sets IsDownloadError instead.
                this.IsDownloadEnd = false;
                this.IsDownloadError = false;

                // HttpWebRequest is used directly here instead of the shared web client, so the
                // headers, cookie and proxy below are set again by hand.
                HttpWebRequest request = WebRequest.Create(targetUri) as HttpWebRequest;

                request.UserAgent = this.userAgent;
                request.Method = "POST";
                request.Accept = "application/json";
                request.ContentType = "application/json;charset=UTF-8";

                // Here the cookie is added without checking whether its value is blank, unlike in
                // SetRequestHeader.
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(this.baseUri, this.cookie);
                // The host is taken from the target URI itself and compared with
                // AUTH_SERVER_DOMAIN, so the Bearer header is added only for that host.
                if (new Uri(targetUri).Host == EduLibConstant.AUTH_SERVER_DOMAIN) {
                    if (!String.IsNullOrWhiteSpace(this.accessToken)) {
                        request.Headers[HttpRequestHeader.Authorization] = "Bearer " + this.accessToken;
                    }
                }

                // Same proxy choice as SetRequestHeader: SSL server first, then HTTP server, with
                // credentials when proxy_authenticate is non-empty.
                if (this.proxyInfo != null && this.proxyInfo.proxy_use == EduLibConstant.USE_PROXY) {
                    string server = "";
                    int    port = 0;
                    if (!string.IsNullOrEmpty(this.proxyInfo.ssl_server)) {
                        server = this.proxyInfo.ssl_server;
                        port = this.proxyInfo.ssl_port;
                    } else if (!string.IsNullOrEmpty(this.proxyInfo.http_server)) {
                        server = this.proxyInfo.http_server;
                        port = this.proxyInfo.http_port;
                    }

                    WebProxy proxy = new WebProxy(server, port);
                    if (!string.IsNullOrEmpty(this.proxyInfo.proxy_authenticate)) {
                        proxy.Credentials = new NetworkCredential(this.proxyInfo.user_id, this.proxyInfo.password);
                    }
                    request.Proxy = proxy;
                }

                // The body is written synchronously, and disposing the writer closes the request
                // stream, which has to happen before the response is requested. StreamWriter's
                // default encoding is UTF-8 without a byte order mark, which matches the declared
                // charset.
                using (var sw = new StreamWriter(request.GetRequestStream())) {
                    sw.Write(jsonString);
                    sw.Flush();
                }

                // Only the response is awaited asynchronously. The catch below covers failures up
                // to this point; a failure in the callback is logged and sets IsDownloadError.
                request.BeginGetResponse(iar => LogCallbackFailure(() =>
                    {
                        // レスポンスを受け取る
                        var response = request.EndGetResponse(iar);

                        // This stream is not disposed here; it is handed to the read state and
                        // closed by ReadCallback at the end of the data or on error.
                        Stream stream = response.GetResponseStream();

                        // One 4096-byte buffer is reused for every chunk of this download, so each
                        // chunk must be written out before the next read is started.
                        byte[] bytes = new byte[1024 * 4];

                        // An error from the server arrives as a JSON body instead of a file. Its
                        // whole text, read to the end whether or not a length was sent, becomes
                        // the WebException message.
                        if (response.ContentType.Contains("json")) {
                            // The JSON test comes first, so a type such as
                            // "application/json;charset=UTF-8" is treated as a server error even
                            // though it is not octet-stream.
                            string resultCon = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                            // This exception, and every other one thrown in this lambda, is raised
                            // on the I/O callback thread and logged by LogCallbackFailure, which
                            // sets IsDownloadError; IsDownloadEnd stays false.
                            request.Abort();
                            throw new WebException(resultCon);
                        } else if (!response.ContentType.Contains("application/octet-stream")) {
                            // Any reply that is neither JSON nor application/octet-stream is
                            // aborted and reported through a generic exception, which
                            // LogCallbackFailure logs before setting IsDownloadError.
                            request.Abort();
                            throw new Exception("サーバサイドダウンロードエラー");
                        }

                        // サーバから返却されるコンテンツ情報を設定
                        if (targetUri == EduLibConstant.FIRMWARE_DL_API_URL
                            || targetUri == EduLibConstant.FORCED_FIRMWARE_DL_API_URL)
                        {
                            // Firmware downloads get a fixed display name. FileSeq and FileCount
                            // are cleared so the percentage is computed from bytes received.
                            this.DownloadContentName = "アップデートデータ";
                            this.FileSeq = null;
                            this.FileCount = null;
                        }
                        else if (targetUri == EduLibConstant.CONTENT_DL_API_URL)
                        {
                            // A blank function name falls back to a generic label. The sequence
                            // and count given by the caller are published so ReadCallback can show
                            // progress as position within the batch.
                            this.DownloadContentName = (string.IsNullOrWhiteSpace(funcName) ? "コンテンツ" : funcName);
                            this.FileSeq = fileSeq;
                            this.FileCount = fileCount;
                        }

                        // ダウンロードファイル名、フォルダ名取得
                        string realFileName = HttpUtility.UrlDecode(response.Headers["Content-Disposition"])
                            .Replace("attachment; filename*=UTF-8''", "")
                            .Replace("\\", "");
                        // The file name comes from URL-decoding the Content-Disposition header and
                        // stripping the "attachment; filename*=UTF-8''" prefix and any
                        // backslashes. For example, "attachment; filename*=UTF-8''data%20v2.zip"
                        // becomes "data v2.zip". Without that header, UrlDecode yields null and
                        // the Replace call throws, which ends as IsDownloadError.
                        EduLibCommon.OutputLog("ダウンロードファイル名", new string[] { realFileName });

                        // Fw-Version is read for every download type, content included; FwVersion
                        // is null when the header is absent.
                        this.FwVersion = HttpUtility.UrlDecode(response.Headers["Fw-Version"]); // ファームウェアのバージョン値を取得
                        EduLibCommon.OutputLog("FWバージョン", new string[] { this.FwVersion });

                        // ローカルにファイルを書き出す
                        string writePath = GetPathInFolder(tmpDir, realFileName);
                        // GetPathInFolder returns null when the resolved name lies outside tmpDir.
                        // For example, "../other.zip" or an absolute path makes the download abort
                        // and count as failed.
                        if (writePath == null) {
                            request.Abort();
                            throw new Exception("サーバサイドダウンロードエラー");
                        }
                        // The FileStream opened here is closed in ReadCallback when the stream
                        // reaches its end, or when a read or write there throws partway.
                        DownloadFileRequestState state = new DownloadFileRequestState
                        {
                            Stream = stream,
                            WriteStream = new FileStream(writePath, FileMode.Create),
                            Bytes = bytes,
                            Url = targetUri,
                            FileSize = response.ContentLength
                        };
                        // The first read starts the chain that ReadCallback continues. By the time
                        // this runs, ExecDownload has already returned to its caller.
                        stream.BeginRead(bytes, 0, 4 * 1024, new AsyncCallback(ReadCallback), state);
                    }),
                    null);
            }
            catch (Exception e)
            {
                // EduLibのログ出力
                EduLibCommon.OutputLog(e.Message);
                EduLibCommon.OutputLog(e.StackTrace);
                // The rethrow keeps the original stack trace. A failure before the response is
                // requested leaves IsDownloadEnd false, just as a callback failure does.
                throw;
            }
        }

        /// <summary>
        /// ダウンロード先フォルダ配下のファイルパスを取得します。
        /// フォルダ外を指す場合はnullを返します。
        /// </summary>
        /// <param name="baseDir">ダウンロード先</param>
        /// <param name="fileName">ファイル名</param>
        /// <returns>ファイルパス</returns>
        private static string GetPathInFolder(string baseDir, string fileName) {
            // A null or empty base directory means the current directory. GetFullPath also
            // resolves "." and ".." segments, so the comparison below is made on normalized paths.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string sep = Path.DirectorySeparatorChar.ToString();
            // The trailing separator stops a sibling folder from matching by prefix. For example,
            // base "C:\tmp" gives prefix "C:\tmp\", which rejects "C:\tmp2\a.zip".
            string basePrefix = basePath.EndsWith(sep) ? basePath : basePath + sep;
            // When fileName is rooted, Path.Combine returns fileName itself, for example
            // "C:\other\a.zip". That path then fails the prefix test and null is returned.
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // The comparison ignores case. An empty fileName resolves to the base folder itself,
            // which lacks the trailing separator and is therefore rejected.
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            return fullPath;
        }

        /// <summary>
        /// バイナリ受信結果表示用コールバック
        /// </summary>
        /// <param name="ar">コールバック用オブジェクト</param>
        private void ReadCallback(IAsyncResult ar) {
            try {
                // The state object is the one passed to BeginRead, either from ExecDownload's
                // first read or from the previous call of this method.
                DownloadFileRequestState fileInfo = (DownloadFileRequestState)ar.AsyncState;
                Stream nowStream = fileInfo.Stream;
                // EndRead returns how many bytes landed in the buffer, from 1 up to 4096, or 0
                // once the response has no more data.
                int len = nowStream.EndRead(ar);

                if (len > 0) {
                    // Only the filled part of the shared buffer is written. A short last chunk,
                    // say 1200 bytes, writes exactly 1200 bytes and not the stale rest of the
                    // buffer.
                    fileInfo.WriteStream.Write(fileInfo.Bytes.Take(len).ToArray(), 0, len);

                    // Without a sequence, the percentage is bytes written against Content-Length:
                    // 409600 of 1638400 bytes gives 25. With a sequence, it is sequence against
                    // count: "2" and "5" give 40 for every chunk of that file. When the server
                    // sends no length, ContentLength is -1, so the percentage turns negative and
                    // is never shown. A non-numeric sequence or count makes decimal.Parse throw,
                    // which lands in the catch below.
                    decimal percent;
                    if (this.FileSeq == null) {
                        percent = ((decimal)fileInfo.WriteStream.Length / (decimal)fileInfo.FileSize) * (decimal)100;
                    } else {
                        percent = decimal.Parse(this.FileSeq) / decimal.Parse(this.FileCount) * (decimal)100;
                    }

                    // Values under 1 are skipped, so a large file's first chunks do not refresh
                    // the form. For example, 4096 bytes of 1 MB is about 0.39.
                    if (percent >= 1) {
                        // Either branch yields the download's display name, which is shortened for
                        // the progress text below.
                        string targetFile = (this.FileCount != null ? string.Format("{0}", this.DownloadContentName) : this.DownloadContentName);
                        // Names longer than 18 characters are cut to their first 18 characters
                        // plus "...". For example, a 25-character name shows 18 characters and an
                        // ellipsis.
                        if (targetFile.Length > 18) {
                            targetFile = targetFile.Substring(0, 18) + "...";
                        }
                        // The percentage is formatted with "#", so it is rounded to a whole number
                        // without decimals, for example 40.6 shows as 41. The third line is filled
                        // only for the "rom" file type.
                        this.formProgress.SetText(
                            string.Format(Resources.CELI0001, targetFile),
                            string.Format(Resources.CELI0003, percent.ToString("#")),
                            (this.fileType == "rom" ? Resources.CELI0005 : "")
                        );
                    }

                    // The next read reuses the same buffer and state. Each chunk schedules the
                    // next one, so reads never overlap, and the chain stops only on a zero-length
                    // read or an exception.
                    nowStream.BeginRead(fileInfo.Bytes, 0, 4 * 1024, new AsyncCallback(ReadCallback), fileInfo);
                } else {
                    // A zero-length read marks the end of the stream. Only then is the file closed
                    // and IsDownloadEnd raised. The response stream is closed too, which frees its
                    // connection for the next download.
                    fileInfo.WriteStream.Close();
                    fileInfo.WriteStream.Dispose();
                    nowStream.Close();

                    // The flag is raised only after both streams are closed, so a caller that sees
                    // IsDownloadEnd true can open the finished file.
                    EduLibCommon.OutputLog("ダウンロード完了");
                    this.IsDownloadEnd = true;
                }
            }
            catch (Exception e) {
                // EduLibのログ出力
                EduLibCommon.OutputLog(e.Message);
                EduLibCommon.OutputLog(e.StackTrace);
                // This runs on a thread-pool callback, so no caller could catch a rethrow. The
                // failure is reported through IsDownloadError, and IsDownloadEnd stays false. Both
                // streams are closed so that the partial file is not left open.
                DownloadFileRequestState fileInfo = (DownloadFileRequestState)ar.AsyncState;
                // Each close runs through LogCallbackFailure, so a failing close is logged instead
                // of escaping this catch, and the second stream is still closed when the first one
                // fails.
                LogCallbackFailure(fileInfo.Stream.Close);
                LogCallbackFailure(fileInfo.WriteStream.Close);
                // Set last, after cleanup, so a poller that sees the error knows both streams have
                // already been closed.
                this.IsDownloadError = true;
            }
        }

        /// <summary>
        /// 受信側のコールバックを実行し、失敗はログに残してダウンロードの失敗とします（スレッドプールに例外を投げない）。
        /// </summary>
        /// <param name="callback">コールバック処理</param>
        private void LogCallbackFailure(Action callback) {
            try {
                // The callback runs synchronously on the current thread. Any exception it throws
                // is logged and recorded in IsDownloadError and never rethrown, which makes this
                // suitable both as the BeginGetResponse body and for closing streams.
                callback();
            }
            catch (Exception e) {
                // EduLibのログ出力
                EduLibCommon.OutputLog(e.Message);
                EduLibCommon.OutputLog(e.StackTrace);
                this.IsDownloadError = true;
            }
        }

        /// <summary>
        /// コンテンツ更新要否確認APIを呼び出します。
        /// </summary>
        /// <param name="insInfo">Eduサーバデータ(インストール済みコンテンツ)</param>
        /// <returns>コンテンツ更新要否確認APIのレスポンスデータ</returns>
        public ContentCheckUpdateResponse RequestContentCheckUpdate(InstalledAddContentInfo insInfo)
        {
            ContentCheckUpdateResponse resData;
            string response;

            try
            {
                // Fresh client, cookie and Bearer header for this check.
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                // Unlike the sync and register calls, sub_func_num is copied from the caller's
                // record instead of being sent empty.
                ContentCheckUpdateRequest reqData = new ContentCheckUpdateRequest {
                    func_num = insInfo.func_num,
                    sub_func_num = insInfo.sub_func_num,
                    installed_content_version = insInfo.content_version
                };
                response = this.eduLibWebClient.UploadString(
                    EduLibConstant.CONTENT_CHK_UPD_API_URL,
                    JsonUtility.Serialize(reqData));

                // 401 raises Event401 and returns RESULT_CODE[0] with an empty message; the body
                // is not parsed.
                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new ContentCheckUpdateResponse {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                    resData = new ContentCheckUpdateResponse {
                        result_status = EduLibConstant.RESULT_CODE[7],
                        result_message = Resources.CELI0019
                    };
                } else {
                    resData = JsonUtility.Deserialize<ContentCheckUpdateResponse>(response);
                }
            }
            catch (WebException webEx) {
                // Only ConnectFailure is turned into RESULT_CODE[8]; other web errors are rethrown
                // to the caller.
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new ContentCheckUpdateResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0001
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        /// <summary>
        /// ファームウェア更新要否確認APIを呼び出します。
        /// </summary>
        /// <param name="devInfo">デバイス情報</param>
        /// <returns>ファームウェア更新要否確認APIのレスポンスデータ</returns>
        public FirmwareCheckUpdateResponse RequestFirmwareCheckUpdate(DeviceInfo devInfo)
        {
            FirmwareCheckUpdateResponse resData;
            string response;

            try
            {
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                // Model name and installed firmware version are all the server receives for this
                // check.
                FirmwareCheckUpdateRequest reqData = new FirmwareCheckUpdateRequest {
                    product_model_name = devInfo.product_model_name,
                    firmware_version = devInfo.firmware_version
                };
                response = this.eduLibWebClient.UploadString(
                    EduLibConstant.FIRMWARE_CHK_UPD_API_URL,
                    JsonUtility.Serialize(reqData));

                // Same status mapping as the content checks: 401 gives RESULT_CODE[0] with
                // Event401 raised, and 503 gives RESULT_CODE[7] with CELI0019.
                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new FirmwareCheckUpdateResponse() {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                    resData = new FirmwareCheckUpdateResponse {
                        result_status = EduLibConstant.RESULT_CODE[7],
                        result_message = Resources.CELI0019
                    };
                } else {
                    resData = JsonUtility.Deserialize<FirmwareCheckUpdateResponse>(response);
                }
            }
            catch (WebException webEx) {
                // A refused connection becomes RESULT_CODE[8] with CELE0001; any other
                // WebException is rethrown.
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new FirmwareCheckUpdateResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0001
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        /// <summary>
        /// 強制ファームウェア更新要否確認APIを呼び出します。
        /// </summary>
        /// <param name="devInfo">デバイス情報</param>
        /// <returns>強制ファームウェア更新要否確認APIのレスポンスデータ</returns>
        public ForcedFirmwareCheckUpdateResponse RequestForcedFirmwareCheckUpdate(DeviceInfo devInfo)
        {
            ForcedFirmwareCheckUpdateResponse resData;
            string response;

            try
            {
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                // Same fields as the ordinary firmware check, sent to the forced-firmware URL
                // instead.
                ForcedFirmwareCheckUpdateRequest reqData = new ForcedFirmwareCheckUpdateRequest {
                    product_model_name = devInfo.product_model_name,
                    firmware_version = devInfo.firmware_version
                };
                response = this.eduLibWebClient.UploadString(
                    EduLibConstant.FORCED_FIRMWARE_CHK_UPD_API_URL,
                    JsonUtility.Serialize(reqData));

                // Same three-way status handling as the ordinary firmware check.
                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new ForcedFirmwareCheckUpdateResponse {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                    resData = new ForcedFirmwareCheckUpdateResponse {
                        result_status = EduLibConstant.RESULT_CODE[7],
                        result_message = Resources.CELI0019
                    };
                } else {
                    resData = JsonUtility.Deserialize<ForcedFirmwareCheckUpdateResponse>(response);
                }
            }
            catch (WebException webEx) {
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new ForcedFirmwareCheckUpdateResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0001
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        /// <summary>
        /// バージョン確認APIを呼び出します。
        /// </summary>
        /// <param name="appVersion">アプリケーションのバージョン情報</param>
        /// <param name="osLang">OSの言語</param>
        /// <returns>バージョン確認APIのレスポンスデータ</returns>
        public CheckVersionResponse RequestCheckVersion(FileVersionInfo appVersion, string osLang)
        {
            CheckVersionResponse resData;
            string response;

            try
            {
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                CheckVersionRequest reqData = new CheckVersionRequest {
                    app_version = string.Format("{0:D2}.{1:D2}.{2:D4}.{3:D4}",
                                                 appVersion.FileMajorPart,
                                                 appVersion.FileMinorPart,
                                                 appVersion.FileBuildPart,
                                                 appVersion.FilePrivatePart),
                    os_lang = osLang
                };
                // The raw parts and the formatted string are logged before sending, so a mismatch
                // between them can be traced in the log.
                EduLibCommon.OutputLog("FileMajorPart", new string[] { appVersion.FileMajorPart.ToString() });
                EduLibCommon.OutputLog("FileMinorPart", new string[] { appVersion.FileMinorPart.ToString() });
                EduLibCommon.OutputLog("FileBuildPart", new string[] { appVersion.FileBuildPart.ToString() });
                EduLibCommon.OutputLog("FilePrivatePart", new string[] { appVersion.FilePrivatePart.ToString() });
                EduLibCommon.OutputLog("app_version", new string[] { reqData.app_version });
                EduLibCommon.OutputLog("os_lang", new string[] { reqData.os_lang });
                response = this.eduLibWebClient.UploadString(
                    EduLibConstant.CHK_VERSION_API_URL,
                    JsonUtility.Serialize(reqData));

                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new CheckVersionResponse {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                    // Unlike the other check methods, a 503 here yields the same RESULT_CODE[0]
                    // and empty message as a 401, but without raising Event401.
                    resData = new CheckVersionResponse {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else {
                    resData = JsonUtility.Deserialize<CheckVersionResponse>(response);
                }
            }
            catch (WebException webEx) {
                // A refused connection becomes RESULT_CODE[8] with CELE0001; other web errors
                // propagate.
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new CheckVersionResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0001
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        /// <summary>
        /// デバイス存在確認API(未登録デバイスチェック)を呼び出します。
        /// </summary>
        /// <param name="devInfo">デバイス情報</param>
        /// <returns>デバイス存在確認API(未登録デバイスチェック)のレスポンスデータ</returns>
        public DeviceCheckRegisterResponse RequestDeviceCheck(DeviceInfo devInfo)
        {
            DeviceCheckRegisterResponse resData;
            string response;

            try
            {
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                // Only the device id and model name are sent to check whether the device is
                // registered.
                DeviceCheckRegisterRequest reqData = new DeviceCheckRegisterRequest {
                    device_id          = devInfo.device_id,
                    product_model_name = devInfo.product_model_name
                };
                response = this.eduLibWebClient.UploadString(
                    EduLibConstant.DEVICE_CHK_REG_API_URL,
                    JsonUtility.Serialize(reqData));

                // This method has no 503 branch, so any status other than 401 goes to
                // deserialization of the reply text.
                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new DeviceCheckRegisterResponse {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else {
                    resData = JsonUtility.Deserialize<DeviceCheckRegisterResponse>(response);
                }
            }
            catch (WebException webEx) {
                // A refused connection becomes RESULT_CODE[8]; other web failures are rethrown.
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new DeviceCheckRegisterResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0001
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        /// <summary>
        /// デバイス登録APIを呼び出します。
        /// </summary>
        /// <param name="devInfo">デバイス情報</param>
        /// <returns>デバイス登録APIのレスポンスデータ</returns>
        public DeviceRegisterResponse RequestDeviceRegister(DeviceInfo devInfo)
        {
            DeviceRegisterResponse resData;
            string response;

            try
            {
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                var installedList = new List<InstalledAddContentInfo>();
                // Installed content is converted as in RequestDeviceSync: items 0, 1 and 2 of each
                // entry become func_num, content_version and storage_kbn, and sub_func_num is sent
                // empty. An entry with fewer than three items throws.
                foreach (var info in devInfo.installed_add_content_info)
                {
                    InstalledAddContentInfo addInfo = new InstalledAddContentInfo {
                        func_num = info[0],
                        sub_func_num = string.Empty,
                        content_version = info[1],
                        storage_kbn = info[2]
                    };
                    installedList.Add(addInfo);
                }
                // Storage figures and firmware version are not part of the registration request,
                // only id, model and the installed list.
                DeviceRegisterRequest reqData = new DeviceRegisterRequest {
                    device_id = devInfo.device_id,
                    product_model_name = devInfo.product_model_name,
                    installed_add_content_info = installedList
                };
                response = this.eduLibWebClient.UploadString(
                    EduLibConstant.DEVICE_REGISTER_API_URL,
                    JsonUtility.Serialize(reqData));

                // There is no 503 branch here either; every status except 401 is parsed as JSON.
                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new DeviceRegisterResponse {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else {
                    resData = JsonUtility.Deserialize<DeviceRegisterResponse>(response);
                }
            }
            catch (WebException webEx) {
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new DeviceRegisterResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0001
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        /// <summary>
        /// デバイス登録抹消APIを呼び出します。
        /// </summary>
        /// <param name="devInfo">デバイス情報</param>
        /// <returns>デバイス登録抹消APIのレスポンスデータ</returns>
        public DeviceDeregisterResponse RequestDeviceDeregister(DeviceInfo devInfo)
        {
            DeviceDeregisterResponse resData;
            string response;

            try
            {
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                // Deregistration identifies the device by its id alone.
                DeviceDeregisterRequest reqData = new DeviceDeregisterRequest {
                    device_id = devInfo.device_id
                };
                response = this.eduLibWebClient.UploadString(
                    EduLibConstant.DEVICE_DEREGISTER_API_URL,
                    JsonUtility.Serialize(reqData));

                // 401 raises Event401 and returns RESULT_CODE[0]; every other status is parsed as
                // JSON.
                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new DeviceDeregisterResponse {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else {
                    resData = JsonUtility.Deserialize<DeviceDeregisterResponse>(response);
                }
            }
            catch (WebException webEx) {
                // A refused connection uses the CELE0010 message here, where the other methods use
                // CELE0001, with the same RESULT_CODE[8].
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new DeviceDeregisterResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0010
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        /// <summary>
        /// 機器情報取得APIを呼び出します。
        /// </summary>
        /// <param name="devInfo">デバイス情報</param>
        /// <returns>機器情報取得APIのレスポンスデータ</returns>
        public DeviceConvModelProductResponse RequestDeviceConvModelProduct(TorveTia.UsbIF.Entities.UsbDeviceInfo devInfo)
        {
            DeviceConvModelProductResponse resData;
            string response;

            try
            {
                this.SetRequestHeader(EduLibConstant.AUTH_SERVER_DOMAIN);

                // The device's internal model name is sent as model. The argument is a USB device
                // record, not the DeviceInfo used by the other calls.
                DeviceConvModelProductRequest reqData = new DeviceConvModelProductRequest {
                    model = devInfo.InternalModelName
                };
                response = this.eduLibWebClient.UploadString(
                    EduLibConstant.DEVICE_CONV_MODEL_PRODUCT_API_URL,
                    JsonUtility.Serialize(reqData));

                // As with the registration calls, only 401 is handled specially; there is no 503
                // branch.
                if (this.eduLibWebClient.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    this.Event401(new EventArgs());
                    resData = new DeviceConvModelProductResponse {
                        result_status = EduLibConstant.RESULT_CODE[0],
                        result_message = string.Empty
                    };
                } else {
                    resData = JsonUtility.Deserialize<DeviceConvModelProductResponse>(response);
                }
            }
            catch (WebException webEx) {
                // A refused connection yields RESULT_CODE[8] with CELE0001; other WebException
                // statuses are rethrown to the caller.
                if (webEx.Status == WebExceptionStatus.ConnectFailure) {
                    // サーバとの接続エラー
                    resData = new DeviceConvModelProductResponse {
                        result_status = EduLibConstant.RESULT_CODE[8],
                        result_message = Resources.CELE0001
                    };
                } else {
                    throw;
                }
            }

            return resData;
        }

        #endregion
    }
}
