namespace TorveTia.Params.Response
{
    /// <summary>
    ///  0506 ファイルダウンロード処理(/file_download.do)
    /// </summary>
    public class FileDownloadResponse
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
