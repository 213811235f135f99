using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

namespace garmeTo.Tests
{
    public class ModulWebPushTests
    {
        static string base64Url(byte[] daten) => Convert.ToBase64String(daten).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Abonnement eines Browsers für den Endpunkt: P-256-Schlüssel und Auth-Geheimnis
        internal static string abonnement(string endpunkt)
        {
            var erzeuger = new ECKeyPairGenerator("ECDH");
            erzeuger.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var p256dh = ((ECPublicKeyParameters)erzeuger.GenerateKeyPair().Public).Q.GetEncoded(false);
            var auth = new byte[16];
            new SecureRandom().NextBytes(auth);
            return JsonConvert.SerializeObject(new { endpoint = endpunkt, keys = new { p256dh = base64Url(p256dh), auth = base64Url(auth) } });
        }

        [Fact]
        public void sendNotification_gehtVerschluesseltAnDenEndpunkt()
        {
            // Endpunkt ist ein Listener auf 127.0.0.1
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            string endpunkt = "http://127.0.0.1:" + ((IPEndPoint)frei.LocalEndpoint).Port + "/push/geraet1";
            frei.Stop();
            string subscription = abonnement(endpunkt);

            var listener = new HttpListener();
            listener.Prefixes.Add(endpunkt + "/");
            listener.Start();
            HttpListenerRequest anfrage = null;
            long länge = 0;
            var empfang = Task.Run(() =>
            {
                var c = listener.GetContext();
                anfrage = c.Request;
                var inhalt = new MemoryStream();
                c.Request.InputStream.CopyTo(inhalt);
                länge = inhalt.Length;
                c.Response.StatusCode = 410;   // Abonnement beendet
                c.Response.Close();
            });
            var senden = typeof(ModulWebPush).GetMethod("sendNotification", BindingFlags.NonPublic | BindingFlags.Static);
            string vapidPublicKey = (string)typeof(ModulWebPush).GetField("publicKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            try
            {
                if (vapidPublicKey.EndsWith("_PLACEHOLDER"))
                {
                    // die VAPID-Schlüssel sind im Repository verborgen: ohne gültige Schlüssel wird nichts signiert und nichts gesendet
                    var fehler = Assert.Throws<TargetInvocationException>(() => senden.Invoke(null, new object[] { subscription, "Titel", "Text", "https://service.example" }));
                    Assert.IsType<ArgumentException>(fehler.InnerException);
                    Assert.False(empfang.Wait(500));
                    return;
                }
                Assert.False((bool)senden.Invoke(null, new object[] { subscription, "Titel", "Text", "https://service.example" }));
                empfang.Wait();
                Assert.Equal("POST", anfrage.HttpMethod);
                Assert.Equal("aesgcm", anfrage.Headers["Content-Encoding"]);
                Assert.Equal("2419200", anfrage.Headers["TTL"]);
                Assert.StartsWith("WebPush ", anfrage.Headers["Authorization"]);
                Assert.StartsWith("dh=", anfrage.Headers["Crypto-Key"]);
                Assert.True(länge > 18);   // Auffüllung (2 Bytes) + verschlüsselter Inhalt + Tag (16 Bytes)
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
