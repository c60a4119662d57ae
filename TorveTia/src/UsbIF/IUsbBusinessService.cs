using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static TorveTia.EduLibConstant;
using System.Windows.Forms;
using TorveTia.UsbIF.Entities;

namespace TorveTia.UsbIF
{
    /// <summary>
    /// USB申請業務クラスのインターフェースです。
    /// </summary>
    public interface IUsbBusinessService
    {
        #region 機器の情報
        /// <summary>
        /// 機器の情報
        /// </summary>
        UsbDeviceInfo DeviceInfo { get; set; }
        #endregion

        #region 機器との接続が完了しているかどうか
        /// <summary>
        /// 機器との接続が完了しているかどうか
        /// </summary>
        bool IsConnected { get; }
        #endregion

        #region USB申請を使用し、機器との接続を完了する
        /// <summary>
        /// USB申請を使用し、機器との接続を完了する
        /// </summary>
        /// <returns></returns>
        Task<eUsbResultState_Connect> ConnectOnDeviceChange(Func<eUsbConnectionCallbackState, bool> callback);
        #endregion

        #region 機器のロックを解除する
        /// <summary>
        /// 機器のロックを解除する
        /// </summary>
        /// <returns></returns>
        Task<eUsbResultState_Update> UnlockDevice();
        #endregion

        #region Windowsアプリ用のUSBモードにする
        /// <summary>
        /// Windowsアプリ用のUSBモードにする
        /// </summary>
        /// <returns></returns>
        Task<eUsbResultState_Update> LockDevice();
        #endregion

        #region Diconnect
        /// <summary>
        /// Diconnect
        /// </summary>
        /// <returns></returns>
        Task Disconnect();
        #endregion

        #region USB機器の終了
        /// <summary>
        /// USB機器の終了
        /// </summary>
        Task Exit();
        #endregion

        #region USB機器の更新
        /// <summary>
        /// USB機器の更新
        /// </summary>
        /// <returns></returns>
        Task<eUsbResultState_Update> Update(eUpdSts updMode, string filePath, string funcNum, string funcName, string version, STORAGE_KBN? storage_kbn, IProgress<int> progress, int fileSeq, int fileCount, string rndString);
        #endregion

        #region USB機器のコンテンツ基本情報の取得
        /// <summary>
        /// USB機器のコンテンツ基本情報の取得
        /// </summary>
        /// <returns></returns>
        Task<eUsbResultState_BasicInfo> GetBasicInfo();
        #endregion

        #region SDカードコンテンツの解除
        /// <summary>
        /// SDカードコンテンツの解除
        /// </summary>
        /// <returns></returns>
        Task<eUsbResultState_Normal> DeauthorizeSdCard();
        #endregion

        #region USB機器のNAND追加コンテンツ一覧の取得
        /// <summary>
        /// USB機器のNAND追加コンテンツ一覧の取得
        /// </summary>
        /// <returns></returns>
        Task<eUsbResultState_Normal> GetAddContentsList();
        #endregion

        #region USB機器のコンテンツの削除
        /// <summary>
        /// USB機器コンテンツの削除
        /// </summary>
        /// <param name="isAll"></param>
        /// <param name="funcNo"></param>
        /// <param name="subFuncNo"></param>
        /// <returns></returns>
        Task<eUsbResultState_Normal> DeleteContents(bool isAll, string funcNo, string subFuncNo);
        #endregion

        #region 機器のストレージ容量情報を取得
        /// <summary>
        /// 機器のストレージ容量情報を取得
        /// </summary>
        /// <returns></returns>
        Task<eUsbResultState_Normal> GetStorageSize();
        #endregion

        #region WndProc
        /// <summary>
        /// WndProc
        /// </summary>
        /// <param name="m"></param>
        void WndProc(ref Message m);
        #endregion

        #region デバイスの指定したパス直下のファイル・フォルダを取得（デバッグ用）
        /// <summary>
        /// デバイスの指定したパス直下のファイル・フォルダを取得（デバッグ用）
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<string>> GetDir_ForDebug(string path);
        #endregion

        #region 各コンテンツのフォルダ直下のファイル一覧を（デバッグ用）
        /// <summary>
        /// 各コンテンツのフォルダ直下のファイル一覧を（デバッグ用）
        /// </summary>
        /// <returns></returns>
        Task TraceContentFolders_ForDebug();

        #endregion
    }
}
