namespace TorveTia.Params.Request.Edulib
{
    /// <summary>
    /// 追加コンテンツの取得
    /// </summary>
    public class ContentDownloadEdulibRequest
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
        /// ストレージ区分 0：内臓ストレージ 1：外部ストレージ
        /// </summary>
        public string storage_kbn { get; set; } = "";

        /// <summary>
        /// ストレージ区分を列挙型で取得
        /// </summary>
        public EduLibConstant.STORAGE_KBN? storage_kbn_enum
        {
            // Reads storage_kbn on every access. Nothing is cached, so a change to storage_kbn
            // shows up on the next get.
            get
            {
                // 未設定の場合はnullを返す
                if (!string.IsNullOrEmpty(storage_kbn))
                {
                    // int.Parse throws FormatException on non-numeric text such as "a". The cast
                    // does not check range, so a number like 5 passes through as an undefined
                    // STORAGE_KBN value.
                    return (EduLibConstant.STORAGE_KBN)(int.Parse(storage_kbn));
                }
                // A null or empty storage_kbn maps to null, so "not set" stays distinct from
                // storage 0.
                return null;
            }
        }
    }
}
