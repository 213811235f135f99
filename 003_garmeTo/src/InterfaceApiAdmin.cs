/*
 * Defines the JSON web contract for the administration side of the service. It shares the
 * InterfaceApiBasis operations with InterfaceAPI but is a separate contract, so its login is
 * independent of the client login. Apart from login and isLoginPossible, every operation takes an
 * IDSitzung as its first argument, except importCertificate, which takes a raw body stream.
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
    public interface InterfaceApiAdmin : InterfaceApiBasis
    {
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object createDatabase(string IDSitzung, string IDAdresse, string EMail, string passwordHash);

        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getSitzungen(string IDSitzung);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getServiceSettings(string IDSitzung);
        [OperationContract]
        [WebInvoke( ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest, Method = "POST" )]
        object setServiceSettings(string IDSitzung, string settings);
        /// <summary>
        /// Returns a string rather than an object and takes only the password. It is the only
        /// operation here with a string result.
        /// </summary>
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        string login(string password);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object isLoginPossible();
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object testSettingDatabase(string IDSitzung, string datenordner);
        /// <summary>
        /// This is a POST with a wrapped JSON body, and settings is a single string member, as in
        /// setServiceSettings and testSettingDynDns.
        /// </summary>
        [OperationContract]
        [WebInvoke( ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest, Method = "POST" )]
        object testSettingSmtp(string IDSitzung, string settings);
        [OperationContract]
        [WebInvoke( ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest, Method = "POST" )]
        object testSettingDynDns(string IDSitzung, string settings);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object currentUpdateVersion(string IDSitzung);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object doOnlineUpdate(string IDSitzung, int delaySecs);

        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object datenordnerReinitialisieren(string IDSitzung);
        /// <summary>
        /// The request body is delivered unparsed as the only parameter, so any session id must
        /// travel inside it.
        /// </summary>
        [OperationContract]
        [WebInvoke( ResponseFormat = WebMessageFormat.Json )]
        object importCertificate(Stream fileByteStream);

        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getDirectoryList(string IDSitzung, string pfad);
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getFileList(string IDSitzung, string pfad);

        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object restartService(string IDSitzung);

        /// <summary>
        /// fileType is a plain int whose range the contract does not fix, and the file is returned
        /// as raw bytes.
        /// </summary>
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        Stream getLogFile(string IDSitzung, int fileType);

        /// <summary>
        /// Besides the caller's own IDSitzung, this call takes a second id, IDSitzungClosed, as a
        /// separate query parameter.
        /// </summary>
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object closeSitzung(string IDSitzung, string IDSitzungClosed );

    }
}
