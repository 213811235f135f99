/*
 * Records user logins as daily counters on a remote portal reached over HTTPS. The constructor
 * hashes the licence's customer and serial numbers and reads the portal user name from the
 * licence. logAnmeldung maps the touch type to a login category and makes sure a support session
 * exists through initSupportSitzung and checkLoginNotwendig. It then loads today's counter record
 * for the session's address and category, adds the new count and writes the total back. The
 * session id, address id and groups are shared fields set by initSupportSitzung, and
 * logoutWebSitzung clears the session id. Every call goes through touchPortalRequest, which uses a
 * timeout-limited web client and the base URL from getURL.
 */
using garmeTo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

/// <summary>
/// A WebClient that gives each of its requests the timeout, in milliseconds, that was passed at
/// construction.
/// </summary>
public class ClassWebClient : System.Net.WebClient
{
    public int actTimeoutMillis;

    public ClassWebClient(int timeoutMillis)
    {
        actTimeoutMillis = timeoutMillis;
    }

    protected override WebRequest GetWebRequest(Uri address)
    {
        WebRequest request = base.GetWebRequest(address);
        request.Timeout = actTimeoutMillis;
        return request;
    }
}

    public class ClassValranorClient
    {
        /// <summary>
        /// The login categories recorded on the portal; their integer values are what gets stored
        /// in, and queried from, daten2.
        /// </summary>
        private enum LoginTyp
        {
            touchLight = 3000,
            touchStandard = 3001,
            kundenportalLight = 3002,
            kundenportalStandard = 3003
        }
        /// <summary>
        /// SHA-512 hash of the customer number and the serial number joined by an underscore, sent
        /// when a support session is created.
        /// </summary>
        private string actKdNR_SNrHash;
        public string actDomain;
        public int actPort;
        public string actIDAdresse;
        public string actIDSitzung;
        public Dictionary<string, string> actGruppen;
        public string actIDDevice;
        public string actEMail;
        
        protected int actRequestTimeout = 10000;
        private ModulDatenordner.typTouch typTouch;

        public ClassValranorClient(ClassService service)
        {
            actDomain = "kundenportal.example";
            actPort = 443;
            actKdNR_SNrHash = ModulString.sha512HashBerechnen(service.getLizenzKundennummer() + "_" + service.getLizenzSeriennummer());
            // The portal user name comes from the licence, and without it no session can be
            // requested, so construction fails.
            actEMail = ModulDatentypen.nzStr(service.actLizenz.getPara("Lizenzdaten", "KundenportalBenutzer", ModulDatentypen.dbFeldTyp.typText, null, true));
            if (string.IsNullOrEmpty(actEMail))
            {
                throw new Exception("Kein KundenportalBenutzer in der Lizenz enthalten");
            }
            typTouch = service.actTypTouch;
        }

        public void logAnmeldung(bool endkunde, int anzahl)
        {
            ClassDbRecord valuesDB;
            ClassDbRecord anfrageDB;
            string IDObject = "cd08c4d7-0997-4a35-9d4e-cc3e4628a17a";
            Dictionary<string, object> dbValues = null;
            string IDInstanz;
            LoginTyp loginTyp;
            // Customer-portal types log a portal category for end customers and touchStandard
            // otherwise; read-only touch logs touchLight and full touch logs touchStandard. Any
            // other type throws before a network call is made.
            switch (typTouch)
            {
                case ModulDatenordner.typTouch.kundenportalLight:
                    loginTyp = endkunde ? LoginTyp.kundenportalLight : LoginTyp.touchStandard;
                    break;
                case ModulDatenordner.typTouch.kundenportalStandard:
                case ModulDatenordner.typTouch.kundenportalPremium:
                    loginTyp = endkunde ? LoginTyp.kundenportalStandard : LoginTyp.touchStandard;
                    break;
                case ModulDatenordner.typTouch.touchNurLesen:
                    loginTyp = LoginTyp.touchLight;
                    break;
                case ModulDatenordner.typTouch.touchVollversion:
                    loginTyp = LoginTyp.touchStandard;
                    break;
                default:
                    throw new Exception(String.Format("Unbekannter Touchtyp: {0:D}", typTouch));
            }
            // The method makes up to three attempts, and only a WebException triggers another try;
            // after a third failure it returns without an error. Other exceptions, including the
            // explicit empty-response ones, propagate at once.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    initSupportSitzung();
                    // Selects today's counter record for this address and category; {2:D} writes
                    // the enum as its number, for example touchStandard as 3001.
                    String sel = String.Format("bezugidinstanz='{0}' AND daten1='{1}' AND daten2='{2:D}'",
                      actIDAdresse, ModulDatentypen.dataToString(DateTime.Today, ModulDatentypen.dbFeldTyp.typDatum, true), loginTyp);
                    String parameter = "idsitzung=" + HttpUtility.UrlEncode(actIDSitzung) + "&" +
                     "idobject=" + IDObject + "&" +
                     "felder=daten4" + "&" + 
                     "sel=" + HttpUtility.UrlEncode(sel) + "&" +
                     "arcauswahl=" + ((int)archivAuswahl.nurAktive);
                    string reqResult = touchPortalRequest(getURL(), "loadRecords", parameter, false);
                    if (string.IsNullOrEmpty(reqResult)) { throw new Exception("Aufruf 'loadRecords' fehlgeschlagen"); }
                    Newtonsoft.Json.Linq.JArray resultJson = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(reqResult);
                    // Only the first matching record is used, turned into a dictionary from field
                    // name to value.
                    if (resultJson.Count() > 0)
                    {
                        dbValues = resultJson.First.ToDictionary(t => ((Newtonsoft.Json.Linq.JProperty)t).Name,
                            t => (object)((Newtonsoft.Json.Linq.JProperty)t).Value);
                    }
                    valuesDB = new ClassDbRecord();
                    int anzahlGesamt = anzahl;
                    // If no record exists, the instance id stays empty and the key fields are sent
                    // with the count. Otherwise the existing id is reused and its stored count is
                    // added, so daten4 = 5 and anzahl = 2 saves 7.
                    if (dbValues == null)
                    {
                        IDInstanz = "";
                        valuesDB.setValue("bezugidinstanz", actIDAdresse);
                        valuesDB.setValue("daten1", ModulDatentypen.dataToString(DateTime.Today, ModulDatentypen.dbFeldTyp.typDatum, true));
                        valuesDB.setValue("daten2", Convert.ToInt32(loginTyp));
                    }
                    else
                    {
                        IDInstanz = ModulDatentypen.nzStr(dbValues["system_id"]);
                        anzahlGesamt += ModulDatentypen.nzInt(dbValues["daten4"]);
                    }
                    valuesDB.setValue("daten4", anzahlGesamt);
                    anfrageDB = new ClassDbRecord();
                    anfrageDB.setValue("idsitzung", actIDSitzung);
                    anfrageDB.setValue("idobject", IDObject);
                    anfrageDB.setValue("idinstanz", IDInstanz);
                    // The changes field is itself a JSON string nested inside the JSON body, and
                    // this request is posted rather than sent as a query.
                    anfrageDB.setValue("changes", Newtonsoft.Json.JsonConvert.SerializeObject(valuesDB));
                    reqResult = touchPortalRequest(getURL(), "saveRecord", 
                        Newtonsoft.Json.JsonConvert.SerializeObject(anfrageDB), true);
                    if (string.IsNullOrEmpty(reqResult)) { throw new Exception("Aufruf 'saveRecord' fehlgeschlagen"); }
                }
                catch (System.Net.WebException)
                {
                    //try again
                    continue;
                }
                break;
            }
        }

        private void initSupportSitzung()
        {
            // An existing session is reused while the portal still knows it; otherwise a new one
            // is created and the session id, group list and address id are all replaced together.
            if (checkLoginNotwendig())
            {
                string reqResult = touchPortalRequest(getURL(), "createSupportIDSitzung", "IDDevice=" + actIDDevice + "&email=" + HttpUtility.UrlEncode(actEMail) + "&KDNR_SeriennummerHash=" + actKdNR_SNrHash, false);
                if (String.IsNullOrEmpty(reqResult)) { throw new Exception("Aufruf 'createSupportIDSitzung' fehlgeschlagen"); }
                Newtonsoft.Json.Linq.JObject parsed = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(reqResult);
                actIDSitzung = ModulDatentypen.nzStr(parsed["idsitzung"]);
                actGruppen = ModulString.listeToDictionary<String>(ModulDatentypen.nzStr(parsed["groups"]), ",", true);
                actIDAdresse = ModulDatentypen.nzStr(parsed["idadresse"]);
            }
        }

        /// <summary>
        /// Errors from the logout call are swallowed, and the session id is cleared in every case,
        /// so the next initSupportSitzung creates a new session.
        /// </summary>
        public void logoutWebSitzung()
        {
            try
            {
                touchPortalRequest(getURL(), "logout", "IDSitzung=" + HttpUtility.UrlEncode(actIDSitzung), false);
            }
            catch (Exception) { }
            finally { actIDSitzung = ""; }
        }
                
        public String touchPortalRequest(string url, string funktion, string parameter, bool post)
        {
            // Both a URL and a function name are required, and the request path is url/funktion.
            if ((url == "") | (funktion == "")) { throw new Exception("Erwarte URL und Funktion!"); }
            String reqString = url + "/" + funktion;
            // GET requests carry the parameter as a query string, appended only when it is
            // non-empty; POST requests send it as the UTF-8 body instead, so callers must encode
            // the values themselves.
            if ((!post) && (parameter != ""))
            {
                reqString += "?" + parameter;
            }
            ClassWebClient wclient = new ClassWebClient(actRequestTimeout);
            if(post)
            {
                return ModulString.bytesToString(wclient.UploadData(reqString, ModulString.stringToBytes(parameter, Encoding.UTF8)));
            }
            else
            {
                return ModulString.bytesToString(wclient.DownloadData(reqString));
            }
        }

        /// <summary>
        /// Returns true when there is no session id, when getSitzungsRecord comes back empty, or
        /// when the check throws, so a failed check leads to a new login rather than an error.
        /// </summary>
        protected bool checkLoginNotwendig()
        {
            try
            {
                string reqResult;
                if (String.IsNullOrEmpty(actIDSitzung)) { return true; }
                reqResult = touchPortalRequest(getURL(), "getSitzungsRecord", "IDSitzung=" + HttpUtility.UrlEncode(actIDSitzung), false);
                return String.IsNullOrEmpty(reqResult);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Throws when ModulNetzwerk.checkTcpPort reports the portal's host and port unreachable,
        /// with 5000 passed as its limit.
        /// </summary>
        public void checkErreichbarkeit()
        {
            if (!ModulNetzwerk.checkTcpPort(actDomain, actPort, 5000))
            {
                throw new Exception("TCP-Port nicht erreichbar");
            }
        }
        public String getURL()
        {
            return String.Format("https://{0}:{1}", actDomain, actPort);
        }
    }
