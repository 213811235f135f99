/*
 * Performs the provider call behind ClassDynDNS.update. A URL template is filled with domain, IP
 * address, user and password, and the call is logged with the password masked. The response body
 * goes to checkSuccess, whose answer becomes doUpdate's result. When the template has no
 * {password} placeholder, the credentials travel as an HTTP basic Authorization header instead.
 * HTTP errors become a readable message stored in the exception's Data under "zusatzinfo" and are
 * rethrown, so update logs them and raises IpUpdateFailed.
 */
using System;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace garmeTo {
    public class ClassDynDnsUrlUpdater:ClassDynDNS {
        /// <summary>
        /// Filled by replacing {domain}, {ipaddr}, {user} and {password}; all other text is sent as
        /// written.
        /// </summary>
        private string updateUrlTemplate;

        public ClassDynDnsUrlUpdater(string updateUrlTemplate,string user,string password,string domain) : base(user,password,domain) {
            this.updateUrlTemplate=updateUrlTemplate;
        }

        public override string actBezeichnung {get{return "DDNS URL-Update"; }}

        /// <summary>
        /// provides a hook to check the providers server answer
        /// </summary>
        protected virtual bool checkSuccess(string serverResponse) { 
            // Override this to judge the body text; returning false makes update throw with this
            // body as the server message.
            return true;
        }

        protected override bool doUpdate(string ipAdresse, out string serverMessage) {
            HttpWebRequest request;
            string updateCall;
            string errorMessage="";

            // Only the user name is URL-escaped, so a user "a b" becomes "a%20b"; domain and IP
            // address go in as given. {password} stays in place until the two copies below are
            // made.
            string url=updateUrlTemplate.Replace("{domain}", domain).Replace("{ipaddr}", ipAdresse).Replace("{user}", Uri.EscapeDataString(user));

            //query string ohne Passwort für Logging
            updateCall=url.Replace("{password}", "******");

            //url mit password aufrufen
            string passwortUrl=url.Replace("{password}", Uri.EscapeDataString(password));

            log("Aufruf: '" + updateCall + "'");
            request=(HttpWebRequest)WebRequest.Create(passwortUrl);

            // Tested on the template, not the filled URL: if the password is in the URL no header
            // is added, otherwise basic authentication carries user and password.
            if(!updateUrlTemplate.Contains("{password}")) {
                request.Headers.Add(HttpRequestHeader.Authorization, ModulSystem.getHttpBasicAuthHeader(user,password,false));
            }

            try {
                using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
                    using(StreamReader reader=new StreamReader(response.GetResponseStream())) {
                        serverMessage=reader.ReadToEnd();
                    }
                }
                return checkSuccess(serverMessage);
            } catch(WebException ex) {
                // Response is null when no HTTP answer arrived, such as on a timeout or a failed
                // name lookup; the message then holds only the URL line.
                if(ex.Response!=null) {
                    switch(((HttpWebResponse)ex.Response).StatusCode) {
                        case HttpStatusCode.BadRequest:
                            //schlechtes Request, ev. Domain ungültig
                            errorMessage = "Eventuell ist die angegebene Domain '" + domain + "' ungültig";
                            break;
                        case HttpStatusCode.Unauthorized:
                            errorMessage="Benutzer oder Kennwort ungültig";
                            break;
                        case (HttpStatusCode)429:
                            errorMessage="Es wurde zu oft versucht die IP-Adresse zu aktualisieren."; 
                            // Retry-After is read as seconds: 90 gives 1.5 minutes, shown as 2.5
                            // after the added one.
                            int retryafter=ModulDatentypen.nzInt(((HttpWebResponse)ex.Response).Headers.Get("Retry-After"));
                            if(retryafter>0) {
                                errorMessage = errorMessage +  " Die Anfrage kann erst in " + (new TimeSpan(0,0, 0, retryafter, 0).TotalMinutes + 1) + " Minuten wiederholt werden";
                            }
                                
                            break;
                        default:
                            errorMessage=((HttpWebResponse)ex.Response).StatusDescription;
                            break;
                    }

                }
                //Zu der Fehlermeldung noch ein paar Infos dazu packen (u.A. der URL-Aufruf)
                if(!string.IsNullOrEmpty(errorMessage)) errorMessage=errorMessage + "\r\n";
                // The masked URL is appended here, not the one that was sent.
                errorMessage=errorMessage + "URL: " + updateCall;
                ex.Data.Add("zusatzinfo", errorMessage);
                throw;
            }
        }
    }
}
