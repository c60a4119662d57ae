/*
 * Serves a custom URL scheme for the embedded Gecko browser by turning each page request into an
 * application event instead of page content. EduLibEventArgs carries the requested address. EduLib
 * implements nsIProtocolHandler, so Gecko calls NewURI to parse an address and then NewChannel or
 * NewChannel2 to open it. NewChannel2 raises evtEduLib with the full address and hands back an
 * empty channel. Every URI and channel it creates is kept in two lists, so Dispose can release
 * their COM references when the handler is torn down.
 */
using Gecko;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TorveTia
{
    public class EduLibEventArgs : EventArgs
    {
        /// <summary>
        /// Set once in the constructor and exposed read-only, so one handler cannot change the
        /// address that other handlers see.
        /// </summary>
        private readonly string _url;

        public EduLibEventArgs(string url)
        {
            this._url = url;
        }

        public string Url
        {
            get
            {
                return this._url;
            }
        }
    }

    internal class EduLib : nsIProtocolHandler, IDisposable
    {
        public delegate void MyEventHandler(EduLibEventArgs e);

        //コールバックイベントのデリゲート変数
        public event MyEventHandler evtEduLib;

        //リソース情報（ｃｃｈａｎｎｅｌの開放時に使用）
        private List<nsIURI> lisnsiUri = new List<nsIURI>();
        /// <summary>
        /// Both lists only grow; their entries are released together in Dispose and never removed
        /// earlier.
        /// </summary>
        private List<nsIChannel> listnsichannel = new List<nsIChannel>();

        public EduLib()
        {

        }

        #region " nsIProtocolHandlerの実装 "

        /// <summary>
        /// Returning false refuses every port Gecko asks this scheme to allow.
        /// </summary>
        public bool AllowPort(int port, string scheme)
        {
            return false;
        }

        public int GetDefaultPortAttribute()
        {
            return -1;// no default port
        }

        public uint GetProtocolFlagsAttribute()
        {
            return 1;
        }

        public void GetSchemeAttribute(nsACStringBase aScheme)
        {

        }

        public nsIChannel NewChannel(nsIURI aURI)
        {
            return NewChannel2(aURI, null);
        }

        public nsIURI NewURI(nsAUTF8StringBase aSpec, string aOriginCharset, nsIURI aBaseURI)
        {
            //aBaseURI（本来はURI）を文字列に変換（絶対アドレスではnull）
            nsAUTF8StringBase test = new nsAUTF8String();
            aBaseURI?.GetSpecAttribute(test);
            string aBaseURIstring = test.ToString();

            nsIURI result = null;
            try
            {
                // Any failure here leaves result null, so the caller receives null instead of an
                // exception.
                result = Xpcom.CreateInstance<nsIURI>("@mozilla.org/network/simple-uri;1");
                result.SetSpecAttribute(aSpec);

                //リソース登録
                lisnsiUri.Add(result);
            }
            catch (Exception ex)
            {

            }
            return result;
        }

        public nsIChannel NewChannel2(nsIURI aURI, nsILoadInfo aLoadinfo)
        {
            nsAUTF8StringBase request_str = new nsAUTF8String();
            aURI.GetSpecAttribute(request_str);
            string request_url = request_str.ToString();


            //▼▼URLにより目的のフォームを表示する▼▼
            this.evtEduLib(new EduLibEventArgs(request_url));

            // The event is raised before the channel exists and without a null check, so a handler
            // must be attached before the browser opens any address in this scheme.
            nsIChannel iface = null;
            try
            {
                iface = Xpcom.CreateInstance<nsIChannel>("@mozilla.org/network/input-stream-channel;1");
                //ｃｈａｎｎｅｌのデータ長を0に設定
                iface.SetContentLengthAttribute(0);


                //リソース登録
                listnsichannel.Add(iface);
            }
            catch (Exception ex)
            {

            }
            // A null channel is never returned: a failed creation becomes an exception for the
            // caller.
            if (iface == null)
            {
                throw new Exception("fatal error, impossible de créer un nsIChannel");
            }
            return iface;

        }

        public void Dispose()
        {
            //リソースの破棄
            foreach (var nsiuri in lisnsiUri)
            {
                // Only entries that are COM objects are released; any other entry is skipped.
                if (nsiuri != null && Marshal.IsComObject(nsiuri))
                {
                    Marshal.ReleaseComObject(nsiuri);
                }
            }
            foreach (var channel in listnsichannel)
            {
                if (channel != null && Marshal.IsComObject(channel))
                {
                    Marshal.ReleaseComObject(channel);
                }
            }
        }


        #endregion

    }
}
