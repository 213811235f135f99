using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;

namespace garmeTo
{
    public static class ModulService
    {
        /// <summary>
        /// Öffnet einen WCF-Webserver (REST/JSON) unter {http|https}://{host}:{port}/{basePath}.
        /// </summary>
        public static ServiceHost startWebServer(int port, bool https, Type serviceType, Type interfaceType, string basePath, string host, bool cors)
        {
            string adresse = $"{(https ? "https" : "http")}://{host}:{port}/{basePath}";
            WebHttpBinding binding = new ClassWebHttpBinding(https ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max
            };
            ServiceHost serviceHost = new ClassServiceHost(serviceType, interfaceType, adresse, binding, true, cors, null, null);
            serviceHost.Open();
            return serviceHost;
        }

        /// <summary>
        /// Öffnet den lokalen Kanal über Named Pipes (net.pipe://localhost/{pipeName}).
        /// </summary>
        public static ServiceHost startNamedPipesServer(Type serviceType, Type interfaceType, string pipeName)
        {
            ServiceHost serviceHost = new ServiceHost(serviceType);
            serviceHost.AddServiceEndpoint(interfaceType, getNamedPipesBinding(), getNamedPipesAdresse(pipeName));
            serviceHost.Open();
            return serviceHost;
        }

        public static ChannelFactory<T> getNamedPipesClientFactory<T>(string pipeName)
        {
            return new ChannelFactory<T>(getNamedPipesBinding(), new EndpointAddress(getNamedPipesAdresse(pipeName)));
        }

        private static NetNamedPipeBinding getNamedPipesBinding()
        {
            // Transport-Sicherheit: der Dienst prüft die Windows-Identität des Aufrufers
            return new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max
            };
        }

        private static string getNamedPipesAdresse(string pipeName)
        {
            return "net.pipe://localhost/" + pipeName;
        }

        /// <summary>
        /// Text für das Protokoll: die Adressen des Kanals.
        /// </summary>
        public static string getKanalInfo(ServiceHost serviceHost, bool cors)
        {
            return string.Join(", ", serviceHost.Description.Endpoints.Select(e => e.ListenUri.AbsoluteUri)) + (cors ? " (CORS)" : "");
        }

        /// <summary>
        /// Setzt Statuscode (ClassHttpException.actCode, sonst 500) und Statusbeschreibung der Antwort und gibt die Fehlermeldung zurück.
        /// </summary>
        public static string setErrorResponse(Exception e)
        {
            // Bei Named Pipes gibt es keine HTTP-Antwort
            if (WebOperationContext.Current != null && getClientProtokoll() != "net.pipe")
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = e is ClassHttpException httpException ? httpException.actCode : HttpStatusCode.InternalServerError;
                // Die Meldung steht in der Statuszeile, dort gehen Zeilenumbrüche verloren
                WebOperationContext.Current.OutgoingResponse.StatusDescription = new string(e.Message.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
            }
            return e.Message;
        }

        /// <summary>
        /// Die Fehlermeldung als Inhalt für Methoden, die einen Stream liefern.
        /// </summary>
        public static Stream getErrorMessageStream(Exception e)
        {
            if (WebOperationContext.Current != null)
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain; charset=utf-8";
            return new MemoryStream(Encoding.UTF8.GetBytes(e.Message));
        }

        /// <summary>
        /// Gibt die IP-Adresse des Aufrufers zurück (nur innerhalb eines WCF-Aufrufs).
        /// </summary>
        public static string getClientIPAddress()
        {
            MessageProperties props = OperationContext.Current.IncomingMessageProperties;
            if (props.Via.Scheme == "net.pipe")
                return "localhost";

            RemoteEndpointMessageProperty endpoint = props[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            if (endpoint != null)
                return endpoint.Address;

            // Mono kennt RemoteEndpointMessageProperty nicht: Adresse über den HttpListenerContext des RequestContext
            object context = getFeld(OperationContext.Current.RequestContext, "context");
            return ((HttpListenerContext)getFeld(context, "ctx")).Request.RemoteEndPoint.Address.ToString();
        }

        private static object getFeld(object objekt, string feld)
        {
            return objekt.GetType().GetField(feld, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(objekt);
        }

        /// <summary>
        /// Gibt das Protokoll der Anfrage zurück: "http", "https" oder "net.pipe".
        /// </summary>
        public static string getClientProtokoll()
        {
            return OperationContext.Current?.IncomingMessageProperties.Via?.Scheme;
        }

        /// <summary>
        /// Lädt die Lizenz vom Webserver und richtet sie ein. True, wenn eine neue oder geänderte Lizenz eingerichtet wurde.
        /// </summary>
        public static bool installiereLizenz(string kundennummer, string seriennummer)
        {
            string lizenzDatei = Path.Combine(ModulSystem.InstallPfad(), "aBLicence.liz");
            string neueLizenz = ModulSetup.lizenzVomWebServerLaden(Path.Combine(Path.GetTempPath(), "garmeToLizenz"), kundennummer, seriennummer, true);
            try
            {
                if (ModulDatei.existDatei(lizenzDatei) && ModulDatei.loadText(lizenzDatei) == ModulDatei.loadText(neueLizenz))
                    return false;
                File.Copy(neueLizenz, lizenzDatei, true);
                return true;
            }
            finally
            {
                ModulDatei.deleteFile(neueLizenz);
            }
        }
    }
}
