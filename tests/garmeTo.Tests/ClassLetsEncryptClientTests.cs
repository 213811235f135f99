using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace garmeTo.Tests
{
    // Let's Encrypt gegen die lokale Zertifizierungsstelle des Certes-Ersatzes (schreibt LetsEncrypt.cfg und Zertifikate\ im InstallPfad)
    [Collection("Service")]
    public class ClassLetsEncryptClientTests
    {
        private readonly ServiceFixture s;
        private static readonly string konfiguration = Path.Combine(ModulSystem.InstallPfad(), "LetsEncrypt.cfg");

        public ClassLetsEncryptClientTests(ServiceFixture fixture)
        {
            s = fixture;
        }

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
            try
            {
                await client.updateCertificateAsync();
            }
            finally
            {
                File.Delete(konfiguration);
            }
            Assert.StartsWith(".well-known/acme-challenge/", challenge);
            Assert.Contains("konnte die geforderte Ressource nicht von Ihrem Server laden", fehler);
        }

        [Fact]
        public async Task stop_waehrendDerPruefungStelltDenTimerNichtNeu()
        {
            // die tägliche Prüfzeit liegt wenige Sekunden nach dem Start: ein neu gestellter Timer prüft im Test ein zweites Mal
            var client = new ClassLetsEncryptClient("admin@service.example", "pw", "127.0.0.1:" + freierPort(), DateTime.Now.AddSeconds(5), false, freierPort(), Path.GetTempPath(), true);
            int pruefungen = 0;
            client.NewAcmeChallenge += (pfad, inhalt) => { pruefungen++; client.stop(); };
            try
            {
                client.start();
                await Task.Delay(8000);
            }
            finally
            {
                client.close();
                File.Delete(konfiguration);
            }
            Assert.Equal(1, pruefungen);
        }

        [Fact]
        public void leAktiv_holtZertifikatUeberDenChallengeKanalDesService()
        {
            // die Zertifizierungsstelle lädt die Challenge-Datei vom Kanal .well-known/acme-challenge des Service (le_port = porthttp)
            string domain = "127.0.0.1:" + s.port;
            string log = Path.Combine(ModulSystem.InstallPfad(), ClassLetsEncryptClient.logFile);
            string ordner = Path.Combine(ModulSystem.InstallPfad(), "Zertifikate");
            var einstellungen = s.service.actSystemPreferences;
            File.Delete(log);
            try
            {
                einstellungen.setPreference("le_domain", domain);
                einstellungen.setPreference("le_email", "admin@service.example");
                einstellungen.setPreference("le_tos", true);
                einstellungen.setPreference("le_aktiv", true);
                s.service.reinit();

                for (int i = 0; i < 300 && !(File.Exists(log) && File.ReadAllText(log).Contains("has no RSA private key")); i++)
                    Thread.Sleep(200);
                string protokoll = File.ReadAllText(log);
                Assert.Contains("Testumgebung: Validierung abgeschlossen. Zertifikat erhalten", protokoll);
                Assert.True(protokoll.Contains("Importiere Zertifikat"), protokoll);
                Assert.Single(Directory.GetFiles(ordner, DateTime.Today.ToString("yyyy-MM-dd") + "_" + domain + ".p12"));
                var zertifikat = ModulZertifikate.findeAktuellesZertifikat(domain, false, false);
                Assert.StartsWith("CN=Local ACME CA", zertifikat.Issuer);
                // Monos HttpListener liest nur RSA-Schlüssel (.pvk), der Client beantragt ES256: das Binden scheitert
                Assert.Contains("has no RSA private key", protokoll);
            }
            finally
            {
                einstellungen.setPreference("le_aktiv", false);
                s.service.reinit();
                ModulZertifikate.zertifikatEntfernen(ModulZertifikate.findeAktuellesZertifikat(domain, false, false)?.SerialNumber);
                if (Directory.Exists(ordner))
                    Directory.Delete(ordner, true);
                File.Delete(konfiguration);
            }
        }
    }
}
