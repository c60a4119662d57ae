using System.Collections.Generic;

namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0403 追加コンテンツ一括削除処理(/content_batch_delete.do) ＞ リクエスト
    /// </summary>
    public class ContentBatchDeleteRequest
    {
        /// <summary>
        /// コンテンツ一覧
        /// </summary>
        public List<ContentDeleteRequest> contents { get; set; } = new List<ContentDeleteRequest>();

        /// <summary>
        /// 移行遷移先FunctionNo値
        /// </summary>
        public string after_fn { get; set; } = "";
    }
}
