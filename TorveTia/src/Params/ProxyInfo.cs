/*
 * Holds proxy settings as plain properties with no logic; both ports start at 0 and every string
 * starts empty, so unset fields are never null.
 */
namespace TorveTia.Params
{
    public class ProxyInfo
    {
        public int http_port { get; set; } = 0;

        public int ssl_port { get; set; } = 0;

        public string proxy_use { get; set; } = "";
        public string http_server { get; set; } = "";
        public string ssl_server { get; set; } = "";
        public string proxy_authenticate { get; set; } = "";

        public string user_id { get; set; } = "";
        public string password { get; set; } = "";
    }
}
