using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace garmeTo
{
    /// <summary>
    /// Netzwerk-Funktionen
    /// </summary>
    public static class ModulNetzwerk
    {
        // Dienst, der die eigene externe IP-Adresse als Text liefert
        private const string externeIpUrl = "https://api.ipify.org";

        // für die Proxy-Authentifizierung gemerkte Benutzerdaten (gelten bis zum Programmende)
        private static NetworkCredential actProxyCredentials;

        public static bool isValidPort(int port)
        {
            return port > 0 && port <= 65535;
        }

        /// <summary>
        /// Loopback- oder Adresse aus einem privaten/lokalen Netz (10/8, 172.16/12, 192.168/16, 169.254/16, IPv6 link-/site-local, fc00::/7)
        /// </summary>
        public static bool isLocalAdress(IPAddress adresse)
        {
            if (adresse.IsIPv4MappedToIPv6) adresse = adresse.MapToIPv4();
            if (IPAddress.IsLoopback(adresse)) return true;
            byte[] b = adresse.GetAddressBytes();
            if (adresse.AddressFamily == AddressFamily.InterNetwork)
            {
                return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
            }
            return adresse.IsIPv6LinkLocal || adresse.IsIPv6SiteLocal || (b[0] & 0xFE) == 0xFC;
        }

        /// <summary>
        /// Lädt den Inhalt der URL als Text (UTF-8). Fehler kommen als WebException.
        /// </summary>
        public static string downloadString(string url, IWebProxy proxy = null)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                if (proxy != null) client.Proxy = proxy;
                return client.DownloadString(url);
            }
        }

        public static void downloadFile(string url, string zielDateiPfad, IWebProxy proxy)
        {
            using (var client = new WebClient())
            {
                if (proxy != null) client.Proxy = proxy;
                client.DownloadFile(url, zielDateiPfad);
            }
        }

        public static string getExternalIpAddress()
        {
            return IPAddress.Parse(downloadString(externeIpUrl).Trim()).ToString();
        }

        /// <summary>
        /// Prüft, ob innerhalb von timeoutMs eine TCP-Verbindung zu host:port aufgebaut werden kann
        /// </summary>
        public static bool checkTcpPort(string host, int port, int timeoutMs)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    IAsyncResult verbindung = client.BeginConnect(host, port, null, null);
                    if (!verbindung.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                    client.EndConnect(verbindung);
                    return client.Connected;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Ruft die URL über den Proxy auf. False nur, wenn der Proxy die Anmeldung verweigert (407).
        /// </summary>
        public static bool checkHttpProxy(string url, IWebProxy proxy)
        {
            var request = WebRequest.Create(url);
            request.Method = "HEAD";
            request.Proxy = proxy;
            try
            {
                request.GetResponse().Close();
                return true;
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                return response?.StatusCode != HttpStatusCode.ProxyAuthenticationRequired;
            }
        }

        /// <summary>
        /// System-Proxy mit den gemerkten Benutzerdaten (ohne gemerkte Daten mit der Windows-Anmeldung)
        /// </summary>
        public static IWebProxy getProxyWithStoredCredentials()
        {
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = actProxyCredentials ?? CredentialCache.DefaultCredentials;
            return proxy;
        }

        public static void saveProxyCredentials(string user, string password)
        {
            actProxyCredentials = new NetworkCredential(user, password);
        }
    }
}
