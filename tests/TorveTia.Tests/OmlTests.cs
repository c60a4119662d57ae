/*
 * Checks the completion rules of the OML wrappers by pumping real window messages. A small owner
 * form runs on its own thread and forwards every message it gets to the wrapper under test, so
 * results come back through WndProc as they do in the app. The first test drives OmlNet with
 * TaskCompletionSource objects and checks call order, send progress, the file list and a capacity
 * reply with no value. The second test drives OmlNetAsync and checks which calls are refused
 * before Init and before Connect, and with which state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OmlNetWrappers;
using TorveTia.UsbIF;
using Xunit;

namespace TorveTia.Tests
{
    /// <summary>OmlNet（所有ウィンドウへの完了通知）と OmlNetAsync の規則を、OML のスタンドインで確かめる</summary>
    public class OmlTests
    {
        /// <summary>自分のスレッドでメッセージを回し、届いたメッセージを渡す所有ウィンドウ</summary>
        private sealed class OwnerWindow : IDisposable
        {
            /// <summary>
            /// WndProc is overridden so that each message reaches Forward before the form's own
            /// handling; Forward may be null.
            /// </summary>
            private class OwnerForm : Form
            {
                public Action<Message> Forward;
                protected override void WndProc(ref Message m)
                {
                    Forward?.Invoke(m);
                    base.WndProc(ref m);
                }
            }

            private readonly OwnerForm form;

            public OwnerWindow(Action<Message> forward)
            {
                // The form is created and pumped on a dedicated STA thread, and the constructor
                // returns once it has been shown or 20 seconds have passed.
                form = TestHelper.RunOnOwnThread(() => new OwnerForm { Forward = forward, ShowInTaskbar = false });
            }

            /// <summary>
            /// The wrappers receive this handle, so their completion messages arrive on the owner
            /// form's thread.
            /// </summary>
            public IntPtr Handle => form.Handle;

            /// <summary>
            /// Invoke runs the action on the form's thread and blocks until it is done, so the
            /// test's own calls are ordered with real messages.
            /// </summary>
            public void Run(Action action) => form.Invoke(new MethodInvoker(action));

            public void Dispose() => TestHelper.Close(form);
        }

        /// <summary>
        /// WParam and LParam are narrowed with ToInt32, which throws OverflowException if a pointer
        /// value does not fit in 32 bits.
        /// </summary>
        private static WindowMessage ToWindowMessage(Message m) => new WindowMessage { Msg = m.Msg, WParam = m.WParam.ToInt32(), LParam = m.LParam.ToInt32() };

        private sealed class ListProgress : IProgress<int>
        {
            public readonly List<int> Values = new List<int>();
            /// <summary>
            /// Report can run on the owner form's thread while the test thread reads the list, so
            /// additions are locked.
            /// </summary>
            public void Report(int value) { lock (Values) { Values.Add(value); } }
        }

        [Fact]
        public void CallsCompleteFromOwnerWindowMessages()
        {
            OmlNet oml = null;
            // The lambda captures oml while it is still null; the null-conditional call drops
            // messages that arrive before the wrapper is assigned on the next line.
            using (var owner = new OwnerWindow(m => oml?.WndProc(ToWindowMessage(m))))
            {
                oml = new OmlNet(owner.Handle);
                // 初期化前の接続は受け付けられず、後の要求の結果を横取りしない
                Assert.False(oml.OML_Connect(new TaskCompletionSource<Result_OML_Connect>()));
                Assert.Equal(State_OML_Init.REF_OMLE_OK, oml.OML_Init(new REF_OML_TIMEOUTS_T(), new REF_OML_RETRY_T()).State);
                var early = new TaskCompletionSource<Result_OML_GetCapacity>();
                // A capacity request is accepted after Init and before Connect, and finishing
                // within 10 seconds shows the refused connect left nothing pending.
                Assert.True(oml.OML_GetCapacity("", early));
                Assert.True(early.Task.Wait(10000));
                var connect = new TaskCompletionSource<Result_OML_Connect>();
                Assert.True(oml.OML_Connect(connect));
                Assert.True(connect.Task.Wait(10000));
                Assert.Equal(State_OML_Connect.REF_OMLE_OK, connect.Task.Result.State);

                // 送信：SEND で進捗を知らせてから完了する
                string file = System.IO.Path.Combine(TestHelper.BaseDir, "oml-send.bin");
                System.IO.File.WriteAllBytes(file, new byte[20000]);
                var progress = new ListProgress();
                var send = new TaskCompletionSource<Result_OML_Send>();
                Assert.True(oml.OML_Send(file, "", true, false, "a.bin", send, progress));
                Assert.True(send.Task.Wait(10000));
                Assert.Equal(State_OML_Normal.REF_OMLE_OK, send.Task.Result.State);
                // Sending 20000 bytes gives progress 40, 81 and 100; list equality checks both the
                // values and their order.
                Assert.Equal(new List<int> { 40, 81, 100 }, progress.Values);

                var list = new TaskCompletionSource<Result_OML_GetList>();
                Assert.True(oml.OML_GetList("", list));
                Assert.True(list.Task.Wait(10000));
                // The listed name is the destination name passed to OML_Send, not the local file
                // name.
                Assert.Equal(new[] { "a.bin" }, list.Task.Result.OptionValue);

                // LParam が 0 の容量通知は OptionValue を設定しない
                var capacity = new TaskCompletionSource<Result_OML_GetCapacity>();
                // Both steps run on the owner thread, so the request is registered before the
                // hand-made message is processed.
                owner.Run(() =>
                {
                    oml.OML_GetCapacity("", capacity);
                    oml.WndProc(new WindowMessage { Msg = 32868, WParam = (int)State_OML_Normal.REF_OMLE_NG, LParam = 0 });
                });
                // Result has no timeout and blocks until the hand-made message completes the task.
                Assert.Equal(State_OML_Normal.REF_OMLE_NG, capacity.Task.Result.State);
                Assert.Null(capacity.Task.Result.OptionValue);
                oml.OML_Deinit();
            }
        }

        [Fact]
        public async Task AsyncWrapperRefusesCallsOutOfOrder()
        {
            // Here the owner form passes the Message itself, by reference, to OmlNetAsync.WndProc
            // instead of a converted WindowMessage.
            OmlNetAsync oml = null;
            using (var owner = new OwnerWindow(m => oml?.WndProc(ref m)))
            {
                oml = new OmlNetAsync(owner.Handle);
                // 初期化前：終了は OK、接続は NG（ライブラリは呼ばない。呼べばスタンドインは OK を返す）
                Assert.Equal(State_OML_Okng.REF_OMLE_OK, oml.OML_Deinit().State);
                Assert.Equal(State_OML_Connect.REF_OMLE_NG, (await oml.OML_ConnectAsync()).State);

                // Init's result is not checked; the calls below expect it to have succeeded.
                oml.OML_Init(new REF_OML_TIMEOUTS_T(), new REF_OML_RETRY_T());
                // 接続前：機器への要求は NG、切断は OK
                Assert.Equal(State_OML_Normal.REF_OMLE_NG, (await oml.OML_GetCapacityAsync("")).State);
                // Disconnect before Connect reports OK, in the same way that Deinit before Init
                // does.
                Assert.Equal(State_OML_Connect.REF_OMLE_OK, (await oml.OML_DisconnectAsync()).State);

                Assert.Equal(State_OML_Connect.REF_OMLE_OK, (await oml.OML_ConnectAsync()).State);
                Assert.Equal(State_OML_Normal.REF_OMLE_OK, (await oml.OML_GetCapacityAsync("")).State);
                // 受け付けられない要求（送信元ファイルがない）は待たずに NG
                Assert.Equal(State_OML_Normal.REF_OMLE_NG, (await oml.OML_SendAsync("/no/such/file", "", true, false, "x.bin", new ListProgress())).State);
                // The refused send leaves the wrapper connected, so Disconnect still reports OK.
                Assert.Equal(State_OML_Connect.REF_OMLE_OK, (await oml.OML_DisconnectAsync()).State);
                oml.OML_Deinit();
            }
        }
    }
}
