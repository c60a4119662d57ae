using System.Collections.Generic;

namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0103 対象機器同期処理(/device_sync.do) > リクエスト
    /// </summary>
    public class DeviceSyncRequest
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
        /// 追加コンテンツ情報
        /// </summary>
        public List<InstalledAddContentInfo> installed_add_content_info { get; set; } = new List<InstalledAddContentInfo>();

        /// <summary>
        /// ファームウェアバージョン文字列
        /// </summary>
        public string firmware_version { get; set; } = "";

        /// <summary>
        /// 内蔵SD 非使用容量（内蔵SDが取り出された場合は-1）
        /// </summary>
        public string internal_storage_available { get; set; } = "-1";

        /// <summary>
        /// 内蔵SD 使用容量（使用容量+余剰容量=クラスターサイズ×クラスター数）（内蔵SDが取り出された場合は-1）
        /// </summary>
        public string internal_storage_used { get; set; } = "-1";

        /// <summary>
        /// 外部SD 非使用容量
        /// </summary>
        public string external_storage_available { get; set; } = "-1";

        /// <summary>
        /// 外部SD 使用容量
        /// </summary>
        public string external_storage_used { get; set; } = "-1";

        /// <summary>
        /// 内蔵SD クラスターサイズ（内蔵SDが取り出された場合は-1）
        /// </summary>
        public string internal_storage_cluster_size { get; set; } = "-1";

        /// <summary>
        /// 外部SD クラスターサイズ
        /// </summary>
        public string external_storage_cluster_size { get; set; } = "-1";

        /// <summary>
        /// 型番
        /// </summary>
        public string product_model_name { get; set; } = "";
    }
}
