/*
 * Redirects WCF requests from non-local callers. The endpoint behavior gives each dispatcher an
 * inspector that holds the redirect base. The inspector checks the caller's IP on every request
 * and passes a redirect target to its reply hook, which turns the reply into an HTTP 302.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace garmeTo {
	// Neue Endpunkt-Behavior erstellen.
	internal class IpFilterEndpointBehavior : IEndpointBehavior {
        //Wenn angegeben, wird bei der fehlerhaften Anmeldung umgeleitet
        Uri umleitung;
        public IpFilterEndpointBehavior(Uri urlUmleitung) {
            umleitung = urlUmleitung;
        }

		#region IEndpointBehavior Members 

		/// <summary>
		/// Only the dispatch side does anything; the other interface members are empty.
		/// </summary>
		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {
			endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new IpFilterMessageInspector(umleitung));
		}

		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) {
		}

		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) {}

		public void Validate(ServiceEndpoint endpoint) {}

		#endregion 
	}

	// Denken Sie daran, alle Anforderungen abzufangen, indem Sie hier die Quell-IP versuchen
	internal class IpFilterMessageInspector : IDispatchMessageInspector {
        private Uri umleitung;
		public IpFilterMessageInspector(Uri umleitung) {
            this.umleitung = umleitung;
        }

		public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext) {
			var endpoint = request.Properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
			// Uses the remote endpoint property when present, otherwise ModulService's address;
			// Parse throws on text that is not an IP.
			IPAddress requestIp = IPAddress.Parse(endpoint?.Address ?? ModulService.getClientIPAddress());

			if (ModulNetzwerk.isLocalAdress(requestIp)) {
                return null;
			} else {
                // A PathAndQuery such as "/api/items?id=5" starts with a slash, so it replaces the
                // base's path and keeps only its scheme and host.
                Uri newUri = new Uri(umleitung, request.Headers.To.PathAndQuery);
                request = null;
                // WCF hands this correlation state to BeforeSendReply for the same request; null
                // there means no redirect.
                return newUri;
			}
		}

		public void BeforeSendReply(ref System.ServiceModel.Channels.Message response, object umleitungUrl) {
            if (umleitungUrl != null) {
                //Anfrage wird abgebrochen und per redirect verarbeitet
                //schaffe alle Headers und StatusCode ...
                var prop = new HttpResponseMessageProperty();
                prop.StatusCode = HttpStatusCode.Found;
                prop.SuppressEntityBody = true;
                // The reply has no body, only the absolute target in the location header.
                prop.Headers.Add("location", ((Uri)umleitungUrl).AbsoluteUri);
                response.Properties[HttpResponseMessageProperty.Name] = prop;
            }
		}
	}

}
