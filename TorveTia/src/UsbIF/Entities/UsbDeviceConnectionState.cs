namespace TorveTia.UsbIF.Entities
{
    /// <summary>
    /// USB 接続状態
    /// </summary>
    public enum eUsbConnectionCallbackState
    {
        /// <summary>
        /// SDカード禁止
        /// </summary>
        SdcardForbidden,

        /// <summary>
        /// SDカードプロテクト
        /// </summary>
        SdcardProtected,

        /// <summary>
        /// ※SDカードの初期化が必要
        /// </summary>
        SdcardFormatError,

        /// <summary>
        /// SDカードエラー
        /// </summary>
        SdcardError,

        /// <summary>
        /// ※SDカードの認証が必要
        /// </summary>
        SdcardNoAuth,


    }

    /// <summary>
    /// USB接続結果
    /// </summary>
    public enum eUsbResultState_Connect
    {
        /// <summary>
        /// NotFound : USBストレージ → ※USB接続 or 取り外し/取り付け
        /// </summary>
        NotFound,

        /// <summary>
        /// ConnectedAlready : ※取り外した状態にしてから実施してください。
        /// </summary>
        ConnectedAlready,

        /// <summary>
        /// Connected : 成功
        /// </summary>
        Connected,

        /// <summary>
        /// Fail : [OK]で終了 : USBの起動に失敗 → ※再度、USB接続画面から開始してください
        /// </summary>
        Fail,

        /// <summary>
        /// Timeout : [OK]で終了 : タイムアウト
        /// </summary>
        Timeout,

        /// <summary>
        /// PvSearchError : エラーが発生しました。[OK]で終了
        /// </summary>
        PvSearchError,
    }

    /// <summary>
    /// USB基本情報取得結果
    /// </summary>
    public enum eUsbResultState_BasicInfo
    {
        /// <summary>
        /// 正常終了
        /// </summary>
        Success,
        /// <summary>
        /// エラー終了
        /// </summary>
        Fail,
        /// <summary>
        /// タイムアウト
        /// </summary>
        Timeout,
        /// <summary>
        /// 追加コンテンツ一覧取得エラー終了
        /// </summary>
        Fail_AddContents,
        /// <summary>
        /// ストレージ容量取得エラー終了
        /// </summary>
        Fail_StorageSize
    }

    /// <summary>
    /// USB基本処理（3項目程度）状態結果
    /// <see cref="IUsbBusinessService.DeleteContents(bool, string, string)"/>
    /// <see cref="IUsbBusinessService.DeauthorizeSdCard"/>
    /// </summary>
    public enum eUsbResultState_Normal
    {
        /// <summary>
        /// Success : 正常終了
        /// </summary>
        Success,

        /// <summary>
        /// 各項目ごと : 異常終了
        /// </summary>
        Fail,

        /// <summary>
        /// Timeout : [OK]で終了 : タイムアウト
        /// </summary>
        Timeout,
    }

    /// <summary>
    /// USB更新結果
    /// </summary>
    public enum eUsbResultState_Update
    {
        /// <summary>
        /// Success : 正常終了
        /// </summary>
        Success,
        /// <summary>
        /// 各項に定義していないエラー
        /// </summary>
        Fail,

        /// <summary>
        /// Timeout : [OK]で終了 : タイムアウト
        /// </summary>
        Timeout,

        /// <summary>
        /// UpdateErr_FileAccess : [OK]で終了 : ファイルエラー
        /// </summary>
        UpdateErr_FileAccess,

        /// <summary>
        /// UpdateErr_DeleteContents : 更新先データの削除に失敗しました。[OK]で終了
        /// </summary>
        UpdateErr_DeleteContents
    }
}
