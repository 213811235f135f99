using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace garmeTo.Tests
{
    public class ClassLetsEncryptClientTests
    {
        static int freierPort()
        {
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            return port;
        }

        [Fact]
        public async Task updateCertificate_ohneAntwortAufDieChallengeMeldetDenGrund()
        {
            // unter der Domain antwortet niemand: die Zertifizierungsstelle kann die HTTP-01-Datei nicht laden
            var client = new ClassLetsEncryptClient("admin@service.example", "pw", "127.0.0.1:" + freierPort(), DateTime.Now, false, freierPort(), Path.GetTempPath(), true);
            string challenge = null, fehler = null;
            client.NewAcmeChallenge += (pfad, inhalt) => challenge = pfad;
            client.ZertifikatAbrufFailed += meldung => fehler = meldung;
            await client.updateCertificateAsync();
            Assert.StartsWith(".well-known/acme-challenge/", challenge);
            Assert.Contains("konnte die geforderte Ressource nicht von Ihrem Server laden", fehler);
        }

        [Fact]
        public async Task updateCertificate_holtZertifikatUeberHttp01()
        {
            // der Webserver liefert die Challenge-Dateien aus, die der Client ankündigt
            int port = freierPort();
            string domain = "127.0.0.1:" + port;
            var dateien = new ConcurrentDictionary<string, string>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + domain + "/.well-known/acme-challenge/");
            listener.Start();
            var server = Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var c = listener.GetContext();
                    dateien.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out string inhalt);
                    var bytes = Encoding.ASCII.GetBytes(inhalt ?? "");
                    c.Response.StatusCode = inhalt == null ? 404 : 200;
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    c.Response.Close();
                }
            });
            var client = new ClassLetsEncryptClient("admin@service.example", "pw", domain, DateTime.Now, false, freierPort(), Path.GetTempPath(), true);
            client.NewAcmeChallenge += (pfad, inhalt) => dateien[pfad] = inhalt;
            string fehler = null;
            client.ZertifikatAbrufFailed += meldung => fehler = meldung;
            var kultur = System.Globalization.CultureInfo.CurrentCulture;
            // der Dateiname des Zertifikats enthält das kurze Datum der Kultur; die deutsche hat keine '/'
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                await Assert.ThrowsAnyAsync<Exception>(() => client.updateCertificateAsync());
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = kultur;
                listener.Close();
            }
            Assert.Equal(2, dateien.Count);   // Testlauf gegen Staging, dann Produktion

            var datei = Directory.GetFiles(Path.Combine(ModulSystem.InstallPfad(), "Zertifikate"), "*_" + domain + ".p12");
            var zertifikat = new X509Certificate2(Assert.Single(datei), "pw");
            try
            {
                Assert.True(zertifikat.HasPrivateKey);
                Assert.Equal("CN=" + domain, zertifikat.Subject);
                Assert.StartsWith("CN=Local ACME CA", zertifikat.Issuer);
                // Monos HttpListener liefert nur RSA-Schlüssel (.pvk) aus, der Client beantragt ES256: das Binden scheitert
                Assert.Contains("has no RSA private key", fehler);
            }
            finally
            {
                ModulZertifikate.zertifikatEntfernen(zertifikat.SerialNumber);
                File.Delete(datei[0]);
            }
        }
    }
}
