// Stands in for the web push client library "WebPush" (web-push-csharp; no registry here serves it), with only
// the members that garmeTo's ModulWebPush calls. VAPID, the aes128gcm payload encryption and the request to the
// subscription's endpoint are handed on to the served package Lib.Net.Http.WebPush.
using System;
using System.Collections.Generic;
using System.Net;
using Lib.Net.Http.WebPush;
using Lib.Net.Http.WebPush.Authentication;

namespace WebPush
{
    public class PushSubscription
    {
        public string Endpoint { get; }
        public string P256DH { get; }
        public string Auth { get; }

        public PushSubscription(string endpoint, string p256dh, string auth)
        {
            Endpoint = endpoint;
            P256DH = p256dh;
            Auth = auth;
        }
    }

    public class VapidDetails
    {
        public string Subject { get; }
        public string PublicKey { get; }
        public string PrivateKey { get; }

        public VapidDetails(string subject, string publicKey, string privateKey)
        {
            Subject = subject;
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }
    }

    public class WebPushException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public WebPushException(string message, HttpStatusCode statusCode, Exception inner) : base(message, inner)
        {
            StatusCode = statusCode;
        }
    }

    public class WebPushClient
    {
        /// <summary>
        /// Encrypts the payload for the subscription's keys and posts it to its endpoint. Options: "vapidDetails"
        /// (VapidDetails) and "TTL" (seconds). A push service's error answer becomes a WebPushException.
        /// </summary>
        public void SendNotification(PushSubscription subscription, string payload, Dictionary<string, object> options)
        {
            var target = new Lib.Net.Http.WebPush.PushSubscription { Endpoint = subscription.Endpoint };
            target.SetKey(PushEncryptionKeyName.P256DH, subscription.P256DH);
            target.SetKey(PushEncryptionKeyName.Auth, subscription.Auth);

            var message = new PushMessage(payload);
            if (options.TryGetValue("TTL", out var ttl))
                message.TimeToLive = Convert.ToInt32(ttl);

            VapidAuthentication vapid = null;
            if (options.TryGetValue("vapidDetails", out var details))
            {
                var v = (VapidDetails)details;
                vapid = new VapidAuthentication(v.PublicKey, v.PrivateKey) { Subject = v.Subject };
            }

            try
            {
                new PushServiceClient().RequestPushMessageDeliveryAsync(target, message, vapid, VapidAuthenticationScheme.Vapid)
                    .GetAwaiter().GetResult();
            }
            catch (PushServiceClientException ex)
            {
                throw new WebPushException(ex.Message, ex.StatusCode, ex);
            }
        }
    }
}
