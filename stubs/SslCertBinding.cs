// Stands in for "SslCertBinding.Net" (http.sys SSL bindings through Windows' httpapi.dll; no registry here serves
// it), with only the members that garmeTo's ModulZertifikate calls. On this platform the certificate of an HTTPS
// port is what Mono's HttpListener reads when it opens the port: <port>.cer (DER) and <port>.pvk (the RSA private
// key) in ApplicationData/.mono/httplistener. Bind writes that pair from the certificate found in the store by its
// thumbprint, Query reads the thumbprint back, Delete removes the pair. The listener is per port, so the address
// of the end point is not used.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SslCertBinding.Net
{
    public class CertificateBinding
    {
        public string Thumbprint { get; }
        public StoreName StoreName { get; }
        public IPEndPoint IpPort { get; }

        /// <param name="appId">Mono's listener keeps no application id.</param>
        /// <param name="options">Mono's listener has no binding options.</param>
        public CertificateBinding(string certificateThumbprint, StoreName certificateStoreName, IPEndPoint ipPort, Guid appId, object options)
        {
            Thumbprint = certificateThumbprint;
            StoreName = certificateStoreName;
            IpPort = ipPort;
        }
    }

    public class CertificateBindingConfiguration
    {
        static string FileOf(IPEndPoint ipPort, string extension) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener", ipPort.Port + extension);

        /// <summary>Returns true if an earlier binding of the port was replaced.</summary>
        public bool Bind(CertificateBinding binding)
        {
            X509Certificate2 cert;
            var store = new X509Store(binding.StoreName, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, binding.Thumbprint, false);
                if (found.Count == 0)
                    throw new CryptographicException($"Certificate '{binding.Thumbprint}' is not in the store {binding.StoreName}.");
                cert = found[0];
            }
            finally
            {
                store.Close();
            }
            if (!cert.HasPrivateKey || !(cert.PrivateKey is RSA rsa))
                throw new CryptographicException($"Certificate '{binding.Thumbprint}' has no RSA private key, which the HTTPS listener needs.");

            var csp = rsa as RSACryptoServiceProvider;
            if (csp == null)
            {
                csp = new RSACryptoServiceProvider();
                csp.ImportParameters(rsa.ExportParameters(true));
            }
            byte[] blob = csp.ExportCspBlob(true);

            // PVK file: magic, reserved, key type (1 = key exchange), not encrypted, no salt, blob length, blob.
            var pvk = new MemoryStream();
            var writer = new BinaryWriter(pvk);
            writer.Write(0xb0b5f11eu);
            writer.Write(0u);
            writer.Write(1u);
            writer.Write(0u);
            writer.Write(0u);
            writer.Write((uint)blob.Length);
            writer.Write(blob);
            writer.Flush();

            bool replaced = File.Exists(FileOf(binding.IpPort, ".cer"));
            Directory.CreateDirectory(Path.GetDirectoryName(FileOf(binding.IpPort, ".cer")));
            File.WriteAllBytes(FileOf(binding.IpPort, ".pvk"), pvk.ToArray());
            File.WriteAllBytes(FileOf(binding.IpPort, ".cer"), cert.RawData);
            return replaced;
        }

        public CertificateBinding[] Query(IPEndPoint ipPort)
        {
            if (!File.Exists(FileOf(ipPort, ".cer")))
                return new CertificateBinding[0];
            var cert = new X509Certificate2(File.ReadAllBytes(FileOf(ipPort, ".cer")));
            return new[] { new CertificateBinding(cert.Thumbprint, StoreName.My, ipPort, Guid.Empty, null) };
        }

        public void Delete(IPEndPoint ipPort)
        {
            File.Delete(FileOf(ipPort, ".cer"));
            File.Delete(FileOf(ipPort, ".pvk"));
        }
    }
}
