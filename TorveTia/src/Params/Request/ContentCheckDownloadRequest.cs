namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0602 追加コンテンツ新規ダウンロード開始要求処理(/content_check_download.do) ＞ リクエスト
    /// </summary>
    public class ContentCheckDownloadRequest
    {
        /// <summary>
        /// APIバージョン
        /// </summary>
        public string api_version { get; set; } = "1";

        /// <summary>
        /// 型番
        /// </summary>
        public string product_model_name { get; set; } = "";

        /// <summary>
        /// デバイスＩＤ
        /// </summary>
        public string device_id { get; set; } = "";

        /// <summary>
        /// ファームウェアバージョン文字列
        /// </summary>
        public string firmware_version { get; set; } = "";

        /// <summary>
        /// 機能番号
        /// </summary>
        public string func_num { get; set; } = "";

        /// <summary>
        /// サブ機能番号
        /// </summary>
        public string sub_func_num { get; set; } = "";
    }
}
