namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0604 型番変換通知処理(/device_model_conv.do) > レスポンス
    /// </summary>
    public class DeviceConvModelProductResponse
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
        /// 変換後の型番
        /// </summary>
        public string product_model_name { get; set; }
    }
}
