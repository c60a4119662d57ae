namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0204 機器登録処理(/device_register.do) ＞ レスポンス
    /// </summary>
    public class DeviceRegisterResponse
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
