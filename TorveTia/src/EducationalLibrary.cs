/*
 * The main window. It hosts the embedded browser, registers the edulib:// protocol factory and the
 * HTTP observer, keeps the connected device (the electronic dictionary through IUsbBusinessService
 * or the calculator through VucDrvLibAccessor) and carries out the page requests with the server
 * accessor. Work that waits runs off the UI thread; dialogs go through FormMessage.Show.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Gecko;
using TorveTia.Params;
using TorveTia.Params.Request;
using TorveTia.Params.Request.Edulib;
using TorveTia.Properties;
using TorveTia.UsbIF;
using TorveTia.UsbIF.Entities;

namespace TorveTia
{
    /// <summary>
    /// メイン画面
    /// </summary>
    public class EducationalLibrary : Form
    {
        #region フィールド
        /// <summary>画面表示済みかどうか</summary>
        public bool isLoaded = false;

        /// <summary>表示中のメッセージ</summary>
        public List<string> messageList = new List<string>();

        /// <summary>ダウンロード完了待ちの上限（ミリ秒）</summary>
        private const int DOWNLOAD_TIMEOUT = 10 * 60 * 1000;

        /// <summary>ブラウザ</summary>
        private GeckoWebBrowser browser;

        /// <summary>edulibプロトコルのファクトリ</summary>
        private EduLibFactory factory;

        /// <summary>HTTP通信の監視</summary>
        private EduLibNetworkObserver observer;

        /// <summary>電子辞書</summary>
        private IUsbBusinessService usbService;

        /// <summary>電卓</summary>
        private VucDrvLibAccessor vucAccessor;

        /// <summary>接続中の機器が電卓かどうか</summary>
        private bool isCalculator = false;

        /// <summary>サーバーが401を返したかどうか（処理を打ち切る）</summary>
        private bool isUnauthorized = false;

        /// <summary>実行ファイルのパス</summary>
        private readonly string exePath = typeof(EducationalLibrary).Assembly.Location;
        #endregion

        #region プロパティ
        /// <summary>プロキシ情報</summary>
        public ProxyInfo ProxyServerInfo { get; set; } = new ProxyInfo();

        /// <summary>接続中の機器の情報（Connect-Deviceヘッダーで送る）</summary>
        public DeviceInfo ActiveDeviceInfo { get; set; } = new DeviceInfo();
        #endregion

        #region 起動・終了
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EducationalLibrary()
        {
            // Config and constants are initialized first because the rest of the constructor reads
            // EduLibConstant values such as file names, URLs and timeouts.
            EduLibConfig.Initialize();
            EduLibConstant.Initialize();

            // The Gecko runtime is initialized from the executable's directory before any
            // preference, factory or observer call below uses Xpcom.
            string exeDir = Path.GetDirectoryName(exePath);
            Xpcom.Initialize(exeDir);
            // The token manager gets the same preferences file that is loaded just below, and this
            // form as its UI thread control.
            AccessTokenManager.PreferencesFilename = Path.Combine(exeDir, EduLibConstant.GECKO_PREFERENCES);
            AccessTokenManager.UIThreadCtrl = this;
            GeckoPreferences.Load(Path.Combine(exeDir, EduLibConstant.GECKO_PREFERENCES));

            // プロキシ設定
            bool isManual = GeckoPreferences.User["network.proxy.type"] as int? == (int)EduLibConstant.PROXY_TYPE.MANUAL;
            // Proxy details come from the user's Gecko preferences, and proxy_use is set only when
            // network.proxy.type equals the manual type. A missing entry leaves a server empty and
            // a port 0: with no network.proxy.http_port preference, http_port is 0.
            ProxyServerInfo = new ProxyInfo {
                proxy_use = isManual ? EduLibConstant.USE_PROXY : string.Empty,
                http_server = GeckoPreferences.User["network.proxy.http"] as string ?? string.Empty,
                http_port = GeckoPreferences.User["network.proxy.http_port"] as int? ?? 0,
                ssl_server = GeckoPreferences.User["network.proxy.ssl"] as string ?? string.Empty,
                ssl_port = GeckoPreferences.User["network.proxy.ssl_port"] as int? ?? 0
            };

            this.Text = "TorveTia";
            this.ClientSize = new System.Drawing.Size(1000, 700);
            // The browser fills the whole client area of the 1000x700 window.
            this.browser = new GeckoWebBrowser { Dock = DockStyle.Fill };
            this.Controls.Add(this.browser);

            // edulib:// の要求
            this.factory = new EduLibFactory();
            this.factory.evtEduLib += OnEduLibRequest;
            // A new GUID is made on each start as the class ID under which the factory is
            // registered for the edulib protocol contract.
            Xpcom.RegisterFactory(Guid.NewGuid(), "edulib", Xpcom.PROTOCOL_CONTRACT + "edulib", this.factory);

            // HTTP通信の監視
            this.observer = new EduLibNetworkObserver(this);
            // Every observed response goes to OnResponse for token capture. The status events
            // below add to that: a 302 is only logged by path, a 401 drops the token and opens
            // login, 404 and 500 open the static error page, and 407 asks for proxy credentials.
            this.observer.EventAll += OnResponse;
            this.observer.Event302 += e => EduLibCommon.OutputLog("302", e.Channel.Uri.GetLeftPart(UriPartial.Path));
            this.observer.Event401 += e => OnUnauthorized(EventArgs.Empty);
            this.observer.Event404 += e => ShowErrorPage();
            this.observer.Event500 += e => ShowErrorPage();
            this.observer.Event407 += OnProxyAuthenticationRequired;
            // The observer is registered for both outgoing requests and incoming responses, and
            // OnClosing removes both registrations.
            Xpcom.ObserverService.AddObserver(this.observer, "http-on-modify-request", false);
            Xpcom.ObserverService.AddObserver(this.observer, "http-on-examine-response", false);

            // Both device services are created once and kept for the life of the form. Which one a
            // later call uses is decided by isCalculator, which each connection attempt sets.
            this.usbService = new MockUsbService();
            this.vucAccessor = new VucDrvLibAccessor();

            // Startup work runs on a pool thread once the form is shown, so the window stays
            // responsive. Faults that escape StartAsync are only logged by LogFault.
            this.Shown += (s, e) => Task.Run(StartAsync).ContinueWith(LogFault);
            this.FormClosing += OnClosing;
        }

        /// <summary>
        /// 画面表示後：バージョン確認、機器接続、最初のページ
        /// </summary>
        private async Task StartAsync()
        {
            // Set first so that WndProc reacts to device change messages only from here on.
            this.isLoaded = true;
            try
            {
                // Both calls run in order. An exception from either skips the rest of this block
                // but not the navigation below.
                CheckVersion();
                await ConnectDeviceAsync(false);
            }
            catch (Exception ex)
            {
                // プロキシ認証やメンテナンスなどで失敗しても最初のページは開く
                EduLibCommon.OutputLog("起動時の通信エラー", ex.Message);
            }
            string token = EduLibCommon.GetAccessToken();
            // With no saved token the external login page opens. With a token the authenticated
            // library page is requested directly.
            Navigate(string.IsNullOrEmpty(token) ? EduLibConstant.EXTERNAL_LOGIN_PAGE_URL : EduLibConstant.AUTH_MYLIBRARY_REQUEST_URL);
        }

        /// <summary>
        /// 終了時に機器を切り離す
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // The dictionary service gets at most EXWD_EXIT_TIMEOUT to exit so closing is not held
            // up indefinitely. After that the calculator, both observer registrations and the
            // factory are released.
            this.usbService.Exit().Wait(EduLibConstant.EXWD_EXIT_TIMEOUT);
            this.vucAccessor.Exit();
            Xpcom.ObserverService.RemoveObserver(this.observer, "http-on-modify-request");
            Xpcom.ObserverService.RemoveObserver(this.observer, "http-on-examine-response");
            this.factory.Dispose();
        }

        /// <summary>
        /// メッセージを電子辞書へ渡し、機器の着脱で再接続する
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Base processing runs first. The dictionary service then sees every message,
            // whichever device is connected.
            base.WndProc(ref m);
            this.usbService?.WndProc(ref m);
            // After startup, each WM_DEVICECHANGE triggers a reconnect on a pool thread with
            // reload true so the page follows the new device. Messages before isLoaded is set are
            // ignored because StartAsync connects on its own.
            if (m.Msg == (int)EduLibConstant.WINDOW_MESSAGES.WM_DEVICECHANGE && this.isLoaded)
            {
                Task.Run(() => ConnectDeviceAsync(true)).ContinueWith(LogFault);
            }
        }
        #endregion

        #region 共通処理
        /// <summary>ブラウザでページを開く</summary>
        public void Navigate(string url)
        {
            EduLibCommon.OutputLog("Navigate", url);
            this.browser.Navigate(url);
        }

        /// <summary>表示中のページを読み直す</summary>
        private void Reload()
        {
            this.browser.Reload();
        }

        /// <summary>静的なエラーページを開く</summary>
        private void ShowErrorPage()
        {
            // STATIC_HTML_URL is a format string whose first placeholder receives the executable's
            // directory.
            Navigate(string.Format(EduLibConstant.STATIC_HTML_URL, Path.GetDirectoryName(exePath)));
        }

        /// <summary>外部ブラウザで開く</summary>
        private void OpenExternalBrowser(string url)
        {
            try
            {
                // Process.Start with a URL has the shell open it in the default handler. A failure
                // is logged and otherwise ignored.
                Process.Start(url);
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("外部ブラウザ起動失敗", url, ex.Message);
            }
        }

        /// <summary>非同期処理の例外を記録する</summary>
        private static void LogFault(Task task)
        {
            // Only faulted tasks are logged, with the message and stack trace of the first inner
            // exception. Successful or cancelled tasks are ignored.
            if (task.IsFaulted)
            {
                EduLibCommon.OutputLog(task.Exception.InnerException.Message);
                EduLibCommon.OutputLog(task.Exception.InnerException.StackTrace);
            }
        }

        /// <summary>メッセージを表示する</summary>
        private DialogResult ShowMessage(string message, MessageBoxButtons buttons = MessageBoxButtons.OK, params string[] captions)
        {
            return FormMessage.Show(this, message, buttons, captions);
        }

        /// <summary>アラートメッセージを本文として付ける</summary>
        private static string WithAlerts(string message, List<string> alerts)
        {
            // Example: message "A" with alerts ["x","y"] gives "A@@@x\ny". A null or empty alert
            // list returns the message unchanged.
            return (alerts == null || alerts.Count == 0) ? message : message + "@@@" + string.Join("\n", alerts);
        }

        /// <summary>サーバーアクセサを作る</summary>
        private EduLibSrvAccessor CreateAccessor()
        {
            // Creating an accessor clears isUnauthorized, so after a 401 IsSuccess returns false
            // only until the next accessor is created.
            this.isUnauthorized = false;
            // The accessor is given the token as read at this moment and the current proxy info
            // object.
            var accessor = new EduLibSrvAccessor(exePath, EduLibConstant.AUTH_SERVER_BASE_URL, EduLibCommon.GetAccessToken(), ProxyServerInfo);
            accessor.Event401 += OnUnauthorized;
            return accessor;
        }

        /// <summary>
        /// サーバーの処理結果を確認する（失敗時はメッセージを表示）
        /// </summary>
        private bool IsSuccess(string resultStatus, string resultMessage)
        {
            // After a 401 the login page is already opening, so no error dialog is added and the
            // caller simply stops.
            if (this.isUnauthorized)
            {
                return false;
            }
            // RESULT_CODE[0] is the only status treated as success. Any other status is logged
            // with its message, and the message is shown to the user.
            if (resultStatus != EduLibConstant.RESULT_CODE[0])
            {
                EduLibCommon.OutputLog("処理結果", resultStatus, resultMessage);
                ShowMessage(resultMessage);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 認証切れ：トークンを消してログイン画面を開く
        /// </summary>
        private void OnUnauthorized(EventArgs e)
        {
            // The flag is set before navigating so that pending IsSuccess checks on the same
            // accessor fail quietly.
            this.isUnauthorized = true;
            AccessTokenManager.Remove(EduLibConstant.AUTH_SERVER_DOMAIN, EduLibConstant.ACCESS_TOKEN_KEY);
            Navigate(EduLibConstant.LOGIN_PAGE_URL);
        }
        #endregion

        #region 通信の監視
        /// <summary>
        /// 認証成功URLの応答からアクセストークンを受け取る
        /// </summary>
        private void OnResponse(MyEventArgs e)
        {
            Uri uri = e.Channel.Uri;
            // Only responses whose URL without the query starts with AUTH_RESPONSE_URL, compared
            // case-insensitively, are examined. The token is read from their query string.
            if (!uri.GetLeftPart(UriPartial.Path).StartsWith(EduLibConstant.AUTH_RESPONSE_URL, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            string token = HttpUtility.ParseQueryString(uri.Query)[EduLibConstant.ACCESS_TOKEN_KEY];
            // A response without the token parameter is ignored. Otherwise the token is saved for
            // the auth server domain, and the library page is loaded with it.
            if (!string.IsNullOrEmpty(token))
            {
                AccessTokenManager.Add(EduLibConstant.AUTH_SERVER_DOMAIN, EduLibConstant.ACCESS_TOKEN_KEY, token);
                Navigate(EduLibConstant.AUTH_MYLIBRARY_REQUEST_URL);
            }
        }

        /// <summary>
        /// プロキシ認証：最初の407でユーザー名とパスワードを尋ねる
        /// </summary>
        private void OnProxyAuthenticationRequired(MyEventArgs e)
        {
            // Only a LoopCount of 0 opens the dialog. Any later count returns without asking.
            if (e.LoopCount != 0)
            {
                return;
            }
            // The dialog is created and shown inside ExecuteByUiThread, and its result comes back
            // here. The stored user id is prefilled.
            DialogResult result = EduLibCommon.ExecuteByUiThread(this, () =>
            {
                using (var formProxy = new FormProxy(this) { UserNameText = ProxyServerInfo.user_id })
                {
                    return formProxy.ShowDialog(this);
                }
            });
            if (result == DialogResult.OK)
            {
                // On OK, proxy_authenticate is set to "1" and the current page is reloaded so the
                // request is retried.
                ProxyServerInfo.proxy_authenticate = "1";
                Reload();
            }
        }
        #endregion

        #region バージョン確認
        /// <summary>
        /// アプリのバージョン確認（新しい版があれば案内する）
        /// </summary>
        private void CheckVersion()
        {
            // The current file version and OS language are sent. A failed result or an empty url
            // ends the check, with only the message IsSuccess may have shown.
            var res = CreateAccessor().RequestCheckVersion(FileVersionInfo.GetVersionInfo(exePath), EduLibConstant.OS_LANG);
            if (!IsSuccess(res.result_status, res.result_message) || string.IsNullOrEmpty(res.url))
            {
                return;
            }
            // Yes opens the returned URL in the external browser. Any other answer continues
            // without updating.
            if (ShowMessage(Resources.CELI0020, MessageBoxButtons.YesNo, EduLibConstant.BTN_UPDATE, EduLibConstant.BTN_LATER) == DialogResult.Yes)
            {
                OpenExternalBrowser(res.url);
            }
        }
        #endregion

        #region 機器接続
        /// <summary>
        /// 機器を接続し、サーバーに登録・同期してページを読み直す
        /// </summary>
        /// <param name="reload">最後にページを読み直すかどうか</param>
        private async Task ConnectDeviceAsync(bool reload)
        {
            // The calculator is tried first. Either connected status makes it the active device
            // and skips the dictionary path entirely.
            int sts = this.vucAccessor.LpConnectOnDeviceChange();
            if (sts == (int)EduLibConstant.eConnectDeviceChangeStatus.CONNECTED || sts == (int)EduLibConstant.eConnectDeviceChangeStatus.ALRADY_CONNECTED)
            {
                this.isCalculator = true;
            }
            else
            {
                this.isCalculator = false;
                // Otherwise the dictionary service connects, with OnConnectionCallback passed for
                // SD card state notices.
                eUsbResultState_Connect result = await this.usbService.ConnectOnDeviceChange(OnConnectionCallback);
                EduLibCommon.OutputLog("電子辞書接続", result.ToString());
                switch (result)
                {
                    // NotFound clears the device info without a message. Fail, Timeout and
                    // PvSearchError each show their own error. Other results reach the check below
                    // without a message.
                    case eUsbResultState_Connect.NotFound:
                        ActiveDeviceInfo = new DeviceInfo();
                        break;
                    case eUsbResultState_Connect.Fail:
                        ShowMessage(Resources.CELE0002);
                        break;
                    case eUsbResultState_Connect.Timeout:
                        ShowMessage(Resources.CELE0003);
                        break;
                    case eUsbResultState_Connect.PvSearchError:
                        ShowMessage(Resources.CELE0004);
                        break;
                }
                // Any result except Connected or ConnectedAlready stops here, and the page reloads
                // only when reload was requested.
                if (result != eUsbResultState_Connect.Connected && result != eUsbResultState_Connect.ConnectedAlready)
                {
                    if (reload) { Reload(); }
                    return;
                }
            }

            // The server steps run only when device info could be read: registration, then sync,
            // then firmware, in that order.
            if (await ReadDeviceInfoAsync())
            {
                CheckRegistration();
                SyncDevice();
                await CheckFirmwareAsync();
            }
            // StartAsync passes false because it navigates to the first page itself afterwards.
            if (reload) { Reload(); }
        }

        /// <summary>
        /// SDカードの状態の通知（認証要求のときは認証するかを尋ねる）
        /// </summary>
        private bool OnConnectionCallback(eUsbConnectionCallbackState state)
        {
            switch (state)
            {
                case eUsbConnectionCallbackState.SdcardNoAuth:
                    // Only SdcardNoAuth returns the user's choice, with Yes giving true. Every
                    // other state, warnings included, returns true.
                    return ShowMessage(Resources.CELI0029, MessageBoxButtons.YesNo) == DialogResult.Yes;
                case eUsbConnectionCallbackState.SdcardProtected:
                    ShowMessage(Resources.CELW0001);
                    break;
                case eUsbConnectionCallbackState.SdcardFormatError:
                    ShowMessage(Resources.CELW0002);
                    break;
                case eUsbConnectionCallbackState.SdcardForbidden:
                    ShowMessage(Resources.CELW0003);
                    break;
                case eUsbConnectionCallbackState.SdcardError:
                    ShowMessage(Resources.CELW0004);
                    break;
            }
            return true;
        }

        /// <summary>
        /// 接続中の機器の情報を読み直して ActiveDeviceInfo に入れる
        /// </summary>
        /// <returns>機器があるかどうか</returns>
        private async Task<bool> ReadDeviceInfoAsync()
        {
            if (this.isCalculator)
            {
                // Basic info and storage size are awaited in order before GetDeviceInfo is read.
                await this.vucAccessor.LpGetBasicInfo();
                await this.vucAccessor.LpGetStorageSize();
                // Each non-empty line of AddContents is split on commas, and lines with fewer than
                // three fields are dropped. The rest become [first field, third field, INTERNAL
                // code], so "12,3,0105" gives ["12","0105",INTERNAL].
                var info = this.vucAccessor.GetDeviceInfo();
                // 一覧は「機能番号,サブ機能番号,版」の行
                ActiveDeviceInfo = new DeviceInfo {
                    device_id = info.MacAddress,
                    firmware_version = info.FirmwareVersion,
                    product_model_name = info.ProductModelName,
                    internal_storage_available = info.StorageUnuseSize,
                    internal_storage_used = info.StorageUseSize,
                    installed_add_content_info = info.AddContents.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(line => line.Split(','))
                        .Where(items => items.Length >= 3)
                        .Select(items => new List<string> { items[0], items[2], ((int)EduLibConstant.STORAGE_KBN.INTERNAL).ToString() })
                        .ToList()
                };
                // A calculator counts as present only when it reported a MAC address, which also
                // becomes device_id.
                return !string.IsNullOrEmpty(info.MacAddress);
            }

            eUsbResultState_BasicInfo basic = await this.usbService.GetBasicInfo();
            // A timeout maps to CELE0003 and any other failure to CELE0002, the same messages
            // ConnectDeviceAsync uses.
            if (basic != eUsbResultState_BasicInfo.Success)
            {
                ShowMessage(basic == eUsbResultState_BasicInfo.Timeout ? Resources.CELE0003 : Resources.CELE0002);
                return false;
            }
            UsbDeviceInfo usb = this.usbService.DeviceInfo;
            // The server is asked for the product model name matching this device. If that request
            // fails, the internal model name is used instead, after IsSuccess has shown its
            // message.
            var conv = CreateAccessor().RequestDeviceConvModelProduct(usb);
            ActiveDeviceInfo = new DeviceInfo {
                device_id = usb.DeviceId,
                firmware_version = usb.FirmwareVersion,
                product_model_name = IsSuccess(conv.result_status, conv.result_message) ? conv.product_model_name : usb.InternalModelName,
                internal_storage_available = usb.InternalStorageUnuseSize,
                internal_storage_used = usb.InternalStorageUseSize,
                external_storage_available = usb.SdcardStorageUnuseSize,
                external_storage_used = usb.SdcardStorageUseSize,
                internal_storage_cluster_size = usb.InternalClusterSize,
                external_storage_cluster_size = usb.SdcardClusterSize,
                installed_add_content_info = usb.AddContents
                    .Select(c => new List<string> { c.func_num, c.content_version, ((int)c.storage_kbn).ToString() })
                    .ToList()
            };
            return true;
        }

        /// <summary>
        /// 機器の登録状態を確認し、未登録なら登録を勧める
        /// </summary>
        private void CheckRegistration()
        {
            // One accessor serves both the check and the optional register call.
            var accessor = CreateAccessor();
            var res = accessor.RequestDeviceCheck(ActiveDeviceInfo);
            if (!IsSuccess(res.result_status, res.result_message))
            {
                return;
            }
            // registration_status is cast to the enum, and only UNREGISTERED and OTHER_REGISTERED
            // trigger a dialog. Any other value passes silently.
            switch ((EduLibConstant.REGISTRATION_STATUS)res.registration_status)
            {
                case EduLibConstant.REGISTRATION_STATUS.UNREGISTERED:
                    if (ShowMessage(Resources.CELI0021, MessageBoxButtons.YesNo, EduLibConstant.BTN_REGISTER, EduLibConstant.BTN_LATER) == DialogResult.Yes)
                    {
                        // The register result is checked only so a failure message is shown.
                        var reg = accessor.RequestDeviceRegister(ActiveDeviceInfo);
                        IsSuccess(reg.result_status, reg.result_message);
                    }
                    break;
                case EduLibConstant.REGISTRATION_STATUS.OTHER_REGISTERED:
                    ShowMessage(Resources.CELI0022);
                    break;
            }
        }

        /// <summary>
        /// 機器の状態をサーバーと同期する
        /// </summary>
        private void SyncDevice()
        {
            var res = CreateAccessor().RequestDeviceSync(ActiveDeviceInfo);
            IsSuccess(res.result_status, res.result_message);
        }
        #endregion

        #region ファームウェア
        /// <summary>
        /// 強制アップデート、次に通常のアップデートを確認する
        /// </summary>
        private async Task CheckFirmwareAsync()
        {
            var accessor = CreateAccessor();
            // A needed forced update is announced with an OK-only message and then runs without
            // asking. The optional check below is then skipped.
            var forced = accessor.RequestForcedFirmwareCheckUpdate(ActiveDeviceInfo);
            if (IsSuccess(forced.result_status, forced.result_message) && !forced.is_latest_forced_firmware_version)
            {
                ShowMessage(WithAlerts(Resources.CELI0025, forced.alert_messages));
                await UpdateFirmwareAsync(true);
                return;
            }
            // The optional check runs only when the forced check failed or reported the latest
            // version. After a 401, IsSuccess is false and nothing is offered.
            var res = accessor.RequestFirmwareCheckUpdate(ActiveDeviceInfo);
            if (IsSuccess(res.result_status, res.result_message) && !res.is_latest_firmware_version)
            {
                if (ShowMessage(WithAlerts(Resources.CELI0023, res.alert_messages), MessageBoxButtons.YesNo, EduLibConstant.BTN_UPDATE, EduLibConstant.BTN_LATER) == DialogResult.Yes)
                {
                    await UpdateFirmwareAsync(false);
                }
            }
        }

        /// <summary>
        /// edulib://firmwareUpdate：確認して、最新でなければアップデートする
        /// </summary>
        private async Task FirmwareUpdateRequestAsync()
        {
            // Unlike CheckFirmwareAsync, this page request skips the forced check and tells the
            // user when the firmware is already the latest.
            var res = CreateAccessor().RequestFirmwareCheckUpdate(ActiveDeviceInfo);
            if (!IsSuccess(res.result_status, res.result_message))
            {
                return;
            }
            if (res.is_latest_firmware_version)
            {
                ShowMessage(Resources.CELI0024);
                return;
            }
            if (ShowMessage(WithAlerts(Resources.CELI0023, res.alert_messages), MessageBoxButtons.YesNo, EduLibConstant.BTN_UPDATE, EduLibConstant.BTN_LATER) == DialogResult.Yes)
            {
                await UpdateFirmwareAsync(false);
            }
        }

        /// <summary>
        /// ファームウェアをダウンロードして機器に書き込み、同期して読み直す
        /// </summary>
        /// <param name="isForced">強制アップデートかどうか</param>
        private async Task UpdateFirmwareAsync(bool isForced)
        {
            var accessor = CreateAccessor();
            // The temp folder and progress form are created before the try so the finally always
            // closes and deletes them. An early return on failure also skips the re-read below.
            string tmpDir = EduLibCommon.CreateTempDlDirectory();
            FormProgress formProgress = ShowProgress();
            try
            {
                if (isForced)
                {
                    // Only the forced download passes the ROM file type. In both cases completion
                    // is polled by WaitDownloadAsync rather than awaited here.
                    accessor.RequestForcedFirmwareDownload(ActiveDeviceInfo, formProgress, tmpDir, EduLibConstant.FILE_TYPE_ROM);
                }
                else
                {
                    accessor.RequestFirmwareDownload(ActiveDeviceInfo, formProgress, tmpDir);
                }
                string file = await WaitDownloadAsync(accessor, tmpDir);
                // Firmware is written as the base ROM under the firmware function number, as file
                // 1 of 1, with no storage kind and an empty random string.
                if (file == null
                    || !await WriteAsync(EduLibConstant.eUpdSts.UPD_BASEROM, file, EduLibConstant.EXWD_FW_FUNC_NUM, accessor.DownloadContentName, accessor.FwVersion, null, 1, 1, string.Empty, formProgress))
                {
                    return;
                }
            }
            finally
            {
                CloseProgress(formProgress);
                EduLibCommon.DeleteTempDlDirectory(tmpDir);
            }
            // After a successful write the device info is re-read, so the new firmware version is
            // what gets synced before the page reloads.
            await ReadDeviceInfoAsync();
            SyncDevice();
            Reload();
        }
        #endregion

        #region ダウンロードと書き込み
        /// <summary>進捗フォームを表示する</summary>
        private FormProgress ShowProgress()
        {
            return EduLibCommon.ExecuteByUiThread(this, () =>
            {
                var formProgress = new FormProgress();
                formProgress.Show(this);
                return formProgress;
            });
        }

        /// <summary>進捗フォームを閉じる</summary>
        private void CloseProgress(FormProgress formProgress)
        {
            // Invoke runs Close on the thread that owns the form, because callers of this method
            // run on pool threads.
            this.Invoke(new MethodInvoker(formProgress.Close));
        }

        /// <summary>
        /// ダウンロードの完了を待ち、ダウンロードしたファイルを返す（失敗時は null）
        /// </summary>
        private async Task<string> WaitDownloadAsync(EduLibSrvAccessor accessor, string tmpDir)
        {
            try
            {
                // The accessor's flags are polled every 100 ms on a pool thread, and the error
                // flag throws. TimeoutAsync is given DOWNLOAD_TIMEOUT, which is 600000 ms.
                await Task.Run(async () =>
                {
                    while (!accessor.IsDownloadEnd)
                    {
                        if (accessor.IsDownloadError)
                        {
                            throw new Exception("ダウンロードエラー");
                        }
                        await Task.Delay(100);
                    }
                }).TimeoutAsync(DOWNLOAD_TIMEOUT);
                // The file name is looked up in the temp folder only after the end flag is seen.
                return EduLibCommon.GetDlFileName(tmpDir);
            }
            catch (Exception ex)
            {
                // Any exception here, whether the error flag, a timeout or the file lookup,
                // becomes one message and a null result, which callers treat as stop.
                EduLibCommon.OutputLog("ダウンロード失敗", ex.Message);
                ShowMessage(Resources.CELE0008);
                return null;
            }
        }

        /// <summary>
        /// ファイルを接続中の機器に書き込む
        /// </summary>
        private async Task<bool> WriteAsync(EduLibConstant.eUpdSts updMode, string file, string funcNum, string funcName, string version, EduLibConstant.STORAGE_KBN? storageKbn, int fileSeq, int fileCount, string rndString, FormProgress formProgress)
        {
            // target is the caption naming the content, and both progress paths use it.
            string target = string.Format(Resources.CELI0001, funcName);
            bool isSuccess;
            if (this.isCalculator)
            {
                // 第1引数 0:書込中（第2引数が進捗） 1:ベリファイ中
                GetProgressDelegate progress = (state, value) =>
                    formProgress.SetText(target, state == 0 ? string.Format(Resources.CELI0003, value) : Resources.CELI0030, string.Empty);
                // The calculator reports success as 0. Its callback shows the write percentage for
                // state 0 and the verify text for any other state.
                isSuccess = await this.vucAccessor.LpUpdate(updMode, file, progress) == 0;
            }
            else
            {
                var progress = new Progress<int>(percent => formProgress.SetText(target, string.Format(Resources.CELI0003, percent), string.Empty));
                // The dictionary is locked around the update and unlocked in finally, so a failing
                // or throwing update still releases it.
                await this.usbService.LockDevice();
                try
                {
                    isSuccess = await this.usbService.Update(updMode, file, funcNum, funcName, version, storageKbn, progress, fileSeq, fileCount, rndString) == eUsbResultState_Update.Success;
                }
                finally
                {
                    await this.usbService.UnlockDevice();
                }
            }
            // Both device paths share one failure message, and the caller only receives the bool.
            if (!isSuccess)
            {
                ShowMessage(Resources.CELE0006);
            }
            return isSuccess;
        }

        /// <summary>
        /// コンテンツをダウンロードして機器に書き込む
        /// </summary>
        private async Task<bool> DownloadContentAsync(ContentDownloadEdulibRequest request)
        {
            var accessor = CreateAccessor();
            // The server check supplies the file count, function name, version and random string
            // used by every download and write below.
            var check = accessor.RequestContentCheckDownload(new ContentCheckDownloadRequest {
                product_model_name = ActiveDeviceInfo.product_model_name,
                device_id = ActiveDeviceInfo.device_id,
                firmware_version = ActiveDeviceInfo.firmware_version,
                func_num = request.func_num,
                sub_func_num = request.sub_func_num
            });
            if (!IsSuccess(check.result_status, check.result_message))
            {
                return false;
            }

            // 書き込み先の空き容量とクラスターサイズ
            bool isSdcard = request.storage_kbn_enum == EduLibConstant.STORAGE_KBN.SDCARD;
            // Free space and cluster size come from the target storage. A missing value gives 0
            // free and cluster size 1; a calculator never fills external storage or either cluster
            // size, so SD targets see 0 free.
            long free = (long)((isSdcard ? ActiveDeviceInfo.external_storage_available : ActiveDeviceInfo.internal_storage_available) ?? 0);
            long clusterSize = (long)((isSdcard ? ActiveDeviceInfo.external_storage_cluster_size : ActiveDeviceInfo.internal_storage_cluster_size) ?? 1);
            // file_count arrives as a string from the server. A value of 0 skips the loop and
            // returns true.
            int fileCount = int.Parse(check.file_count);

            FormProgress formProgress = ShowProgress();
            try
            {
                // Files are fetched and written one at a time, numbered from 1. Each goes into its
                // own temp folder, which the inner finally deletes.
                for (int fileSeq = 1; fileSeq <= fileCount; fileSeq++)
                {
                    string tmpDir = EduLibCommon.CreateTempDlDirectory();
                    try
                    {
                        accessor.RequestContentDownload(new ContentDownloadRequest {
                            product_model_name = ActiveDeviceInfo.product_model_name,
                            device_id = ActiveDeviceInfo.device_id,
                            firmware_version = ActiveDeviceInfo.firmware_version,
                            func_num = request.func_num,
                            sub_func_num = request.sub_func_num,
                            file_seq = fileSeq.ToString(),
                            file_count = check.file_count,
                            rnd_string = check.rnd_string
                        }, formProgress, tmpDir, check.func_name, check.file_count);
                        string file = await WaitDownloadAsync(accessor, tmpDir);
                        if (file == null)
                        {
                            return false;
                        }
                        // Each file's size on disk is compared with the remaining free value,
                        // which shrinks after each successful write. For example, with free 10000
                        // and a first file of 8192 on disk, the second file is checked against
                        // 1808.
                        long sizeOnDisk = EduLibCommon.CalcFileSizeOnDisk(new FileInfo(file).Length, clusterSize > 0 ? clusterSize : 1);
                        if (sizeOnDisk > free)
                        {
                            ShowMessage(Resources.CELE0005);
                            return false;
                        }
                        // Content is written in UPD_EXTN mode, with the file's sequence, the total
                        // count and the server's random string.
                        if (!await WriteAsync(EduLibConstant.eUpdSts.UPD_EXTN, file, request.func_num, check.func_name, check.version, request.storage_kbn_enum, fileSeq, fileCount, check.rnd_string, formProgress))
                        {
                            return false;
                        }
                        free -= sizeOnDisk;
                    }
                    finally
                    {
                        EduLibCommon.DeleteTempDlDirectory(tmpDir);
                    }
                }
            }
            finally
            {
                CloseProgress(formProgress);
            }
            return true;
        }

        /// <summary>
        /// 機器を読み直し、同期してページを読み直す
        /// </summary>
        private async Task RefreshDeviceAsync()
        {
            // The refresh re-reads the device, syncs it to the server and reloads the page, in
            // that order.
            await ReadDeviceInfoAsync();
            SyncDevice();
            Reload();
        }
        #endregion

        #region edulib:// の要求
        /// <summary>
        /// ページからの edulib:// 要求（ブラウザのスレッドから呼ばれる）
        /// </summary>
        private void OnEduLibRequest(EduLibEventArgs e)
        {
            EduLibCommon.OutputLog("edulib要求", e.Url);
            // The handler returns at once, and the work runs on a pool thread so dialogs and
            // device calls do not block the browser's thread.
            Task.Run(() => HandleRequestAsync(e.Url)).ContinueWith(LogFault);
        }

        /// <summary>
        /// 要求を振り分ける
        /// </summary>
        private async Task HandleRequestAsync(string url)
        {
            // The query is everything after the first '?'. A URL without one gives an empty
            // collection, so each lookup returns null and is replaced by "" below.
            int index = url.IndexOf('?');
            var query = HttpUtility.ParseQueryString(index < 0 ? string.Empty : url.Substring(index + 1));

            // Prefixes are tested in this order and only the first match runs. An unmatched URL
            // does nothing.
            if (url.StartsWith(EduLibConstant.CONTENT_DL_REQUEST))
            {
                var request = new ContentDownloadEdulibRequest { func_num = query["func_num"] ?? "", sub_func_num = query["sub_func_num"] ?? "", storage_kbn = query["storage_kbn"] ?? "" };
                if (await DownloadContentAsync(request))
                {
                    await RefreshDeviceAsync();
                }
            }
            else if (url.StartsWith(EduLibConstant.CONTENT_UPD_REQUEST))
            {
                // An update checks the installed content with the server, then reuses the download
                // path with the same function numbers and storage kind.
                var info = new InstalledAddContentInfo { func_num = query["func_num"] ?? "", sub_func_num = query["sub_func_num"] ?? "", content_version = query["content_version"] ?? "", storage_kbn = query["storage_kbn"] ?? "" };
                var res = CreateAccessor().RequestContentCheckUpdate(info);
                if (!IsSuccess(res.result_status, res.result_message))
                {
                    return;
                }
                // A confirmation is asked for only when the server sent alert messages. Without
                // alerts the update goes ahead directly.
                if (res.alert_messages != null && res.alert_messages.Count > 0
                    && ShowMessage(WithAlerts(Resources.CELI0028, res.alert_messages), MessageBoxButtons.YesNo, EduLibConstant.BTN_UPDATE, EduLibConstant.BTN_LATER) != DialogResult.Yes)
                {
                    return;
                }
                if (await DownloadContentAsync(new ContentDownloadEdulibRequest { func_num = info.func_num, sub_func_num = info.sub_func_num, storage_kbn = info.storage_kbn }))
                {
                    await RefreshDeviceAsync();
                }
            }
            else if (url.StartsWith(EduLibConstant.CONTENT_DEL_REQUEST))
            {
                string funcNum = query["func_num"] ?? "", subFuncNum = query["sub_func_num"] ?? "";
                if (ShowMessage(Resources.CELI0026, MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    return;
                }
                // Deletion goes to the active device, with false and the function numbers as
                // arguments. Success means 0 for the calculator and Success for the dictionary.
                bool isDeleted = this.isCalculator
                    ? await this.vucAccessor.LpDeleteContents(false, funcNum, subFuncNum) == 0
                    : await this.usbService.DeleteContents(false, funcNum, subFuncNum) == eUsbResultState_Normal.Success;
                if (!isDeleted)
                {
                    ShowMessage(Resources.CELE0007);
                    return;
                }
                // The server is told only after the device deletion succeeded. The device is
                // refreshed whatever that result was.
                var res = CreateAccessor().RequestContentDelete(new ContentDeleteRequest { device_id = ActiveDeviceInfo.device_id, func_num = funcNum, sub_func_num = subFuncNum });
                IsSuccess(res.result_status, res.result_message);
                await RefreshDeviceAsync();
            }
            else if (url.StartsWith(EduLibConstant.DEVICE_DEREGISTER_REQUEST))
            {
                if (ShowMessage(Resources.CELI0027, MessageBoxButtons.YesNo, EduLibConstant.BTN_DEREGISTER, EduLibConstant.BTN_NO_DEREGISTER) != DialogResult.Yes)
                {
                    return;
                }
                // Deregistration first deletes from the device with true and empty function
                // numbers. A failure stops before any server call.
                bool isDeleted = this.isCalculator
                    ? await this.vucAccessor.LpDeleteContents(true, string.Empty, string.Empty) == 0
                    : await this.usbService.DeleteContents(true, string.Empty, string.Empty) == eUsbResultState_Normal.Success;
                if (!isDeleted)
                {
                    ShowMessage(Resources.CELE0007);
                    return;
                }
                var accessor = CreateAccessor();
                var resDelete = accessor.RequestContentAllDelete(ActiveDeviceInfo);
                // The server deregisters the device only after the all-content delete succeeded.
                // The shared accessor also lets a 401 on the first call stop the second.
                if (IsSuccess(resDelete.result_status, resDelete.result_message))
                {
                    var resDeregister = accessor.RequestDeviceDeregister(ActiveDeviceInfo);
                    IsSuccess(resDeregister.result_status, resDeregister.result_message);
                }
                // Device info is re-read without a sync, then the page reloads.
                await ReadDeviceInfoAsync();
                Reload();
            }
            else if (url.StartsWith(EduLibConstant.FIRMWARE_UPD_REQUEST))
            {
                await FirmwareUpdateRequestAsync();
            }
            else if (url.StartsWith(EduLibConstant.MESSAGE_DIALOG_REQUEST))
            {
                ShowMessage(query["message"] ?? "");
            }
            else if (url.StartsWith(EduLibConstant.CONFIRM_DIALOG_REQUEST))
            {
                if (ShowMessage(query["message"] ?? "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // Yes navigates to the url parameter exactly as given.
                    Navigate(query["url"]);
                }
            }
            else if (url.StartsWith(EduLibConstant.EXTERNAL_BROWSER_REQUEST))
            {
                OpenExternalBrowser(query["url"]);
            }
            else if (url.StartsWith(EduLibConstant.LOGIN_CANCEL_REQUEST))
            {
                Navigate(EduLibConstant.EXTERNAL_LOGIN_PAGE_URL);
            }
            else if (url.StartsWith(EduLibConstant.LOGOUT_REQUEST))
            {
                AccessTokenManager.Remove(EduLibConstant.AUTH_SERVER_DOMAIN, EduLibConstant.ACCESS_TOKEN_KEY);
                Navigate(EduLibConstant.LOGOUT_PAGE_URL);
            }
            else if (url.StartsWith(EduLibConstant.PROC_START_REQUEST))
            {
                // The wait for the started process is capped at EXWD_EXIT_TIMEOUT. Process.Start
                // can return null when no new process starts, hence the null-conditional call.
                using (Process process = Process.Start(query["path"]))
                {
                    process?.WaitForExit(EduLibConstant.EXWD_EXIT_TIMEOUT);
                }
            }
            else if (url.StartsWith(EduLibConstant.DEVICE_DISCONNECT_REQUEST))
            {
                if (this.isCalculator)
                {
                    this.vucAccessor.LpDisconnect();
                }
                else
                {
                    await this.usbService.Disconnect();
                }
                // Device info is cleared after disconnecting from whichever device was active,
                // then the page reloads.
                ActiveDeviceInfo = new DeviceInfo();
                Reload();
            }
        }
        #endregion
    }
}
