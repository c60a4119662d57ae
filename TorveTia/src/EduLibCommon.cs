/*
 * Static helpers shared by the application: trace logging that names the calling method,
 * access-token lookup, random temporary download folders, on-disk sizes rounded to whole clusters,
 * hex-to-byte conversion, running a delegate on a control's UI thread, and task timeouts. The
 * class keeps no state of its own. OutputLog writes only when EduLibConfig.IsLogOutput is set, and
 * GetAccessToken uses the domain and key from EduLibConstant, so EduLibConstant.Initialize should
 * run first if configured values are to apply. CreateTempDlDirectory returns the folder path that
 * GetDlFileName and DeleteTempDlDirectory then take.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management;

using Gecko;



namespace TorveTia
{
    public static class EduLibCommon
    {
        /// <summary>
        /// ログの出力
        /// 呼び出し元のスレッドID・日時・クラス名・メソッド名とメッセージを１行でログに出力する
        /// </summary>
        /// <param name="logMsg">   ログ出力したいメッセージ</param>
        /// <param name="paramValues">  カンマ区切りで連結して出力する値</param>
        public static void OutputLog(string logMsg, params string[] paramValues)
        {
            if (!EduLibConfig.IsLogOutput)
            {
                return;
            }

            // Frame 1 is the method that called OutputLog, so the class and method in the log line
            // name the caller, not this helper.
            StackFrame frame = new StackFrame(1);
            string methodName = frame.GetMethod().Name;
            string className = frame.GetMethod().ReflectedType.FullName;

            // Example: a call from thread 5 with message start and values a and b yields one line
            // holding <5>, the timestamp to milliseconds, the caller's full class and method name,
            // then start followed by a, b.
            var log = string.Format("★<{0}> [{1}]【{2}.{3}】{4}", Thread.CurrentThread.ManagedThreadId, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"), className, methodName, logMsg);

            if (paramValues.Length > 0)
            {
                log += "：" + string.Join(", ", paramValues);
            }

            Trace.WriteLine(log);
        }

        /// <summary>
        /// Enumのvalueの名前（KEY）を取得する
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetEnumName<T>(T value) where T : struct
        {
            return Enum.GetName(typeof(T), value);
        }

        #region " アクセストークンの取得 "
        /// <summary>
        /// 認証サーバーからアクセストークンを取得
        /// </summary>
        /// <returns></returns>
        public static string GetAccessToken()
        {
            var result = AccessTokenManager.GetAccessToken(EduLibConstant.AUTH_SERVER_DOMAIN, EduLibConstant.ACCESS_TOKEN_KEY);
            // A null token becomes an empty string, so callers only need to test for empty; the
            // log records whether a token was found, never the token itself.
            if (result == null)
            {
                result = string.Empty;
            }
            OutputLog("アクセストークン取得", EduLibConstant.AUTH_SERVER_DOMAIN, EduLibConstant.ACCESS_TOKEN_KEY, string.IsNullOrEmpty(result) ? "なし" : "あり");

            return result;
        }
        #endregion

        #region " ダウンロードファイル用の一時フォルダの作成・削除 "
        /// <summary>
        /// ダウンロードファイル用の一時フォルダの作成
        /// </summary>
        /// <returns></returns>
        public static string CreateTempDlDirectory()
        {
            // 問題なく作成できたらtmpDirを返却する
            for (int i = 0; i < EduLibConstant.CREATE_FOLDER_RETRY_COUNT; i++)
            {
                //ランダムな名前の一時ディレクトリを作成するには、System.IO.Path.GetTempPath メソッドから戻されたフォルダパス内で Path.GetRandomFileName を呼び出します
                var tmpDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                // A random name that already exists is skipped and a new one is drawn; after
                // CREATE_FOLDER_RETRY_COUNT collisions the method returns null. Errors from
                // CreateDirectory are not caught and reach the caller.
                if (!Directory.Exists(tmpDir))
                {
                    Directory.CreateDirectory(tmpDir);
                    return tmpDir;
                }
            }
            return null;
        }

        /// <summary>
        /// ダウンロードファイル用の一時フォルダの削除
        /// </summary>
        /// <param name="tmpDir"></param>
        public static void DeleteTempDlDirectory(string tmpDir)
        {
            OutputLog("ディレクトリ削除", tmpDir);
            // Directory.Exists returns false for a null or empty path, so nothing is deleted then;
            // otherwise the recursive delete removes the folder with all its contents.
            if (Directory.Exists(tmpDir) && !string.IsNullOrWhiteSpace(tmpDir))
            {
                Directory.Delete(tmpDir, true);
            }
        }
        
        /// <summary>
        /// 一時フォルダからファイル名を取得
        /// </summary>
        /// <param name="path">ディレクトリのパス</param>
        /// <returns>ディレクトリパスからファイル名を返す</returns>
        public static string GetDlFileName(string path)
        {
            // Directory.GetFiles returns paths that include the folder, so this yields the first
            // file's full path rather than a bare name; an empty folder makes First throw
            // InvalidOperationException.
            return Directory.GetFiles(path).First();
        }
        #endregion

        #region " ディレクトリ情報取得メソッド "
        /// <summary>
        /// クラスタサイズ倍数に調整したファイルの長さを取得します。
        /// </summary>
        /// <param name="fileSize"></param>
        /// <param name="clusterSize"></param>
        /// <returns></returns>
        public static long CalcFileSizeOnDisk(long fileSize, long clusterSize)
        {
            if (fileSize == 0)
            {
                return 0;
            }

            var clusterSizeSpare = 0L;
            // clusterSize must be non-zero, or the modulo throws DivideByZeroException. With
            // clusterSize 4096: fileSize 5000 leaves remainder 904, adds 3192 and returns 8192;
            // fileSize 8192 leaves no remainder and is returned unchanged.
            var remainder = fileSize % clusterSize;
            if (remainder != 0)
            {
                // 実際に使用されているサイズはこのメソッドで返却している値よりもたかだか「ハードディスククラスタサイズマイナス１」多い。
                clusterSizeSpare = clusterSize - remainder;
            }
            return fileSize + clusterSizeSpare;
        }

        /// <summary>
        /// クラスタサイズ倍数に調整したフォルダの長さを取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <param name="clusterSize"></param>
        /// <param name="includingParentFolder"></param>
        /// <returns></returns>
        public static long CalcFolderSizeOnDisk(string path, long clusterSize, bool includingParentFolder)
        {
            var dirInfo = new DirectoryInfo(path);

            // 配下階層全てのファイルを取得
            var fileList = dirInfo.GetFiles("*", SearchOption.AllDirectories);

            // 配下階層全てのフォルダを取得
            var dirList = dirInfo.GetDirectories("*", SearchOption.AllDirectories);

            // Each file counts as its rounded size and each subfolder as one cluster, plus one
            // more cluster for the top folder when includingParentFolder is true. With clusterSize
            // 4096, files of 100 and 5000 bytes and one subfolder: 4096 + 8192 + 4096 = 16384, or
            // 20480 with the parent.
            return
                fileList.Sum(f => CalcFileSizeOnDisk(f.Length, clusterSize)) +
                dirList.Sum(f => clusterSize) +
                (includingParentFolder ? clusterSize : 0);
        }

        /// <summary>
        /// 部品コンテンツIDからコンテンツIDを取得
        /// 16進数の文字列を2桁ずつバイト配列に変換する
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        public static byte[] HexStringToBytes(string hexString)
        {
            var ret = new List<byte>();

            // Two characters make one byte, so "0A1F" gives 0x0A, 0x1F. An odd length makes the
            // last Substring throw ArgumentOutOfRangeException, and a non-hex pair makes
            // Convert.ToByte throw FormatException.
            for (int i = 0; i < hexString.Length; i += 2)
            {
                ret.Add(Convert.ToByte(hexString.Substring(i, 2), 16));
            }

            return ret.ToArray();
        }
        #endregion

        #region " イベント処理 "
        /// <summary>
        /// 引数のメソッドをControlのUIスレッドで実行し、結果を返す
        /// WinformからAsyncAwaitを呼び出した時にWinform側のコントロール類にイベントハンドラを登録している場合、親のスレッドIDの制御が重要になる。
        /// 本メソッドは親Winform側で呼び出す。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ctrl"></param>
        /// <param name="func"></param>
        public static T ExecuteByUiThread<T>(Control ctrl, Func<T> func)
        {
            T result = default(T);
            // Invoke blocks until func has run on the thread that owns ctrl, so result is set
            // before it is returned; an exception thrown by func reaches this caller.
            ctrl.Invoke(new MethodInvoker(() => { result = func(); }));
            return result;
        }


        public static async Task TimeoutAsync(this Task task, int millisecondsTimeout)
        {
            var timeoutTask = Task.Delay(millisecondsTimeout);

            // WhenAny completes with whichever task finishes first. The timed-out task is not
            // cancelled and keeps running. A faulted or cancelled task also counts as finished in
            // time, and awaiting it rethrows its exception.
            if (task == await Task.WhenAny(task, timeoutTask).ConfigureAwait(false))
            {
                await task.ConfigureAwait(false);
                return;
            }
            
            throw new TimeoutException();
        }

        public static async Task<T> TimeoutAsync<T>(this Task<T> task, int millisecondsTimeout)
        {
            // The same timeout is applied first, which also rethrows the task's exception; the
            // task is then awaited directly for its value.
            await TimeoutAsync((Task)task, millisecondsTimeout).ConfigureAwait(false);

            return await task;
        }
        #endregion

    }


}
