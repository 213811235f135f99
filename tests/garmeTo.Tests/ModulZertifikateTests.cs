using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

namespace garmeTo.Tests
{
    public class ModulZertifikateTests
    {
        [Fact]
        public void zertifikatBinden_httpsPortLiefertDasZertifikat()
        {
            // selbst signiertes RSA-Zertifikat mit Schlüssel (Legacy-PFX, das Mono importiert)
            var erzeuger = new RsaKeyPairGenerator();
            erzeuger.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair paar = erzeuger.GenerateKeyPair();
            var gen = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            gen.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.Now.Ticks));
            gen.SetIssuerDN(new X509Name("CN=localhost"));
            gen.SetSubjectDN(new X509Name("CN=localhost"));
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddDays(30));
            gen.SetPublicKey(paar.Public);
            var bc = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", paar.Private));
            var pkcs12 = new Pkcs12StoreBuilder().Build();
            pkcs12.SetKeyEntry("test", new AsymmetricKeyEntry(paar.Private), new[] { new X509CertificateEntry(bc) });
            var pfx = new MemoryStream();
            pkcs12.Save(pfx, "pw".ToCharArray(), new SecureRandom());
            var cert = new X509Certificate2(pfx.ToArray(), "pw", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);

            // Monos Zertifikatspeicher hält nur das Zertifikat; den Schlüssel liest er aus seinem Schlüsselspeicher
            // unter dem Hash des Zertifikats (so legt ihn certmgr ab)
            var schlüssel = new RSACryptoServiceProvider(new CspParameters
            {
                KeyContainerName = BitConverter.ToString(SHA256.Create().ComputeHash(bc.GetTbsCertificate())).Replace("-", ""),
                Flags = CspProviderFlags.UseMachineKeyStore
            });
            schlüssel.ImportParameters(((RSA)cert.PrivateKey).ExportParameters(true));
            schlüssel.PersistKeyInCsp = true;

            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            try
            {
                ModulZertifikate.zertifikatImportieren(cert);
                ModulZertifikate.zertifikatBinden(cert.Thumbprint, port);
                Assert.Equal(cert.Thumbprint, ModulZertifikate.zertifikatBindungAbrufen(port));
                var gefunden = ModulZertifikate.getAktuellesZertifikat(port, "", out _, out bool gebunden, out _, false);
                Assert.Equal(cert.Thumbprint, gefunden.Thumbprint);
                Assert.True(gebunden);

                // Monos HttpListener liest die Bindung beim Öffnen des Ports
                var listener = new HttpListener();
                listener.Prefixes.Add("https://*:" + port + "/");
                listener.Start();
                Task.Run(() => { var c = listener.GetContext(); c.Response.StatusCode = 204; c.Response.Close(); });
                string gesehen = null;
                var anfrage = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + port + "/");
                anfrage.ServerCertificateValidationCallback = (s, c, k, f) => { gesehen = new X509Certificate2(c).Thumbprint; return true; };
                using (var antwort = (HttpWebResponse)anfrage.GetResponse())
                    Assert.Equal(HttpStatusCode.NoContent, antwort.StatusCode);
                listener.Close();
                Assert.Equal(cert.Thumbprint, gesehen);

                ModulZertifikate.zertifikatBindungLöschen(port);
                Assert.Null(ModulZertifikate.zertifikatBindungAbrufen(port));
            }
            finally
            {
                ModulZertifikate.zertifikatBindungLöschen(port);
                ModulZertifikate.zertifikatEntfernen(cert.SerialNumber);
                schlüssel.PersistKeyInCsp = false;
                schlüssel.Clear();
            }
        }

        [Fact]
        public void zertifikatBinden_ohneZertifikatImSpeicherSchlaegtFehl()
        {
            Assert.Throws<CryptographicException>(() => ModulZertifikate.zertifikatBinden("00112233445566778899AABBCCDDEEFF00112233", 1));
            Assert.Null(ModulZertifikate.zertifikatBindungAbrufen(1));
        }
    }
}
