/*
 * Every request this WebClient creates gets the shared timeout constant and, for HTTP, the
 * CookieContainer held on the instance, so cookies carry across calls made with one client. On the
 * response side, a WebException whose HTTP status is 401 or 503 is logged and returned as a normal
 * response. Any other failure is rethrown unchanged. ResponseStatusCode is cleared at the start of
 * each response and keeps the status only in those two cases.
 */
using System;
using System.Net;

namespace TorveTia
{
    /// <summary>
    /// Cookie とタイムアウトを扱う WebClient。
    /// 401 と 503 の応答は例外にせず ResponseStatusCode に残して応答を返す（その他のエラーは従来どおり例外）。
    /// </summary>
    internal class EduLibWebClient : WebClient
    {
        /// <summary>
        /// Cookie
        /// </summary>
        public CookieContainer CookieContainer { get; set; }

        /// <summary>
        /// 直前の応答のステータスコード（401/503 のときに設定）
        /// </summary>
        public HttpStatusCode? ResponseStatusCode { get; private set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = EduLibConstant.WEBCLIENT_TIMEOUT;
            if (request is HttpWebRequest httpRequest)
            {
                httpRequest.CookieContainer = this.CookieContainer;
            }
            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            this.ResponseStatusCode = null;
            try
            {
                return base.GetWebResponse(request);
            }
            catch (WebException webEx)
            {
                if (webEx.Response is HttpWebResponse response
                    && (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.ServiceUnavailable))
                {
                    EduLibCommon.OutputLog("HTTPステータス", ((int)response.StatusCode).ToString());
                    this.ResponseStatusCode = response.StatusCode;
                    // Returning the error response lets callers read its body, so they must check
                    // ResponseStatusCode to tell this case from success.
                    return response;
                }
                throw;
            }
        }
    }
}
