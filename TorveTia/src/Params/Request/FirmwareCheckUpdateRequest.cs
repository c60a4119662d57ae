namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0201 ファームウェア更新確認処理(/fw_check_update.do) ＞ リクエスト
    /// </summary>
    public class FirmwareCheckUpdateRequest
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
