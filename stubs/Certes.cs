// Stands in for the ACME client library "Certes" (no registry here serves it), with only the members that
// garmeTo's ClassLetsEncryptClient calls. The client's own work (keys, PEM, JWK thumbprint, CSR, PFX) is done
// for real with BouncyCastle. The certificate authority is a server that can't be had here: LocalAcmeServer is
// a plain in-process stand-in for it. It knows the accounts registered with it, checks an HTTP-01 challenge by
// fetching http://<domain>/.well-known/acme-challenge/<token> as a CA would, and signs the order's CSR with a
// CA key of its own. No public type here is named Directory, File or Path (the caller uses System.IO's).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Certes.Acme;
using Certes.Acme.Resource;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace Certes
{
    public enum KeyAlgorithm { ES256 }

    public interface IKey
    {
        string ToPem();
    }

    public static class KeyFactory
    {
        public static IKey NewKey(KeyAlgorithm algorithm)
        {
            var generator = new ECKeyPairGenerator("EC");
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            return new EcKey(generator.GenerateKeyPair());
        }

        public static IKey FromPem(string pem)
        {
            var read = new PemReader(new StringReader(pem)).ReadObject();
            if (read is AsymmetricCipherKeyPair pair)
                return new EcKey(pair);
            // PKCS#8 ("PRIVATE KEY") holds only the private part; the public point is Q = d·G.
            var priv = (ECPrivateKeyParameters)read;
            var q = priv.Parameters.G.Multiply(priv.D).Normalize();
            return new EcKey(new AsymmetricCipherKeyPair(new ECPublicKeyParameters("EC", q, priv.PublicKeyParamSet), priv));
        }
    }

    internal class EcKey : IKey
    {
        public readonly AsymmetricCipherKeyPair Pair;
        public EcKey(AsymmetricCipherKeyPair pair) { Pair = pair; }

        public string ToPem()
        {
            var text = new StringWriter();
            var writer = new PemWriter(text);
            writer.WriteObject(Pair.Private);
            writer.Writer.Flush();
            return text.ToString();
        }

        /// <summary>RFC 7638 thumbprint of the public key as JWK, base64url.</summary>
        public string JwkThumbprint()
        {
            var q = ((ECPublicKeyParameters)Pair.Public).Q.Normalize();
            var jwk = "{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"" + Base64Url(q.AffineXCoord.GetEncoded()) +
                      "\",\"y\":\"" + Base64Url(q.AffineYCoord.GetEncoded()) + "\"}";
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.UTF8.GetBytes(jwk)));
        }

        public static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static class WellKnownServers
    {
        public static readonly Uri LetsEncryptV2 = new Uri("https://acme-v02.api.letsencrypt.org/directory");
        public static readonly Uri LetsEncryptStagingV2 = new Uri("https://acme-staging-v02.api.letsencrypt.org/directory");
    }

    public class AcmeContext
    {
        readonly LocalAcmeServer server;
        public IKey AccountKey { get; private set; }

        public AcmeContext(Uri directoryUri, IKey accountKey = null)
        {
            // Unlike Certes, which sends each request over HTTP to the server named by
            // directoryUri, this stub answers everything from one in-process server kept per URI,
            // so nothing goes over the network.
            server = LocalAcmeServer.Get(directoryUri);
            AccountKey = accountKey;
        }

        /// <summary>
        /// Certes reads the terms link from the server's directory; here it is always the path
        /// "/terms-of-service" under the directory URI.
        /// </summary>
        public Task<Uri> TermsOfService() => Task.FromResult(server.TermsOfService);

        /// <summary>
        /// Certes returns an account context here; this stub returns the account key itself, typed
        /// as object, once the in-process server knows it.
        /// </summary>
        public Task<object> Account()
        {
            server.CheckAccount(AccountKey);
            return Task.FromResult<object>(AccountKey);
        }

        public Task NewAccount(string email, bool termsOfServiceAgreed)
        {
            var key = AccountKey ?? KeyFactory.NewKey(KeyAlgorithm.ES256);
            server.Register(key, email, termsOfServiceAgreed);
            AccountKey = key;
            return Task.CompletedTask;
        }

        public Task<OrderContext> NewOrder(IList<string> identifiers)
        {
            server.CheckAccount(AccountKey);
            return Task.FromResult(new OrderContext(server, (EcKey)AccountKey, identifiers.ToList()));
        }
    }

    /// <summary>
    /// Certes' CsrInfo carries subject fields such as the common name; this one is empty, and
    /// Generate ignores it and always uses the first identifier as CN.
    /// </summary>
    public class CsrInfo
    {
    }

    public class CertificateChain
    {
        public IEncodable Certificate { get; }
        public IList<IEncodable> Issuers { get; }

        /// <summary>The PEM holds the certificate first, then its issuers.</summary>
        public CertificateChain(string pem)
        {
            var certificates = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificates(Encoding.ASCII.GetBytes(pem))
                .Cast<BcCertificate>().Select(c => (IEncodable)new DerContent(c.GetEncoded())).ToList();
            Certificate = certificates[0];
            Issuers = certificates.Skip(1).ToList();
        }

        public Certes.Pkcs.PfxBuilder ToPfx(IKey key)
        {
            var builder = new Certes.Pkcs.PfxBuilder(Certificate.ToDer(), key);
            foreach (var issuer in Issuers)
                builder.AddIssuer(issuer.ToDer());
            return builder;
        }
    }

    public interface IEncodable
    {
        byte[] ToDer();
    }

    internal class DerContent : IEncodable
    {
        readonly byte[] der;
        public DerContent(byte[] der) { this.der = der; }
        public byte[] ToDer() => der;
    }

    /// <summary>
    /// Local stand-in for the ACME server behind a directory URL: accounts, challenge state and a CA key of its
    /// own that signs the finalized CSRs. It lives as long as the process.
    /// </summary>
    internal class LocalAcmeServer
    {
        static readonly Dictionary<Uri, LocalAcmeServer> server = new Dictionary<Uri, LocalAcmeServer>();

        public readonly Uri Directory;
        public Uri TermsOfService => new Uri(Directory, "/terms-of-service");
        readonly HashSet<string> accounts = new HashSet<string>();
        readonly AsymmetricCipherKeyPair caKey;
        readonly BcCertificate caCertificate;

        public static LocalAcmeServer Get(Uri directory)
        {
            lock (server)
            {
                if (!server.TryGetValue(directory, out var s))
                    server[directory] = s = new LocalAcmeServer(directory);
                return s;
            }
        }

        LocalAcmeServer(Uri directory)
        {
            Directory = directory;
            caKey = ((EcKey)KeyFactory.NewKey(KeyAlgorithm.ES256)).Pair;
            var name = new X509Name("CN=Local ACME CA (" + directory.Host + ")");
            caCertificate = Issue(name, caKey.Public, 3650, true, null);
        }

        public void Register(IKey key, string email, bool termsOfServiceAgreed)
        {
            if (!termsOfServiceAgreed)
                throw new AcmeRequestException("urn:ietf:params:acme:error:malformed", "must agree to terms of service");
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
                throw new AcmeRequestException("urn:ietf:params:acme:error:invalidContact", "invalid contact: '" + email + "'");
            lock (accounts)
                accounts.Add(((EcKey)key).JwkThumbprint());
        }

        public void CheckAccount(IKey key)
        {
            lock (accounts)
                if (key == null || !accounts.Contains(((EcKey)key).JwkThumbprint()))
                    throw new AcmeRequestException("urn:ietf:params:acme:error:accountDoesNotExist", "No account exists with the provided key");
        }

        /// <summary>Checks the order and the CSR and returns the issued certificate and the CA certificate as PEM.</summary>
        public string Finalize(string orderStatus, List<string> identifiers, byte[] csrDer, string error)
        {
            if (orderStatus != "ready")
                throw new AcmeRequestException("urn:ietf:params:acme:error:orderNotReady",
                    $"Order's status (\"{orderStatus}\") is not acceptable for finalization" + (error == null ? "" : ": " + error));

            var csr = new Pkcs10CertificationRequest(csrDer);
            if (!csr.Verify())
                throw new AcmeRequestException("urn:ietf:params:acme:error:badCSR", "CSR signature is invalid");
            var info = csr.GetCertificationRequestInfo();
            var cn = info.Subject.GetValueList(X509Name.CN).Cast<string>().ToList();
            if (cn.Any(n => !identifiers.Contains(n)))
                throw new AcmeRequestException("urn:ietf:params:acme:error:badCSR", "CSR names do not match the order");

            var certificate = Issue(info.Subject, csr.GetPublicKey(), 90, false, identifiers);
            return Pem(certificate) + Pem(caCertificate);
        }

        BcCertificate Issue(X509Name subject, AsymmetricKeyParameter publicKey, int days, bool ca, List<string> domains)
        {
            var generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            generator.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(128, new SecureRandom()).Add(Org.BouncyCastle.Math.BigInteger.One));
            generator.SetIssuerDN(ca ? subject : caCertificate.SubjectDN);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(days));
            generator.SetPublicKey(publicKey);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            // Mono's certificate store names its files after the subject key identifier.
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new Org.BouncyCastle.X509.Extension.SubjectKeyIdentifierStructure(publicKey));
            if (ca)
                generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            else
            {
                generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature));
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));
                generator.AddExtension(X509Extensions.SubjectAlternativeName, false,
                    new GeneralNames(domains.Select(d => new GeneralName(GeneralName.DnsName, d)).ToArray()));
            }
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", caKey.Private));
        }

        static string Pem(BcCertificate certificate) =>
            "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.GetEncoded(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";
    }
}

