/*
 * Simulates the USB device service by reading status codes and device data from a JSON state file
 * and turning them into the same result enums a real device connection would return.
 * ConnectOnDeviceChange runs the connect sequence: OS-layer presence, initialisation, connection,
 * internal authentication, then optional SD card authentication and registration. It sets the
 * instance's connected flag and takes its DeviceInfo from the file. The content, storage and
 * update operations return a failure or null until that flag is true, and Disconnect clears it.
 * The file is read again on each call, so edits to it take effect on the next operation, and short
 * delays stand in for device latency and transfer progress.
 */
using TorveTia;
using TorveTia.Params;
using TorveTia.Utility;
using TorveTia.UsbIF.Entities;
using OmlNetWrappers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace TorveTia.UsbIF
{
    /// <summary>
    /// USB接続サービスのモッククラス
    /// </summary>
    public class MockUsbService : IUsbBusinessService
    {
        #region メンバ変数
        /// <summary>接続状態</summary>
        private bool isConnected = false;
        /// <summary>接続処理状態</summary>
        private bool isConnectProc = false;
        /// <summary>電子辞書情報</summary>
        public UsbDeviceInfo DeviceInfo { get; set; }
        #endregion

        /// <summary>
        /// プロパティ : 接続状態
        /// </summary>
        public bool IsConnected => isConnected;

        #region メソッド
        /// <summary>
        /// USB切断
        /// </summary>
        /// <returns></returns>
        public async Task Exit()
        {
            // Disconnect already catches its own exceptions, so this outer catch only logs, and
            // Exit never throws to its caller.
            try
            {
                await Disconnect().ConfigureAwait(false);  // 切断
            }
            catch (Exception exc)
            {
                EduLibCommon.OutputLog("Exit()", exc.Message);
                EduLibCommon.OutputLog(exc.StackTrace);
            }
        }

        /// <summary>
        /// 自身へのMessage(メッセージキューを覗く)
        /// </summary>
        /// <param name="m"></param>
        public void WndProc(ref System.Windows.Forms.Message m)
        {
        }
        #endregion
        #region IUsbService実装

        /// <summary>
        /// 電子辞書接続
        /// </summary>
        /// <param name="callback">接続処理の進捗を電子辞書着脱検知スレッドにリプライするデリゲート</param>
        /// <returns>"Connected", "ConnectedAlready", "NotFound", "Timeout", "Fail"</returns>
        public async Task<eUsbResultState_Connect> ConnectOnDeviceChange(Func<eUsbConnectionCallbackState, bool> callback)
        {
            // The lock is static, so connect attempts are serialised across every instance of this
            // class; the using block releases it on every early return and on exceptions.
            using (await _asyncLock.LockAsync().ConfigureAwait(false))
            {
                try
                {
                    /// <summary>
                    /// 接続処理の中止に対応
                    /// </summary>
                    this.isConnectProc = true;

                    EduLibCommon.OutputLog("ConnectOnDeviceChange: START");

                    // The state file is read once here, and every decision in this connect attempt
                    // uses this snapshot, so editing the file mid-connect has no effect until the
                    // next call.
                    MockState mos = MockState.ReadStateFile();

                    // This local shadows the field: the local is the file's OS-layer presence,
                    // while this.isConnected is the protocol-level connection this class keeps
                    // between calls.
                    bool isConnected = mos.isConnectedToOSLayer;
                    EduLibCommon.OutputLog("ConnectOnDeviceChange: 接続状態(OS層)", isConnected.ToString());
                    // Both flags true returns ConnectedAlready without refreshing DeviceInfo. OS
                    // layer absent clears the field and returns NotFound. OS layer present but
                    // field false falls through to the full sequence.
                    if (isConnected == true && this.isConnected == true)
                    {
                        /// 通信プロトコル接続済みかつOS層接続済み
                        return eUsbResultState_Connect.ConnectedAlready;
                    }
                    else if (isConnected == false)
                    {
                        /// OS層未接続
                        this.isConnected = false;
                        // An absent device always clears the protocol flag, so a later call must
                        // run the whole sequence again.
                        return eUsbResultState_Connect.NotFound;
                    }

                    /// ･OMLの初期化
                    State_OML_Init oML_Init = mos.State_OML_Init;
                    // PVSEARCH maps to NotFound, any other status except OK maps to Fail, and only
                    // OK continues.
                    EduLibCommon.OutputLog("ConnectOnDeviceChange: OML_Init", EduLibCommon.GetEnumName(oML_Init));
                    // デバイス接続なし
                    if (oML_Init == State_OML_Init.REF_OMLE_PVSEARCH) { return eUsbResultState_Connect.NotFound; }
                    // OML初期化エラー
                    else if (oML_Init != State_OML_Init.REF_OMLE_OK) { return eUsbResultState_Connect.Fail; }

                    /// ･USB接続
                    State_OML_Connect oML_Connect = mos.State_OML_Connect;
                    // A timed-out connect is reported separately as Timeout; every other non-OK
                    // status becomes Fail.
                    EduLibCommon.OutputLog("ConnectOnDeviceChange: OML_ConnectAsync", EduLibCommon.GetEnumName(oML_Connect));
                    // タイムアウト
                    if (oML_Connect == State_OML_Connect.REF_OMLE_TIMEDOUT) { return eUsbResultState_Connect.Timeout; }
                    // USB接続エラー
                    else if (oML_Connect != State_OML_Connect.REF_OMLE_OK)
                    {
                        return eUsbResultState_Connect.Fail;
                    }

                    /// ･USBデバイス情報の取得
                    DeviceInfo = mos.UsbDeviceInfo;

                    /// ･認証の取得
                    State_OML_AuthChallengeV2 authC = mos.State_OML_AuthChallengeV2_Internal;
                    // DeviceInfo has already been replaced by the file's object at this point, so
                    // even if internal authentication fails below, DeviceInfo holds the file's
                    // values while the connected flag stays false.
                    EduLibCommon.OutputLog("ConnectOnDeviceChange: OML_AuthChallengeV2Async", EduLibCommon.GetEnumName(authC));
                    // タイムアウト
                    if (authC == State_OML_AuthChallengeV2.REF_OMLE_TIMEDOUT) { return eUsbResultState_Connect.Timeout; }
                    // 認証エラー
                    else if (authC != State_OML_AuthChallengeV2.REF_OMLE_OK)
                    {
                        return eUsbResultState_Connect.Fail;
                    }
                    // The connection is marked here, after internal authentication succeeds. SD
                    // card results below can still return Timeout or Fail, but none of them resets
                    // this flag.
                    this.isConnected = true;

                    /// ･SDカードが装着装着されていたら
                    bool isSdcardAuthenticationRequest = false;
                    // The SD card branch runs only when the file reports a card installed;
                    // otherwise IsAuthenticatedSdcard keeps whatever value came from the file.
                    if (DeviceInfo.IsInstalledSdcard == true)
                    {
                        /// ･･認証の取得
                        State_OML_AuthChallengeV2 authCSdcard = mos.State_OML_AuthChallengeV2_Sdcard;
                        EduLibCommon.OutputLog("ConnectOnDeviceChange: OML_AuthChallengeV2Async", EduLibCommon.GetEnumName(authCSdcard));
                        // SDカード: コンテンツエリア保護状態
                        if (authCSdcard == State_OML_AuthChallengeV2.REF_OMLE_SDPROTECTED)
                        {
                            // For protected, format-error and forbidden cards the callback's
                            // return value is ignored and no early return happens; the connection
                            // still ends as Connected with the card unauthenticated.
                            callback(eUsbConnectionCallbackState.SdcardProtected);
                            /// 認証は後で行う
                        }
                        // SDカード: フォーマットエラー
                        if (authCSdcard == State_OML_AuthChallengeV2.REF_OMLE_SDFORMATERR)
                        {
                            callback(eUsbConnectionCallbackState.SdcardFormatError);
                            /// 認証は後で行う
                        }
                        // デバイスロック
                        if (authCSdcard == State_OML_AuthChallengeV2.REF_OMLE_FORBIDDEN)
                        {
                            callback(eUsbConnectionCallbackState.SdcardForbidden);
                            /// 認証は後で行う
                        }
                        // タイムアウト
                        if (authCSdcard == State_OML_AuthChallengeV2.REF_OMLE_TIMEDOUT) { return eUsbResultState_Connect.Timeout; }
                        // OML_E_AUTH_REG_CHECKSUM
                        if (authCSdcard == State_OML_AuthChallengeV2.OML_E_AUTH_REG_CHECKSUM) { return eUsbResultState_Connect.Fail; }
                        // 登録エラー
                        if (authCSdcard == State_OML_AuthChallengeV2.OML_E_AUTH_REGISTRATION) { return eUsbResultState_Connect.Fail; }
                        // 認証エラー
                        isSdcardAuthenticationRequest = (authCSdcard == State_OML_AuthChallengeV2.REF_OMLE_NOAUTHINFO);
                        // Only an OK status marks the card authenticated; for example SDPROTECTED
                        // notifies the callback, leaves this false, and the method later returns
                        // Connected.
                        DeviceInfo.IsAuthenticatedSdcard = authCSdcard == State_OML_AuthChallengeV2.REF_OMLE_OK;
                    }
                    // The && short-circuits, so the callback is asked about registration only when
                    // the card reported NOAUTHINFO; a callback returning false skips registration
                    // and leaves the card unauthenticated.
                    if (isSdcardAuthenticationRequest == true && callback(eUsbConnectionCallbackState.SdcardNoAuth))
                    {
                        /// ･･アカウントの登録
                        REF_AUTH_REG_T authRegisterInfo = new REF_AUTH_REG_T();

                        // Only a successful registration marks the card as authenticated; every
                        // other status ends the connection as a timeout or failure.
                        State_OML_Normal updAuth = mos.State_OML_UpdateAuthInfo;
                        // The registration outcome comes only from the file's
                        // State_OML_UpdateAuthInfo value.
                        EduLibCommon.OutputLog("ConnectOnDeviceChange: OML_UpdateAuthInfoAsync", EduLibCommon.GetEnumName(updAuth));
                        // タイムアウト
                        if (updAuth == State_OML_Normal.REF_OMLE_TIMEDOUT) { return eUsbResultState_Connect.Timeout; }
                        // 認証エラー
                        else if (updAuth == State_OML_Normal.OML_E_AUTH_REGISTRATION) { return eUsbResultState_Connect.Fail; }
                        else if (updAuth != State_OML_Normal.REF_OMLE_OK) { return eUsbResultState_Connect.Fail; }
                        DeviceInfo.IsAuthenticatedSdcard = true;
                    }
                    // Reached with the card installed and authenticated, installed but
                    // unauthenticated, or not installed at all.
                    return eUsbResultState_Connect.Connected;
                }
                catch (Exception exc)
                {
                    EduLibCommon.OutputLog("ConnectOnDeviceChange()", exc.Message);
                    EduLibCommon.OutputLog(exc.StackTrace);
                    // Any exception, such as an unreadable state file or a throwing callback,
                    // clears the connection and reports Fail instead of propagating.
                    this.isConnected = false;
                    return eUsbResultState_Connect.Fail;
                }
                finally
                {
                    /// <summary>
                    /// 接続処理の中止に対応
                    /// </summary>
                    this.isConnectProc = false;

                    // The finally block runs after every return above, so the final connection
                    // state is logged whatever the outcome.
                    EduLibCommon.OutputLog("ConnectOnDeviceChange: 接続状態(電子辞書)", this.isConnected.ToString());
                    EduLibCommon.OutputLog("ConnectOnDeviceChange: END");
                }
            }
        }

        /// <summary>
        /// USB切断
        /// </summary>
        /// <returns></returns>
        public async Task Disconnect()
        {
            try
            {
                // Disconnect never reads the state file, so it cannot fail through the file's
                // statuses.
                EduLibCommon.OutputLog("Disconnect: DISCONNECT");

                /// 切断イベント発生用ウェイト
                await Task.Delay(1).ConfigureAwait(false);

                EduLibCommon.OutputLog("Disconnect: VucLibCloseDevice");

                // Clearing the flag makes the content, storage and update operations return Fail
                // (or null for GetDir_ForDebug) until the next successful connect.
                isConnected = false;

                // Clears the in-progress connect marker if a disconnect arrives while it is still
                // set.
                if (this.isConnectProc)
                {
                    /// OMLの初期化(接続時)の再接続を停止する
                    this.isConnectProc = false;
                }

                // A fresh UsbDeviceInfo clears the previous device's values; the next successful
                // connect replaces it again from the state file.
                this.DeviceInfo = new UsbDeviceInfo();
            }
            catch (Exception exc)
            {
                EduLibCommon.OutputLog("Disconnect()", exc.Message);
                EduLibCommon.OutputLog(exc.StackTrace);
            }
        }

        /// <summary>
        /// 電子辞書の情報を取得する
        /// </summary>
        /// <returns></returns>
        public async Task<eUsbResultState_BasicInfo> GetBasicInfo()
        {
            // Combines the add-contents and storage-size queries into one result, stopping at the
            // first step that fails.
            EduLibCommon.OutputLog("GetBasicInfo Start");

            // This guard sits before the try, so the finally logging below does not run for an
            // unconnected device.
            if (!this.isConnected)
            {
                EduLibCommon.OutputLog("GetBasicInfo Device unconnected");
                return eUsbResultState_BasicInfo.Fail;
            }

            try
            {
                /// 追加コンテンツ情報を取得
                var ret1 = await GetAddContentsList().ConfigureAwait(false);
                // Only Fail and Timeout end the method early; Success falls through. A Fail is
                // mapped to a step-specific code so the caller can tell which query failed.
                switch (ret1)
                {
                    case eUsbResultState_Normal.Fail:
                        return eUsbResultState_BasicInfo.Fail_AddContents;
                    case eUsbResultState_Normal.Timeout:
                        return eUsbResultState_BasicInfo.Timeout;
                }

                /// ストレージサイズを取得
                var ret2 = await GetStorageSize().ConfigureAwait(false);
                // Storage sizes are fetched only after the add-contents list succeeds; e.g. a Fail
                // here returns Fail_StorageSize.
                switch (ret2)
                {
                    case eUsbResultState_Normal.Fail:
                        return eUsbResultState_BasicInfo.Fail_StorageSize;
                    case eUsbResultState_Normal.Timeout:
                        return eUsbResultState_BasicInfo.Timeout;
                }

                // Both queries succeeded, so DeviceInfo now holds the current contents list and
                // storage sizes.
                return eUsbResultState_BasicInfo.Success;
            }
            catch (Exception exc)
            {
                EduLibCommon.OutputLog("GetBasicInfo()", exc.Message);
                EduLibCommon.OutputLog(exc.StackTrace);
            }
            finally
            {
                // This finally runs after every return inside the try, including the early failure
                // returns, so the device fields are logged whatever the outcome.
                EduLibCommon.OutputLog("GetBasicInfo End", DeviceInfo.InternalModelName, DeviceInfo.DeviceId, DeviceInfo.FirmwareVersion);
                EduLibCommon.OutputLog("ContentsList", DeviceInfo.AddContents.ToString());
            }
            // Reached only when an exception was caught in the try block.
            return eUsbResultState_BasicInfo.Fail;
        }

        /// <summary>
        /// ストレージサイズを取得する
        /// </summary>
        /// <returns></returns>
        public async Task<eUsbResultState_Normal> GetStorageSize()
        {
            EduLibCommon.OutputLog("GetStorageSize Start");

            // Same guard as the other queries: an unconnected device returns Fail without touching
            // the state file.
            if (!this.isConnected)
            {
                EduLibCommon.OutputLog("GetStorageSize Device unconnected");
                return eUsbResultState_Normal.Fail;
            }

            try
            {
                // The file is read again here rather than reusing the connect snapshot, so sizes
                // reflect the file's current contents.
                var mockState = MockState.ReadStateFile();

                await Task.Delay(1).ConfigureAwait(false);
                {
                    // Internal storage sizes are always copied from the file; with the default
                    // file this gives 52,428,800 used and 104,857,600 unused.
                    DeviceInfo.InternalStorageUseSize = mockState.UsbDeviceInfo.InternalStorageUseSize;
                    DeviceInfo.InternalStorageUnuseSize = mockState.UsbDeviceInfo.InternalStorageUnuseSize;

                    // SD sizes are copied only for an authenticated card; otherwise DeviceInfo
                    // keeps its previous SD values.
                    if (DeviceInfo.IsAuthenticatedSdcard)
                    {
                        DeviceInfo.SdcardStorageUseSize = mockState.UsbDeviceInfo.SdcardStorageUseSize;
                        DeviceInfo.SdcardStorageUnuseSize = mockState.UsbDeviceInfo.SdcardStorageUnuseSize;
                    }

                    return eUsbResultState_Normal.Success;
                }
            }
            catch (Exception exc)
            {
                EduLibCommon.OutputLog("GetStorageSize()", exc.Message);
                EduLibCommon.OutputLog(exc.StackTrace);
            }
            // Reached only after a caught exception, for example when the file has no
            // UsbDeviceInfo and the property access throws.
            return eUsbResultState_Normal.Fail;
        }

        /// <summary>
        /// 追加コンテンツ情報を取得する
        /// </summary>
        /// <returns></returns>
        public async Task<eUsbResultState_Normal> GetAddContentsList()
        {
            EduLibCommon.OutputLog("GetAddContentsList Start");

            // Same guard as the other queries: an unconnected device returns Fail without touching
            // the state file.
            if (!this.isConnected)
            {
                EduLibCommon.OutputLog("GetAddContentsList Device unconnected");
                return eUsbResultState_Normal.Fail;
            }

            try
            {
                // The list is read from the current file, not from the connect-time snapshot.
                var mockState = MockState.ReadStateFile();

                await Task.Delay(1).ConfigureAwait(false);
                {
                    // The whole list reference is replaced with the file's list, not merged with
                    // the existing one.
                    DeviceInfo.AddContents = mockState.UsbDeviceInfo.AddContents;
                    return eUsbResultState_Normal.Success;
                }
            }
            catch (Exception exc)
            {
                EduLibCommon.OutputLog("GetAddContentsList()", exc.Message);
                EduLibCommon.OutputLog(exc.StackTrace);
            }
            return eUsbResultState_Normal.Fail;
        }

        /// <summary>
        /// コンテンツの消去
        /// </summary>
        /// <param name="isAll">全消去</param>
        /// <param name="funcNo">機能NO</param>
        /// <param name="subFuncNo">サブ機能NO</param>
        /// <returns></returns>
        public async Task<eUsbResultState_Normal> DeleteContents(bool isAll, string funcNo, string subFuncNo)
        {
            EduLibCommon.OutputLog("DeleteContents Start");

            // Same guard as the other operations: an unconnected device returns Fail without
            // touching the state file.
            if (!this.isConnected)
            {
                EduLibCommon.OutputLog("DeleteContents Device unconnected");
                return eUsbResultState_Normal.Fail;
            }

            try
            {
                var mockState = MockState.ReadStateFile();

                await Task.Delay(1).ConfigureAwait(false);
                {
                    // モック時には先にコンテンツを事前に登録する必要があるが、この登録部については発注側にお任せするものとし、ここでは行わない。
                    var ret = mockState.State_OML_Remove;
                    // The arguments isAll, funcNo and subFuncNo do not affect the result; only the
                    // file's State_OML_Remove decides Timeout, Fail or Success.
                    if (ret == State_OML_Normal.REF_OMLE_TIMEDOUT)
                    {
                        return eUsbResultState_Normal.Timeout;
                    }
                    else if (ret != State_OML_Normal.REF_OMLE_OK)
                    {
                        return eUsbResultState_Normal.Fail;
                    }

                    // Storage sizes are logged as they are; this method does not change them after
                    // a deletion.
                    EduLibCommon.OutputLog("DeleteContents End Sts", DeviceInfo.InternalStorageUnuseSize.ToString(), DeviceInfo.SdcardStorageUnuseSize.ToString());
                    return eUsbResultState_Normal.Success;
                }
            }
            catch (Exception exc)
            {
                EduLibCommon.OutputLog("DeleteContents()", exc.Message);
                EduLibCommon.OutputLog(exc.StackTrace);
            }
            return eUsbResultState_Normal.Fail;
        }

        /// <summary>
        /// 更新モード移行
        /// </summary>
        /// <returns></returns>
        public async Task<eUsbResultState_Update> LockDevice()
        {
            // Always waits one second and returns Success, with no connection check and no
            // state-file read.
            await Task.Delay(1000).ConfigureAwait(false);
            return eUsbResultState_Update.Success;
        }

        /// <summary>
        /// 更新モード解除
        /// </summary>
        /// <returns></returns>
        public async Task<eUsbResultState_Update> UnlockDevice()
        {
            // Like LockDevice, always waits one second and returns Success regardless of
            // connection state.
            await Task.Delay(1000).ConfigureAwait(false);
            return eUsbResultState_Update.Success;
        }

        /// <summary>
        /// コンテンツの更新
        /// </summary>
        /// <param name="updMode">更新モード</param>
        /// <param name="filePath">送信先ファイルパス</param>
        /// <param name="funcNum">追加コンテンツ情報の機能NO</param>
        /// <param name="funcName">追加コンテンツ情報の機能名</param>
        /// <param name="version">追加コンテンツ情報のバージョン(4byte)</param>
        /// <param name="storage_kbn"></param>
        /// <param name="progress"></param>
        /// <param name="fileSeq"></param>
        /// <param name="fileCount"></param>
        /// <param name="rndString"></param>
        /// <returns></returns>
        public async Task<eUsbResultState_Update> Update(EduLibConstant.eUpdSts updMode, string filePath, string funcNum, string funcName, string version, EduLibConstant.STORAGE_KBN? storage_kbn, IProgress<int> progress, int fileSeq, int fileCount, string rndString)
        {
            // Simulates transferring one file of a multi-file update; fileSeq and fileCount decide
            // which progress steps and delays are added at the start and end.
            EduLibCommon.OutputLog("Update Start : Mode", updMode.ToString());
            EduLibCommon.OutputLog("Update: fileSeq", fileSeq.ToString());
            EduLibCommon.OutputLog("Update: fileCount", fileCount.ToString());

            // Same guard as the other operations: an unconnected device returns Fail before any
            // progress is reported.
            if (!this.isConnected)
            {
                EduLibCommon.OutputLog("Update Device unconnected");
                return eUsbResultState_Update.Fail;
            }

            try
            {
                // When storage_kbn is not supplied, it is looked up by matching func_num in the
                // current add-contents list; with no match FirstOrDefault yields the element
                // type's default.
                if (!storage_kbn.HasValue)
                {
                    /// 呼び出し側でstorage_kbnを指定していない場合、付属コンテンツ情報から取得する(識別不能の場合は0(内蔵ストレージ))。
                    storage_kbn = DeviceInfo.AddContents.Where(content => content.func_num == funcNum).Select(content => content.storage_kbn).FirstOrDefault();
                }

                // The state file is read before the local file check, so a missing or broken state
                // file ends in Fail through the catch block.
                var mockState = MockState.ReadStateFile();

                /// ファイル情報の取得
                FileInfo fi = new FileInfo(filePath);
                // The local file must exist even though its contents are never read; a missing
                // file returns UpdateErr_FileAccess before any progress is reported.
                if (fi.Exists == false)
                {
                    EduLibCommon.OutputLog("Update-ERR File Not Exsit");
                    return eUsbResultState_Update.UpdateErr_FileAccess;
                }
                EduLibCommon.OutputLog("Update size", fi.Length.ToString(), filePath);

                // progress is used without a null check; a null reporter throws here and the
                // method returns Fail through the catch block.
                progress.Report(0);

                /// 1ファイル目のみ
                if (fileSeq <= 1)
                {
                    // Only the first file (fileSeq of 1 or less) gets the extra one-second start
                    // delay and the 10% step.
                    EduLibCommon.OutputLog("Update: コンテンツ転送開始");

                    /// 処理時間がかかるので1秒待機
                    await Task.Delay(1000).ConfigureAwait(false);
                    progress.Report(10);
                }

                // The send status is checked after the start step, so a failing status still
                // reports 0, and 10 on the first file, before returning Timeout or Fail.
                var send = mockState.State_OML_Send;
                if (send == State_OML_Normal.REF_OMLE_TIMEDOUT)
                {
                    return eUsbResultState_Update.Timeout;
                }
                else if (send != State_OML_Normal.REF_OMLE_OK)
                {
                    return eUsbResultState_Update.Fail;
                }

                // Each middle step waits one second; e.g. file 2 of 3 reports 0, 30, 60, 100 over
                // about two seconds.
                await Task.Delay(1000).ConfigureAwait(false);

                progress.Report(30);

                await Task.Delay(1000).ConfigureAwait(false);

                progress.Report(60);

                // The last file adds the 90% step and one more second; e.g. a single file (1 of 1)
                // reports 0, 10, 30, 60, 90, 100 over about four seconds.
                if (fileSeq >= fileCount)
                {
                    progress.Report(90);

                    await Task.Delay(1000).ConfigureAwait(false);

                    EduLibCommon.OutputLog("Update: コンテンツ転送終了");
                }

                // Every successful file ends at 100, whether or not it is the last one.
                progress.Report(100);

                return eUsbResultState_Update.Success;
            }
            catch (Exception exc)
            {
                EduLibCommon.OutputLog("Update()", exc.Message);
                EduLibCommon.OutputLog(exc.StackTrace);
            }
            finally
            {
                // Logged on every path, including early returns and exceptions.
                EduLibCommon.OutputLog("Update Transfer End");
            }
            // Reached only when an exception was caught in the try block.
            return eUsbResultState_Update.Fail;
        }

        /// <summary>
        /// ディレクトリ情報の取得
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public async Task<IEnumerable<string>> GetDir_ForDebug(string path)
        {
            EduLibCommon.OutputLog("GetDir_ForDebug Start");

            if (!this.isConnected)
            {
                EduLibCommon.OutputLog("GetDir_ForDebug Device unconnected");
                // An unconnected device returns null while a connected one returns an empty array,
                // so callers must handle both.
                return null;
            }


            try
            {
                await Task.Delay(1).ConfigureAwait(false);
                EduLibCommon.OutputLog("GetDir_ForDebug: ファイル一覧");
                EduLibCommon.OutputLog("GetDir_ForDebug End");
                // The path argument is ignored; the listing is always empty.
                return new string[0];
            }
            catch (Exception exc)
            {
                EduLibCommon.OutputLog("GetDir_ForDebug()", exc.Message);
                EduLibCommon.OutputLog(exc.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// コンテンツディレクトリを辿る (Debug)
        /// </summary>
        /// <returns></returns>
        public async Task TraceContentFolders_ForDebug()
        {
            // Only waits briefly and logs; it checks no connection state and reads no device data.
            await Task.Delay(1).ConfigureAwait(false);

            EduLibCommon.OutputLog("TraceContentFolders_ForDebug Start");
            EduLibCommon.OutputLog("TraceContentFolders_ForDebug End");
        }

        /// <summary>
        /// SDカード認証解除
        /// </summary>
        /// <returns></returns>
        public async Task<eUsbResultState_Normal> DeauthorizeSdCard()
        {
            // Always returns Success and does not change the connected flag or
            // DeviceInfo.IsAuthenticatedSdcard.
            await Task.Delay(1).ConfigureAwait(false);

            EduLibCommon.OutputLog("DeauthorizeSdCard Start");
            EduLibCommon.OutputLog("DeauthorizeSdCard End");
            return eUsbResultState_Normal.Success;
        }
        #endregion

        #region Mockな送受信のためのヘルパー

        Random random = new Random();

        #endregion

        #region 排他ロック用

        /// <summary>
        /// Shared by all instances because it is static; ConnectOnDeviceChange is the only method
        /// that awaits it.
        /// </summary>
        private static AsyncLock _asyncLock = new AsyncLock();

        #endregion

        /// <summary>
        /// Shape of the JSON state file: each status property is compared against OK, TIMEDOUT and
        /// specific error values by the connect, delete and update paths, and UsbDeviceInfo
        /// supplies the device data.
        /// </summary>
        public class MockState
        {
            /// <summary>
            /// The file sits in the application's base directory; the attribute marks this static
            /// path so it is not treated as file data.
            /// </summary>
            [IgnoreDataMember] static readonly string mockFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mock.txt");
            public static MockState ReadStateFile()
            {
                // A missing file is created with every status set to OK, so a first run connects
                // successfully with an installed, authenticated SD card. Enum values are written
                // as integers through the casts.
                if (!File.Exists(mockFilePath)) {
                    File.WriteAllText(mockFilePath, $@"
                    {{
                        ""isConnectedToOSLayer"" :                  true,
                        ""State_OML_Init"" :                       {(int)State_OML_Init.REF_OMLE_OK},
                        ""State_OML_Connect"" :                    {(int)State_OML_Connect.REF_OMLE_OK},
                        ""State_OML_AuthChallengeV2_Internal"" :    {(int)State_OML_AuthChallengeV2.REF_OMLE_OK},
                        ""State_OML_AuthChallengeV2_Sdcard"" :      {(int)State_OML_AuthChallengeV2.REF_OMLE_OK},
                        ""State_OML_Remove"" :                     {(int)State_OML_Normal.REF_OMLE_OK},
                        ""State_OML_Send"" :                        {(int)State_OML_Normal.REF_OMLE_OK},
                        ""State_OML_UpdateAuthInfo"" :              {(int)State_OML_Normal.REF_OMLE_OK},
                        ""UsbDeviceInfo"" : 
                        {{
                            ""DeviceId"" :                      ""12:34:56:78:90:12:34:56:78:90:12:34:12:34:56:78:90:12:34:56:78:90:12:34"",
                            ""FirmwareVersion"" :               ""1.00"",
                            ""InternalModelName"" :             ""DY300"",
                            ""InternalClusterSize"" :           {1024 * 64},
                            ""SdcardClusterSize"" :             {1024 * 8},
                            ""InternalStorageUnuseSize"" :      {1024 * 1024 * 100},
                            ""InternalStorageUseSize"" :        {1024 * 1024 * 50},
                            ""SdcardStorageUnuseSize"" :        {1024 * 1024 * 200},
                            ""SdcardStorageUseSize"" :          {1024 * 1024 * 150},
                            ""IsInstalledSdcard"" :             true,
                            ""IsAuthenticatedSdcard"" :         true,
                            ""AddContents"" : 
                            [
                                {{ ""FuncNum"" : ""XX123"", ""Version"" : ""123"", ""storage_kbn"" : 0 }}
                            ]
                        }}
                    }}");
                }
                // The file is read and deserialized on every call; read or parse errors propagate
                // to the caller's catch block.
                return JsonUtility.Deserialize<MockState>(File.ReadAllText(mockFilePath));
            }
            /// <summary>
            /// Read by ConnectOnDeviceChange to decide whether the device is present at all, before
            /// any other status is checked.
            /// </summary>
            public bool isConnectedToOSLayer { get; set; }
            public State_OML_Init State_OML_Init { get; set; }
            public State_OML_Connect State_OML_Connect { get; set; }
            public State_OML_AuthChallengeV2 State_OML_AuthChallengeV2_Internal { get; set; }
            public State_OML_AuthChallengeV2 State_OML_AuthChallengeV2_Sdcard { get; set; }
            /// <summary>
            /// Consulted only when the SD card reports NOAUTHINFO and the callback agrees to
            /// registration.
            /// </summary>
            public State_OML_Normal State_OML_UpdateAuthInfo { get; set; }
            /// <summary>
            /// Becomes DeviceInfo on connect and later supplies storage sizes and the add-contents
            /// list.
            /// </summary>
            public UsbDeviceInfo UsbDeviceInfo { get; set; }
            /// <summary>
            /// Alone decides the DeleteContents result.
            /// </summary>
            public State_OML_Normal State_OML_Remove { get; set; }
            /// <summary>
            /// Alone decides whether Update reports Timeout, Fail or continues the simulated
            /// transfer.
            /// </summary>
            public State_OML_Normal State_OML_Send { get; set; }
        }
    }
}
