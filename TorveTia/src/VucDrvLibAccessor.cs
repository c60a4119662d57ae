/*
 * Wraps the native VucDrvLib USB driver library to find one device, open it, exchange framed
 * command packets with it and push content files to it. A connect call initializes the library,
 * enumerates devices through a native callback that fills a name list, opens the first name and
 * starts a long-running read loop; the connection counts as made only when that loop sees the
 * device's boot status. Each request sets a status field in the shared VucDeviceInfo to ProcStart,
 * sends a header or header-plus-data packet, then polls that field while the read loop, on its own
 * thread, writes the reply into it. Every request returns -1 while isConnected is false, so a
 * successful connect must come first.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace TorveTia
{
    /// <summary>
    /// VucDrvLibAccessor
    /// </summary>
    public class VucDrvLibAccessor
    {
        //**************************************************************************************************
        #region フィールド

        /// <summary>
        /// デバイス名
        /// </summary>
        private string currentDeviceName = string.Empty;

        /// <summary>
        /// ハンドル
        /// </summary>
        private IntPtr handle;

        /// <summary>
        /// デバイスのリスト
        /// </summary>
        private List<string> deviceNameList = new List<string>();

        /// <summary>
        /// 読み込みタスク
        /// </summary>
        private Task readTask;

        /// <summary>
        /// 接続成功フラグ
        /// </summary>
        private bool isConnected;

        /// <summary>
        /// 接続処理中フラグ
        /// </summary>
        private bool isConnectProc;

        /// <summary>
        /// デバイス情報
        /// </summary> 
        private VucDeviceInfo deviceInfo;

        /// <summary>
        /// 接続開始時間
        /// </summary> 
        private DateTime connectStartTime;

        /// <summary>
        /// 進捗状態取得デリゲート
        /// </summary>
        private GetProgressDelegate progressDelegate;

        /// <summary>
        /// vculibの初期化が完了したどうか
        /// </summary>
        private bool isVuclibInit = true;

        /// <summary>
        /// 通知コールバック（ネイティブ側が後から呼ぶので、回収されないように保持する）
        /// </summary>
        private CallbackDef notifyCallback;

        #endregion フィールド
        //**************************************************************************************************
        #region 定義

        /// <summary>
        /// 通知コールバック
        /// </summary>
        public delegate void CallbackDef(uint message, [MarshalAs(UnmanagedType.LPWStr)] string deviceName);

        // VUCデバイス情報
        public class VucDeviceInfo
        {
            /// <summary>
            /// The procSts_ fields are the handshake between request methods and the read loop: a
            /// request writes ProcStart and polls, the read thread overwrites it with the outcome,
            /// and a request still seeing ProcStart after its wait sets ProcFail.
            /// </summary>
            public eVucProcStatus procSts_ContentsUpdate { get; set; }       // 機器コンテンツファイル書込処理ステータス
            public eVucProcStatus procSts_ContentsDelete { get; set; }      // 機器コンテンツファイル削除処理ステータス
            public eVucProcStatus procSts_MacAddress { get; set; }           // 機器Addr取得処理ステータス
            public eVucProcStatus procSts_FirmwareVersion { get; set; }      // 機器Ver取得処理ステータス
            public eVucProcStatus procSts_ProductModelName { get; set; }     // 機器品番取得処理ステータス
            public eVucProcStatus procSts_AddContents { get; set; }          // 機器追加コンテンツ＆管理ID取得処理ステータス
            public eVucProcStatus procSts_StorageSize { get; set; }          // 機器Storageサイズ取得処理ステータス
            /// <summary>
            /// The value fields hold the last reply parsed by ReadData; a new VucDeviceInfo is
            /// created on every connect and disconnect, which resets them.
            /// </summary>
            public string MacAddress { get; set; }                       // 機器MACアドレス
            public string FirmwareVersion { get; set; }                  // 機器バージョン
            public string ProductModelName { get; set; }                 // 機器品番
            public string AddContents { get; set; }                      // 機器追加コンテンツ
            public UInt64 StorageUseSize { get; set; }                    // 機器ストレージ使用サイズ
            /// <summary>
            /// LpUpdate compares a file's length against this value before an UPD_EXTN write; it is
            /// 0 until a storage reply with at least 8 payload bytes arrives.
            /// </summary>
            public UInt64 StorageUnuseSize { get; set; }                  // 機器ストレージ未使用サイズ→使用可能サイズ
            /// <summary>
            /// Set by ReadData from the native device status before its read loop starts;
            /// LpFileTransfer subtracts the header size from it to get the payload per packet. A
            /// fresh instance holds 0 until then.
            /// </summary>
            public uint BulkInMaxPacketSize { get; set; }                 // 機器送信データサイズ
            /// <summary>
            /// Only LpGetProductNo writes this: false while its request is out, true once a reply
            /// changed the status, and left false if the request timed out or failed to send.
            /// </summary>
            public bool isResponse_ProductModelName { get; set; }        // 品番返信フラグ

            /// <summary>
            ///    コンストラクタ
            /// </summary>
            public VucDeviceInfo()
            {
                // Every status starts idle, so a status read before any request shows ProcIdle
                // rather than an outcome from an earlier connection.
                procSts_ContentsUpdate = eVucProcStatus.ProcIdle;
                procSts_ContentsDelete = eVucProcStatus.ProcIdle;
                procSts_MacAddress = eVucProcStatus.ProcIdle;
                procSts_FirmwareVersion = eVucProcStatus.ProcIdle;
                procSts_ProductModelName = eVucProcStatus.ProcIdle;
                procSts_AddContents = eVucProcStatus.ProcIdle;
                procSts_StorageSize = eVucProcStatus.ProcIdle;
                isResponse_ProductModelName = false;
                // Strings start empty rather than null, which lets LpGetBasicInfo call Equals on
                // FirmwareVersion and the log calls call ToString on these values without null
                // checks.
                MacAddress = "";
                FirmwareVersion = "";
                ProductModelName = "";
                AddContents = "";
                StorageUseSize = 0;
                StorageUnuseSize = 0;
            }
        };

        /// <summary>
        /// eVucDeviceStatus
        /// </summary>
        enum eVucDeviceStatus
        {
            Idel = 0,
            WaiteForStart,
            PrepareUpdate,
            Updating,
            UpdateSuccess,
            UpdateFail
        };

        /// <summary>
        /// 内部ステータス
        /// </summary>
        public enum eVucProcStatus
        {
            /// <summary>
            /// ProcIdle through ProcFail serve every request; the ProcUpdate values belong to the
            /// content write flow, which moves ProcStart, ProcUpdateStart, ProcUpdateVerify, then
            /// ProcSuccess, with the error and cancel values as end states set by LpUpdate,
            /// LpFileTransfer or the read loop.
            /// </summary>
            ProcIdle = 0,                              // 待機
            ProcStart,                                 // 処理開始
            ProcSuccess,                               // 処理成功
            ProcFail,                                  // 処理失敗
            /// <summary>
            /// Set by the read loop when the device sends CMD_TRANS_FILE with option 0x01;
            /// LpUpdateWaitTransfer waits for exactly this value before any file data is sent.
            /// </summary>
            ProcUpdateStart,                           // 書込開始
            ProcUpdateVerify,                          // ベリファイ実行中
            ProcUpdateCancel,                          // 処理キャンセル
            /// <summary>
            /// LpUpdate's finally block keeps these error values and only collapses in-progress
            /// values to ProcFail, so after a failed write a caller can read the cause through
            /// GetDeviceInfo.
            /// </summary>
            ProcUpdateErr_BLT,                         // コンテンツファイルBLTエラー
            ProcUpdateErr_GetStorageSize,              // コンテンツファイルストレージ容量通信エラー
            ProcUpdateErr_StorageCapacity,             // コンテンツファイルストレージ容量エラー
            ProcUpdateErr_FileAccess,                  // コンテンツファイルアクセスエラー
            ProcUpdateErr_DataSend                     // データ送信エラー
        }

        //*****************************  必要APIのみ
        // VucLibInitialize
        [DllImport("VucDrvLib.dll", EntryPoint = "VucLibInitialize")]
        public static extern int VucLibInitialize();

        // VucLibFinalize
        [DllImport("VucDrvLib.dll", EntryPoint = "VucLibFinalize")]
        public static extern int VucLibFinalize();

        // VucLibEnumrateDevice
        [DllImport("VucDrvLib.dll", EntryPoint = "VucLibEnumrateDevice")]
        public static extern int VucLibEnumrateDevice(IntPtr callback, uint reserve);

        // VucLibGetHandleFromDeviceName
        [DllImport("VucDrvLib.dll", EntryPoint = "VucLibGetHandleFromDeviceName")]
        public static extern IntPtr VucLibGetHandleFromDeviceName(
            [MarshalAs(UnmanagedType.LPWStr)] string deviceName
        );

        // VucLibOpenDevice
        [DllImport("VucDrvLib.dll", EntryPoint = "VucLibOpenDevice")]
        public static extern IntPtr VucLibOpenDevice(
            [MarshalAs(UnmanagedType.LPWStr)] string deviceName,
            uint reset
        );

        // VucLibCloseDevice
        [DllImport("VucDrvLib.dll", EntryPoint = "VucLibCloseDevice")]
        public static extern int VucLibCloseDevice(IntPtr handle);

        // VucLibReadData
        [DllImport("VucDrvLib.dll", EntryPoint = "VucLibReadData")]
        private static extern int VucLibReadData(
            IntPtr handle,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
            byte[] buffer,
            uint bufferLength,
            out uint lengthTransfered
        );

        // VucLibWriteData
        [DllImport("VucDrvLib.dll", EntryPoint = "VucLibWriteData")]
        private static extern int VucLibWriteData(
            IntPtr handle,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
            byte[] buffer,
            uint bufferLength,
            ref uint lengthTransfered,
            uint addZip
        );

        // VucLibGetDeviceStatus
        [DllImport("VucDrvLib.dll", EntryPoint = "VucLibGetDeviceStatus")]
        public static extern int VucLibGetDeviceStatus(IntPtr handle, out VucDeviceStatus deviceStatus);

        #endregion 定義
        //**************************************************************************************************
        #region Contents Library メソッド

        /// <summary>
        /// デバイス情報取得関数
        /// </summary>
        /// <returns>デバイス情報</returns>
        public VucDeviceInfo GetDeviceInfo()
        {
            // Returns the live shared object, so its fields can change under the caller while the
            // read thread runs; after a reconnect or disconnect a new instance replaces it and a
            // reference taken earlier stops updating.
            return deviceInfo;
        }

        /// <summary>
        /// デバイスチェック
        /// </summary>
        /// <returns>
        /// 0: 失敗
        /// 1: 既に接続済み
        /// 2: 新規接続確立
        /// </returns>
        public int LpConnectOnDeviceChange()
        {
            // A connect that began under one second ago is treated as still running: the call
            // returns ALRADY_CONNECTED at once without touching the device. After one second the
            // busy flag no longer blocks, so a stuck attempt cannot hold off later calls for good.
            if (isConnectProc)
            {
                // 現在接続処理中（前の接続処理が終わるまで）
                if ((DateTime.Now - connectStartTime).TotalSeconds < 1.0)
                {
                    EduLibCommon.OutputLog("★ LpConnectOnDeviceChange BUSY-RETURN ★");
                    return (int)EduLibConstant.eConnectDeviceChangeStatus.ALRADY_CONNECTED;
                }
            }

            // Stays -1 if Init fails; otherwise it becomes ConnectCheck's result, which is an
            // eConnectDeviceChangeStatus value or -1.
            int ret = -1;

            // The work runs on a pool thread while this thread blocks on Wait, so the awaits
            // inside ConnectCheck resume on pool threads and never need the blocked caller's
            // context. The call can take about four seconds: up to one second of enumeration
            // polling plus up to three of boot waiting.
            Task.Run(() =>
            {
                ret = Init();
                if (ret == 0)
                {
                    Task<int> whenAllTask = ConnectCheck();
                    // Reading Result blocks this pool thread until the async check finishes;
                    // ConnectCheck catches its own exceptions, so a number always comes back.
                    ret = whenAllTask.Result;
                }
            }).Wait();

            return ret;
        }

        /// <summary>
        /// 初期化処理
        /// </summary>
        /// <returns></returns>
        private int Init()
        {
            try
            {
                // Marking the attempt busy starts the one-second window checked by
                // LpConnectOnDeviceChange; ConnectCheck restarts the clock again after
                // enumeration.
                isConnectProc = true;
                connectStartTime = DateTime.Now;

                // isVuclibInit starts true, so the first attempt skips initialization;
                // LpDisconnect clears it, so each attempt after a disconnect or Exit calls
                // VucLibInitialize again.
                if (!isVuclibInit)
                {
                    EduLibCommon.OutputLog("Init VucLibInitialize");
                    if (VucLibInitialize() < 0)
                    {
                        EduLibCommon.OutputLog("Init VucLibInitialize error");
                        return -1;
                    }

                    isVuclibInit = true;
                }

                // Cleared before enumeration because the native callback only appends; names left
                // over from an earlier attempt would make GetDeviceList and ConnectCheck see
                // devices that were not reported this time.
                deviceNameList.Clear();


                // The delegate is stored in the field before its pointer goes to native code,
                // which then calls NotifyCallback with a DeviceEnum message per device.
                // GetDeviceList polls the list afterwards rather than treating it as complete when
                // this call returns.
                notifyCallback = new CallbackDef(NotifyCallback);
                int ret = VucLibEnumrateDevice(Marshal.GetFunctionPointerForDelegate(notifyCallback), 0);
                // A negative result ends the attempt and clears the busy flag; any other result is
                // returned as is, and LpConnectOnDeviceChange goes on to ConnectCheck only when it
                // is exactly 0.
                if (ret < 0)
                {
                    isConnectProc = false;
                }
                return ret;
            }
            catch(Exception ex)
            {
                // An exception also clears the busy flag, so the next call is not held off by the
                // one-second window.
                EduLibCommon.OutputLog("Init()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
                isConnectProc = false;
            }

            return -1;
        }

        /// <summary>
        /// 接続確認
        /// </summary>
        private async Task<int> ConnectCheck()
        {
            int ret;

            try
            {
                // Restarting the clock here measures the three-second boot-wait budget from after
                // Init's enumeration, not from its start.
                isConnectProc = true;
                connectStartTime = DateTime.Now;

                // デバイスリスト取得
                await GetDeviceList();

                // check
                if (deviceNameList.Count == 0)
                {
                    // With no device listed, an open connection is torn down through LpDisconnect,
                    // which also clears isVuclibInit so the next attempt reinitializes the
                    // library.
                    EduLibCommon.OutputLog("ConnectCheck: NO-DEVICE");
                    if (isConnected)
                    {
                        LpDisconnect();
                        EduLibCommon.OutputLog("ConnectCheck: Conneted device dispose");
                    }
                    isConnectProc = false;
                    return (int)EduLibConstant.eConnectDeviceChangeStatus.DISCONNECT;
                }
                else if (isConnected && deviceNameList.Contains(currentDeviceName))
                {
                    // The current device is still listed and connected, so nothing is reopened and
                    // the running read loop is kept.
                    EduLibCommon.OutputLog("ConnectCheck: ALREADY OPEN", currentDeviceName);
                    return (int)EduLibConstant.eConnectDeviceChangeStatus.ALRADY_CONNECTED;
                }

                // 接続操作
                IntPtr retHandle = VucLibOpenDevice(deviceNameList[0], 1);
                // Opening always targets the first listed name, with reset 1; when several devices
                // are enumerated the first one reported wins. The old handle is closed before the
                // field is overwritten, since the field is the only place it is kept.
                if (retHandle != IntPtr.Zero)
                {
                    // 前回のハンドルに
                    if (handle != IntPtr.Zero)
                    {
                        VucLibCloseDevice(handle);
                    }
                    handle = retHandle;
                }
                else if (isConnectProc && handle != IntPtr.Zero)
                {
                    // Open failed but an earlier handle exists, so the code goes on with that
                    // handle and sets up a new read loop on it instead of failing.
                    EduLibCommon.OutputLog("ConnectCheck: device already open?", retHandle.ToString(), handle.ToString());
                }
                else
                {
                    // Open failed with no handle at all: the attempt ends with -1 and the busy
                    // flag is cleared.
                    EduLibCommon.OutputLog("ConnectCheck: device open error", retHandle.ToString(), handle.ToString());
                    isConnectProc = false;
                    return -1;
                }

                // From here this name is the current device; the ALRADY_CONNECTED check compares
                // later enumerations against it.
                currentDeviceName = deviceNameList[0];

                EduLibCommon.OutputLog("ConnectCheck: DEVICE OPEN", handle.ToString(), currentDeviceName);

                // Status and reply fields start fresh for the new connection, and isConnected goes
                // false so the wait below succeeds only on a boot notice seen by this read loop.
                deviceInfo = new VucDeviceInfo();
                isConnected = false;

                // Device data read
                readTask = Task.Factory.StartNew(() => ReadData(handle), TaskCreationOptions.LongRunning);

                EduLibCommon.OutputLog("ConnectCheck: RUN READ TASK", currentDeviceName);

                // The boot wait runs only if under three seconds passed since the clock restart;
                // it polls 60 times at 50 ms, about three seconds, and returns CONNECTED as soon
                // as ReadData sets isConnected on UTS_CMDCTRL_BOOT.
                TimeSpan diff = DateTime.Now - connectStartTime;
                if (diff.TotalSeconds < 3.0)
                {
                    for (int i = 0; i < 60; i++)
                    {
                        if (isConnected)
                        {
                            isConnectProc = false;
                            return (int)EduLibConstant.eConnectDeviceChangeStatus.CONNECTED;
                        }
                        await Task.Delay(50);
                    }
                }

                // No boot notice arrived in time, so the attempt returns -1; with isConnectProc
                // now false, a boot notice arriving later is only logged by the read loop.
                isConnectProc = false;

                ret = -1;
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("ConnectCheck()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
                isConnectProc = false;
                ret = -1;
            }

            return ret;
        }

        /// <summary>
        /// デバイスのリストを取得
        /// </summary>
        private async Task<int> GetDeviceList()
        {
            // Waits for the callback-filled list to settle: it polls every 20 ms, up to 50 times
            // (about one second), and stops once two consecutive polls see the same non-zero
            // count. Counts 0, 1, 1 stop on the third poll, as do counts 1, 2, 2.
            int ret = -1;

            try
            {
                int lastCount = 0;
                for (int i = 0; i < 50; i++)
                {
                    if (deviceNameList.Count > 0)
                    {
                        if (lastCount > 0 && lastCount == deviceNameList.Count)
                        {
                            // 前回模値と変わらないなら終了
                            break;
                        }
                        lastCount = deviceNameList.Count;
                    }
                    await Task.Delay(20);
                }
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("GetDeviceList()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }

            // Returns 0 when any device was seen and -1 otherwise; ConnectCheck does not use this
            // value and checks the list count itself.
            if (deviceNameList.Count > 0)
            {
                ret = 0;
            }

            return ret;
        }

        /// <summary>
        /// 通知
        /// </summary>
        /// <param name="message"></param>
        /// <param name="deviceName"></param>
        public void NotifyCallback(uint message, string deviceName)
        {
            try
            {
                // Called from native code with the message and device name; the try/catch keeps an
                // exception from propagating back into the native caller.
                EduLibCommon.OutputLog("NotifyCallback", message.ToString(), deviceName);

                switch ((VucNoify)message)
                {
                    // Only enumeration messages change state, adding each name once to the list
                    // that GetDeviceList polls.
                    case VucNoify.DeviceEnum:
                        if (!deviceNameList.Contains(deviceName))
                        {
                            // 同じデバイスが後から追加されることがあるのを想定して重複チェック
                            deviceNameList.Add(deviceName);
                        }
                        break;

                    // Removal and arrival notices are logged above but change nothing here; a
                    // device change takes effect only when a caller runs LpConnectOnDeviceChange.
                    case VucNoify.DeviceRemove:
                        break;

                    case VucNoify.DeviceArrival:
                        break;
                }
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("NotifyCallback()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
        }

        /// <summary>
        /// 切断
        /// </summary>
        public void LpDisconnect()
        {
            try
            {
                // Works when nothing is open: a zero handle skips the native close, and every
                // field is reset regardless.
                EduLibCommon.OutputLog("LpDisconnect: DISCONNECT");

                // デバイスのハンドル開放
                if (handle != IntPtr.Zero)
                {
                    VucLibCloseDevice(handle);

                    EduLibCommon.OutputLog("LpDisconnect: VucLibCloseDevice", handle.ToString());
                }

                // After this each request method returns -1 at its isConnected check until a new
                // connect succeeds.
                handle = IntPtr.Zero;
                currentDeviceName = "";
                isConnected = false;
                
                if (isConnectProc)
                {
                    isConnectProc = false;
                }

                // A new empty VucDeviceInfo replaces the old one, so references obtained earlier
                // through GetDeviceInfo keep their last values.
                deviceInfo = new VucDeviceInfo();

                // Makes Init call VucLibInitialize on the next connect attempt.
                isVuclibInit = false;
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("LpDisconnect()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
        }

        /// <summary>
        /// デバイス接続確認
        /// </summary>
        /// <returns>true:接続中</returns>
        public bool LpDeviceConnectCheck()
        {
            // Reports the flag the read loop set on the last boot notice during a connect; the
            // device is not queried here.
            return isConnected;
        }

        /// <summary>
        /// 基本情報を取得する
        /// </summary>
        /// <returns></returns>
        public async Task<int> LpGetBasicInfo()
        {
            int ret = -1;

            EduLibCommon.OutputLog("LpGetBasicInfo Start");

            // Each request below also checks isConnected, but checking here skips the whole
            // sequence at once; in that case the finally block below does not run.
            if (!isConnected)
            {
                EduLibCommon.OutputLog("LpGetBasicInfo Device unconnected");
                return ret;
            }

            try
            {
                // プロダクト
                int ret_p = await LpGetProductNo();
                // Mac
                int ret_m = await LpGetMacAddress();
                // FWバージョン
                int ret_v = await LpGetFwVersion();
                // 追加コンテンツ
                int ret_u = await LpGetAddContentsList();

                // The four requests run one after another, each waiting up to about one second; a
                // failure does not stop the later ones, and the result is 0 only when all four
                // return 0.
                if (ret_p == 0 && ret_m == 0 && ret_v == 0 && ret_u == 0)
                {
                    ret = 0;
                }
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("LpGetBasicInfo()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
            finally
            {
                // Runs after the try on every path past the connection check, including
                // exceptions: a device that gave no version is reported as "1.00", so
                // FirmwareVersion is never empty after this method.
                if (deviceInfo.FirmwareVersion.Equals(""))
                {
                    deviceInfo.FirmwareVersion = "1.00";
                }
            }

            EduLibCommon.OutputLog("LpGetBasicInfo End", deviceInfo.ProductModelName, deviceInfo.MacAddress, deviceInfo.FirmwareVersion, ret.ToString());
            EduLibCommon.OutputLog("ContentsList", deviceInfo.AddContents);

            return ret;
        }

        /// <summary>
        /// プロダクト番号を取得する
        /// </summary>
        /// <returns></returns>
        public async Task<int> LpGetProductNo()
        {
            int ret = -1;

            EduLibCommon.OutputLog("LpGetProductNo Start");

            if (!isConnected)
            {
                EduLibCommon.OutputLog("LpGetProductNo Device unconnected");
                return ret;
            }

            try
            {
                // Status goes to ProcStart before the command is sent, so a quick reply written by
                // the read loop is not overwritten afterwards.
                deviceInfo.procSts_ProductModelName = eVucProcStatus.ProcStart;
                deviceInfo.isResponse_ProductModelName = false;

                // SendHdr returns the native write result; only a negative value counts as a send
                // failure, and then no wait happens and ret stays negative.
                ret = SendHdr(EduLibConstant.CMD_PRODUCT_NO, 0);
                if (ret >= 0)
                {
                    ret = -1;
                    // Polls 50 times at 20 ms, about one second. Any status other than ProcStart
                    // ends the wait, and only ProcSuccess gives 0, so a reply with a non-normal
                    // option, which the read loop marks ProcFail, gives -1.
                    for (int i = 0; i < 50; i++)
                    {
                        if (deviceInfo.procSts_ProductModelName == eVucProcStatus.ProcStart)
                        {
                            await Task.Delay(20);
                        }
                        else
                        {
                            ret = (deviceInfo.procSts_ProductModelName == eVucProcStatus.ProcSuccess) ? 0 : -1;
                            break;
                        }
                    }
                }

                EduLibCommon.OutputLog("LpGetProductNo End", deviceInfo.ProductModelName.ToString(), ret.ToString());
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("LpGetProductNo()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
            finally
            {
                // A status still at ProcStart means no reply came in time or the send failed, and
                // it becomes ProcFail; isResponse_ProductModelName turns true only when a reply
                // did change the status.
                if (deviceInfo.procSts_ProductModelName == eVucProcStatus.ProcStart)
                {
                    deviceInfo.procSts_ProductModelName = eVucProcStatus.ProcFail;
                }
                else
                {
                    deviceInfo.isResponse_ProductModelName = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// MacAddress取得
        /// </summary>
        /// <returns></returns>
        public async Task<int> LpGetMacAddress()
        {
            int ret = -1;

            EduLibCommon.OutputLog("LpGetMacAddress Start");

            if (!isConnected)
            {
                EduLibCommon.OutputLog("LpGetMacAddress Device unconnected");
                return ret;
            }

            try
            {
                // Same handshake as LpGetProductNo. The read loop marks any MAC reply a success,
                // even one with no payload, in which case MacAddress stays empty.
                deviceInfo.procSts_MacAddress = eVucProcStatus.ProcStart;

                ret = SendHdr(EduLibConstant.CMD_GET_MAC_ADDRESS, 0);
                if (ret >= 0)
                {
                    ret = -1;
                    for (int i = 0; i < 50; i++)
                    {
                        if (deviceInfo.procSts_MacAddress == eVucProcStatus.ProcStart)
                        {
                            await Task.Delay(20);
                        }
                        else
                        {
                            ret = (deviceInfo.procSts_MacAddress == eVucProcStatus.ProcSuccess) ? 0 : -1;
                            break;
                        }
                    }
                }

                EduLibCommon.OutputLog("LpGetMacAddress End", deviceInfo.MacAddress.ToString(), ret.ToString());
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("LpGetMacAddress()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
            finally
            {
                // A missing reply turns ProcStart into ProcFail, so a later status read does not
                // show a request still pending.
                if (deviceInfo.procSts_MacAddress == eVucProcStatus.ProcStart)
                {
                    deviceInfo.procSts_MacAddress = eVucProcStatus.ProcFail;
                }
            }

            return ret;
        }


        /// <summary>
        /// ファームウェアバージョン取得
        /// </summary>
        /// <returns></returns>
        public async Task<int> LpGetFwVersion()
        {
            int ret = -1;

            EduLibCommon.OutputLog("LpGetFwVersion Start");

            if (!isConnected)
            {
                EduLibCommon.OutputLog("LpGetFwVersion Device unconnected");
                return ret;
            }

            try
            {
                // Same handshake; the read loop sets ProcSuccess only when a normal reply carries
                // payload bytes, so a normal but empty reply leaves ProcStart, the wait runs its
                // full second and the finally block records ProcFail.
                deviceInfo.procSts_FirmwareVersion = eVucProcStatus.ProcStart;

                ret = SendHdr(EduLibConstant.CMD_PRODUCT_VER, 0);
                if (ret >= 0)
                {
                    ret = -1;
                    for (int i = 0; i < 50; i++)
                    {
                        if (deviceInfo.procSts_FirmwareVersion == eVucProcStatus.ProcStart)
                        {
                            await Task.Delay(20);
                        }
                        else
                        {
                            ret = (deviceInfo.procSts_FirmwareVersion == eVucProcStatus.ProcSuccess) ? 0 : -1;
                            break;
                        }
                    }
                }
                EduLibCommon.OutputLog("LpGetFwVersion End", deviceInfo.FirmwareVersion.ToString(), ret.ToString());
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("LpGetFwVersion()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
            finally
            {
                if (deviceInfo.procSts_FirmwareVersion == eVucProcStatus.ProcStart)
                {
                    deviceInfo.procSts_FirmwareVersion = eVucProcStatus.ProcFail;
                }
            }
            return ret;
        }

        /// <summary>
        /// ストレージサイズ取得
        /// </summary>
        /// <returns></returns>
        public async Task<int> LpGetStorageSize()
        {
            int ret = -1;

            EduLibCommon.OutputLog("LpGetStorageSize Start");

            if (!isConnected)
            {
                EduLibCommon.OutputLog("LpGetStorageSize Device unconnected");
                return ret;
            }

            try
            {
                // Same handshake; LpUpdate also calls this to learn the free space before an
                // UPD_EXTN write.
                deviceInfo.procSts_StorageSize = eVucProcStatus.ProcStart;

                ret = SendHdr(EduLibConstant.CMD_STO_INFO, 0);
                if (ret >= 0)
                {
                    ret = -1;
                    for (int i = 0; i < 50; i++)
                    {
                        if (deviceInfo.procSts_StorageSize == eVucProcStatus.ProcStart)
                        {
                            await Task.Delay(20);
                        }
                        else
                        {
                            ret = (deviceInfo.procSts_StorageSize == eVucProcStatus.ProcSuccess) ? 0 : -1;
                            break;
                        }
                    }
                }

                // On success StorageUnuseSize and StorageUseSize hold the reply; a reply too short
                // for either value leaves it at 0.
                EduLibCommon.OutputLog("LpGetStorageSize End", deviceInfo.StorageUseSize.ToString(), deviceInfo.StorageUnuseSize.ToString());
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("LpGetStorageSize()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
            finally
            {
                if (deviceInfo.procSts_StorageSize == eVucProcStatus.ProcStart)
                {
                    deviceInfo.procSts_StorageSize = eVucProcStatus.ProcFail;
                }
            }

            return ret;
        }

        /// <summary>
        /// 追加コンテンツリスト取得
        /// </summary>
        /// <returns></returns>
        public async Task<int> LpGetAddContentsList()
        {
            int ret = -1;

            EduLibCommon.OutputLog("LpGetAddContentsList Start");

            if (!isConnected)
            {
                EduLibCommon.OutputLog("LpGetAddContentsList Device unconnected");
                return ret;
            }

            try
            {
                // The list can arrive over several packets; the read loop collects them only while
                // this status is ProcStart, and the one-second wait below has to cover all of
                // them, not just the first.
                deviceInfo.procSts_AddContents = eVucProcStatus.ProcStart;

                ret = SendHdr(EduLibConstant.CMD_CONT_LIST, 0);
                if (ret >= 0)
                {
                    ret = -1;
                    for (int i = 0; i < 50; i++)
                    {
                        if (deviceInfo.procSts_AddContents == eVucProcStatus.ProcStart)
                        {
                            await Task.Delay(20);
                        }
                        else
                        {
                            ret = (deviceInfo.procSts_AddContents == eVucProcStatus.ProcSuccess) ? 0 : -1;
                            break;
                        }
                    }
                }

                EduLibCommon.OutputLog("LpGetAddContentsList End", deviceInfo.AddContents);
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("LpGetAddContentsList()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
            finally
            {
                // Once this becomes ProcFail, packets still arriving for this list are dropped by
                // the read loop because it checks for ProcStart.
                if (deviceInfo.procSts_AddContents == eVucProcStatus.ProcStart)
                {
                    deviceInfo.procSts_AddContents = eVucProcStatus.ProcFail;
                }
            }
            return ret;
        }

        /// <summary>
        /// コンテンツファイル削除
        /// </summary>
        /// <param name="isAll">全て/一部</param>
        /// <param name="funcNo">機能No.</param>
        /// <param name="subFuncNo">サブ機能No.</param>
        /// <returns>処理結果</returns>
        public async Task<int> LpDeleteContents(bool isAll, string funcNo, string subFuncNo)
        {
            int ret = -1;

            EduLibCommon.OutputLog("LpDeleteContents Start");

            if (!isConnected)
            {
                EduLibCommon.OutputLog("LpDeleteContents Device unconnected");
                return ret;
            }

            try
            {
                deviceInfo.procSts_ContentsDelete = eVucProcStatus.ProcStart;

                if (isAll)
                {
                    // Deleting everything sends only a header, with option 3 and no payload.
                    ret = SendHdr(EduLibConstant.CMD_DLT_CONTENT, 3);
                }
                else
                {
                    // A partial delete sends one ASCII payload: the function number as four
                    // digits, a comma, then the sub-function as three digits, or three spaces when
                    // blank. For example, "12" and "3" give "0012,003", and "12" with "" gives
                    // "0012,   ".
                    StringBuilder sb = new StringBuilder();
                    // int.Parse throws on a non-numeric funcNo or subFuncNo; the catch logs it,
                    // the finally turns ProcStart into ProcFail, and the call returns -1.
                    sb.Append(int.Parse(funcNo).ToString("D4"));
                    sb.Append(",");
                    if (subFuncNo.Trim() == "")
                    {
                        sb.Append("   ");
                    }
                    else
                    {
                        sb.Append(int.Parse(subFuncNo).ToString("D3"));
                    }
                    // ASCII gives one byte per character; both examples above are eight bytes.
                    byte[] dt = Encoding.ASCII.GetBytes(sb.ToString());
                    int dtSize = dt.Length;

                    ret = SendData(EduLibConstant.CMD_DLT_CONTENT, 0x00, dt, dtSize);
                }

                if (ret >= 0)
                {
                    ret = -1;
                    // Deletion gets a longer wait than the queries: 100 polls at 100 ms, about ten
                    // seconds.
                    for (int i = 0; i < 100; i++)
                    {
                        if (deviceInfo.procSts_ContentsDelete == eVucProcStatus.ProcStart)
                        {
                            await Task.Delay(100);
                        }
                        else
                        {
                            ret = (deviceInfo.procSts_ContentsDelete == eVucProcStatus.ProcSuccess) ? 0 : -1;
                            break;
                        }
                    }
                }
                EduLibCommon.OutputLog("LpDeleteContents End Sts", deviceInfo.procSts_ContentsDelete.ToString(), deviceInfo.StorageUnuseSize.ToString());
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("LpDeleteContents()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
            finally
            {
                if (deviceInfo.procSts_ContentsDelete == eVucProcStatus.ProcStart)
                {
                    deviceInfo.procSts_ContentsDelete = eVucProcStatus.ProcFail;
                }
            }
            return ret;
        }

        /// <summary>
        /// コンテンツファイル書込み
        /// </summary>
        /// <param name="updMode">更新・追加</param>
        /// <param name="filePath">ファイルパス</param>
        /// <param name="progress">進捗状態取得デリゲート</param>
        /// <returns>処理結果</returns>
        public async Task<int> LpUpdate(EduLibConstant.eUpdSts updMode, string filePath, GetProgressDelegate progress)
        {
            int ret = -1;

            EduLibCommon.OutputLog("LpUpdate Start : Mode", updMode.ToString());

            if (!isConnected)
            {
                EduLibCommon.OutputLog("LpUpdate Device unconnected");
                return ret;
            }

            try
            {
                // Kept in a field because the read loop thread invokes it when progress and verify
                // notices arrive; each call replaces it.
                progressDelegate = progress;

                FileInfo fi = new FileInfo(filePath);
                // A missing file fails before anything is sent; the finally block keeps this error
                // status because it only resets in-progress states.
                if (fi.Exists == false)
                {
                    deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcUpdateErr_FileAccess;
                    EduLibCommon.OutputLog("LpUpdate-ERR File Not Exsit");
                    return ret;
                }

                // Only the UPD_EXTN mode checks free space first; other modes send the file
                // without a capacity check.
                if(updMode == EduLibConstant.eUpdSts.UPD_EXTN)
                {
                    int sts = await LpGetStorageSize();
                    if (sts < 0)
                    {
                        deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcUpdateErr_GetStorageSize;
                        EduLibCommon.OutputLog("LpUpdate-ERR Get Storage Size");
                        return ret;
                    }

                    // Compares bytes against the free size from the storage reply: a 1000-byte
                    // file with 999 bytes free is rejected, with exactly 1000 free it passes.
                    if ((ulong)fi.Length > deviceInfo.StorageUnuseSize)
                    {
                        deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcUpdateErr_StorageCapacity;
                        EduLibCommon.OutputLog("LpUpdate-ERR Storege No Capacity");
                        return ret;
                    }
                }

                EduLibCommon.OutputLog("LpUpdate size", fi.Length.ToString(), filePath);

                // ProcStart is what LpUpdateWaitTransfer watches: the device's READY packet moves
                // it to ProcUpdateStart, a BLT error to ProcUpdateErr_BLT.
                deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcStart;

                // The numeric value of the mode enum travels as the option byte of the update
                // command.
                ret = SendHdr(EduLibConstant.CMD_UPDATE, (byte)updMode);

                // READYコマンド(CMD_READY_TRANS)待機  & 受領返信
                int sts_w = await LpUpdateWaitTransfer();
                // File data goes out only after READY arrived within about half a second;
                // otherwise ret keeps SendHdr's result and the status check at the end decides the
                // outcome.
                if (sts_w >= 0)
                {
                    // ファイル転送
                    Task.Run(() =>
                    {
                        // The blocking transfer runs on a pool thread while this method waits for
                        // it; its return value replaces ret and must be 0 for the completion wait
                        // to run.
                        ret = LpFileTransfer(updMode, filePath, fi.Length);
                    }).Wait();
                    EduLibCommon.OutputLog("LpUpdate Transfer End", deviceInfo.procSts_ContentsUpdate.ToString());
                }

                // 更新完了待機
                if (ret == 0)
                {
                    EduLibCommon.OutputLog("LpUpdate Update Complete Wait Start");
                    // Waits while the device writes and verifies; the read loop moves the status
                    // on from its notices.
                    int sts_c = await LpUpdateWaitComplete();
                    EduLibCommon.OutputLog("LpUpdate Update Complete Wait End");
                }

                // The final result depends only on the status: ProcSuccess, which the read loop
                // sets only on UTS_UPDATE_SUCCESS after UTS_VERIFYING, gives 0; anything else,
                // including a timed-out wait, gives -1.
                if(deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcSuccess)
                {
                    ret = 0;
                    EduLibCommon.OutputLog("LpUpdate Complete Sts", deviceInfo.procSts_ContentsUpdate.ToString());
                }
                else
                {
                    EduLibCommon.OutputLog("LpUpdate Update Fail: Sts", deviceInfo.procSts_ContentsUpdate.ToString());
                    ret = -1;
                }
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("LpGetAddContentsList()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
            finally
            {
                // In-progress states become ProcFail; error and cancel states set along the way
                // are kept as the reported cause.
                if (deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcStart
                  || deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateStart
                  || deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateVerify)
                {
                    deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcFail;
                }
            }

            return ret;
        }

        /// <summary>
        /// READYコマンド(CMD_READY_TRANS)待機パケット送信
        /// </summary>
        /// <returns></returns>
        private async Task<int> LpUpdateWaitTransfer()
        {
            // Polls 25 times at 20 ms, about half a second. Returns 0 only when the status moves
            // from ProcStart to ProcUpdateStart; any other change, such as ProcUpdateErr_BLT,
            // returns -1 at once, and a timeout returns -1 with ProcStart still set.
            int ret = -1;
            // READY待機
            for (int i = 0; i < 25; i++)
            {
                if (deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcStart)
                {
                    await Task.Delay(20);
                }
                else
                {
                    if (deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateStart)
                    {
                        ret = 0;
                        break;
                    }
                    else { break; }
                }
            }

            return ret;
        }

        /// <summary>
        /// 更新完了待機
        /// </summary>
        /// <returns></returns>
        private async Task<int> LpUpdateWaitComplete()
        {
            // The wait is long: 6000 polls at 500 ms allow about 50 minutes. It keeps waiting
            // while the status is ProcUpdateStart or ProcUpdateVerify and returns 0 only on
            // ProcSuccess; failure, cancel or an error state ends it at once with -1.
            int ret = -1;
            // READY待機
            for (int i = 0; i < 6000; i++)
            {
                // ALLコマンドにはベリファイ処理がある為、検証中は待機
                if (deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateStart
                    || deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateVerify)
                {
                    await Task.Delay(500);
                }
                else
                {
                    if (deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcSuccess)
                    {
                        ret = 0;
                        break;
                    }
                    else { break; }
                }
            }

            return ret;
        }

        /// <summary>
        /// ファイル転送
        /// </summary>
        /// <param name="updMode">更新モード</param>
        /// <param name="filePath">ファイルパス</param>
        /// <param name="fileSize">ファイルサイズ</param>
        /// <returns>処理結果</returns>
        private int LpFileTransfer(EduLibConstant.eUpdSts updMode, string filePath, long fileSize)
        {
            int ret = -1;

            // Runs on a pool thread from LpUpdate and blocks on each native write; a send failure
            // is reported both through the return value and through procSts_ContentsUpdate.
            if (!isConnected)
            {
                EduLibCommon.OutputLog("LpFileTransfer Device unconnected");
                return ret;
            }

            try
            {
                // An empty file sends just a last-data header and returns 0 whatever that send
                // returns.
                if (fileSize == 0)
                {
                    ret = SendHdr(EduLibConstant.CMD_TRANS_FILE, 0x05);
                    return 0;
                }

                // The total size goes first as an 8-byte long in BitConverter's machine byte
                // order, under option 0x0E, before any data packet.
                byte[] byteSize = BitConverter.GetBytes(fileSize);
                ret = SendData(EduLibConstant.CMD_TRANS_FILE, 0x0E, byteSize, byteSize.Length);
                if (ret < 0)
                {
                    deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcUpdateErr_DataSend;
                    return ret;
                }

                UsbPacketHeader uph = new UsbPacketHeader();
                long fileOffset = 0;
                // Payload per packet is the device's bulk packet size minus the header, so header
                // plus payload fill one bulk packet.
                long maxSendSize = deviceInfo.BulkInMaxPacketSize - Marshal.SizeOf(uph);

                using (Stream st = File.OpenRead(filePath))
                {
                    using (BinaryReader br = new BinaryReader(st))
                    {
                        // Example: with maxSendSize 506, a 1200-byte file goes out as 506, 506 and
                        // 188 bytes with options 0x04, 0x04 and 0x05. A remainder exactly equal to
                        // maxSendSize is sent with 0x05, since the test is strictly greater.
                        while (fileSize > fileOffset)
                        {
                            long sendSize = (fileSize - fileOffset) > maxSendSize ? maxSendSize : (fileSize - fileOffset);
                            byte[] byteAry = br.ReadBytes((int)sendSize);

                            byte option = (fileSize - fileOffset) > maxSendSize ? (byte)0x04 : (byte)0x05;            // 0x04:INDATA/0x05:LASTDATA
                            ret = SendData(EduLibConstant.CMD_TRANS_FILE, option, byteAry, (int)sendSize);
                            if (ret < 0)
                            {
                                deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcUpdateErr_DataSend;
                                return ret;
                            }

                            // The offset advances by the planned size, so the loop ends exactly at
                            // fileSize.
                            fileOffset += sendSize;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("LpFileTransfer()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
                // An exception, including a file open or read error, is recorded as a data send
                // error.
                deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcUpdateErr_DataSend;
            }

            // After a full transfer this is the last SendData result, and LpUpdate requires it to
            // be exactly 0 before waiting for completion.
            return ret;
        }

        #endregion Contents Library メソッド
        //**************************************************************************************************
        #region 読込み

        /// <summary>
        /// 機器からのデータ取得
        /// </summary>
        /// <param name="handle">ハンドル</param>
        private void ReadData(IntPtr handle)
        {
            // Runs as the long-running read task for one handle: it reads the packet size, sends
            // the status command and the receive size to the device, then decodes each incoming
            // packet into VucDeviceInfo until a native read fails.
            EduLibCommon.OutputLog("ReadData", handle.ToString());

            try
            {
                int ret;

                // 読み出しバッファ取得
                VucDeviceStatus deviceStatus = new VucDeviceStatus();
                deviceStatus.deviceDesc = new VucUsbDeviceDescriptor();

                // The out parameter replaces the structure built above; on failure the loop never
                // starts, so isConnected is not set and ConnectCheck's boot wait runs out.
                ret = VucLibGetDeviceStatus(handle, out deviceStatus);
                EduLibCommon.OutputLog("VucLibGetDeviceStatus", ret.ToString());
                if (ret < 0)
                {
                    return;
                }

                uint bulkInMaxPacketSize = deviceStatus.bulkInMaxPacketSize;
                // Stored for LpFileTransfer, which sizes its data packets from it.
                deviceInfo.BulkInMaxPacketSize = bulkInMaxPacketSize;

                // 受信バッファサイズ
                // ※受信バッファサイズはbulkInMaxPacketSize分の領域を確保する
                // ※0x0Aを加える事でローカル上でのバッファオーバーランを防止・ベリファイエラーの原因となる
                byte[] buffer = Enumerable.Repeat((byte)0, (int)bulkInMaxPacketSize + 0x0A).ToArray();


                // One header object is reused for every packet, overwritten field by field from
                // the buffer.
                UsbPacketHeader uph = new UsbPacketHeader();

                // CONNECT
                ret = SendHdr(EduLibConstant.CMD_CHK_STS, 0x04);
                // If the status command or the size packet below fails to send, the task ends and
                // no replies are decoded for this handle.
                if (ret < 0)
                {
                    return;
                }

                {
                    // 受信バッファサイズ情報送信
                    byte[] byteSize = BitConverter.GetBytes(bulkInMaxPacketSize);
                    // Sends the receive size as a 4-byte uint in BitConverter's machine byte
                    // order, under command 0x0D.
                    ret = SendData(0x0D, 0x00, byteSize, byteSize.Length);
                    if (ret < 0)
                    {
                        return;
                    }
                }

                // Device data read
                do
                {
                    uint lengthTransfered = 0;
                    // Each read asks for at most bulkInMaxPacketSize bytes, so the read itself
                    // never reaches the buffer's extra bytes.
                    ret = VucLibReadData(handle, buffer, bulkInMaxPacketSize, out lengthTransfered);
                    // In a do-while, continue jumps to the loop condition; ret is negative there,
                    // so a failed read ends the loop rather than retrying.
                    if (ret < 0)
                    {
                        continue;
                    }

                    // The header comes from fixed offsets: bytes 0-1 start code, 2 command, 3
                    // option, 4-5 packet size, the 16-bit values in machine byte order. The
                    // handlers take payload length from lengthTransfered, not from pktSize.
                    uph.startCode = BitConverter.ToUInt16(buffer, 0);
                    uph.cmd = buffer[2];
                    uph.opt = buffer[3];
                    uph.pktSize = BitConverter.ToUInt16(buffer, 4);

                    // Packets without the start code are dropped without a log line.
                    if (uph.startCode == (UInt16)EduLibConstant.PACKET_START_CODE)
                    {
                        switch (uph.cmd)
                        {
                            case EduLibConstant.CMD_TRANS_FILE:            // ALL-END転送終了
                                {
                                    if (uph.opt == 0x01)                                    // 0x01:READYコマンド(CMD_READY_TRANS)
                                    {
                                        deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcUpdateStart;
                                    }
                                }
                                break;
                            case EduLibConstant.CMD_CHK_STS:              // 制御コマンド
                                {
                                    switch (uph.opt)
                                    {
                                        case (byte)EduLibConstant.eUsbTermSts.UTS_CONNECTED:
                                            EduLibCommon.OutputLog("★ UTS_CONNECTED ★");
                                            break;

                                        case (byte)EduLibConstant.eUsbTermSts.UTS_CMDCTRL_BOOT:
                                            EduLibCommon.OutputLog("★ UTS_CMDCTRL_BOOT ★");
                                            // Boot counts as a completed connection only while a
                                            // connect attempt is in progress; outside an attempt
                                            // the notice is just logged.
                                            if (isConnectProc)
                                            {
                                                isConnected = true;
                                                isConnectProc = false;
                                                EduLibCommon.OutputLog("★ 接続完了 ★");
                                            }
                                            break;

                                        case (byte)EduLibConstant.eUsbTermSts.UTS_PREPARE_UPDATE:
                                            EduLibCommon.OutputLog("★ UTS_PREPARE_UPDATE ★");
                                            break;

                                        case (byte)EduLibConstant.eUsbTermSts.UTS_VERIFYING:
                                            EduLibCommon.OutputLog("★ UTS_VERIFYING ★");
                                            deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcUpdateVerify;
                                            // progressDelegate is the one given to the latest
                                            // LpUpdate call; kind 1 marks the verify phase, with
                                            // the option byte as the value.
                                            progressDelegate.Invoke(1, uph.opt);
                                            break;

                                        case (byte)EduLibConstant.eUsbTermSts.UTS_UPDATE_SUCCESS:
                                            EduLibCommon.OutputLog("★ UTS_UPDATE_SUCCESS ★");
                                            // Success is accepted only after a verifying notice,
                                            // so it cannot complete a write that never reached
                                            // verification.
                                            if (deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateVerify)
                                            {
                                                deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcSuccess;
                                            }
                                            break;

                                        case (byte)EduLibConstant.eUsbTermSts.UTS_UPDATE_FAILURE:
                                            EduLibCommon.OutputLog("★ UTS_UPDATE_FAILURE ★");
                                            if (deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateStart)
                                            {
                                                // ベリファイ処理は途中に送られるので無視
                                                deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcFail;
                                            }
                                            break;

                                        case (byte)EduLibConstant.eUsbTermSts.UTS_UPDATE_CANCEL:
                                            EduLibCommon.OutputLog("★ UTS_UPDATE_CANCEL ★");
                                            // Cancel applies only while the file is being written;
                                            // in other states the notice is logged and dropped.
                                            if (deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateStart)
                                            {
                                                deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcUpdateCancel;
                                            }
                                            break;

                                        case (byte)EduLibConstant.eUsbTermSts.UTS_UPDATE_BLTERR:
                                            EduLibCommon.OutputLog("★ UTS_UPDATE_BLTERR ★");
                                            if (deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcStart
                                                || deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateStart)
                                            {
                                                // BLT指定ファイル無し時等
                                                deviceInfo.procSts_ContentsUpdate = eVucProcStatus.ProcUpdateErr_BLT;
                                            }
                                            break;
                                    }
                                }
                                break;
                            case EduLibConstant.CMD_PROGRESS:            // データ送信コマンド
                                {
                                    // Progress is forwarded only while an update runs; during
                                    // ProcStart and ProcUpdateVerify the kind passed is 1, during
                                    // ProcUpdateStart it is 0, and the option byte is the progress
                                    // value.
                                    if (deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcStart
                                      || deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateStart
                                      || deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateVerify)
                                    {
                                        int getSts = (deviceInfo.procSts_ContentsUpdate == eVucProcStatus.ProcUpdateStart) ? 0 : 1;     //0:書込開始 1:制御UTS_VERIFYING
                                        progressDelegate.Invoke(getSts, uph.opt);
                                    }
                                }
                                break;
                            case EduLibConstant.CMD_GET_MAC_ADDRESS:      // MACアドレス取得
                                {
                                    // Cleared first so a reply without payload leaves an empty
                                    // address.
                                    deviceInfo.MacAddress = "";

                                    if (lengthTransfered > Marshal.SizeOf(uph))
                                    {
                                        StringBuilder dt = new StringBuilder();
                                        // Each payload byte becomes two uppercase hex digits, with
                                        // a colon before every byte but the first; payload bytes
                                        // 0x0A, 0x1B, 0x2C give "0A:1B:2C".
                                        for (int i = Marshal.SizeOf(uph); i < lengthTransfered; i++)
                                        {
                                            if (i > Marshal.SizeOf(uph))
                                            {
                                                dt.Append(":");
                                            }
                                            dt.Append(buffer[i].ToString("X2"));
                                        }
                                        deviceInfo.MacAddress = dt.ToString();
                                    }

                                    // Any MAC reply counts as success, whatever its option byte.
                                    deviceInfo.procSts_MacAddress = eVucProcStatus.ProcSuccess;

                                    EduLibCommon.OutputLog("☆CMD_GET_MAC_ADDRESS", deviceInfo.MacAddress);
                                }
                                break;
                            case EduLibConstant.CMD_PRODUCT_NO:           // 品番取得
                                {
                                    deviceInfo.ProductModelName = "";

                                    if (uph.opt == (byte)EduLibConstant.eOption.OP_NORMAL)
                                    {
                                        if (lengthTransfered > Marshal.SizeOf(uph))
                                        {
                                            // The payload is decoded as UTF-8 and the trailing NUL
                                            // padding is removed.
                                            deviceInfo.ProductModelName = Encoding.UTF8.GetString(buffer, Marshal.SizeOf(uph), (int)(lengthTransfered - Marshal.SizeOf(uph)));
                                            deviceInfo.ProductModelName = deviceInfo.ProductModelName.TrimEnd('\0');
                                        }

                                        deviceInfo.procSts_ProductModelName = eVucProcStatus.ProcSuccess;
                                    }
                                    else
                                    {
                                        deviceInfo.procSts_ProductModelName = eVucProcStatus.ProcFail;
                                    }

                                    EduLibCommon.OutputLog("☆CMD_PRODUCT_NO", deviceInfo.ProductModelName);
                                }
                                break;
                            case EduLibConstant.CMD_STO_INFO:             // ストレージサイズ取得
                                {
                                    if (uph.opt == (byte)EduLibConstant.eOption.OP_NORMAL)
                                    {
                                        deviceInfo.StorageUseSize = 0;
                                        deviceInfo.StorageUnuseSize = 0;

                                        // Payload length as a signed value, so a packet shorter
                                        // than the header gives a negative length and neither size
                                        // is read.
                                        long dataLen = (long)lengthTransfered - Marshal.SizeOf(uph);

                                        // ユーザー空きサイズ
                                        if (dataLen >= 8)
                                        {
                                            // The first 8 payload bytes are the free size and the
                                            // next 8 the used size, both read as UInt64 in machine
                                            // byte order; with 8 to 15 payload bytes only the free
                                            // size is set and the used size stays 0.
                                            deviceInfo.StorageUnuseSize = BitConverter.ToUInt64(buffer, Marshal.SizeOf(uph));

                                            // ユーザー容量としても使用してるサイズ
                                            if (dataLen >= 16)
                                            {
                                                deviceInfo.StorageUseSize = BitConverter.ToUInt64(buffer, Marshal.SizeOf(uph) + 8);
                                            }
                                        }
                                        // A normal reply counts as success even when it carried
                                        // too few bytes for either size.
                                        deviceInfo.procSts_StorageSize = eVucProcStatus.ProcSuccess;
                                    }
                                    else
                                    {
                                        deviceInfo.procSts_StorageSize = eVucProcStatus.ProcFail;
                                    }

                                    EduLibCommon.OutputLog("☆CMD_STO_INFO");
                                    EduLibCommon.OutputLog("opt", uph.opt.ToString());
                                }
                                break;
                            case EduLibConstant.CMD_PRODUCT_VER:          // バージョン取得
                                {
                                    if (uph.opt == (byte)EduLibConstant.eOption.OP_NORMAL)
                                    {
                                        // A normal reply without payload changes nothing, leaving
                                        // LpGetFwVersion to time out.
                                        if (lengthTransfered > Marshal.SizeOf(uph))
                                        {
                                            deviceInfo.FirmwareVersion = Encoding.UTF8.GetString(buffer, Marshal.SizeOf(uph), (int)(lengthTransfered - Marshal.SizeOf(uph)));
                                            deviceInfo.FirmwareVersion = deviceInfo.FirmwareVersion.TrimEnd('\0');
                                            deviceInfo.procSts_FirmwareVersion = eVucProcStatus.ProcSuccess;
                                        }
                                    }
                                    else
                                    {
                                        deviceInfo.procSts_FirmwareVersion = eVucProcStatus.ProcFail;
                                    }

                                    EduLibCommon.OutputLog("☆CMD_PRODUCT_VER", deviceInfo.FirmwareVersion);
                                    EduLibCommon.OutputLog("opt", uph.opt.ToString());
                                }
                                break;

                            case EduLibConstant.CMD_DLT_CONTENT:          // 機器コンテンツデータ削除
                                {
                                    EduLibCommon.OutputLog("☆CMD_DLT_CONTENT");
                                    EduLibCommon.OutputLog("opt", uph.opt.ToString());

                                    // Any option other than OP_NORMAL counts as a failed delete.
                                    if (uph.opt == (byte)EduLibConstant.eOption.OP_NORMAL)
                                    {
                                        deviceInfo.procSts_ContentsDelete = eVucProcStatus.ProcSuccess;
                                        EduLibCommon.OutputLog("★ DELETE CONTENTS SUCCESS ★");
                                    }
                                    else
                                    {
                                        deviceInfo.procSts_ContentsDelete = eVucProcStatus.ProcFail;
                                        EduLibCommon.OutputLog("★ DELETE CONTENTS FAILURE ★");
                                    }
                                }
                                break;

                            case EduLibConstant.CMD_CONT_LIST:            // 機器追加コンテンツ＆管理情報取得
                                {
                                    EduLibCommon.OutputLog("☆CMD_CONT_LIST");
                                    EduLibCommon.OutputLog("opt", uph.opt.ToString());

                                    switch (uph.opt)                                        // bit3-0:0001 パケットステータス 0001:開始 0011:途中 0100:完了 0010:エラー
                                    {
                                        case (byte)EduLibConstant.eOption.OP_START:
                                            // OP_START clears text collected from an earlier list,
                                            // but only while a request is waiting.
                                            if (deviceInfo.procSts_AddContents == eVucProcStatus.ProcStart)
                                            {
                                                deviceInfo.AddContents = "";
                                            }
                                            break;
                                        case (byte)EduLibConstant.eOption.OP_ERROR:
                                            deviceInfo.procSts_AddContents = eVucProcStatus.ProcFail;
                                            break;
                                        // Chunks append in arrival order; the list text is the
                                        // concatenation of all ongoing and final chunks after NUL
                                        // trimming, so chunks "ab" and "c" give "abc".
                                        case (byte)EduLibConstant.eOption.OP_ONGOING:
                                            {
                                                if (deviceInfo.procSts_AddContents == eVucProcStatus.ProcStart)
                                                {
                                                    if (lengthTransfered > Marshal.SizeOf(uph))
                                                    {
                                                        string tmp = Encoding.UTF8.GetString(buffer, Marshal.SizeOf(uph), (int)(lengthTransfered - Marshal.SizeOf(uph)));
                                                        tmp = tmp.TrimEnd('\0');
                                                        deviceInfo.AddContents += tmp;
                                                    }
                                                }
                                            }
                                            break;
                                        case (byte)EduLibConstant.eOption.OP_COMPLETE:
                                            {
                                                if (deviceInfo.procSts_AddContents == eVucProcStatus.ProcStart)
                                                {
                                                    if (lengthTransfered > Marshal.SizeOf(uph))
                                                    {
                                                        string tmp = Encoding.UTF8.GetString(buffer, Marshal.SizeOf(uph), (int)(lengthTransfered - Marshal.SizeOf(uph)));
                                                        tmp = tmp.TrimEnd('\0');
                                                        deviceInfo.AddContents += tmp;
                                                    }

                                                    // Only the final chunk marks success, which ends the
                                                    // wait in LpGetAddContentsList.
                                                    deviceInfo.procSts_AddContents = eVucProcStatus.ProcSuccess;
                                                }
                                            }
                                            break;
                                    }
                                }
                                break;
                            // Unknown commands are logged with their command and option and
                            // otherwise ignored, and the loop goes on reading.
                            default:
                                {
                                    EduLibCommon.OutputLog("☆CMD unknown");
                                    EduLibCommon.OutputLog("cmd", uph.cmd.ToString("X2"));
                                    EduLibCommon.OutputLog("opt", uph.opt.ToString());
                                }
                                break;
                        }
                    }
                }
                while (ret >= 0);
                
                // Reached when a native read fails; the handle is not closed here, but by
                // LpDisconnect or by the next successful open in ConnectCheck.
                EduLibCommon.OutputLog("VucLibReadData ☆ READ END ☆", ret.ToString());
            }
            catch (Exception ex)
            {
                // An exception anywhere in setup or decoding ends the read task after logging.
                EduLibCommon.OutputLog("ReadData Exception", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
        }

        #endregion 読込み
        //**************************************************************************************************
        #region 送信情報の登録

        /// <summary>
        /// フレームデータ送信（コマンド送信）
        /// </summary>
        /// <param name="cmd">コマンド</param>
        /// <param name="option">追加情報</param>
        /// <returns>処理結果（成功:0/失敗:-1）</returns>
        public int SendHdr(byte cmd, byte option)
        {
            int ret = -1;
            try
            {
                uint lengthTransfered = 0;

                // The buffer is exactly the header's marshalled size; bytes 0 to 5 are written, so
                // a header under six bytes would make the indexing throw and the method return -1.
                int hdrSize = Marshal.SizeOf(typeof(UsbPacketHeader));
                byte[] hdrData = new byte[hdrSize];

                // Start bytes, command and option follow the layout ReadData decodes; the size
                // field is sent as zero.
                hdrData[0] = 0xFF;
                hdrData[1] = 0xFF;
                hdrData[2] = cmd;
                hdrData[3] = option;
                hdrData[4] = 0x00;
                hdrData[5] = 0x00;

                // The native write result is returned as is; callers only test it for being
                // negative. Every write made by this class passes 0 as the last argument.
                ret = VucLibWriteData(handle, hdrData, (uint)hdrSize, ref lengthTransfered, 0);
                return ret;
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("SendHdr()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
            return ret;
        }

        /// <summary>
        /// フレームデータ送信（データ部分送信）
        /// </summary>
        /// <param name="cmd">コマンド</param>
        /// <param name="option">追加情報</param>
        /// <param name="dt">データ</param>
        /// <param name="dtSize">データサイズ</param>
        /// <returns>処理結果（成功:0/失敗:-1）</returns>
        public int SendData(byte cmd, byte option, byte[] dt, int dtSize)
        {
            int ret = -1;
            try
            {
                uint lengthTransfered = 0;

                // Header and payload go in one buffer, written with a single native call.
                int sndSize = Marshal.SizeOf(typeof(UsbPacketHeader)) + dtSize;
                byte[] sndData = new byte[sndSize];

                sndData[0] = 0xFF;
                sndData[1] = 0xFF;
                sndData[2] = cmd;
                sndData[3] = option;
                // As in SendHdr, the size field stays zero even with a payload; the write length
                // carries the size.
                sndData[4] = 0x00;
                sndData[5] = 0x00;

                // Copies dtSize bytes of dt after the header; a dtSize larger than dt makes
                // BlockCopy throw and the method return -1.
                Buffer.BlockCopy(dt, 0, sndData, Marshal.SizeOf(typeof(UsbPacketHeader)), dtSize);

                ret = VucLibWriteData(handle, sndData, (uint)sndSize, ref lengthTransfered, 0);
                return ret;
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("SendData()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
            return ret;
        }

        #endregion 送信情報の登録
        //**************************************************************************************************

        public void Exit()
        {
            try
            {
                // Closes the device before finalizing the native library; a later connect
                // reinitializes it because LpDisconnect clears isVuclibInit.
                LpDisconnect();
                VucLibFinalize();
            }
            catch (Exception ex)
            {
                EduLibCommon.OutputLog("Exit()", ex.Message);
                EduLibCommon.OutputLog(ex.StackTrace);
            }
        }
        //**************************************************************************************************
    }
}
