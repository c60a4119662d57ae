// スタンドイン: Gecko の埋め込みブラウザ。ページの文字とリンクだけを素朴に表示する（スクリプト・CSS・フォームなし）。
// http(s) は1ホップずつ取得し（リダイレクトはブラウザ自身がたどる）、送信前に "http-on-modify-request"、
// 受信後に "http-on-examine-response" でオブザーバーを呼ぶ。取り消されたチャンネルは何も表示しない。
// ファクトリが登録されたスキームは、そのプロトコルハンドラの NewURI と NewChannel に渡す。file:// はローカルファイルを表示する。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Gecko
{
    public class GeckoWebBrowser : UserControl
    {
        /// <summary>
        /// After this many redirects the loop ends and nothing is shown, whereas Firefox stops with
        /// an error page saying the page isn't redirecting properly.
        /// </summary>
        private const int MAX_HOPS = 20;

        private readonly FlowLayoutPanel panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.White,
            Padding = new Padding(8)
        };

        private int generation;
        private volatile string currentSpec;

        /// <summary>表示中のページのアドレス</summary>
        public Uri Url => currentSpec == null ? null : new Uri(currentSpec);

        /// <summary>表示中のページの文字</summary>
        public string DocumentText { get; private set; } = "";

        public GeckoWebBrowser()
        {
            Controls.Add(panel);
        }

        public void Navigate(string url)
        {
            int gen = Interlocked.Increment(ref generation);
            string baseSpec = currentSpec ?? "about:blank";
            Task.Run(() => Load(url, baseSpec, gen));
        }

        public void Reload()
        {
            if (currentSpec != null) { Navigate(currentSpec); }
        }

        private void Load(string url, string baseSpec, int gen)
        {
            try
            {
                Uri target = new Uri(new Uri(baseSpec), url);
                nsIFactory factory = Xpcom.GetFactory(Xpcom.PROTOCOL_CONTRACT + target.Scheme);
                if (factory != null)
                {
                    OpenWithHandler(factory, url, baseSpec);
                }
                else if (target.IsFile)
                {
                    Show(target, File.ReadAllText(target.LocalPath), gen);
                }
                else
                {
                    Fetch(target, gen);
                }
            }
            catch (Exception ex)
            {
                Show(null, ex.Message, gen);
            }
        }

        private static void OpenWithHandler(nsIFactory factory, string url, string baseSpec)
        {
            Guid iid = typeof(nsIProtocolHandler).GUID;
            IntPtr unknown = factory.CreateInstance(null, ref iid);
            var handler = (nsIProtocolHandler)Marshal.GetObjectForIUnknown(unknown);
            nsIURI uri = handler.NewURI(new nsAUTF8String(url), "UTF-8", new SimpleUri(baseSpec));
            // The channel from the handler is never opened or read, so nothing is displayed,
            // whereas Gecko opens the channel and renders the content it delivers.
            handler.NewChannel(uri);
        }

        private void Fetch(Uri target, int gen)
        {
            for (int hop = 0; hop < MAX_HOPS; hop++)
            {
                var request = (HttpWebRequest)WebRequest.Create(target);
                request.AllowAutoRedirect = false;
                request.Proxy = ProxyFromPreferences();
                // Only the main document is requested; images, scripts and other subresources
                // never get channels, so observers see none of the requests Gecko would make for
                // them.
                var channel = new BrowserHttpChannel(request, true);
                Xpcom.NotifyObservers(channel, "http-on-modify-request");
                if (channel.Cancelled) { return; }

                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    response = (HttpWebResponse)ex.Response;
                }
                using (response)
                {
                    channel.ResponseStatus = (uint)response.StatusCode;
                    Xpcom.NotifyObservers(channel, "http-on-examine-response");
                    if (channel.Cancelled) { return; }
                    string location = response.Headers["Location"];
                    if ((int)response.StatusCode / 100 == 3 && !string.IsNullOrEmpty(location))
                    {
                        target = new Uri(target, location);
                        continue;
                    }
                    // The body is always decoded as UTF-8, whatever charset the response or the
                    // page declares, unlike Gecko, which honours the declared charset.
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        Show(target, reader.ReadToEnd(), gen);
                    }
                    return;
                }
            }
        }

        /// <summary>設定 network.proxy.* が手動（1）のときのプロキシ</summary>
        private static IWebProxy ProxyFromPreferences()
        {
            // Only manual mode (1) with network.proxy.http is honoured, and it is used for https
            // as well; any other type, including Gecko's default system mode (5), connects
            // directly here.
            if (!(GeckoPreferences.User["network.proxy.type"] is int type) || type != 1) { return null; }
            string host = GeckoPreferences.User["network.proxy.http"] as string;
            int port = GeckoPreferences.User["network.proxy.http_port"] is int p ? p : 0;
            return string.IsNullOrEmpty(host) ? null : new WebProxy(host, port);
        }

        /// <summary>HTMLを文字とリンクの並びにする</summary>
        private static List<KeyValuePair<string, string>> Parse(string html)
        {
            var items = new List<KeyValuePair<string, string>>();
            html = Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, "<br\\s*/?>|</(p|div|li|h[1-6]|title|tr)>", "\n", RegexOptions.IgnoreCase);
            var link = new Regex("<a\\s[^>]*href\\s*=\\s*[\"']([^\"']*)[\"'][^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            int pos = 0;
            foreach (Match m in link.Matches(html))
            {
                AddText(items, html.Substring(pos, m.Index - pos));
                items.Add(new KeyValuePair<string, string>(Text(m.Groups[2].Value).Trim(), WebUtility.HtmlDecode(m.Groups[1].Value)));
                pos = m.Index + m.Length;
            }
            AddText(items, html.Substring(pos));
            return items;
        }

        private static string Text(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
        }

        private static void AddText(List<KeyValuePair<string, string>> items, string html)
        {
            foreach (string line in Text(html).Split('\n'))
            {
                if (line.Trim().Length > 0) { items.Add(new KeyValuePair<string, string>(line.Trim(), null)); }
            }
        }

        private void Show(Uri uri, string html, int gen)
        {
            if (gen != generation) { return; }
            var items = Parse(html);
            MethodInvoker show = () =>
            {
                if (gen != generation) { return; }
                panel.SuspendLayout();
                panel.Controls.Clear();
                foreach (var item in items)
                {
                    Label label;
                    if (item.Value == null)
                    {
                        label = new Label { Text = item.Key };
                    }
                    else
                    {
                        var linkLabel = new LinkLabel { Text = item.Key, Tag = item.Value };
                        linkLabel.LinkClicked += (s, e) => Navigate((string)((Control)s).Tag);
                        label = linkLabel;
                    }
                    label.AutoSize = true;
                    label.MaximumSize = new Size(Math.Max(200, panel.ClientSize.Width - 30), 0);
                    label.Margin = new Padding(0, 4, 0, 4);
                    panel.Controls.Add(label);
                }
                panel.ResumeLayout();
                if (uri != null) { currentSpec = uri.AbsoluteUri; }
                DocumentText = string.Join("\n", items.ConvertAll(i => i.Key));
            };
            if (IsHandleCreated) { BeginInvoke(show); } else { show(); }
        }
    }
}
