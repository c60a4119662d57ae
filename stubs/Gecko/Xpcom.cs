// スタンドイン: XPCOM の部品登録・生成とオブザーバーサービス。
using System;
using System.Collections.Generic;

namespace Gecko
{
    public static class Xpcom
    {
        private static readonly Dictionary<string, nsIFactory> factories = new Dictionary<string, nsIFactory>();

        /// <summary>プロトコルハンドラの契約ID（スキーム名を付けて使う）</summary>
        public const string PROTOCOL_CONTRACT = "@mozilla.org/network/protocol;1?name=";

        /// <summary>初期化（スタンドインでは準備するものがない）</summary>
        public static void Initialize(string binDirectory)
        {
        }

        /// <summary>契約IDにファクトリを登録する</summary>
        public static void RegisterFactory(Guid cid, string className, string contractId, nsIFactory factory)
        {
            // The cid and className are ignored and only contractId is kept, whereas XPCOM's
            // component registrar also registers the factory under its class ID.
            lock (factories) { factories[contractId] = factory; }
        }

        internal static nsIFactory GetFactory(string contractId)
        {
            lock (factories) { return factories.TryGetValue(contractId, out var f) ? f : null; }
        }

        /// <summary>
        /// Only these two contract IDs can be created and any other throws ArgumentException,
        /// whereas XPCOM creates any registered component.
        /// </summary>
        public static T CreateInstance<T>(string contractId)
        {
            switch (contractId)
            {
                case "@mozilla.org/network/simple-uri;1":
                    return (T)(object)new SimpleUri("");
                case "@mozilla.org/network/input-stream-channel;1":
                    return (T)(object)new InputStreamChannel();
            }
            throw new ArgumentException("unknown contract: " + contractId);
        }

        public static ObserverService ObserverService { get; } = new ObserverService();

        internal static void NotifyObservers(nsISupports subject, string topic)
        {
            foreach (var o in ObserverService.For(topic)) { o.Observe(subject, topic, null); }
        }
    }

    /// <summary>オブザーバーサービス</summary>
    public class ObserverService
    {
        private readonly List<KeyValuePair<string, nsIObserver>> list = new List<KeyValuePair<string, nsIObserver>>();

        /// <summary>
        /// ownsWeak is ignored and a strong reference is always kept, whereas Gecko holds only a
        /// weak reference when ownsWeak is true.
        /// </summary>
        public void AddObserver(nsIObserver observer, string topic, bool ownsWeak)
        {
            lock (list) { list.Add(new KeyValuePair<string, nsIObserver>(topic, observer)); }
        }

        public void RemoveObserver(nsIObserver observer, string topic)
        {
            lock (list) { list.RemoveAll(p => p.Key == topic && p.Value == observer); }
        }

        internal List<nsIObserver> For(string topic)
        {
            lock (list) { return list.FindAll(p => p.Key == topic).ConvertAll(p => p.Value); }
        }
    }

    /// <summary>simple-uri: 文字列をそのまま持つURI</summary>
    internal class SimpleUri : nsIURI
    {
        public string Spec;

        public SimpleUri(string spec) { Spec = spec; }

        public void GetSpecAttribute(nsAUTF8StringBase aSpec) { aSpec.SetData(Spec); }

        public void SetSpecAttribute(nsAUTF8StringBase aSpec) { Spec = aSpec.ToString(); }
    }

    /// <summary>input-stream-channel: 空のチャンネル</summary>
    internal class InputStreamChannel : nsIChannel
    {
        public long ContentLength;

        public void SetContentLengthAttribute(long aContentLength) { ContentLength = aContentLength; }
    }
}