namespace Certes.Acme.Resource
{
    public class AcmeError
    {
        public string Type { get; set; }
        public string Detail { get; set; }
    }
}

namespace Certes.Acme
{
    public class AcmeRequestException : Exception
    {
        public AcmeError Error { get; }
        internal AcmeRequestException(string type, string detail) : base(detail)
        {
            Error = new AcmeError { Type = type, Detail = detail };
        }
    }

    public class OrderContext
    {
        readonly LocalAcmeServer server;
        readonly List<string> identifiers;
        readonly List<AuthorizationContext> authorizations;

        internal OrderContext(LocalAcmeServer server, EcKey accountKey, List<string> identifiers)
        {
            this.server = server;
            this.identifiers = identifiers;
            authorizations = identifiers.Select(d => new AuthorizationContext(server, accountKey, d)).ToList();
        }

        public Task<IEnumerable<AuthorizationContext>> Authorizations() => Task.FromResult<IEnumerable<AuthorizationContext>>(authorizations);

        /// <summary>Builds the CSR (CN = first identifier, all identifiers as DNS names) and has the CA finalize it.</summary>
        public Task<CertificateChain> Generate(CsrInfo csrInfo, IKey certificateKey)
        {
            var pair = ((EcKey)certificateKey).Pair;
            var names = new GeneralNames(identifiers.Select(d => new GeneralName(GeneralName.DnsName, d)).ToArray());
            var extensions = new X509ExtensionsGenerator();
            extensions.AddExtension(X509Extensions.SubjectAlternativeName, false, names);
            var attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extensions.Generate())));
            var csr = new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHECDSA", pair.Private),
                new X509Name("CN=" + identifiers[0]), pair.Public, attributes, pair.Private);

            // Certes waits for the order to become ready and fails if it turns invalid; here the
            // status is taken once from the challenges' current state. An order whose challenges
            // were never validated stays "pending" and is refused by Finalize.
            var status = authorizations.Any(a => a.Status == "invalid") ? "invalid"
                : authorizations.All(a => a.Status == "valid") ? "ready" : "pending";
            return Task.FromResult(new CertificateChain(server.Finalize(status, identifiers, csr.GetDerEncoded(),
                authorizations.Select(a => a.Error).FirstOrDefault(f => f != null))));
        }
    }

    public class AuthorizationContext
    {
        readonly ChallengeContext http;
        internal AuthorizationContext(LocalAcmeServer server, EcKey accountKey, string domain)
        {
            http = new ChallengeContext(server, accountKey, domain);
        }

        internal string Status => http.Status;
        internal string Error => http.Error;

        public Task<ChallengeContext> Http() => Task.FromResult(http);
    }

    public class ChallengeContext
    {
        readonly string domain;
        internal string Status = "pending";
        internal string Error;

        public Uri Location { get; }
        public string Token { get; }
        public string KeyAuthz { get; }

        internal ChallengeContext(LocalAcmeServer server, EcKey accountKey, string domain)
        {
            this.domain = domain;
            var random = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(random);
            Token = EcKey.Base64Url(random);
            KeyAuthz = Token + "." + accountKey.JwkThumbprint();
            Location = new Uri(server.Directory, "/acme/chall/" + Token);
        }

        /// <summary>The CA side of HTTP-01: fetch the token file from the domain and compare it.</summary>
        public async Task Validate()
        {
            // In Certes, Validate only asks the CA to check the challenge, and the caller polls
            // for the result. Here the fetch happens inside this call, and Status is final when
            // the task completes.
            try
            {
                using (var client = new WebClient())
                {
                    var answer = await client.DownloadStringTaskAsync("http://" + domain + "/.well-known/acme-challenge/" + Token);
                    Error = answer.Trim() == KeyAuthz ? null : "The key authorization file from the server did not match this challenge";
                }
            }
            catch (WebException ex)
            {
                Error = "Fetching http://" + domain + "/.well-known/acme-challenge/" + Token + ": " + ex.Message;
            }
            Status = Error == null ? "valid" : "invalid";
        }
    }
}

