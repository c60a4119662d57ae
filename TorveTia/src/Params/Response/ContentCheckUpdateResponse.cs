using System.Collections.Generic;

namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0401 追加コンテンツ更新開始要求処理(/content_check_update.do) > レスポンス
    /// </summary>
    public class ContentCheckUpdateResponse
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
        /// アラートメッセージ
        /// </summary>
        public List<string> alert_messages { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ContentCheckUpdateResponse()
        {
            // Created here so alert_messages is an empty list, not null, when the response leaves
            // it out.
            alert_messages = new List<string>();
        }
    }
}
