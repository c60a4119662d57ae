/*
 * Central store of fixed values: Windows message and system-command numbers, calculator
 * communication command bytes, state enumerations, timeouts and retry intervals, dialog button
 * captions, and the addresses of the authentication, content, payment and member services. Most
 * values are compile-time constants. The service domains and URL templates, however, are static
 * properties with built-in defaults that Initialize may replace with non-empty values from
 * EduLibConfig. The public URL properties are rebuilt from those templates with string.Format on
 * every read, so Initialize must run before the first read for configured values to take effect.
 */
using System;
using System.Security.Cryptography;

namespace TorveTia
{
    /// <summary>
    /// 定数
    /// </summary>
    public static class EduLibConstant
    {
        #region " const定数 "
        // システム共通
        public const long SC_CLOSE = 0xF060;            //閉じる「SC_CLOSE : パソコンからのシステムコマンドは、Alt + F4キーでアプリケーションを終了するための窓メッセージです」
        /// <summary>
        /// SC_CLOSE, SC_MAXIMIZE and SC_RESTORE are the standard Windows system-command codes
        /// carried in the wParam of WM_SYSCOMMAND. Windows uses the low four bits of that wParam
        /// itself, so compare after masking it with 0xFFF0.
        /// </summary>
        public const long SC_MAXIMIZE = 0xF030;         //最大化「SC_MAXIMIZE : パソコンは最大化して窓メッセージできます」
        public const long SC_RESTORE = 0xF120;          //元のサイズに戻す

        /// <summary>
        /// Matches the wParam value Windows sends with WM_SIZE when a window has been maximized.
        /// </summary>
        public const long WM_SIZE_MAXIMIZE = 2;         //窓枠の最大化


        // 電卓のベンダーID
        public const string DORDARIO_VID = "VID_07CF";

        // アクセストークン取得
        public const string ACCESS_TOKEN_KEY = "access_token";

        // WebClient関係
        public const int WEBCLIENT_TIMEOUT = 10 * 1000;              	// 処理タイムアウト（10秒）

        // ダウンロードファイル用の一時フォルダ
        public const int CREATE_FOLDER_RETRY_COUNT = 3;                     //ダウンロードファイル用の一時フォルダ作成 失敗時のリトライ回数（3回）

        // バッファサイズ
        public const int DL_BUFFER_SIZE = 4 * 1024;

        // クッキー
        public const string COOKIE_SHELF_LIFE = "2035/12/31 23:59:59";
        /// <summary>
        /// These cookie flags are plain false constants, so any branch on them always takes the
        /// false path; COOKIE_SHELF_LIFE above stores an expiry as text in year/month/day time
        /// form.
        /// </summary>
        public const bool IS_SECURE = false;
        public const bool IS_HTTP_ONLY = false;
        public const bool IS_SESSION = false;

        // ヘルプを開くURL
        public const string HELP_URL = "/help";

        // 認証サーバーの認証要否URL
        public const string AUTH_URL = "/auth/";
        /// <summary>
        /// AUTH_URL and UNAUTH_URL are path segments that match the auth and unauth parts found in
        /// the API paths below.
        /// </summary>
        public const string UNAUTH_URL = "/unauth/";

        // OS言語取得
        public const string OS_LANG = "ja";

        // インストールディレクトリ関係
        public const string GECKO_PREFERENCES = "preferences.txt";

        // preferences.txtを暗号化するときの鍵
        internal const string AES_KEY = "<AES_KEY_PLACEHOLDER>";



        // ファイル種別
        public const string FILE_TYPE_ADDIN = "addin";
        public const string FILE_TYPE_ROM = "rom";

        public const int SUBSTRING_CONTENT_NUM = 18;

        #endregion

        #region " URL関連 "

        //▼本番環境URL▼▼▼本番環境URL▼▼▼本番環境URL▼▼▼本番環境URL▼▼▼本番環境URL▼▼▼本番環境URL▼▼▼本番環境URL▼▼▼本番環境URL▼
        //▼定数(文字列)▼
        /// <summary>
        /// proxy使用フラグ
        /// </summary>
        public static string USE_PROXY { get; private set; } = "1";

        /// <summary>
        /// 認証サーバーのドメイン名
        /// </summary>
        public static string AUTH_SERVER_DOMAIN { get; private set; } = "auth-server.example";

        /// <summary>
        /// GMO決済代行会社のドメイン
        /// 　　　link.mul-pay.jp
        /// </summary>
        public static string GMO_PAYMENT_DOMAIN { get; private set; } = "link.mul-pay.jp";

        /// <summary>
        /// GMO決済代行会社のURL
        /// </summary>
        private static string gmo_payment_base_url { get; set; } = "https://{0}/";

        /// <summary>
        /// GMO決済代行会社への遷移URL
        /// </summary>
        private static string gmo_payment_url { get; set; } = "{0}link/SHOP_ID_PLACEHOLDER/Multi/Entry";

