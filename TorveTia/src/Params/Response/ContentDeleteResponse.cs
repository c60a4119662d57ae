namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0304 追加コンテンツ削除処理(/content_delete.do) ＞ レスポンス
    /// </summary>
    public class ContentDeleteResponse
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
