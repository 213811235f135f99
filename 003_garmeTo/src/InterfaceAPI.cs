/*
 * Defines the JSON web contract for the client side of the service. WCF maps each operation to an
 * HTTP endpoint named after the method. WebGet operations bind their parameters from the query
 * string, and WrappedRequest POST operations bind theirs from the members of one JSON body object.
 * The calls that take no IDSitzung take IDDatabase together with credentials or device data, and
 * most of the other calls take an IDSitzung as their first argument. The file, icon, HTML and
 * logout operations are inherited from InterfaceApiBasis and are served through the same contract.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace garmeTo
{
    /// <summary>
    /// Enthält die Funktionen der WCF Schnittstelle
    /// </summary>
    [ServiceContract( Namespace = "" )]
    public interface InterfaceAPI : InterfaceApiBasis
    {
        /// <summary>
        /// This is a POST with a wrapped JSON body, so the client sends one object whose members
        /// are named IDDatabase and registrierungsDaten. A bare string body would not bind to these
        /// parameters.
        /// </summary>
        [OperationContract]
        [WebInvoke( ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest, Method = "POST" )]
        object startRegistration(string IDDatabase, string registrierungsDaten);
        /// <summary>
        /// This is a GET operation, so every argument travels as a query string parameter of the
        /// same name, and values such as eMail must be URL-encoded by the caller.
        /// </summary>
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object startChangePassword(string IDDatabase, string eMail);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object endChangePassword(string IDDatabase, string eMail, string password, string key, string IDDevice);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object checkDevice(string IDDatabase, string eMail, string password, string IDDevice);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object startRegisterDevice(string IDDatabase, string eMail, string password, string IDDevice, string info);
        /// <summary>
        /// Returns a Stream, which WCF writes to the response as raw bytes. The JSON response
        /// format is not applied to it, unlike the object results of the neighbouring device calls.
        /// </summary>
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        Stream endRegisterDevice(string IDDatabase, string IDUser, string key, string IDDevice, string info);
        /// <summary>
        /// schreibschutz is an optional bool query parameter, so a client may leave it out.
        /// </summary>
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object login(string IDDatabase, string eMail, string password, string IDDevice, bool schreibschutz = false);

        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getSitzungsRecord(string IDSitzung);

        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object createSupportIDSitzung(string IDDatabase, string email, string KDNR_SeriennummerHash);

        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object sendSupportRequest(string IDSitzung);

        #region Preferences
        /// <summary>
        /// typ and datatype are enum parameters that travel in the query string by their member
        /// names, which WCF's query string conversion parses. IDDatabase is the only optional
        /// argument.
        /// </summary>
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getPreference(string IDSitzung, string IDPreference, ClassPreferences.typPreference typ, ModulDatentypen.dbFeldTyp datatype, string IDDatabase = "");
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object setPreference(string IDSitzung, string IDPreference, ClassPreferences.typPreference typ, string wertStr, ModulDatentypen.dbFeldTyp datatype);
        #endregion

        #region Daten
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getObject(string IDSitzung, string IDObject);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getProperties(string IDSitzung, string IDObject);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getRelations(string IDSitzung, string IDObject);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getAbleitungen(string IDSitzung, string IDObject, bool alle);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object clearCache(string IDSitzung);
        /// <summary>
        /// maxRecords and arcAuswahl are plain ints, so nothing in the contract limits their range.
        /// The felder, sel and sort values all arrive as unparsed strings.
        /// </summary>
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object loadRecords(string IDSitzung, string IDObject, string felder, string sel, string sort, int maxRecords, bool klartext, int arcAuswahl);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object countRecords(string IDSitzung, string IDObject, string sel, int arcAuswahl);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object sumRecords(string IDSitzung, string IDObject, string sel, string field, int arcAuswahl);
        /// <summary>
        /// This is a POST with a wrapped JSON body, so changes travels in the body rather than the
        /// URL. It is bound as a single string, not as structured JSON.
        /// </summary>
        [OperationContract]
        [WebInvoke( ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest, Method = "POST" )]
        object saveRecord(string IDSitzung, string IDObject, string IDInstanz, string changes);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        Stream getDocument(string IDSitzung, string IDDocument, int maxDx);
        /// <summary>
        /// A Stream is the only parameter, so WCF hands over the unparsed request body. No
        /// IDSitzung is part of the signature, so any session data must be carried inside that
        /// body. A WebInvoke without a Method defaults to POST.
        /// </summary>
        [OperationContract]
        [WebInvoke( ResponseFormat = WebMessageFormat.Json )]
        object saveDocu(Stream fileByteStream);
        /// <summary>
        /// Uses the same raw-body binding as saveDocu.
        /// </summary>
        [OperationContract]
        [WebInvoke( ResponseFormat = WebMessageFormat.Json )]
        object uploadFile(Stream fileByteStream);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getVorlage(string IDSitzung, string IDVorlage);
        #endregion

        /// <summary>
        /// All seven strings arrive as members of one wrapped JSON POST body.
        /// </summary>
        [OperationContract]
        [WebInvoke( ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest, Method = "POST" )]
        object sendEMail(string IDSitzung, string EMail, string betreff, string data, string bezugIdObjekt, string bezugIdInstanz, string idAdresse);


        #region Protokoll 
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object loadProtokoll(string IDSitzung, string IDObject, string IDInstanz);
        #endregion

        #region Kundenportal Aktionen
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object kupoBenutzerAnlegenSperren(string IDSitzung, string IDAdresse, bool sperren);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object kupoTempLogin(string IDSitzung, string IDAdresse);
        #endregion

        #region Benutzer-Sperrung
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object istGesperrt(string IDSitzung, string IDAdresse);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object sperrungAufheben(string IDSitzung, string IDAdresse);
        #endregion

        #region Push-Nofifications
        /// <summary>
        /// subscription is passed as one query string value, so it must be URL-encoded in full.
        /// </summary>
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object checkSubscription(string IDSitzung, string subscription, string IDDevice);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object subscribe(string IDSitzung, string subscription, string IDDevice);
        /// <summary>
        /// Unlike checkSubscription and subscribe, this call takes no IDDevice.
        /// </summary>
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object unsubscribe(string IDSitzung, string subscription);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object sendPushNotification(string IDSitzung, string IDAdresse, string message, string title);
        #endregion

    }
}
