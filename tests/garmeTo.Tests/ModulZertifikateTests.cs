using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

namespace garmeTo.Tests
{
    // Zertifikate des HTTPS-Kanals am laufenden Service (Monos Speicher und httplistener-Dateien werden aufgeräumt)
    [Collection("Service")]
    public class ModulZertifikateTests
    {
        private readonly ServiceFixture s;
        private int portHttps => (int)s.service.actSystemPreferences.getPreference("porthttps");

        public ModulZertifikateTests(ServiceFixture fixture)
        {
            s = fixture;
        }

        // selbst signiertes RSA-Zertifikat mit Schlüssel als Legacy-PFX (3DES/SHA1), das Mono importiert
        public static byte[] legacyPfx(string domain, int tage, string kennwort, string alternativName = null)
        {
            var erzeuger = new RsaKeyPairGenerator();
            erzeuger.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair paar = erzeuger.GenerateKeyPair();
            var gen = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            gen.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.Now.Ticks));
            gen.SetIssuerDN(new X509Name("CN=" + domain));
            gen.SetSubjectDN(new X509Name("CN=" + domain));
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddDays(tage));
            gen.SetPublicKey(paar.Public);
            if (alternativName != null)
                gen.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, alternativName)));
            var pkcs12 = new Pkcs12StoreBuilder().Build();
            pkcs12.SetKeyEntry(domain, new AsymmetricKeyEntry(paar.Private),
                new[] { new X509CertificateEntry(gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", paar.Private))) });
            var pfx = new MemoryStream();
            pkcs12.Save(pfx, kennwort.ToCharArray(), new SecureRandom());
            return pfx.ToArray();
        }

        // entfernt das Zertifikat aus dem Speicher und seinen Schlüssel aus Monos Schlüsselspeicher (Name: SHA-256 des TBS)
        public static void entfernen(X509Certificate2 zertifikat)
        {
            ModulZertifikate.zertifikatEntfernen(zertifikat.SerialNumber);
            var tbs = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(zertifikat.RawData).GetTbsCertificate();
            var schlüssel = new RSACryptoServiceProvider(new CspParameters
            {
                KeyContainerName = BitConverter.ToString(SHA256.Create().ComputeHash(tbs)).Replace("-", ""),
                Flags = CspProviderFlags.UseMachineKeyStore
            });
            schlüssel.PersistKeyInCsp = false;
            schlüssel.Clear();
        }

        // Fingerabdruck des Zertifikats, mit dem der HTTPS-Kanal antwortet
        private string httpsZertifikat()
        {
            string gesehen = null;
            var anfrage = (HttpWebRequest)WebRequest.Create($"https://127.0.0.1:{portHttps}/index.html");
            anfrage.KeepAlive = false;
            anfrage.ServerCertificateValidationCallback = (o, z, k, f) => { gesehen = new X509Certificate2(z).Thumbprint; return true; };
            using (var antwort = (HttpWebResponse)anfrage.GetResponse())
                Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
            return gesehen;
        }

        // Monos Listener liest das Zertifikat des Ports beim Öffnen: Neustart wie restartService
        private void neustart()
        {
            s.service.close();
            s.service.start();
        }

        [Fact]
        public void importCertificate_httpsKanalAntwortetMitDemZertifikat()
        {
            byte[] pfx = legacyPfx("import.example", 30, "pfx-Kennwort");
            var zertifikat = new X509Certificate2(pfx, "pfx-Kennwort");
            var inhalt = new ByteArrayContent(pfx);
            inhalt.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            inhalt.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "\"import.p12\"" };
            var anfrage = new HttpRequestMessage(HttpMethod.Post, "administration/importCertificate") { Content = inhalt };
            anfrage.Headers.Add("IDSitzung", s.adminSitzung());
            anfrage.Headers.Add("pfxPassword", "pfx-Kennwort");
            try
            {
                var antwort = s.client.SendAsync(anfrage).Result;
                Assert.True(antwort.StatusCode == HttpStatusCode.OK, ServiceFixture.fehler(antwort));
                Assert.Equal(zertifikat.Thumbprint, ModulZertifikate.zertifikatBindungAbrufen(portHttps));
                Assert.Equal("pfx-Kennwort", s.service.actSystemPreferences.getPreference("le_p12password"));

                neustart();
                Assert.Equal(zertifikat.Thumbprint, httpsZertifikat());
            }
            finally
            {
                ModulZertifikate.zertifikatBindungLöschen(portHttps);
                entfernen(zertifikat);
                File.Delete(Path.Combine(ModulSystem.getTempOrdnerSystem(), "welvevel", "import.p12"));
            }
        }

        [Fact]
        public void checkCertificate_startBindetDasLaengstGueltigeZertifikatDerDomain()
        {
            var kurz = new X509Certificate2(legacyPfx("start.example", 20, "pw"), "pw", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            var lang = new X509Certificate2(legacyPfx("start.example", 60, "pw"), "pw", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            try
            {
                ModulZertifikate.zertifikatImportieren(lang);
                ModulZertifikate.zertifikatImportieren(kurz);
                s.service.actSystemPreferences.setPreference("domainextern", "start.example");
                neustart();

                Assert.Equal(lang.Thumbprint, ModulZertifikate.zertifikatBindungAbrufen(portHttps));
                Assert.Equal(lang.Thumbprint, httpsZertifikat());
            }
            finally
            {
                s.service.actSystemPreferences.setPreference("domainextern", null);
                ModulZertifikate.zertifikatBindungLöschen(portHttps);
                entfernen(kurz);
                entfernen(lang);
            }
        }

        [Fact]
        public void giltFuerDomain_alternativeNamenJaDomainDarueberNein()
        {
            var zertifikat = new X509Certificate2(legacyPfx("www.haupt.example", 30, "pw", "alt.example"), "pw");
            Assert.True(ModulZertifikate.giltFürDomain(zertifikat, "www.haupt.example"));
            Assert.True(ModulZertifikate.giltFürDomain(zertifikat, "alt.example"));     // nur als alternativer Name eingetragen
            Assert.False(ModulZertifikate.giltFürDomain(zertifikat, "haupt.example"));  // die Domain über dem Namen des Zertifikats
        }

        [Fact]
        public void getIssuerParts_wiederholteTeileBehaltenDenErsten()
        {
            var teile = ModulZertifikate.getIssuerParts("CN=Firmen CA, OU=Technik, OU=IT, DC=firma, DC=example, C=DE");
            Assert.Equal("Firmen CA", teile["cn"]);
            Assert.Equal("Technik", teile["ou"]);
            Assert.Equal("DE", teile["c"]);
        }

        [Fact]
        public void zertifikatBinden_ohneZertifikatImSpeicherSchlaegtFehl()
        {
            Assert.Throws<CryptographicException>(() => ModulZertifikate.zertifikatBinden("00112233445566778899AABBCCDDEEFF00112233", 1));
            Assert.Null(ModulZertifikate.zertifikatBindungAbrufen(1));
        }
    }
}