        /// <summary>
        /// GMO決済代行会社のクレジットカード情報変更URL
        /// </summary>
        private static string gmo_payment_creditcard_url { get; set; } = "{0}link/SHOP_ID_PLACEHOLDER/Member/Edit";

        /// <summary>
        /// メンバーズ会員番号登録画面DOMAIN
        /// </summary>
        public static string MEMBERS_ACCOUNT_NO_REGIST_URL_DOMAIN { get; private set; } = "members.example";

        /// <summary>
        /// 認証サーバーのURL
        /// </summary>
        private static string auth_server_base_url { get; set; } = "https://{0}/";

        /// <summary>
        /// 外部ログイン画面URL　エディルにアクセスしてトークンを獲得する画面のURL
        /// </summary>
        public static string EXTERNAL_LOGIN_PAGE_URL { get; private set; } = "https://auth-server.example";

        /// <summary>
        /// 認証成功アクセス先URL
        /// </summary>
        private static string auth_response_url { get; set; } = "https://{0}/edulib-model/auth/login/success";

        /// <summary>
        /// ログアウトページURL
        /// </summary>
        public static string LOGOUT_PAGE_URL { get; private set; } = "https://members.example/casiomembersconnect/cel/logout/edulib/index.php";
        //▲定数(文字列)ここまで▲

        //▼定数(列挙型)▼
        /// <summary>
        /// プロキシー設定種別
        /// </summary>
        public enum PROXY_TYPE
        {
            /// <summary>
            /// Values are explicit and not contiguous, and 3 has no name, so any number converted
            /// to this type must use exactly these values.
            /// </summary>
            DIRECT = 0,     //プロキシー無し
            MANUAL = 1,     //手動設定
            PAC = 2,
            AUTO = 4,       //自動検出
            SYSTEM = 5      //システム設定
        };

        /// <summary>
        /// 機種登録状態
        /// </summary>
        public enum REGISTRATION_STATUS
        {
            UNREGISTERED = 0,       //未登録
            REGISTERED = 1,         //登録済み
            /// <summary>
            /// OTHER_REGISTERED is 9, not 2, so status checks must use the names rather than assume
            /// a sequence.
            /// </summary>
            OTHER_REGISTERED = 9    //アテンド電卓が登録済み
        };

        /// <summary>
        /// レスポンスステータス値
        /// </summary>
        public enum RESPONSE_STATUS_CODE
        {
            /// <summary>
            /// Values run from 0 to 8, in step with the nine entries of RESULT_CODE below.
            /// </summary>
            SUCCESS = 0,                //成功
            ILLEGAL_REQUEST = 1,        //不正なリクエスト
            VER_MISMATCH_ERROR = 2,     //機種と差分プログラムの型番のバージョンの不一致
            DB_CONNECT_ERROR = 3,       //データベースへの接続失敗
            DOWNLOAD_ERROR = 4,         //ダウンロード失敗
            SETTING_FILE_ERROR = 5,     //設定ファイルの入出力失敗
            CONNECTION_ERROR = 6,       //外部サーバへの接続失敗
            IN_MAINTENANCE = 7,         //メンテナンス中
            OTHER_ERROR = 8,            //その他エラー
        };

        /// <summary>
        /// Parallel to RESPONSE_STATUS_CODE by position: indexing with the enum's integer value
        /// gives "00" for SUCCESS (0), "06" for CONNECTION_ERROR (6), "98" for IN_MAINTENANCE (7)
        /// and "99" for OTHER_ERROR (8), so both lists must change together. The codes are text, so
        /// their leading zeros are kept.
        /// </summary>
        public static readonly string[] RESULT_CODE = { "00", "01", "02", "03", "04", "05", "06", "98", "99" };
        /// <summary>
        /// Kept apart from RESULT_CODE, so it has no RESPONSE_STATUS_CODE counterpart.
        /// </summary>
        public static readonly string RESULT_CODE_OPTION_401 = "401";

        /// <summary>
        /// 保存先
        /// </summary>
        public enum STORAGE_KBN
        {
            /// <summary>
            /// INTERNAL and SDCARD are the only storage targets, numbered 0 and 1.
            /// </summary>
            INTERNAL = 0,       //0:本体
            SDCARD = 1      //1:SDカード
        };
        //▲定数(列挙型)ここまで▲


