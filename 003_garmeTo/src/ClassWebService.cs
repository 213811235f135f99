/*
 * Sets up a WCF web HTTP endpoint with optional CORS handling, an optional IP filter behavior and
 * optional Newtonsoft-based serialization, and adapts the binding for Mono. ClassServiceHost
 * builds the endpoint from these options. EnableCorsEndpointBehavior attaches
 * CorsEnabledMessageInspector, which writes Access-Control headers into each reply and sets the
 * status of OPTIONS requests. NewtonsoftJsonContentTypeMapper treats every request body as raw.
 * Under Mono, ClassWebHttpBinding swaps the web message encoder for a wrapper that supplies
 * "application/octet-stream" when a request has no Content-Type. The wrapper passes all other work
 * to the wrapped encoder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Net;
using garmeTo;
using Newtonsoft.Json.Linq;

namespace garmeTo
{
    /// <summary>
    /// Header names read and written by CorsEnabledMessageInspector.
    /// </summary>
    internal class CorsConstants
    {
        internal const string Origin = "Origin";
        internal const string AccessControlAllowOrigin = "Access-Control-Allow-Origin";
        internal const string AccessControlRequestMethod = "Access-Control-Request-Method";
        internal const string AccessControlRequestHeaders = "Access-Control-Request-Headers";
        internal const string AccessControlAllowMethods = "Access-Control-Allow-Methods";
        internal const string AccessControlAllowHeaders = "Access-Control-Allow-Headers";
        public CorsConstants() { }
    }
    
    /// <summary>
    /// Bereitstellungsklasse für eine WCF-Serivce, die CORS für bestimmte Origins erlaubt
    /// Abgeleitet von System.ServiceModel.ServiceHost;
    /// </summary>
    internal class ClassServiceHost : ServiceHost
    {
        /// <summary>
        /// The host gets no base addresses, so address has to be the full endpoint address.
        /// </summary>
        public ClassServiceHost(Type serviceType, Type interfaceType, string address, WebHttpBinding binding, bool nutzeNewtonsoftSerialisierer, bool corsEnabled, IEnumerable<string> allowedOrigins, Uri nichtLokaleAnfragenUmleitenNach)
            : base(serviceType, new Uri[0])
        {
            // Without a binding, a plain WebHttpBinding is used, and the Mono encoder swap of
            // ClassWebHttpBinding does not happen.
            if (binding == null) { binding = new WebHttpBinding(); }
            if (nutzeNewtonsoftSerialisierer)
            {
                // Maps every content type to Raw, so WCF does not parse XML or JSON bodies itself.
                binding.ContentTypeMapper = new NewtonsoftJsonContentTypeMapper();
            }
            ServiceEndpoint endpoint = AddServiceEndpoint(interfaceType, binding, address);
            WebHttpBehavior behavior = new WebHttpBehavior();
            endpoint.Behaviors.Add(behavior);
            if (corsEnabled)
            {
                // Each endpoint gets its own CORS behavior holding the given origin list.
                endpoint.Behaviors.Add(new EnableCorsEndpointBehavior(allowedOrigins));
            }
            if (nichtLokaleAnfragenUmleitenNach != null)
            {
                endpoint.Behaviors.Add(new IpFilterEndpointBehavior(nichtLokaleAnfragenUmleitenNach));
            }
            // The WebHttpBehavior is changed after being added to the endpoint. This still takes
            // effect because behaviors are applied when the host opens.
            if (nutzeNewtonsoftSerialisierer)
            {
                behavior.DefaultBodyStyle = WebMessageBodyStyle.Bare;
                behavior.DefaultOutgoingResponseFormat = WebMessageFormat.Json;
                behavior.HelpEnabled = false;
                endpoint.Behaviors.Add(new NewtonsoftJsonBehavior());
            }
        }
    }

    /// <summary>
    /// Bereitstellungsklasse, die CORS für Endpunkte ermöglicht
    /// </summary>
    internal class EnableCorsEndpointBehavior : IEndpointBehavior
    {
        private IEnumerable<string> allowedOrigins;
        public EnableCorsEndpointBehavior(IEnumerable<string> allowedOrigins)
        {
            this.allowedOrigins = allowedOrigins;
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // Each dispatcher gets one inspector, and all of them share the same origin list.
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CorsEnabledMessageInspector(allowedOrigins));
        }

        #region Not Implemented
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
        #endregion
    }

    /// <summary>
    /// Bereitstellungsklasse für die CORS-Überprüfung
    /// </summary>
    internal class CorsEnabledMessageInspector : IDispatchMessageInspector
    {
        private IEnumerable<string> allowedOrigins;
        public CorsEnabledMessageInspector(IEnumerable<string> allowedOrigins)
        {
            // A null list becomes empty, which lets every origin through in BeforeSendReply.
            this.allowedOrigins = allowedOrigins ?? new List<string>();
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // The returned request becomes the correlation state that BeforeSendReply receives as
            // inputMessage. Its HTTP headers are read from there.
            return request;
        }

        public void BeforeSendReply(ref Message response, object inputMessage)
        {
            var requestUri = ((Message)inputMessage).Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
            var originHeader = requestUri.Headers[CorsConstants.Origin];
            var requestMethod = requestUri.Headers[CorsConstants.AccessControlRequestMethod];
            var requestHeaders = requestUri.Headers[CorsConstants.AccessControlRequestHeaders];

            HttpResponseMessageProperty responseProperties;
            // Reuses an HTTP response property the service may have set, so its status and headers
            // are kept.
            if (response.Properties.ContainsKey(HttpResponseMessageProperty.Name))
            {
                responseProperties = response.Properties[HttpResponseMessageProperty.Name] as HttpResponseMessageProperty;
            }
            else
            {
                responseProperties = new HttpResponseMessageProperty();
                response.Properties.Add(HttpResponseMessageProperty.Name, responseProperties);
            }

            bool originErlaubt = (allowedOrigins.Count() == 0) || (!String.IsNullOrEmpty(originHeader) && allowedOrigins.Contains(originHeader));

            if (!originErlaubt)
            {
                // Denied origins lose any Allow-Origin header the service set itself.
                responseProperties.Headers.Remove(CorsConstants.AccessControlAllowOrigin);
            }
            else if (responseProperties.Headers.AllKeys.Contains(CorsConstants.AccessControlAllowOrigin))
            {
                // The request's own Origin is echoed back, not a wildcard.
                responseProperties.Headers[CorsConstants.AccessControlAllowOrigin] = originHeader;
            }
            else
            {
                responseProperties.Headers.Add(CorsConstants.AccessControlAllowOrigin, originHeader);
            }

            // The requested method and headers are echoed back unchanged, independent of whether
            // the origin is allowed.
            if (requestMethod != "")
            {
                if (responseProperties.Headers.AllKeys.Contains(CorsConstants.AccessControlAllowMethods))
                {
                    responseProperties.Headers[CorsConstants.AccessControlAllowMethods] = requestMethod;
                }
                else
                {
                    responseProperties.Headers.Add(CorsConstants.AccessControlAllowMethods, requestMethod);
                }
            }

            if (requestHeaders != "")
            {
                if (responseProperties.Headers.AllKeys.Contains(CorsConstants.AccessControlAllowHeaders))
                {
                    responseProperties.Headers[CorsConstants.AccessControlAllowHeaders] = requestHeaders;
                }
                else
                {
                    responseProperties.Headers.Add(CorsConstants.AccessControlAllowHeaders, requestHeaders);
                }
            }
            // OPTIONS requests get 405 for a denied origin and 200 otherwise, without a body.
            // Other methods keep the service's status.
            if (requestUri.Method == "OPTIONS")
            {
                if (!originErlaubt)
                {
                    responseProperties.StatusCode = HttpStatusCode.MethodNotAllowed;                        
                }
                else
                {
                    responseProperties.StatusCode = HttpStatusCode.OK;
                }
                responseProperties.SuppressEntityBody = true;
            }
        }
    }

    public class NewtonsoftJsonContentTypeMapper : WebContentTypeMapper
    {
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            // WebContentFormat.Raw hands the body to the operation as a byte stream.
            return WebContentFormat.Raw;
        }
    }

    /// <summary>
    /// WebHttpBinding, die unter Mono eine POST-Anfrage ohne Content-Type als application/octet-stream an den Web-Encoder gibt:
    /// Monos WebMessageEncoder wirft sonst im Kanal eine ArgumentNullException, die den Prozess beendet
    /// </summary>
    internal class ClassWebHttpBinding : WebHttpBinding
    {
        public ClassWebHttpBinding(WebHttpSecurityMode securityMode) : base(securityMode) { }

        public override BindingElementCollection CreateBindingElements()
        {
            BindingElementCollection elemente = base.CreateBindingElements();
            // On other runtimes the binding elements stay unchanged.
            if (NewtonsoftJsonBehavior.istMono)
            {
                int i = elemente.IndexOf(elemente.Find<WebMessageEncodingBindingElement>());
                // The encoder is replaced at the same index, so the order of the binding elements
                // is kept.
                elemente[i] = new OhneContentTypeEncodingBindingElement((MessageEncodingBindingElement)elemente[i]);
            }
            return elemente;
        }
    }

    internal class OhneContentTypeEncodingBindingElement : MessageEncodingBindingElement
    {
        private MessageEncodingBindingElement inner;
        public OhneContentTypeEncodingBindingElement(MessageEncodingBindingElement inner) { this.inner = inner; }
        public override MessageVersion MessageVersion { get { return inner.MessageVersion; } set { inner.MessageVersion = value; } }
        /// <summary>
        /// The clone wraps the same inner element rather than a copy of it.
        /// </summary>
        public override BindingElement Clone() { return new OhneContentTypeEncodingBindingElement(inner); }
        public override T GetProperty<T>(BindingContext context) { return inner.GetProperty<T>(context); }
        /// <summary>
        /// The inner factory's encoder is wrapped, so only the content-type handling differs.
        /// </summary>
        public override MessageEncoderFactory CreateMessageEncoderFactory() { return new OhneContentTypeEncoderFactory(new OhneContentTypeEncoder(inner.CreateMessageEncoderFactory().Encoder)); }
    }

    internal class OhneContentTypeEncoderFactory : MessageEncoderFactory
    {
        private MessageEncoder encoder;
        public OhneContentTypeEncoderFactory(MessageEncoder encoder) { this.encoder = encoder; }
        public override MessageEncoder Encoder { get { return encoder; } }
        public override MessageVersion MessageVersion { get { return encoder.MessageVersion; } }
    }

    internal class OhneContentTypeEncoder : MessageEncoder
    {
        private MessageEncoder inner;
        public OhneContentTypeEncoder(MessageEncoder inner) { this.inner = inner; }
        public override string ContentType { get { return inner.ContentType; } }
        public override string MediaType { get { return inner.MediaType; } }
        public override MessageVersion MessageVersion { get { return inner.MessageVersion; } }
        /// <summary>
        /// Only a null content type is replaced. An empty string is passed through unchanged.
        /// </summary>
        public override bool IsContentTypeSupported(string contentType) { return inner.IsContentTypeSupported(contentType ?? "application/octet-stream"); }
        /// <summary>
        /// The streamed and buffered read paths both get the same substitution.
        /// </summary>
        public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType) { return inner.ReadMessage(stream, maxSizeOfHeaders, contentType ?? "application/octet-stream"); }
        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType) { return inner.ReadMessage(buffer, bufferManager, contentType ?? "application/octet-stream"); }
        /// <summary>
        /// Writing replies is passed to the inner encoder unchanged.
        /// </summary>
        public override void WriteMessage(Message message, Stream stream) { inner.WriteMessage(message, stream); }
        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset) { return inner.WriteMessage(message, maxMessageSize, bufferManager, messageOffset); }
    }

}
