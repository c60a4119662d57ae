/*
 * Reads application settings from Config.ini in the executable's base directory through the Win32
 * GetPrivateProfileString call, and exposes them as static properties that only this class can
 * set. Initialize must run before any property is read; until then every string property is null
 * and IsLogOutput is false. Every lookup goes through GetIniValue, which returns the caller's
 * default when the file is missing, or when the key is missing or empty. The bool and int helpers
 * parse on top of that. All string settings default to empty, and UseProxy is kept as raw text
 * rather than parsed.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace TorveTia
{
    /// <summary>
    /// EduLib 設定ファイルクラス
    /// </summary>
    class EduLibConfig
    {
        #region フィールド
        /// <summary>設定ファイル名</summary>
        public const string CONST_INI_FILE = "Config.ini";
        /// <summary>セクション： ログ</summary>
        private const string CONST_SEC_LOG  = "Log";
        /// <summary>セクション： 認証</summary>
        private const string CONST_SEC_AUTH = "Auth";
        /// <summary>セクション： GMO</summary>
        private const string CONST_SEC_GMO  = "GMO";
        /// <summary>セクション： ネットワーク</summary>
        private const string CONST_SEC_NW   = "Network";
        /// <summary>キー： ログ 出力有無</summary>
        private const string CONST_KEY_OUTPUT = "Output";
        /// <summary>キー： 認証 ログアウトURL</summary>
        private const string CONST_KEY_LOGOUTURL = "LogoutPageUrl";
        /// <summary>キー： 認証 認可コード返却URL</summary>
        private const string CONST_KEY_AUTHRESURL = "AuthResponseUrl";
        /// <summary>キー： 認証 スタート画面URL</summary>
        private const string CONST_KEY_EXTLOGINURL = "ExternalLoginUrl";
        /// <summary>キー： 認証 BASE URL</summary>
        private const string CONST_KEY_AUTHBASEURL = "AuthBaseUrl";
        /// <summary>キー： 認証 ドメイン名</summary>
        private const string CONST_KEY_AUTHDOMAIN = "AuthServerDomain";
        /// <summary>キー： 決済 ドメイン名</summary>
        private const string CONST_KEY_PAYDOMAIN  = "PaymentDomain";
        /// <summary>キー： 決済 BASE URL</summary>
        private const string CONST_KEY_PAYBASEURL = "PaymentBaseUrl";
        /// <summary>キー： 決済 画面URL</summary>
        private const string CONST_KEY_PAYURL = "PaymentUrl";
        /// <summary>キー： 決済 編集画面URL</summary>
        private const string CONST_KEY_CCEURL = "CreditcardEditUrl";
        /// <summary>キー： プロキシ設定 設定するかどうか</summary>
        private const string CONST_KEY_USEPROXY = "UseProxy";
        /// <summary>キー： 新規ユーザー登録IDの告知ページドメイン</summary>
        private const string CONST_KEY_MEMBERSACCOUNTNOREGISTURLDOMAIN = "MembersAccountNoRegistUrlDomain";

        /// <summary>設定ファイルパス</summary>
        private static string mPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONST_INI_FILE);
        #endregion

        /// <summary>設定ファイルの値を取得</summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(string lpApplicationName, string lpKeyName, string lpDefault, StringBuilder lpReturnedstring, int nSize, string lpFileName);

        /// <summary>設定ファイルを取得</summary>
        /// <param name="section">セクション</param>
        /// <param name="key">キー</param>
        /// <param name="defaultVal">デフォルト値</param>
        private static string GetIniValue(string section, string key, string defaultVal)
        {
            // 返却値
            string iniVal = defaultVal;

            // ファイルがあるとき
            if (File.Exists(mPath)) {
                // The buffer holds 10000 characters, and the API copies no more than it can hold,
                // so a longer value comes back cut short.
                StringBuilder sb = new StringBuilder(10000);
                // The API default is empty, so a missing key and an empty key both leave sb empty.
                // The count the API returns is ignored, and sb.Length decides instead.
                GetPrivateProfileString(section, key, string.Empty, sb, sb.Capacity, mPath);
                // Only a non-empty read replaces defaultVal, so an empty entry in the file can
                // never override a non-empty default.
                if (sb.Length > 0) {
                    iniVal = sb.ToString();
                }
            }

            return iniVal;
        }

        /// <summary>設定ファイルの値を取得</summary>
        /// <param name="section">セクション</param>
        /// <param name="key">キー</param>
        /// <param name="defaultVal">デフォルト値</param>
        private static int GetIniValueInt(string section, string key, int defaultVal)
        {
            // 返却値
            int iniVal = defaultVal;

            // 値があるとき
            string tmp = GetIniValue(section, key, string.Empty);
            // tmp is never null here, because GetIniValue was given string.Empty as its default.
            if (tmp.Length > 0) {
                // Text that is not a number, such as "abc", or a number outside the Int32 range
                // throws from Convert.ToInt32, and the exception reaches the caller.
                iniVal = Convert.ToInt32(tmp);
            }

            return iniVal;
        }


        /// <summary>設定ファイルの値を取得</summary>
        /// <param name="section">セクション</param>
        /// <param name="key">キー</param>
        /// <param name="defaultVal">デフォルト値</param>
        private static bool GetIniValueBool(string section, string key, bool defaultVal)
        {
            // 返却値
            bool iniVal = defaultVal;

            // 値があるとき
            string tmp = GetIniValue(section, key, string.Empty);
            if (tmp.Length > 0) {
                // The comparison ignores case: "TRUE" or "true" gives true. Any other non-empty
                // text, such as "1" or "yes", gives false even when the default is true.
                iniVal = tmp.ToLower().Equals(Boolean.TrueString.ToLower());
            }

            return iniVal;
        }

        /// <summary>任意のセクション、キー、値のログ表示用文字列取得</summary>
        /// <param name="section">セクション</param>
        /// <param name="key">キー</param>
        /// <param name="value">値</param>
        private static string GetLogString(string section, string key, string value)
        {
            // If any part is null, the result is an empty string rather than a partial entry.
            if (section == null || key == null || value == null) { return ""; }

            // Example: ("Auth", "AuthBaseUrl", "x") builds "Auth.AuthBaseUrl=x".
            StringBuilder log = new StringBuilder();

            log.Append(section);
            log.Append(".");
            log.Append(key);
            log.Append("=");
            log.Append(value);

            return log.ToString();
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public static void Initialize()
        {
            // 変数初期化
            EduLibConfig.IsLogOutput = GetIniValueBool(EduLibConfig.CONST_SEC_LOG, EduLibConfig.CONST_KEY_OUTPUT, false);

            // 認証
            EduLibConfig.AuthServerDomain = GetIniValue(CONST_SEC_AUTH, CONST_KEY_AUTHDOMAIN, string.Empty);
            // Each authentication URL defaults to an empty string, so a key missing from the file
            // leaves the property empty, never null, after Initialize.
            EduLibConfig.AuthBaseUrl = GetIniValue(CONST_SEC_AUTH, CONST_KEY_AUTHBASEURL, string.Empty);
            EduLibConfig.ExternalLoginUrl = GetIniValue(CONST_SEC_AUTH, CONST_KEY_EXTLOGINURL, string.Empty);
            EduLibConfig.AuthResponseUrl = GetIniValue(CONST_SEC_AUTH, CONST_KEY_AUTHRESURL, string.Empty);
            EduLibConfig.LogoutPageUrl = GetIniValue(CONST_SEC_AUTH, CONST_KEY_LOGOUTURL, string.Empty);

            // GMO
            EduLibConfig.GMOPaymentDomain = GetIniValue(CONST_SEC_GMO, CONST_KEY_PAYDOMAIN, string.Empty);
            // The payment settings come from the GMO section and follow the same empty-string
            // default.
            EduLibConfig.GMOPaymentBaseUrl = GetIniValue(CONST_SEC_GMO, CONST_KEY_PAYBASEURL, string.Empty);
            EduLibConfig.GMOPaymentUrl = GetIniValue(CONST_SEC_GMO, CONST_KEY_PAYURL, string.Empty);
            EduLibConfig.CreditcardEditUrl = GetIniValue(CONST_SEC_GMO, CONST_KEY_CCEURL, string.Empty);

            // プロキシ
            EduLibConfig.UseProxy = GetIniValue(CONST_SEC_NW, CONST_KEY_USEPROXY, string.Empty);

            // 新規ユーザー登録IDの告知ページドメイン
            EduLibConfig.MembersAccountNoRegistUrlDomain = GetIniValue(CONST_SEC_AUTH, CONST_KEY_MEMBERSACCOUNTNOREGISTURLDOMAIN, string.Empty);
        }

        /// <summary>ログ出力有無</summary>
        public static bool IsLogOutput { get; private set; }

        /// <summary>認証 ドメイン名</summary>
        public static string AuthServerDomain { get; private set; }

        /// <summary>認証 BASE URL</summary>
        public static string AuthBaseUrl { get; private set; }

        /// <summary>認証 スタート画面URL</summary>
        public static string ExternalLoginUrl { get; private set; }

        /// <summary>認証 認可コード返却URL</summary>
        public static string AuthResponseUrl { get; private set; }

        /// <summary>認証 ログアウトURL</summary>
        public static string LogoutPageUrl { get; private set; }

        /// <summary>新規ユーザー登録IDの告知ページドメイン</summary>
        public static string MembersAccountNoRegistUrlDomain { get; private set; }

        /// <summary>決済 ドメイン名</summary>
        public static string GMOPaymentDomain { get; private set; }
        
        /// <summary>決済 BASE URL</summary>
        public static string GMOPaymentBaseUrl { get; private set; }

        /// <summary>決済 ポスト対象URL</summary>
        public static string GMOPaymentUrl { get; private set; }

        /// <summary>決済 クレジットカード情報編集画面URL</summary>
        public static string CreditcardEditUrl { get; private set; }

        /// <summary>プロキシ設定 設定してもいいか否か</summary>
        public static string UseProxy { get; private set; }
 

    }
}