        /// <summary>
        /// 設定ファイルの値で初期値を上書きする（空の値は初期値のまま）
        /// </summary>
        public static void Initialize()
        {
            // Each override is applied only when the configured value has at least one character;
            // an empty value keeps the default. Length is read directly, so every EduLibConfig
            // value checked here must be non-null.
            if (EduLibConfig.UseProxy.Length > 0)
            {
                USE_PROXY = EduLibConfig.UseProxy;
            }
            if (EduLibConfig.AuthServerDomain.Length > 0)
            {
                AUTH_SERVER_DOMAIN = EduLibConfig.AuthServerDomain;
            }
            if (EduLibConfig.AuthBaseUrl.Length > 0)
            {
                // auth_server_base_url is a template whose {0} receives AUTH_SERVER_DOMAIN. The
                // API paths below are appended directly to the formatted result, so a configured
                // base URL must end with a slash, as the default does.
                auth_server_base_url = EduLibConfig.AuthBaseUrl;
            }
            if (EduLibConfig.ExternalLoginUrl.Length > 0)
            {
                // EXTERNAL_LOGIN_PAGE_URL and, below, LOGOUT_PAGE_URL are complete addresses
                // rather than templates and are returned exactly as stored.
                EXTERNAL_LOGIN_PAGE_URL = EduLibConfig.ExternalLoginUrl;
            }
            if (EduLibConfig.AuthResponseUrl.Length > 0)
            {
                // auth_response_url is formatted with AUTH_SERVER_DOMAIN, not with the base URL,
                // so a configured value should put {0} where the domain goes. A template without
                // {0} is used unchanged, while one containing {1} or higher makes the property
                // throw FormatException.
                auth_response_url = EduLibConfig.AuthResponseUrl;
            }
            if (EduLibConfig.LogoutPageUrl.Length > 0)
            {
                LOGOUT_PAGE_URL = EduLibConfig.LogoutPageUrl;
            }
            if (EduLibConfig.GMOPaymentDomain.Length > 0)
            {
                GMO_PAYMENT_DOMAIN = EduLibConfig.GMOPaymentDomain;
            }
            // The payment addresses are built in two stages: the base template receives the
            // payment domain, and the entry and card-edit templates then receive that whole base
            // URL, whose trailing slash separates it from their link paths.
            if (EduLibConfig.GMOPaymentBaseUrl.Length > 0)
            {
                gmo_payment_base_url = EduLibConfig.GMOPaymentBaseUrl;
            }
            if (EduLibConfig.GMOPaymentUrl.Length > 0)
            {
                gmo_payment_url = EduLibConfig.GMOPaymentUrl;
            }
            if (EduLibConfig.CreditcardEditUrl.Length > 0)
            {
                gmo_payment_creditcard_url = EduLibConfig.CreditcardEditUrl;
            }
            // Only the domain is configurable here; the rest of the member registration address
            // comes from the members_account_no_regist_url constant.
            if (EduLibConfig.MembersAccountNoRegistUrlDomain.Length > 0)
            {
                MEMBERS_ACCOUNT_NO_REGIST_URL_DOMAIN = EduLibConfig.MembersAccountNoRegistUrlDomain;
            }
        }


        //▼定数(読取専用。メソッドで代入)▼
        /// <summary>
        /// GMO決済サーバへのURL
        /// </summary>
        public static string GMO_PAYMENT_BASE_URL { get { return string.Format(gmo_payment_base_url, GMO_PAYMENT_DOMAIN); } }

        /// <summary>
        /// GMO決済代行会社への遷移URL
        /// </summary>
        public static string GMO_PAYMENT_URL { get { return string.Format(gmo_payment_url, GMO_PAYMENT_BASE_URL); } }

        /// <summary>
        /// GMO決済代行会社のクレジットカード情報変更URL
        /// </summary>
        public static string GMO_PAYMENT_CREDITCARD_URL { get { return string.Format(gmo_payment_creditcard_url, GMO_PAYMENT_BASE_URL); } }

        /// <summary>
        /// 認証サーバーURL
        /// </summary>
        public static string AUTH_SERVER_BASE_URL { get { return string.Format(auth_server_base_url, AUTH_SERVER_DOMAIN); } }

        /// <summary>
        /// 認証ログイン画面
        /// </summary>
        private const string login_page_url = "{0}JWTIssuer";
        /// <summary>
        /// Like every derived URL in this class, LOGIN_PAGE_URL is rebuilt on each read, so it
        /// always reflects the current AUTH_SERVER_BASE_URL.
        /// </summary>
        public static string LOGIN_PAGE_URL { get { return string.Format(login_page_url, AUTH_SERVER_BASE_URL); } }

        /// <summary>
        /// 認証成功時アクセスURL
        /// </summary>
        public static string AUTH_RESPONSE_URL { get { return string.Format(auth_response_url, AUTH_SERVER_DOMAIN); } }

        /// <summary>
        /// 静的なエラーHTML
        /// </summary>
        public const string STATIC_HTML_URL = "file://{0}\\html\\error.html";

        /// <summary>
        /// メンバーズ アカウント番号登録画面URL
        /// </summary>
        public static string MEMBERS_ACCOUNT_NO_REGIST_URL { get { return string.Format(members_account_no_regist_url, MEMBERS_ACCOUNT_NO_REGIST_URL_DOMAIN); } }

        /// <summary>
        /// メンバーズ アカウント番号登録画面URL（書式）
        /// https://[メンバーズ ドメイン]/casiomembersconnect/cel/onetimekey/index.php
        /// </summary>
        public const string members_account_no_regist_url = "https://{0}/casiomembersconnect/cel/onetimekey/index.php";

