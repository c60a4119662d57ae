namespace TorveTia.Params.Request
{
    /// <summary>
    ///  0504 強制ファームウェア新規ダウンロード開始要求処理(/forcedfw_downloadstart.do) ＞ リクエスト
    /// </summary>
    public class ForcedFirmwareDownloadRequest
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
        /// ファイルタイプ
        /// </summary>
        public string file_type { get; set; } = "";

        /// <summary>
        /// ファームウェアバージョン文字列
        /// </summary>
        public string firmware_version { get; set; } = "";
    }
}
