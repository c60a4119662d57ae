using System.Collections.Generic;

namespace TorveTia.Params
{
    /// <summary>
    /// 機器情報
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// 内蔵SD 非使用容量
        /// </summary>
        public ulong? internal_storage_available { get; set; }

        /// <summary>
        /// 内蔵SD 使用容量
        /// </summary>
        public ulong? internal_storage_used { get; set; }

        /// <summary>
        /// 外部SD 非使用容量
        /// </summary>
        public ulong? external_storage_available { get; set; }

        /// <summary>
        /// 外部SD 使用容量
        /// </summary>
        public ulong? external_storage_used { get; set; }

        /// <summary>
        /// 内蔵SD クラスターサイズ
        /// </summary>
        public ulong? internal_storage_cluster_size { get; set; }

        /// <summary>
        /// 外部SD クラスターサイズ
        /// </summary>
        public ulong? external_storage_cluster_size { get; set; }

        /// <summary>
        /// デバイスＩＤ
        /// </summary>
        public string device_id { get; set; } = "";

        /// <summary>
        /// ファームウェアバージョン文字列
        /// </summary>
        public string firmware_version { get; set; } = "";

        /// <summary>
        /// 型番
        /// </summary>
        public string product_model_name { get; set; } = "";

        /// <summary>
        /// 追加コンテンツ情報
        /// </summary>
        public List<List<string>> installed_add_content_info { get; set; } = new List<List<string>>();
    }
}