        /// <summary>
        /// 同期APIのURL
        /// https://[認証サーバーURL]/edulib-content/auth/api/device/sync
        /// </summary>
        public static string SYNC_API_URL { get { return string.Format(sync_api_url, AUTH_SERVER_BASE_URL); } }
        /// <summary>
        /// The API paths are constants, so only the domain or base URL can be changed through
        /// Initialize; edulib-content paths cover content and firmware, and edulib-model paths
        /// cover devices.
        /// </summary>
        private const string sync_api_url = "{0}edulib-content/auth/api/device/sync";

        /// <summary>
        /// ダウンロード情報取得APIのURL
        /// https://[認証サーバーURL]/edulib-content/auth/api/content/check_download
        /// </summary>
        public static string CONTENT_CHK_DL_API_URL { get { return string.Format(content_chk_dl_api_url, AUTH_SERVER_BASE_URL); } }
        private const string content_chk_dl_api_url = "{0}edulib-content/auth/api/content/check_download";

        /// <summary>
        /// ダウンロードAPI（部品）のURL
        /// https://[認証サーバーURL]/edulib-content/auth/api/content/download
        /// </summary>
        public static string CONTENT_DL_API_URL { get { return string.Format(content_dl_api_url, AUTH_SERVER_BASE_URL); } }
        private const string content_dl_api_url = "{0}edulib-content/auth/api/content/download";        

        /// <summary>
        /// 部品コンテンツ削除API
        /// https://[認証サーバーURL]/edulib-content/auth/api/content/delete
        /// </summary>
        public static string CONTENT_DEL_API_URL { get { return string.Format(content_del_api_url, AUTH_SERVER_BASE_URL); } }
        private const string content_del_api_url = "{0}edulib-content/auth/api/content/delete";

        /// <summary>
        /// 一括コンテンツ削除API
        /// https://[認証サーバーURL]/edulib-content/auth/api/content/all_delete
        /// </summary>
        public static string CONTENT_ALL_DEL_API_URL { get { return string.Format(content_all_del_api_url, AUTH_SERVER_BASE_URL); } }
        private const string content_all_del_api_url = "{0}edulib-content/auth/api/content/all_delete";

        /// <summary>
        /// OSアップデートデータダウンロードAPI
        /// https://[認証サーバーURL]/edulib-content/unauth/api/firmware/download
        /// </summary>
        public static string FIRMWARE_DL_API_URL { get { return string.Format(firmware_dl_api_url, AUTH_SERVER_BASE_URL); } }
        /// <summary>
        /// Unlike the content addresses, the firmware addresses sit under the unauth segment; the
        /// forced variants differ only by the forced_firmware path part.
        /// </summary>
        private const string firmware_dl_api_url = "{0}edulib-content/unauth/api/firmware/download";

        /// <summary>
        /// OSアップデートデータダウンロードAPI（強制更新用）
        /// https://[認証サーバーURL]/edulib-content/unauth/api/forced_firmware/download
        /// </summary>
        public static string FORCED_FIRMWARE_DL_API_URL { get { return string.Format(forced_firmware_dl_api_url, AUTH_SERVER_BASE_URL); } }
        private const string forced_firmware_dl_api_url = "{0}edulib-content/unauth/api/forced_firmware/download";

        //▼▼更新用(UpdateApi想定)▼▼
        /// <summary>
        /// コンテンツ更新確認APIのURL
        /// https://[認証サーバーURL]/edulib-content/auth/api/content/check_update
        /// </summary>
        public static string CONTENT_CHK_UPD_API_URL { get { return string.Format(content_chk_upd_api_url, AUTH_SERVER_BASE_URL); } }
        private const string content_chk_upd_api_url = "{0}edulib-content/auth/api/content/check_update";

        /// <summary>
        /// ファームウェア更新確認API
        /// https://[認証サーバーURL]/edulib-content/unauth/api/firmware/check_update
        /// </summary>
        public static string FIRMWARE_CHK_UPD_API_URL { get { return string.Format(firmware_chk_upd_api_url, AUTH_SERVER_BASE_URL); } }
        private const string firmware_chk_upd_api_url = "{0}edulib-content/unauth/api/firmware/check_update";

        /// <summary>
        /// 更新確認API（強制更新用）
        /// https://[認証サーバーURL]/edulib-content/unauth/api/forced_firmware/check_update
        /// </summary>
        public static string FORCED_FIRMWARE_CHK_UPD_API_URL { get { return string.Format(forced_firmware_chk_upd_api_url, AUTH_SERVER_BASE_URL); } }
        private const string forced_firmware_chk_upd_api_url = "{0}edulib-content/unauth/api/forced_firmware/check_update";

        //▲▲更新用(UpdateApi想定)▲▲
        /// <summary>
        /// バージョンチェックAPI
        /// https://[認証サーバーURL]/edulib-content/unauth/api/check_version
        /// </summary>
        public static string CHK_VERSION_API_URL { get { return string.Format(chk_version_api_url, AUTH_SERVER_BASE_URL); } }
        private const string chk_version_api_url = "{0}edulib-content/unauth/api/check_version";

