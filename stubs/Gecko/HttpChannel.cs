// スタンドイン: Gecko の HTTP チャンネル（オブザーバーに渡る要求・応答）。
using System;
using System.Net;

namespace Gecko
{
    /// <summary>ブラウザが1回の要求ごとに作るチャンネル</summary>
    internal class BrowserHttpChannel : nsISupports, nsIHttpChannel
    {
        public readonly HttpWebRequest Request;
        public readonly bool IsMainDocument;
        public uint ResponseStatus;
        public bool Cancelled;

        public BrowserHttpChannel(HttpWebRequest request, bool isMainDocument)
        {
            Request = request;
            IsMainDocument = isMainDocument;
        }

        public bool GetIsMainDocumentChannelAttribute() { return IsMainDocument; }

        public void SetContentLengthAttribute(long aContentLength) { }

        public IntPtr QueryInterface(ref Guid uuid) { return IntPtr.Zero; }

        public int AddRef() { return 1; }

        public int Release() { return 1; }
    }
}

namespace Gecko.Net
{
    /// <summary>オブザーバーの subject を HTTP チャンネルとして扱うラッパー</summary>
    public class HttpChannel : IDisposable
    {
        private readonly BrowserHttpChannel channel;

        private HttpChannel(BrowserHttpChannel channel) { this.channel = channel; }

        public static HttpChannel Create(nsISupports supports)
        {
            return supports is BrowserHttpChannel c ? new HttpChannel(c) : null;
        }

        public nsIHttpChannel Instance => channel;

        public Uri Uri => channel.Request.RequestUri;

        public uint ResponseStatus => channel.ResponseStatus;

        public void SetRequestHeader(string header, string value, bool throwOnError)
        {
            try
            {
                switch (header.ToLowerInvariant())
                {
                    case "user-agent": channel.Request.UserAgent = value; break;
                    // HttpWebRequest rejects restricted headers such as Referer through Headers[],
                    // so they throw here or are dropped when throwOnError is false, while Gecko's
                    // channel accepts them.
                    default: channel.Request.Headers[header] = value; break;
                }
            }
            catch (Exception)
            {
                if (throwOnError) { throw; }
            }
        }

        /// <summary>要求を取り消す（ブラウザは何も表示しない）</summary>
        public void Cancel(int status)
        {
            // The status argument is ignored.
            channel.Cancelled = true;
        }

        public void Dispose() { }
    }
}
