namespace TorveTia.Params.Response
{
    /// <summary>
    /// 0203 機器確認処理(/device_check_register.do) ＞ レスポンス
    /// </summary>
    public class DeviceCheckRegisterResponse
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
        /// 登録状態番号
        /// </summary>
        public int registration_status { get; set; }

        /// <summary>
        /// 残登録可能数
        /// </summary>
        public int remaining_registrable_count { get; set; }

        /// <summary>
        /// 製品名
        /// </summary>
        public string product_name { get; set; }
    }
}
