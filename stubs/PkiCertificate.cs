// Stand-in for the X.509 certificate class of the outside OPC client library and for the Windows
// certificate store: a store is the folder pki/<location>/<store name>/ beside standin.xml, a
// certificate one PKCS#12 file named by its thumbprint, holding its private key where one was
// stored. Self-signed certificates are made with Mono.Security.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.X509;
using Mono.Security.X509.Extensions;

namespace Fenvovo.ClientAce.OpcCmn
{
    /// <summary>
    /// Holds a certificate as its DER bytes and, where one is known, its RSA private key as a CSP
    /// blob, and saves it to and loads it from a store through Write and Read. Each file is named
    /// by the thumbprint as uppercase hex without dashes, so toWindowsStore overwrites a file that
    /// toWindowsStoreWithPrivateKey wrote for the same certificate and drops its key; after that,
    /// fromWindowsStoreWithPrivateKey returns null for it. The lookup by application URI reads
    /// every file in the folder and returns the first one that has a key and whose first URI
    /// matches.
    /// </summary>
    public class PkiCertificate
    {
        private readonly byte[] m_Der;
        private readonly byte[] m_PrivateKey;

        private PkiCertificate(byte[] der, byte[] privateKey)
        {
            m_Der = der;
            m_PrivateKey = privateKey;
        }

        /// <summary>
        /// Creates a self-signed certificate (RSA 1024, SHA-256, five years) whose subject
        /// alternative name holds the application URI, the domain name and the IP address (1024
        /// bits: Mono's managed RSA takes seconds for 2048). A country that is not a two-letter
        /// code is refused, as X.520 demands.
        /// </summary>
        public PkiCertificate(string applicationURI, string ipAddress, string domainName, string commonName, string organization,
            string organizationUnit, string locality, string state, string country)
        {
            if (!string.IsNullOrEmpty(country) && country.Length != 2)
            {
                throw new ArgumentException("The country must be a two-letter code (ISO 3166), e.g. DE.");
            }
            RSACryptoServiceProvider key = new RSACryptoServiceProvider(1024);
            string subject = "CN=" + commonName;
            string[][] parts = { new[] { "O", organization }, new[] { "OU", organizationUnit }, new[] { "L", locality }, new[] { "S", state }, new[] { "C", country }, new[] { "DC", domainName } };
            foreach (string[] part in parts)
            {
                if (!string.IsNullOrEmpty(part[1]))
                {
                    subject += ", " + part[0] + "=\"" + part[1].Replace("\"", "") + "\"";
                }
            }
            X509CertificateBuilder builder = new X509CertificateBuilder(3);
            byte[] serial = Guid.NewGuid().ToByteArray();
            serial[0] &= 0x7F;
            builder.SerialNumber = serial;
            builder.IssuerName = builder.SubjectName = subject;
            builder.NotBefore = DateTime.UtcNow.AddDays(-1);
            builder.NotAfter = DateTime.UtcNow.AddYears(5);
            builder.SubjectPublicKey = key;
            builder.Hash = "SHA256";
            builder.Extensions.Add(new SubjectAltNameExtension(null,
                string.IsNullOrEmpty(domainName) ? null : new[] { domainName },
                string.IsNullOrEmpty(ipAddress) ? null : new[] { ipAddress },
                new[] { applicationURI }));
            m_Der = builder.Sign(key);
            m_PrivateKey = key.ExportCspBlob(true);
        }

        public byte[] Thumbprint
        {
            get { return new X509Certificate2(m_Der).GetCertHash(); }
        }

        /// <summary>
        /// The first URI of the subject alternative name, or null.
        /// </summary>
        public string ApplicationURI
        {
            get
            {
                Mono.Security.X509.X509Extension extension = new Mono.Security.X509.X509Certificate(m_Der).Extensions["2.5.29.17"];
                string[] uris = extension == null ? null : new SubjectAltNameExtension(extension).UniformResourceIdentifiers;
                return uris == null || uris.Length == 0 ? null : uris[0];
            }
        }

        /// <summary>
        /// The RSA private key as a CSP blob, or null.
        /// </summary>
        public byte[] PrivateKey
        {
            get { return m_PrivateKey; }
        }

        public byte[] toDER()
        {
            return m_Der;
        }

        public static PkiCertificate fromDER(byte[] der)
        {
            new X509Certificate2(der);
            return new PkiCertificate(der, null);
        }

        public static PkiCertificate fromWindowsStore(WinStoreLocation location, string storeName, byte[] thumbprint)
        {
            string file = Path.Combine(StorePath(location, storeName), BitConverter.ToString(thumbprint).Replace("-", ""));
            return File.Exists(file) ? Read(file) : null;
        }

        public static PkiCertificate fromWindowsStoreWithPrivateKey(WinStoreLocation location, string storeName, byte[] thumbprint)
        {
            PkiCertificate certificate = fromWindowsStore(location, storeName, thumbprint);
            return certificate != null && certificate.m_PrivateKey != null ? certificate : null;
        }

        public static PkiCertificate fromWindowsStoreWithPrivateKey(WinStoreLocation location, string storeName, string applicationURI)
        {
            string folder = StorePath(location, storeName);
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    PkiCertificate certificate = Read(file);
                    if (certificate.m_PrivateKey != null && certificate.ApplicationURI == applicationURI)
                    {
                        return certificate;
                    }
                }
            }
            return null;
        }

        public void toWindowsStore(WinStoreLocation location, string storeName)
        {
            Write(location, storeName, null);
        }

        public void toWindowsStoreWithPrivateKey(WinStoreLocation location, string storeName)
        {
            Write(location, storeName, m_PrivateKey);
        }

        private void Write(WinStoreLocation location, string storeName, byte[] privateKey)
        {
            PKCS12 store = new PKCS12();
            store.AddCertificate(new Mono.Security.X509.X509Certificate(m_Der));
            if (privateKey != null)
            {
                RSACryptoServiceProvider key = new RSACryptoServiceProvider();
                key.ImportCspBlob(privateKey);
                store.AddKeyBag(key);
            }
            string folder = StorePath(location, storeName);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, BitConverter.ToString(Thumbprint).Replace("-", "")), store.GetBytes());
        }

        private static PkiCertificate Read(string file)
        {
            PKCS12 store = new PKCS12(File.ReadAllBytes(file));
            byte[] privateKey = null;
            if (store.Keys.Count > 0)
            {
                RSACryptoServiceProvider key = new RSACryptoServiceProvider();
                key.ImportParameters(((RSA)store.Keys[0]).ExportParameters(true));
                privateKey = key.ExportCspBlob(true);
            }
            return new PkiCertificate(store.Certificates[0].RawData, privateKey);
        }

        private static string StorePath(WinStoreLocation location, string storeName)
        {
            return Path.Combine(Path.Combine(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(StandIn.FilePath)), "pki"), location.ToString()), storeName);
        }
    }
}