namespace Certes.Pkcs
{
    /// <summary>Builds a PKCS#12 file with the legacy algorithms (3DES, SHA-1 MAC) that Mono can import.</summary>
    public class PfxBuilder
    {
        readonly byte[] certificate;
        readonly IKey key;
        readonly List<BcCertificate> issuers = new List<BcCertificate>();

        public PfxBuilder(byte[] certificate, IKey privateKey)
        {
            this.certificate = certificate;
            key = privateKey;
        }

        public void AddIssuer(byte[] certificate) => Add(new[] { new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certificate) });

        /// <summary>The bytes may hold several certificates (DER or PEM).</summary>
        public void AddIssuers(byte[] certificates) => Add(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificates(certificates).Cast<BcCertificate>());

        void Add(IEnumerable<BcCertificate> certificates)
        {
            foreach (var z in certificates)
                if (!issuers.Contains(z))
                    issuers.Add(z);
        }

        public byte[] Build(string friendlyName, string password)
        {
            var store = new Pkcs12StoreBuilder().SetUseDerEncoding(true)
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            // The chain is just the certificate followed by the added issuers, in the order they
            // were added. Certes builds and checks a path up to a root and fails when an issuer is
            // missing.
            var chain = new[] { new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certificate) }.Concat(issuers)
                .Select(z => new X509CertificateEntry(z)).ToArray();
            store.SetKeyEntry(friendlyName, new AsymmetricKeyEntry(((EcKey)key).Pair.Private), chain);
            using (var output = new MemoryStream())
            {
                store.Save(output, (password ?? "").ToCharArray(), new SecureRandom());
                return output.ToArray();
            }
        }
    }
}
