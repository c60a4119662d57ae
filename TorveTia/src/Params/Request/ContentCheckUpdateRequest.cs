namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0401 追加コンテンツ更新開始要求処理(/content_check_update.do) ＞ リクエスト
    /// </summary>
    public class ContentCheckUpdateRequest
    {
        /// <summary>
        /// APIバージョン
        /// </summary>
        public string api_version { get; set; }

        /// <summary>
        /// 機能番号
        /// </summary>
        public string func_num { get; set; }

        /// <summary>
        /// サブ機能番号
        /// </summary>
        public string sub_func_num { get; set; }

        /// <summary>
        /// 現在のコンテンツバージョン
        /// </summary>
        public string installed_content_version { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ContentCheckUpdateRequest()
        {
            // API version "1", the same default the other request classes set through
            // initializers.
            api_version = "1";
            // Empty strings instead of null, so an unfilled field is sent as an empty value.
            func_num = "";
            sub_func_num = "";
            // Empty means no installed version was supplied.
            installed_content_version = "";
        }
    }
}
