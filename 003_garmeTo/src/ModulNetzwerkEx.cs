using System;
using System.Net;

namespace garmeTo
{
    /// <summary>
    /// Ergänzende Netzwerk-Funktionen
    /// </summary>
    public class ModulNetzwerkEx
    {
        /// <summary>
        /// Datei von einer URL herunterladen. Dabei gecachte HTTP-Proxy-Authentifizierung verwenden und bei Bedarf auffordern.
        /// </summary>
        /// <param name="url">Abzurufende URL</param>
        /// <param name="zielDateiPfad">Pfad der zu schreibenden Datei</param>
        /// <param name="benutzerAbfragen">Wenn HTTP-Proxy-Authentifizierung fehlschlägt und dies True ist, Benutzer zur Eingabe auffordern und nochmals versuchen</param>
        public static void downloadFile(String url, String zielDateiPfad, bool benutzerAbfragen = true)
        {
            doHttpAction(url, proxy => ModulNetzwerk.downloadFile(url, zielDateiPfad, proxy), benutzerAbfragen);    // gecachte Benutzerdaten für Proxy-Auth; Nachfragen, falls ungültig und benutzerAbfragen ist True
        }

        /// <summary>
        /// HTTP-Aufruf durchführen, die prüft, ob Anmeldung am Proxy-Server vorliegt
        /// </summary>
        /// <param name="url">Abzurufende URL</param>
        /// <param name="function">Methode, die als ersten Parameter den Proxy-Server entgegennimmt</param>
        /// <param name="benutzerAbfragen">Wenn HTTP-Proxy-Authentifizierung fehlschlägt und dies True ist, wird Benutzer zur Eingabe aufgefordert und erneut versucht</param>
        private static T doHttpFunction<T>(String url, Func<IWebProxy, T> function, bool benutzerAbfragen)
        {
            IWebProxy proxy = null;
            while (true)
            {
                try
                {
                    return function(proxy ?? ModulNetzwerk.getProxyWithStoredCredentials()); // Externen Web-Request durchführen, zuerst mit gecachten Proxy-Daten, danach mit eingegebenen Benutzerdaten
                }
                catch (WebException e)  // z.B. aufgrund Proxy-Fehler: 'The proxy server isn't responding.'
                {
                    var response = e.Response as HttpWebResponse;
                    if (response?.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)  // Bei Proxy-Authentifizierungs-Fehler ggf. fragen
                    {
                        proxy = benutzerAbfragen ? promptForHttpProxy(url) : null;
                        if (proxy == null)
                            throw;
                    }
                    else
                        throw;
                }
            }
        }

        /// <summary>
        /// HTTP-Aufruf durchführen, die prüft, ob Anmeldung am Proxy-Server vorliegt
        /// </summary>
        /// <param name="url">Abzurufende URL</param>
        /// <param name="action">Methode, die als ersten Parameter den Proxy-Server entgegennimmt</param>
        /// <param name="benutzerAbfragen">Wenn HTTP-Proxy-Authentifizierung fehlschlägt und dies True ist, wird Benutzer zur Eingabe aufgefordert und erneut versucht</param>
        private static void doHttpAction(String url, Action<IWebProxy> action, bool benutzerAbfragen)
        {
            doHttpFunction<object>(url, proxy => { action(proxy); return null; }, benutzerAbfragen);
        }

        /// <summary>
        /// Zeigt einen Dialog zur Eingabe der Daten für die HTTP-Proxy-Authentifizierung auf, der solange angezeigt wird, bis die entsprechende Seite aufgerufen werden kann
        /// oder Abbruch gedrückt wird
        /// </summary>
        /// <param name="aufzurufendeUrl">URL für die Überprüfung der Proxy-Verbindung per Aufruf</param>
        /// <returns>Proxy-Instanz oder null bei Abbruch</returns>
        private static IWebProxy promptForHttpProxy(String aufzurufendeUrl)
        {
            String user;
            String passwort;
            IWebProxy proxy;

            do
            {
                if (FormularPassword.passwordPrompt(null, "Geben Sie Benuter und Kennwort für den Proxy-Server ein", out user, out passwort, false, null) == false)
                {
                    return null;
                }

                ModulNetzwerk.saveProxyCredentials(user, passwort);
                proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = new NetworkCredential(user, passwort);
            }
            while (!ModulNetzwerk.checkHttpProxy(aufzurufendeUrl, proxy));
            return proxy;
        }
    }
}
