namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0501 ファームウェア新規ダウンロード開始要求処理(/fw_downloadstart.do) ＞ リクエスト
    /// </summary>
    public class FirmwareDownloadRequest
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
        /// ファームウェアバージョン文字列
        /// </summary>
        public string firmware_version { get; set; } = "";
    }
}
