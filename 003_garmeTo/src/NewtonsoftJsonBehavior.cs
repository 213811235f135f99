/*
 * Replaces WCF's web formatting with Json.NET for operations that take a JSON body or return an
 * object, and adjusts dispatching under Mono. NewtonsoftJsonBehavior is applied to an endpoint
 * after the web behavior has installed its formatters. It wraps each qualifying operation's
 * formatter in NewtonsoftJsonDispatchFormatter, which hands every other case back to the wrapped
 * formatter. Under Mono it also installs PreferLiteralTemplateSelector, so fixed URI templates win
 * over a "*" template, and ServiceErrorHandler, which answers failures with an empty 500. The Mono
 * check is made once and read by both the behavior and the formatter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace garmeTo
{
    /// <summary>
    /// Serialisiert Objekt-Ergebnisse und JSON-Anfragen mit Json.NET. Läuft nach dem WebHttpBehavior und legt
    /// sich um dessen Formatter (GET-Parameter, Streams und void bleiben bei ihm).
    /// </summary>
    internal class NewtonsoftJsonBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Evaluated once, when the type is first used; only the Mono runtime defines a type named
        /// Mono.Runtime, so a non-null lookup marks that runtime.
        /// </summary>
        internal static readonly bool istMono = Type.GetType("Mono.Runtime") != null;

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            if (istMono)
            {
                // Mono nimmt die erste passende Vorlage: UriTemplate "*" (provideFile) würde jedes GET bekommen
                endpointDispatcher.DispatchRuntime.OperationSelector = new PreferLiteralTemplateSelector(endpoint);
                // Mono's WebHttpErrorHandler kann beim Schreiben des Faults den Prozess beenden
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Clear();
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new ServiceErrorHandler());
            }
            // Operations that neither read a JSON body nor return an object keep the formatter set
            // by the web behavior.
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                DispatchOperation dispatchOperation = endpointDispatcher.DispatchRuntime.Operations[operation.Name];
                // Messages[1] is the reply message; a one-way operation has only the request
                // message and counts as void here.
                Type returnType = operation.Messages.Count > 1 && operation.Messages[1].Body.ReturnValue != null ? operation.Messages[1].Body.ReturnValue.Type : typeof(void);
                var parts = operation.Messages[0].Body.Parts;
                // A request is read as JSON only for non-GET operations with at least one
                // parameter and no Stream parameter; for example, a POST taking (string name, int
                // n) qualifies, while a POST taking a Stream does not.
                bool anfrage = operation.Behaviors.Find<WebGetAttribute>() == null && parts.Count > 0 && !parts.Any(p => typeof(Stream).IsAssignableFrom(p.Type));
                // Stream results stay with the inner formatter, so they are written as they are.
                bool antwort = returnType != typeof(void) && !typeof(Stream).IsAssignableFrom(returnType);
                if (anfrage || antwort)
                    dispatchOperation.Formatter = new NewtonsoftJsonDispatchFormatter(operation, dispatchOperation.Formatter, anfrage, antwort);
            }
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

    internal class NewtonsoftJsonDispatchFormatter : IDispatchMessageFormatter
    {
        private OperationDescription operation;
        private IDispatchMessageFormatter inner;
        private bool anfrage, antwort;

        public NewtonsoftJsonDispatchFormatter(OperationDescription operation, IDispatchMessageFormatter inner, bool anfrage, bool antwort)
        {
            this.operation = operation;
            this.inner = inner;
            this.anfrage = anfrage;
            this.antwort = antwort;
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            // Requests not claimed here go through the wrapped formatter, which fills URI template
            // and query parameters.
            if (!anfrage)
            {
                inner.DeserializeRequest(message, parameters);
                if (NewtonsoftJsonBehavior.istMono)
                    abfrageWerteSetzen(message.Headers.To, parameters);
                return;
            }
            JToken body;
            // DateParseHandling.None keeps date-like strings as strings, so ToObject converts them
            // into the parameter's declared type rather than Json.NET turning them into DateTime
            // first.
            using (var reader = new JsonTextReader(new StreamReader(new MemoryStream(getBody(message)), Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
            {
                body = JToken.Load(reader);
            }
            var parts = operation.Messages[0].Body.Parts;
            WebMessageBodyStyle? bodyStyle = operation.Behaviors.Find<WebInvokeAttribute>()?.BodyStyle;
            // With a bare body and one parameter, the body is the whole value; for example, the
            // body 42 goes straight to an int parameter. Wrapped styles, or several parameters,
            // expect an object keyed by parameter name.
            if (bodyStyle != WebMessageBodyStyle.Wrapped && bodyStyle != WebMessageBodyStyle.WrappedRequest && parts.Count == 1)
            {
                parameters[0] = body.ToObject(parts[0].Type);
                return;
            }
            for (int i = 0; i < parts.Count; i++)
            {
                // The cast throws if the body is not a JSON object; a parameter whose name is
                // absent keeps whatever the parameters array already holds.
                JToken wert = ((JObject)body)[parts[i].Name];
                if (wert != null)
                    parameters[i] = wert.ToObject(parts[i].Type);
            }
        }

        /// <summary>
        /// Mono's UriTemplate entschlüsselt die ganze Abfrage, bevor es sie an '&amp;' und '=' trennt: ein Wert mit '='
        /// (z.B. sel=name%3D'x') käme gekürzt an. Die Werte werden hier wie unter .NET erst nach dem Trennen entschlüsselt.
        /// </summary>
        private void abfrageWerteSetzen(Uri adresse, object[] parameters)
        {
            var parts = operation.Messages[0].Body.Parts;
            // Only the first '=' splits key from value, and both are decoded after the split, so
            // sel=name%3D'x' sets sel to name='x'. Pairs without '=' and keys that match no
            // parameter are skipped, and a repeated key ends with its last value.
            foreach (string paar in adresse.Query.TrimStart('?').Split('&'))
            {
                int pos = paar.IndexOf('=');
                // Parameter names are matched ignoring case.
                int i = pos < 0 ? -1 : parts.ToList().FindIndex(p => string.Equals(p.Name, System.Web.HttpUtility.UrlDecode(paar.Substring(0, pos)), StringComparison.OrdinalIgnoreCase));
                if (i >= 0)
                    parameters[i] = new QueryStringConverter().ConvertStringToValue(System.Web.HttpUtility.UrlDecode(paar.Substring(pos + 1)), parts[i].Type);
            }
        }

        /// <summary>
        /// Die Bytes der Anfrage: bei Mono aus der Stream-Eigenschaft seiner RawMessage, sonst aus dem Element Binary.
        /// </summary>
        private static byte[] getBody(Message message)
        {
            // The lookup uses the message's runtime type: a public Stream-typed property named
            // Stream selects the first path; otherwise the body is read as the base64 content of a
            // Binary element.
            var streamProperty = message.GetType().GetProperty("Stream");
            if (streamProperty != null && typeof(Stream).IsAssignableFrom(streamProperty.PropertyType))
            {
                var ms = new MemoryStream();
                ((Stream)streamProperty.GetValue(message, null))?.CopyTo(ms);
                return ms.ToArray();
            }
            var bodyReader = message.GetReaderAtBodyContents();
            bodyReader.ReadStartElement("Binary");
            return bodyReader.ReadContentAsBase64();
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            if (!antwort)
                return inner.SerializeReply(messageVersion, parameters, result);
            // The result is serialized with Json.NET's default settings; a null result becomes the
            // text null.
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
            Message reply;
            if (NewtonsoftJsonBehavior.istMono)
            {
                // Mono's WebMessageEncoder schreibt rohe Inhalte nur für seine RawMessage, die der Formatter für Streams erzeugt
                reply = inner.SerializeReply(messageVersion, parameters, new MemoryStream(body));
            }
            else
            {
                // The Raw body format property makes the web message encoder send the bytes from
                // RawBodyWriter as the response body.
                reply = Message.CreateMessage(messageVersion, operation.Messages[1].Action, new RawBodyWriter(body));
                reply.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Raw));
            }
            // WebOperationContext.Current is used without a null check, so this path needs a web
            // HTTP call context. The content type is set both there and on any
            // HttpResponseMessageProperty of the reply, because the headers of that property are
            // applied to the response as well.
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";
            if (reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out object responseProperty) && responseProperty is HttpResponseMessageProperty)
                ((HttpResponseMessageProperty)responseProperty).Headers[HttpResponseHeader.ContentType] = "application/json; charset=utf-8";
            return reply;
        }
    }

    /// <summary>
    /// Nimmt zuerst die Operationen mit festen Vorlagen (ohne "*"), alles andere entscheidet der Standard-Selector.
    /// </summary>
    internal class PreferLiteralTemplateSelector : WebHttpDispatchOperationSelector
    {
        /// <summary>
        /// Each entry holds the operation name, HTTP method and parsed template, in contract order;
        /// templates containing "*" are left out, so they are reached only through the base
        /// selector.
        /// </summary>
        private List<Tuple<string, string, UriTemplate>> vorlagen = new List<Tuple<string, string, UriTemplate>>();
        private Uri baseUri;

        public PreferLiteralTemplateSelector(ServiceEndpoint endpoint) : base(endpoint)
        {
            baseUri = endpoint.Address.Uri;
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                WebGetAttribute webGet = operation.Behaviors.Find<WebGetAttribute>();
                WebInvokeAttribute webInvoke = operation.Behaviors.Find<WebInvokeAttribute>();
                // An operation with neither WebGet nor a WebInvoke method counts as POST; without
                // a template, its name serves as the template.
                string methode = webGet != null ? "GET" : webInvoke?.Method ?? "POST";
                string vorlage = (webGet != null ? webGet.UriTemplate : webInvoke?.UriTemplate) ?? operation.Name;
                if (!vorlage.Contains("*"))
                    vorlagen.Add(Tuple.Create(operation.Name, methode, new UriTemplate(vorlage)));
            }
        }

        protected override string SelectOperation(ref Message message, out bool uriMatched)
        {
            message.Properties.TryGetValue(HttpRequestMessageProperty.Name, out object requestProperty);
            var httpRequest = requestProperty as HttpRequestMessageProperty;
            if (httpRequest != null && message.Headers.To != null)
            {
                // The first template in contract order that matches both the HTTP method and the
                // request address wins.
                foreach (var vorlage in vorlagen.Where(v => string.Equals(v.Item2, httpRequest.Method, StringComparison.OrdinalIgnoreCase)))
                {
                    UriTemplateMatch match = vorlage.Item3.Match(baseUri, message.Headers.To);
                    if (match != null)
                    {
                        uriMatched = true;
                        // The match is stored under UriTemplateMatchResults, the property from
                        // which the web formatter reads template variables.
                        message.Properties["UriTemplateMatchResults"] = match;
                        return vorlage.Item1;
                    }
                }
            }
            // Non-HTTP messages, and requests that no literal template matches, fall back to the
            // standard selection, where a "*" template can still apply.
            return base.SelectOperation(ref message, out uriMatched);
        }
    }

    /// <summary>
    /// Eigene Fehlerbehandlung: ein fehlerhafter Aufruf wird mit 500 beantwortet und beendet nicht den Prozess.
    /// </summary>
    internal class ServiceErrorHandler : IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            // false: die Antwort aus ProvideFault wird gesendet
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // The fault is an empty message without an action; SuppressEntityBody sends only the
            // 500 status, so the exception text does not reach the client.
            fault = Message.CreateMessage(version, (string)null);
            fault.Properties[HttpResponseMessageProperty.Name] = new HttpResponseMessageProperty { StatusCode = HttpStatusCode.InternalServerError, SuppressEntityBody = true };
        }
    }
}
