namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0203 機器確認処理(/device_check_register.do) ＞ リクエスト
    /// </summary>
    public class DeviceCheckRegisterRequest
    {
        /// <summary>
        /// APIバージョン
        /// </summary>
        public string api_version { get; set; } = "1";

        /// <summary>
        /// デバイスＩＤ
        /// </summary>
        public string device_id { get; set; } = "";

        /// <summary>
        /// 型番
        /// </summary>
        public string product_model_name { get; set; } = "";
    }
}