        /// <summary>
        /// 登録状態確認APIのURL
        /// https://[認証サーバーURL]/edulib-model/auth/api/device
        /// </summary>
        public static string DEVICE_CHK_REG_API_URL { get { return string.Format(device_chk_reg_api_url, AUTH_SERVER_BASE_URL); } }
        /// <summary>
        /// All device calls use the edulib-model path, and only conv_model_product is under unauth.
        /// </summary>
        private const string device_chk_reg_api_url = "{0}edulib-model/auth/api/device";

        /// <summary>
        /// ユーザー機種登録API
        /// https://[認証サーバーURL]/edulib-model/auth/api/device/register
        /// </summary>
        public static string DEVICE_REGISTER_API_URL { get { return string.Format(device_register_api_url, AUTH_SERVER_BASE_URL); } }
        private const string device_register_api_url = "{0}edulib-model/auth/api/device/register";

        /// <summary>
        /// ユーザー機種解除API
        /// https://[認証サーバーURL]/edulib-model/auth/api/device/deregister
        /// </summary>
        public static string DEVICE_DEREGISTER_API_URL { get { return string.Format(device_deregister_api_url, AUTH_SERVER_BASE_URL); } }
        private const string device_deregister_api_url = "{0}edulib-model/auth/api/device/deregister";

        /// <summary>
        /// 機種変換・構成品番検索解除API
        /// https://[認証サーバーURL]/edulib-model/unauth/api/device/conv_model_product
        /// </summary>
        public static string DEVICE_CONV_MODEL_PRODUCT_API_URL { get { return string.Format(device_conv_model_product_api_url, AUTH_SERVER_BASE_URL); } }
        private const string device_conv_model_product_api_url = "{0}edulib-model/unauth/api/device/conv_model_product";

        /// <summary>
        /// 認証サーバーにマイライブラリ表示要求
        /// https://[認証サーバーURL]/edulib-content/auth/my_library
        /// </summary>
        public static string AUTH_MYLIBRARY_REQUEST_URL { get { return string.Format(auth_mylibrary_request_url, AUTH_SERVER_BASE_URL); } }
        private const string auth_mylibrary_request_url = "{0}edulib-content/auth/my_library";


        /// <summary>
        /// コンポーネント情報とともにダウンロードを要求する
        /// </summary>
        public const string CONTENT_DL_REQUEST = "edulib://contentDownload";

        /// <summary>
        /// 削除依頼
        /// </summary>
        public const string CONTENT_DEL_REQUEST = "edulib://contentDelete";

        /// <summary>
        /// OSのアップデートをダウンロードする
        /// </summary>
        public const string CONTENT_UPD_REQUEST = "edulib://contentUpdate";

        /// <summary>
        /// 登録解除証確認ダイアログをだす
        /// </summary>
        public const string DEVICE_DEREGISTER_REQUEST = "edulib://deviceDeregister";

        public const string FIRMWARE_UPD_REQUEST = "edulib://firmwareUpdate";

        /// <summary>
        /// メッセージダイアログを表示する
        /// </summary>
        public const string MESSAGE_DIALOG_REQUEST = "edulib://messageDialog";

        /// <summary>
        /// 確認ダイアログを表示する
        /// </summary>
        public const string CONFIRM_DIALOG_REQUEST = "edulib://confirmDialog";

        /// <summary>
        /// 外部ブラウザを起動する
        /// </summary>
        public const string EXTERNAL_BROWSER_REQUEST = "edulib://externalBrowser";

        /// <summary>
        /// ログインキャンセル
        /// ログイン認証画面で戻るボタンを押したときに飛ばる
        /// </summary>
        public const string LOGIN_CANCEL_REQUEST = "edulib://loginCancel";

        /// <summary>
        /// ログアウト
        /// </summary>
        public const string LOGOUT_REQUEST = "edulib://logout";

        /// <summary>
        /// ローダ起動
        /// </summary>
        public const string PROC_START_REQUEST = "edulib://procStart";

        /// <summary>
        /// デバイス切断
        /// </summary>
        public const string DEVICE_DISCONNECT_REQUEST = "edulib://deviceDisconnect";        

        public enum WINDOW_MESSAGES : uint
        {
            /// <summary>
            /// The first three are standard Windows message numbers. WM_PROGRESSBAR (0x602) lies
            /// above WM_USER (0x400), in the range Windows leaves for an application's own
            /// messages.
            /// </summary>
            WM_DEVICECHANGE = 0x0219,   //デバイスの変更
            WM_SYSCOMMAND = 0x112,      //パソコンからのシステムコマンド[SC_CLOSE SC_MAXIMIZE SC_RESTORE]
            WM_SIZE = 0x005,            //窓の最大化制限
            WM_PROGRESSBAR = 0x602,     //プログレスバーを移動させるためにカスタムとして移動させる
        }

