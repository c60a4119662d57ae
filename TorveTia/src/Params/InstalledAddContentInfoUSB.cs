using System;
using System.Runtime.Serialization;

namespace TorveTia.Params
{
    /// <summary>
    /// 追加コンテンツ情報格納クラス
    /// </summary>
    [DataContract]
    public class InstalledAddContentInfoUSB
    {
        /// <summary>
        /// 機能番号
        /// </summary>
        [DataMember(Name = "FuncNum")]
        public string func_num { get; set; } = "";

        /// <summary>
        /// 機能名
        /// </summary>
        [DataMember(Name = "FuncName")]
        public string func_name { get; set; } = "";

        /// <summary>
        /// サブ機能番号
        /// </summary>
        [DataMember(Name = "SubFuncNum")]
        public string sub_func_num { get; set; } = "";

        /// <summary>
        /// サブ機能名
        /// </summary>
        [DataMember(Name = "SubFuncName")]
        public string sub_func_name { get; set; } = "";

        /// <summary>
        /// 追加コンテンツのバージョン値（"1.00"のように文字列）
        /// </summary>
        [DataMember(Name = "Version")]
        public string content_version { get; set; } = "";

        /// <summary>
        /// ストレージ区分
        /// </summary>
        public EduLibConstant.STORAGE_KBN storage_kbn { get; set; }
    }
}
