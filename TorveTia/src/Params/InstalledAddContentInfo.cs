namespace TorveTia.Params
{
    /// <summary>
    /// 追加コンテンツ情報格納クラス
    /// </summary>
    public class InstalledAddContentInfo
    {
        /// <summary>
        /// 機能番号
        /// </summary>
        public string func_num { get; set; } = "";

        /// <summary>
        /// サブ機能番号
        /// </summary>
        public string sub_func_num { get; set; } = "";

        /// <summary>
        /// 追加コンテンツのバージョン値（"1.00"のように文字列）
        /// </summary>
        public string content_version { get; set; } = "";

        /// <summary>
        /// 0:内蔵, 1:SDカード
        /// </summary>
        public string storage_kbn { get; set; } = "";
    }
}
