using System.Collections.Generic;

namespace TorveTia.Params.Request
{
    /// <summary>
    ///  0204 機器登録処理(/device_register.do) ＞ リクエスト
    /// </summary>
    public class DeviceRegisterRequest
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

        /// <summary>
        /// 追加コンテンツ情報
        /// </summary>
        public List<InstalledAddContentInfo> installed_add_content_info { get; set; } = new List<InstalledAddContentInfo>();
    }
}
