namespace TorveTia.Params.Request
{
    /// <summary>
    /// 0604 型番変換通知処理(/device_model_conv.do) ＞ リクエスト
    /// </summary>
    public class DeviceConvModelProductRequest
    {
        /// <summary>
        /// 型番
        /// </summary>
        public string model { get; set; } = "";
    }
}
