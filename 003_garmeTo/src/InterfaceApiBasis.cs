/*
 * Declares the operations that the client and admin contracts both inherit, so both endpoints
 * serve files, icons, HTML pages and logout in the same way.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace garmeTo
{
    /// <summary>
    /// Gemeinsame Funktionen die für InterfaceApiAdmin und InterfaceAPI als Basis benötigt werden
    /// </summary>
    [ServiceContract( Namespace = "" )]
    public interface InterfaceApiBasis
    {
        /// <summary>
        /// UriTemplate "*" matches any path that no more specific template claims, which makes this
        /// the catch-all handler.
        /// </summary>
        [OperationContract]
        [WebGet( UriTemplate = "*" )]
        Stream provideFile();
        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        Stream getIcon(string icon);

        [OperationContract]
        [WebGet( ResponseFormat = WebMessageFormat.Json )]
        object getHTMLFile( string datei, string IDDatabase = "");

        #region Authentifizierung
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        object logout(string IDSitzung);
        #endregion
    }
}