        #endregion



        #region " 通信処理関連 "
        /// <summary>
        /// パケットスタートコード
        /// </summary>
        public const UInt16 PACKET_START_CODE = 0xFFFF;
        /// <summary>
        /// These are the upper and lower bytes of PACKET_START_CODE. Both are 0xFF, so byte order
        /// does not matter, but they must change together with the 16-bit value.
        /// </summary>
        public const byte PACKET_START_CODE_UPPER = 0xFF;
        public const byte PACKET_START_CODE_LOWER = 0xFF;

        // マクロ定義
        public const byte CMD_CHK_STS = 0x06;				/* コマンド：状態確認					*/
        /// <summary>
        /// The command bytes are not in numeric order and leave gaps (0x07, 0x0A, 0x0C, 0x0E and
        /// 0x0F are unused here); each is a fixed code, so none may be renumbered.
        /// </summary>
        public const byte CMD_UPDATE = 0x08;				/* コマンド：アップデート				*/
        public const byte CMD_TRANS_FILE = 0x05;			/* コマンド：コンテンツ				*/
        public const byte CMD_PROGRESS = 0x09;				/* コマンド：アップデート進捗確認		*/
        public const byte CMD_SET_PACKET_SIZE = 0x0D;		/* コマンド：パケットサイズ設定		*/
        public const byte CMD_GET_MAC_ADDRESS = 0x0B;		/* コマンド：MACアドレス			*/
        public const byte CMD_DLT_CONTENT = 0x10;			/* コマンド：コンテンツ削除			*/
        public const byte CMD_PRODUCT_NO = 0x11;			/* コマンド：構成品番取得			*/
        public const byte CMD_CONT_LIST = 0x12;				/* コマンド：コンテンツ一覧			*/
        public const byte CMD_STO_INFO = 0x13;				/* コマンド：ストレージ情報			*/
        public const byte CMD_PRODUCT_VER = 0x14;			/* コマンド：製品バージョン情報		*/

        /// <summary>
        /// Members have no explicit values, so they number from 0 in declaration order:
        /// UTS_NO_CONNECT is 0, UTS_UPDATE_SUCCESS is 8, UTS_UPDATE_BLTERR is 11 and UTS_MAX is 12,
        /// the count of real states. Inserting a member shifts every later value.
        /// </summary>
        public enum eUsbTermSts : byte
        {
            UTS_NO_CONNECT,				/* 未接続 */
            UTS_CHK_STS,				/* 状態確認中 */
            UTS_CONNECTED,				/* テストプロ状態 */
            UTS_TESTPRO_BOOT,			/* テストプロ起動中 */
            UTS_CMDCTRL_BOOT,			/* コマンドコントロール起動中 */
            UTS_PREPARE_UPDATE,			/* アップデート準備中 */
            UTS_UPDATING,				/* アップデート開始中 */
            UTS_VERIFYING,				/* ベリファイ中 */
            UTS_UPDATE_SUCCESS,			/* アップデート成功 */
            UTS_UPDATE_FAILURE,			/* アップデート失敗 */
            UTS_UPDATE_CANCEL,			/* アップデート中断 */
            UTS_UPDATE_BLTERR,			/* BOOTLDRアップデート失敗 */
            UTS_MAX						/* MAX */
        }

        /// <summary>
        /// Numbered implicitly from FRS_NOTSTART (0) to FRS_CANCEL (15), with the receive states
        /// ahead of the test and send states.
        /// </summary>
        public enum eFileReqSts : byte
        {
            FRS_NOTSTART,			    /* ファイル未転送状態 */
            FRS_START_RECV,			    /* ファイル転送開始指示発行 */
            FRS_DATA_REQ,			    /* ファイルトランスファデータ送信要求待ち */
            FRS_PREPARE_RECV,		    /* ファイルを受信する準備処理中 */
            FRS_RECV,				    /* ファイルを受信中 */
            FRS_RECV_FINISHED,		    /* ファイル受信完了 */
            FRS_START_SEND_TEST,	    /* 疎通用 送信開始指示 */
            FRS_SEND_TEST,			    /* 疎通用 データ送信中 */
            FRS_RECV_TEST,			    /* 疎通用 受信確認中 */
            FRS_START_SEND,			    /* 送信開始指示 */
            FRS_WAIT_SEND,			    /* 送信直前 */
            FRS_READY_SEND,			    /* 送信準備中 */
            FRS_SEND,				    /* 送信中 */
            FRS_SEND_FINISHED,		    /* 送信完了 */
            FRS_FILE_SIZE,			    /* ファイルサイズ確認中 */
            FRS_CANCEL				    /* キャンセル */
        }

