using System.Collections.Generic;

namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0103 対象機器同期処理(/device_sync.do) > レスポンス
    /// </summary>
    public class DeviceSyncResponse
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
        /// 処理結果オプション
        /// </summary>
        public string result_status_option { get; set; }

        /// <summary>
        /// コンテンツセット一覧
        /// </summary>
        public List<ContentsSet> contents_set { get; set; }
    }
}
