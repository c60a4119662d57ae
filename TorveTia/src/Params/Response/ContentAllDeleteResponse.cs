namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0303 追加コンテンツ全体削除処理(/content_all_delete.do) ＞ レスポンス
    /// </summary>
    public class ContentAllDeleteResponse
    {
        /// <summary>
        /// 処理結果
        /// </summary>
        public string result_status { get; set; }

        /// <summary>
        /// 処理結果メッセージ
        /// </summary>
        public string result_message { get; set; }
    }
}
