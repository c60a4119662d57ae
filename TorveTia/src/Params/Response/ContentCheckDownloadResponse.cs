namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0602 追加コンテンツ新規ダウンロード開始要求処理(/content_check_download.do) > レスポンス
    /// </summary>
    public class ContentCheckDownloadResponse
    {
        /// <summary>
        /// 処理結果
        /// </summary>
        public string result_status { get; set; }

        /// <summary>
        /// 処理結果メッセージ
        /// </summary>
        public string result_message { get; set; }

        /// <summary>
        /// 機能名
        /// </summary>
        public string func_name { get; set; }

        /// <summary>
        /// サブ機能名
        /// </summary>
        public string sub_func_name { get; set; }

        /// <summary>
        /// バージョン
        /// </summary>
        public string version { get; set; }

        /// <summary>
        /// 追加コンテンツ許容ファイル数
        /// </summary>
        public string file_count { get; set; }

        /// <summary>
        /// 追加コンテンツ許容ファイル容量（バイト）
        /// </summary>
        public string file_size { get; set; }

        /// <summary>
        /// ランダム文字列
        /// </summary>
        public string rnd_string { get; set; }
    }
}
