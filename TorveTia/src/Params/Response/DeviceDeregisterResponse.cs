namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0302 機器登録解除処理(/device_deregister.do)
    /// </summary>
    public class DeviceDeregisterResponse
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