        /// <summary>
        /// The implicit values 0 to 3 match the numbers in the member comments, so the order must
        /// be kept.
        /// </summary>
        public enum eUpdSts : byte
        {
            UPD_BASEROM,                    /* 0:ROM update */
            UPD_APPLROM,                    /* 1:ROM update */
            UPD_USERROM,                    /* 2:ROM update */
            UPD_EXTN                        /* 3:Extend exflash */
        }

        /// <summary>
        /// This enum and the status enums after it all start with a REQUEST member equal to 0,
        /// followed by success as 1 and failure as 2.
        /// </summary>
        public enum eDeleteContSts : byte
        {
            DCS_REQUEST,			    /* 削除リクエスト */
            DCS_SUCCESS,			    /* 削除成功 */
            DCS_FAILURE,			    /* 削除失敗 */
            DCS_DELALL				    /* 全削除 */
        }

        public enum eContListSts : byte
        {
            CLS_REQUEST,			    /* リストリクエスト */
            CLS_SUCCESS,			    /* リスト取得成功 */
            CLS_FAILURE,			    /* リスト取得失敗 */
            CLS_SEND,				    /* リスト送信中 */
            CLS_SEND_FINISH			    /* リスト送信完了 */
        }
        public enum eProductNoSts : byte
        {
            PDN_REQUEST,			    /* リクエスト */
            PDN_SUCCESS,			    /* 取得成功 */
            PDN_FAILURE				    /* 取得失敗 */
        }

        public enum eStorageInfoSts : byte
        {
            SIS_REQUEST,			    /* リクエスト */
            SIS_SUCCESS,			    /* 取得成功 */
            SIS_FAILURE				    /* 取得失敗 */
        }

        public enum eProductVerSts : byte
        {
            PDV_REQUEST,			    /* リクエスト */
            PDV_SUCCESS,			    /* 取得成功 */
            PDV_FAILURE				    /* 取得失敗 */
        }

        /// <summary>
        /// パケットのオプション（bit3-0: パケットステータス）
        /// </summary>
        public enum eOption : byte
        {
            OP_NORMAL = 0x00,			/* 通常 */
            OP_START = 0x01,			/* 開始 */
            OP_ERROR = 0x02,			/* エラー */
            OP_ONGOING = 0x03,			/* 途中 */
            OP_COMPLETE = 0x04			/* 完了 */
        }

        /// <summary>
        /// 機器接続処理の結果
        /// </summary>
        public enum eConnectDeviceChangeStatus
        {
            DISCONNECT = 0,				/* 失敗 */
            ALRADY_CONNECTED = 1,		/* 既に接続済み */
            CONNECTED = 2				/* 新規接続確立 */
        }


        /// <summary>
        /// リトライ処理系定数
        /// </summary>
        public const int LP_CONNECT_PROC_BUSY_MAX_SEC = 1;        	//LP連続無通信NGのとき途中でタイミング調整のためDelayする最大時間
        /// <summary>
        /// With LP_CONNECT_PROC_MAX_SEC of 3 seconds and the 50 ms interval below, a loop that only
        /// waits that interval fits at most 60 tries; LP_CONNECT_PROC_BUSY_MAX_SEC is also in
        /// seconds.
        /// </summary>
        public const int LP_CONNECT_PROC_MAX_SEC = 3;             	//無通信NG時にリトライする最大期間

        public const int LP_CONNECT_PROC_INTERVAL_MSEC = 50;		    //無通信NG時のリトライ間隔
        public const int LP_DEVICE_LIST_WAIT_MAX_MSEC = 1000;		    //LPからデバイスList受信処理のタイムアウト時間
        public const int LP_DEVICE_LIST_WAIT_INTERVAL_MSEC = 20;	                //LPからデバイスListタイムアウト時の待機間隔

        /// <summary>
        /// Each maximum divided by its interval gives the number of polls when the checks
        /// themselves take no time: 1000/20 = 50 for normal commands and the device list, 10000/100
        /// = 100 for deletes, and 500/20 = 25 after a restart.
        /// </summary>
        public const int LP_PROC_NORNAL_CMD_MAX_MESC = 1000;		    //一般コマンドのタイムアウト時間
        public const int LP_PROC_NORMAL_CMD_INTERVAL_MSEC = 20;	    //一般コマンドのタイムアウト時の待機時間
        public const int LP_PROC_DELETE_CMD_MAX_MESC = 10000;		    //コンテンツ削除コマンド(シングル/ALL)のタイムアウト時間
        public const int LP_PROC_DELETE_CMD_INTERVAL_MSEC = 100;	    //コンテンツ削除コマンド(シングル/ALL)のタイムアウト時の待機時間
        public const int LP_WAIT_UPDATE_TRANSFER_MAX_MSEC = 500;	    //Restart後の更新ソフト転送にLPが正常復帰する最大時間
        public const int LP_WAIT_UPDATE_TRANSFER_INTERVAL_MSEC = 20;   //Restart後の更新ソフト転送にLPが正常復帰するまでのタイムイタバル

