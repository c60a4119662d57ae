namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0301 強制ファームウェア更新確認処理(/forcedfw_check_update.do) ＞ リクエスト
    /// </summary>
    public class ForcedFirmwareCheckUpdateRequest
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
