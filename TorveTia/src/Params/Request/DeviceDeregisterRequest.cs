namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0302 機器登録解除処理(/device_deregister.do) ＞ リクエスト
    /// </summary>
    public class DeviceDeregisterRequest
    {
        /// <summary>
        /// APIバージョン
        /// </summary>
        public string api_version { get; set; } = "1";

        /// <summary>
        /// デバイスＩＤ
        /// </summary>
        public string device_id { get; set; } = "";
    }
}
