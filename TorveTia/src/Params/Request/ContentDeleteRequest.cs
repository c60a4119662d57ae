namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0304 追加コンテンツ削除処理(/content_delete.do) ＞ リクエスト
    /// </summary>
    public class ContentDeleteRequest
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
        /// 機能番号
        /// </summary>
        public string func_num { get; set; } = "";

        /// <summary>
        /// サブ機能番号
        /// </summary>
        public string sub_func_num { get; set; } = "";
    }
}