        /// <summary>
        /// 3000000 ms is 50 minutes; checked every 500 ms, this allows up to 6000 status checks.
        /// </summary>
        public const int LP_WAIT_UPDATE_COMPLETE_MAX_MSEC = 3000000;    //LP更新完了確認のタイムアウト時間
        public const int LP_WAIT_UPDATE_COMPLETE_INTERVAL_MSEC = 500;	//LP更新実行確認(成功，失敗)の間隔
        #endregion

        #region " Exwds関連定数 "
        /// <summary>
        /// 追加ファイル関連
        /// </summary>
        public const string EXWD_IV_PATH = "IVDIR";

        /// <summary>
        /// コンテンツ　フォルダパス（本体メモリ）
        /// </summary>
        public const string EXWD_CONTENT_FOLDER_PATH_INTERNAL = "";

        /// <summary>
        /// コンテンツ　フォルダパス（ＳＤカード）
        /// </summary>
        public const string EXWD_CONTENT_FOLDER_PATH_SDCARD = "";

        /// <summary>
        /// ファームウェアの実行ファイル名
        /// </summary>
        public const string EXWD_FW_FUNC_NUM = "UFIRM";

        /// <summary>
        /// Exwdsタイムアウト値
        /// </summary>
        public const sbyte EXWD_TIMEOUTS_CONNECT = 127;
        /// <summary>
        /// The timeout fields are sbyte, so 127 is the largest value they can hold; DISCONNECT uses
        /// 3, and two command entries use 0.
        /// </summary>
        public const sbyte EXWD_TIMEOUTS_DISCONNECT = 3;
        public const sbyte EXWD_TIMEOUTS_PUT = 127;
        public const sbyte EXWD_TIMEOUTS_GET = 127;
        public const sbyte EXWD_TIMEOUTS_SETPATH = 127;
        public const sbyte EXWD_TIMEOUTS_PUTABORT = 127; 
        public const sbyte EXWD_TIMEOUTS_GETABORT = 127;  
        public const sbyte EXWD_TIMEOUTS_PUTCMD_REMOVE = 0;
        public const sbyte EXWD_TIMEOUTS_PUTCMD_SDFORMAT = 127;
        public const sbyte EXWD_TIMEOUTS_GETCMD_AUTHINFO = 0;  /* 無通信検出時間を認証情報取得で行わない */     

        /// <summary>
        /// Exwdsリトライ状態
        /// </summary>
        public const uint EXWD_RETRY_PKTIOTIMEOUT = 1000;   /* [ms]パケットデータ通信監視 */
        /// <summary>
        /// 255 is byte.MaxValue, the largest retry count these byte fields can hold; the delay and
        /// timeout fields are uint milliseconds.
        /// </summary>
        public const byte EXWD_RETRY_PKTRETRY = 255;	     /* パケットリトライ回数 */
        public const uint EXWD_RETRY_PKTRERTYDELAY = 300;   /* [ms]パケットリトライデーレイ時間 */
        /// <summary>
        /// OBEX timing is kept separate from packet timing: a 3000 ms timeout per OBEX packet, no
        /// delay between OBEX retries, and 3 retries on a packet-number error.
        /// </summary>
        public const uint EXWD_RETRY_OBEXPACKETTIMEOUT = 3000;  /* [ms]OBEXパケット通信タイムアウト */
        public const byte EXWD_RETRY_OBEXRETRY = 255;	     /* OBEX処理リトライ回数 */
        public const uint EXWD_RETRY_OBEXRETRYDELAY = 0;    /* OBEX処理リトライ間隔 */
        public const byte EXWD_RETRY_OBEXPKTNUMRETRY = 3;    /* Packet Number異常時リトライ回数 */

        /// <summary>
        /// WMIスコープオブジェクト接続リトライ回数
        /// </summary>
        public const int EXWD_WMI_CONNECT_RETRY_TIMEOUT = 60000;    /* [ms]リトライ期間   */
        /// <summary>
        /// Retrying every 2000 ms over a 60000 ms period gives at most 30 attempts.
        /// </summary>
        public const int EXWD_WMI_CONNECT_RETRY_DELAY = 2000;       /* [ms]リトライ間隔   */

        /// <summary>
        /// 外部プロセスの終了待ち時間
        /// </summary>
        public const int EXWD_EXIT_TIMEOUT = 5000;
        #endregion

        #region " ダイアログ関連定数 "
        /// <summary>
        /// Japanese captions for dialog buttons, kept here so every dialog uses the same wording;
        /// BTN_DEREGISTER and BTN_NO_DEREGISTER form the yes and no pair for removal.
        /// </summary>
        public const string BTN_REGISTER    = "登録する";
        public const string BTN_UPDATE      = "アップデートする";
        public const string BTN_LATER       = "後で";
        public const string BTN_PAYMENT     = "決済ページに進む";
        public const string BTN_EDIT        = "管理ページへ進む";
        public const string BTN_DEREGISTER = "はい（削除実行）";
        public const string BTN_NO_DEREGISTER = "いいえ";
        #endregion

    }
}
