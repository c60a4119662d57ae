// スタンドイン: C++/CLI の支援ライブラリ（msclr）。OmlNet が使う @lock と context_node_base だけを持つ。
using System;
using System.Threading;

namespace msclr
{
    /// <summary>
    /// オブジェクトのモニターをタイムアウト付きで取得し、Dispose で解放するロック
    /// </summary>
    public sealed class @lock : IDisposable
    {
        private readonly object target;

        public @lock(object target, int timeout)
        {
            if (!Monitor.TryEnter(target, timeout))
            {
                throw new TimeoutException("lock timeout");
            }
            this.target = target;
        }

        public void Dispose()
        {
            Monitor.Exit(target);
        }
    }
}

namespace msclr.interop
{
    /// <summary>
    /// マーシャリング用コンテキストの基底クラス
    /// </summary>
    internal class context_node_base
    {
    }
}
