using System.Collections.Generic;

namespace TorveTia.Params
{
    /// <summary>
    /// コンテンツセット
    /// </summary>
    public class ContentsSet
    {
        /// <summary>
        /// コンテンツセット名
        /// </summary>
        public string name { get; set; } = "";

        /// <summary>
        /// 後状態一覧
        /// </summary>
        public List<AfterContents> after_contents { get; set; } = new List<AfterContents>();
    }

    /// <summary>
    /// 依存コンテンツ
    /// </summary>
    public class AfterContents
    {
        /// <summary>
        /// 機能名
        /// </summary>
        public string func_name { get; set; } = "";

        /// <summary>
        /// 機能番号
        /// </summary>
        public string func_num { get; set; } = "";
    }
}
