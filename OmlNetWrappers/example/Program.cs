/*
 * Runs the OmlNet wrapper end to end from a form whose window handle receives completion messages.
 * Main starts the message loop. Once the form is shown, RunAsync calls init, connect, capacity,
 * folder, send, list, remove, disconnect and deinit in that order and prints each state.
 * Asynchronous calls go through Call, which hands OmlNet a TaskCompletionSource and awaits it, so
 * the loop must keep pumping for completions to arrive.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using OmlNetWrappers;

namespace OmlNetExample
{
    /// <summary>
    /// OmlNet の例：所有ウィンドウを開き、初期化・接続・容量・送信（進捗つき）・一覧・削除・切断を順に行って結果を表示する
    /// </summary>
    public static class Program
    {
        /// <summary>OML の完了通知を OmlNet に渡す所有ウィンドウ</summary>
        private class OwnerForm : Form
        {
            public OmlNet Oml;

            protected override void WndProc(ref Message m)
            {
                // Oml stays null until RunAsync assigns it, so earlier messages go only to the
                // base handler; after that each message is offered to OmlNet before default
                // processing.
                Oml?.WndProc(new WindowMessage { Msg = m.Msg, WParam = m.WParam.ToInt32(), LParam = m.LParam.ToInt32() });
                base.WndProc(ref m);
            }
        }

        /// <summary>受け取った進捗をすぐ表示する</summary>
        private class ConsoleProgress : IProgress<int>
        {
            /// <summary>
            /// Prints on whichever thread calls Report, with no hop back to the UI thread.
            /// </summary>
            public void Report(int value) { Console.WriteLine("  送信中 " + value + "%"); }
        }

        [STAThread]
        public static void Main()
        {
            var form = new OwnerForm { ShowInTaskbar = false, Text = "OmlNetExample" };
            form.Shown += async (s, e) =>
            {
                try { await RunAsync(form); }
                catch (Exception ex) { Console.WriteLine(ex); }
                // Runs after success or after a printed exception, so the loop started by
                // Application.Run ends either way.
                form.Close();
            };
            Application.Run(form);
        }

        private static async Task<T> Call<T>(Func<TaskCompletionSource<T>, bool> request)
        {
            var task = new TaskCompletionSource<T>();
            // A false return means the request was refused and the source would never complete;
            // throwing keeps the await from hanging.
            if (!request(task)) { throw new InvalidOperationException("要求を受け付けませんでした"); }
            return await task.Task;
        }

        private static async Task RunAsync(OwnerForm form)
        {
            // Oml is set before any request so that OwnerForm.WndProc passes later completion
            // messages to this instance.
            var oml = form.Oml = new OmlNet(form.Handle);
            var timeouts = new REF_OML_TIMEOUTS_T { Connect = 127, Disconnect = 3, Put = 127, Get = 127, SetPath = 127, PutAbort = 127, GetAbort = 127, PutCmdSdFormat = 127 };
            var retry = new REF_OML_RETRY_T { PktIoTimeout = 1000, PktRetry = 255, PktRetryDelay = 300, ObexPacketTimeout = 3000, ObexRetry = 255, ObexPktNumRetry = 3 };
            Console.WriteLine("初期化: " + oml.OML_Init(timeouts, retry).State);
            Console.WriteLine("接続: " + (await Call<Result_OML_Connect>(oml.OML_Connect)).State);

            var capacity = await Call<Result_OML_GetCapacity>(t => oml.OML_GetCapacity("", t));
            Console.WriteLine("容量: " + capacity.State + " クラスター " + capacity.OptionValue.ClusterSize + " 使用 " + capacity.OptionValue.UseSize + " 空き " + capacity.OptionValue.UnuseSize);

            Console.WriteLine("フォルダ: " + (await Call<Result_OML_SetPath>(t => oml.OML_SetPath("CONTENTS", false, t))).State);
            string file = Path.Combine(Path.GetTempPath(), "OmlNetExample.bin");
            // 40 * 1024 gives a 40960-byte file of zeros; it is deleted only after the send has
            // completed.
            File.WriteAllBytes(file, new byte[40 * 1024]);
            var sent = await Call<Result_OML_Send>(t => oml.OML_Send(file, "", true, false, "sample.bin", t, new ConsoleProgress()));
            Console.WriteLine("送信: " + sent.State);
            File.Delete(file);

            var list = await Call<Result_OML_GetList>(t => oml.OML_GetList("CONTENTS", t));
            // OptionValue is null when the list message carried no text, so an empty array is
            // joined instead.
            Console.WriteLine("一覧: " + list.State + " " + string.Join(", ", list.OptionValue ?? new string[0]));
            Console.WriteLine("削除: " + (await Call<Result_OML_Remove>(t => oml.OML_Remove("CONTENTS/sample.bin", t))).State);
            Console.WriteLine("切断: " + (await Call<Result_OML_Disconnect>(oml.OML_Disconnect)).State);
            Console.WriteLine("終了: " + oml.OML_Deinit().State);
            oml.Dispose();
        }
    }
}
