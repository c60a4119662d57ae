namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0104 アプリケーションバージョン確認要求処理(/version_check.do) ＞ リクエスト
    /// </summary>
    public class CheckVersionRequest
    {
        /// <summary>
        /// APIバージョン
        /// </summary>
        public string api_version { get; set; } = "1";

        /// <summary>
        /// アプリケーションバージョン文字列
        /// </summary>
        public string app_version { get; set; } = "";

        /// <summary>
        /// アプリケーション言語
        /// </summary>
        public string os_lang { get; set; } = "";
    }
}
