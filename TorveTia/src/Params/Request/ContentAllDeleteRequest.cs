namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0303 追加コンテンツ全体削除処理(/content_all_delete.do) ＞ リクエスト
    /// </summary>
    public class ContentAllDeleteRequest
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
