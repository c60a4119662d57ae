namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0104 アプリケーションバージョン確認要求処理(/version_check.do) > レスポンス
    /// </summary>
    public class CheckVersionResponse
    {
        /// <summary>
        /// 処理結果
        /// </summary>
        public string result_status { get; set; }

        /// <summary>
        /// 処理結果メッセージ
        /// </summary>
        public string result_message { get; set; }

        /// <summary>
        /// URL
        /// </summary>
        public string url { get; set; }
    }
}
