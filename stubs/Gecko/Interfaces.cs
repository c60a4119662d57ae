// スタンドイン: Gecko の XPCOM インターフェース（プロジェクトが使うメンバーだけ）。
using System;
using System.Runtime.InteropServices;

namespace Gecko
{
    [ComVisible(true), Guid("00000000-0000-0000-c000-000000000046")]
    public interface nsISupports
    {
        IntPtr QueryInterface(ref Guid uuid);
        int AddRef();
        int Release();
    }

    [ComVisible(true), Guid("00000001-0000-0000-c000-000000000046")]
    public interface nsIFactory
    {
        IntPtr CreateInstance(nsISupports aOuter, ref Guid iid);
        void LockFactory(bool @lock);
    }

    [ComVisible(true), Guid("a49c1e6e-c6f2-4bfb-9b2f-b3a10a9f1f5b")]
    public interface nsIProtocolHandler
    {
        bool AllowPort(int port, string scheme);
        int GetDefaultPortAttribute();
        uint GetProtocolFlagsAttribute();
        void GetSchemeAttribute(nsACStringBase aScheme);
        nsIChannel NewChannel(nsIURI aURI);
        nsIURI NewURI(nsAUTF8StringBase aSpec, string aOriginCharset, nsIURI aBaseURI);
        nsIChannel NewChannel2(nsIURI aURI, nsILoadInfo aLoadinfo);
    }

    public interface nsIURI
    {
        void GetSpecAttribute(nsAUTF8StringBase aSpec);
        void SetSpecAttribute(nsAUTF8StringBase aSpec);
    }

    public interface nsIChannel
    {
        void SetContentLengthAttribute(long aContentLength);
    }

    public interface nsILoadInfo
    {
    }

    public interface nsIHttpChannel : nsIChannel
    {
        bool GetIsMainDocumentChannelAttribute();
    }

    public interface nsIObserver
    {
        void Observe(nsISupports aSubject, string aTopic, string aData);
    }

    /// <summary>文字列の受け渡し用バッファ</summary>
    public class nsACStringBase
    {
        protected string value = "";

        public void SetData(string data) { value = data ?? ""; }

        public override string ToString() { return value; }
    }

    public class nsAUTF8StringBase : nsACStringBase
    {
    }

    public class nsAUTF8String : nsAUTF8StringBase
    {
        public nsAUTF8String() { }

        public nsAUTF8String(string data) { value = data ?? ""; }
    }
}
