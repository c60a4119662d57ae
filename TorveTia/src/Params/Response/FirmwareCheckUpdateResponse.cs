using System.Collections.Generic;

namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0201 ファームウェア更新確認処理(/fw_check_update.do) ＞ レスポンス
    /// </summary>
    public class FirmwareCheckUpdateResponse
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
        /// 最新ファームウェアバージョンか否か
        /// </summary>
        public bool is_latest_firmware_version { get; set; }

        /// <summary>
        /// アラートメッセージ
        /// </summary>
        public List<string> alert_messages { get; set; }

        /// <summary>
        /// 強制更新か否か
        /// </summary>
        public bool is_force { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FirmwareCheckUpdateResponse()
        {
            // Created here, so a response without alert_messages yields an empty list and callers
            // can iterate without a null check.
            alert_messages = new List<string>();
        }
    }
}
