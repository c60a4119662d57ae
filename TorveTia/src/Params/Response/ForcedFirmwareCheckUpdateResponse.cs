using System.Collections.Generic;

namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0301 強制ファームウェア更新確認処理(/forcedfw_check_update.do) ＞ レスポンス
    /// </summary>
    public class ForcedFirmwareCheckUpdateResponse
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
        public bool is_latest_forced_firmware_version { get; set; }

        /// <summary>
        /// アラートメッセージ
        /// </summary>
        public List<string> alert_messages { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ForcedFirmwareCheckUpdateResponse()
        {
            // Created here, so a response that omits alert_messages leaves an empty list rather
            // than null.
            alert_messages = new List<string>();
        }
    }
}
