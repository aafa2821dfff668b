/*
 * Builds RSA-keyed X.509 certificates and revocation lists with BouncyCastle and returns them as
 * .NET X509Certificate2 objects or PEM text. A caller first stores the subject fields with
 * SetDistinguishedNames; each certificate-making method then calls CreateNewCert, which makes a
 * fresh key pair, a random serial and the subject, validity, alternative names and description,
 * and the method then adds its own issuer, extensions and signing key. The new key pair stays in a
 * field that ConvertToX509Certificate2 and ConvertToPem read to bundle the private key with the
 * certificate, so conversion has to follow the CreateNewCert of that same certificate. Root and
 * self-signed certificates are signed with their own new key; server, client and OpenVPN
 * certificates are by default signed with the private key of a given root certificate. Static
 * helpers write chains, private keys and a revocation list as PEM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Misc;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.UA;
using Org.BouncyCastle.Asn1.X500;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace VelbeNo.Certificate
{
    /// <summary>
    /// One instance holds the subject fields, the key size and validity, a lazily made random
    /// source and the most recent key pair, so a second certificate made on the same instance
    /// replaces the key pair of the first.
    /// </summary>
    public class X509CertGenerator
    {
        /// <summary>
        /// Modulus length in bits for the key pair made by the next CreateNewCert call.
        /// </summary>
        private int m_KeySize = 2048;
        /// <summary>
        /// Default lifetime of 3652 days, added to today's UTC midnight to give NotAfter.
        /// </summary>
        private TimeSpan m_Validity = new TimeSpan(3652, 0, 0, 0);
        /// <summary>
        /// Created on first use in CreateNewCert or CreateCrl and then reused for key generation,
        /// serial numbers and the PKCS#12 save.
        /// </summary>
        private SecureRandom m_SecureRandom;
        /// <summary>
        /// Overwritten on every CreateNewCert call; its private key is what
        /// ConvertToX509Certificate2 and ConvertToPem attach to the certificate.
        /// </summary>
        private AsymmetricCipherKeyPair m_SubjectKeyPair;

        private string m_CommonName;
        private string m_CountryCode;
        private string m_StateOrProvince;
        private string m_Locality;
        private string m_Organization;
        private string m_OrganizationalUnit;

        /// <summary>
        /// Each entry becomes an IP address or DNS name in the subject alternative name extension;
        /// null means no such extension is added.
        /// </summary>
        private ICollection<string> m_SubjectAlertnativeDnsNames;
        public int KeySize { get => m_KeySize; set => m_KeySize = value; }
        public TimeSpan ValiditySpan { get => m_Validity; set => m_Validity = value; }
        /// <summary>
        /// When not null or empty, CreateNewCert writes it into each new certificate as a
        /// non-critical extension under CertificateDescriptionOid.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Must succeed before any certificate is made, since CreateSubject throws without a common
        /// name.
        /// </summary>
        public bool SetDistinguishedNames(string commonName, string countryCode,
                                          string stateOrProvince, string localityName,
                                          string organizationName, string organizationalUnitName,
                                          ICollection<string> subjectAlternativeDnsNames = null)
        {
            // On a null or empty common name nothing is stored, so values from an earlier
            // successful call stay in effect.
            if (String.IsNullOrEmpty(commonName))
                return (false);
            m_CommonName = commonName;
            m_CountryCode = countryCode;
            m_StateOrProvince = stateOrProvince;
            m_Locality = localityName;
            m_Organization = organizationName;
            m_OrganizationalUnit = organizationalUnitName;
            m_SubjectAlertnativeDnsNames = subjectAlternativeDnsNames;
            return (true);
        }

        /// <summary>
        /// Makes a CA certificate whose issuer equals its subject and which is signed with its own
        /// newly made key.
        /// </summary>
        public X509Certificate2 CreateRootCert(X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet)
        {
            string subject;
            BigInteger serialNumber;
            var certGen = CreateNewCert(out subject, out serialNumber);

            // Issuer and subject are parsed from the same string, which is what makes the
            // certificate self-issued.
            certGen.SetIssuerDN(new X509Name(true, subject));

            // Marked critical and set to CA true so verifiers accept this certificate as an issuer
            // of others.
            certGen.AddExtension(X509Extensions.BasicConstraints.Id, true, new BasicConstraints(true));

            // Key usage is limited to signing certificates and revocation lists.
            certGen.AddExtension(X509Extensions.KeyUsage.Id, false, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));

            var info = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(m_SubjectKeyPair.Public);
            var si = new SubjectKeyIdentifier(info);
            certGen.AddExtension(X509Extensions.SubjectKeyIdentifier.Id, false, si);
            // CA signature
            var primaryKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(m_SubjectKeyPair.Public);

            // The authority key identifier names the certificate itself: its own public key, its
            // own subject as issuer name and its own serial number.
            var explicitConstraint = new GeneralNames(
                new GeneralName(new X509Name(true, subject)));

            var authorityKeyIdentifier = new AuthorityKeyIdentifier(primaryKey, explicitConstraint, serialNumber);
            certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, authorityKeyIdentifier);
            // Signing with the private half of the pair whose public half was set in CreateNewCert
            // is what makes the signature verify against this same certificate.
            var signatureFactory = new Asn1SignatureFactory(PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString(), m_SubjectKeyPair.Private);

            var x509Certificate = certGen.Generate(signatureFactory);
            return (ConvertToX509Certificate2(x509Certificate, keyStorageFlags));
        }

        /// <summary>
        /// Same self-issued CA layout as CreateRootCert, but with wider key usage and an extended
        /// key usage for TLS server and client authentication, so one certificate can act as both
        /// CA and endpoint.
        /// </summary>
        public X509Certificate2 CreateSelfSignedCert(X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet)
        {
            string subject;
            BigInteger serialNumber;
            var certGen = CreateNewCert(out subject, out serialNumber);

            certGen.SetIssuerDN(new X509Name(true, subject));

            certGen.AddExtension(X509Extensions.BasicConstraints.Id, true, new BasicConstraints(true));

            certGen.AddExtension(X509Extensions.KeyUsage.Id, false, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.KeyEncipherment));

            var info = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(m_SubjectKeyPair.Public);
            var si = new SubjectKeyIdentifier(info);

            certGen.AddExtension(X509Extensions.SubjectKeyIdentifier.Id, false, si);

            // CA signature
            var primaryKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(m_SubjectKeyPair.Public);

            var explicitConstraint = new GeneralNames(
                new GeneralName(new X509Name(true, subject)));

            var authorityKeyIdentifier = new AuthorityKeyIdentifier(primaryKey, explicitConstraint, serialNumber);
            certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, authorityKeyIdentifier);

            // Lists both server and client authentication so the certificate can be used on either
            // side of a TLS connection.
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth, KeyPurposeID.id_kp_clientAuth));

            var signatureFactory = new Asn1SignatureFactory(PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString(), m_SubjectKeyPair.Private);

            var x509Certificate = certGen.Generate(signatureFactory);
            return (ConvertToX509Certificate2(x509Certificate, keyStorageFlags));
        }

        /// <summary>
        /// Called from CreateNewCert, so every certificate made by this class carries the same
        /// alternative names from the last SetDistinguishedNames call.
        /// </summary>
        private void SetSubjectAlternativeNames(X509V3CertificateGenerator certGen)
        {
            if (m_SubjectAlertnativeDnsNames != null)
            {
                var generalNames = m_SubjectAlertnativeDnsNames.Select(x =>
                {
                    return new GeneralName(IPAddress.TryParse(x, out _) ? GeneralName.IPAddress : GeneralName.DnsName, x);
                }).ToArray();
                var subjectAlternativeNames = new DerSequence(generalNames);
                certGen.AddExtension(X509Extensions.SubjectAlternativeName.Id, false, subjectAlternativeNames);
            }
        }

        /// <summary>
        /// Makes an end-entity TLS server certificate for a new key pair, issued under rootCert;
        /// rootCert needs an RSA private key unless the signer comes from reuseRootKeyPair.
        /// </summary>
        public X509Certificate2 CreateServerCert(X509Certificate2 rootCert, X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet, bool reuseRootKeyPair = false)
        {
            if (rootCert == null)
            {
                throw new ArgumentException("rootCert (X509Certificate2) is null");
            }

            // .NET writes the state component as "S=" while BouncyCastle's name parser expects
            // "ST=", so "CN=Root, S=Oslo" becomes "CN=Root, ST=Oslo" here.
            var issuer = rootCert.Subject.Replace("S=", "ST=");

            using (var privateRsa = rootCert.GetRSAPrivateKey())
            {
                // Read before CreateNewCert replaces the field, so with reuseRootKeyPair the
                // signer is the key pair left by the previous certificate made on this instance,
                // such as an earlier CreateRootCert call.
                var subjectKeyPair = (reuseRootKeyPair) ? m_SubjectKeyPair : DotNetUtilities.GetKeyPair(privateRsa);

                var certGen = CreateNewCert(out var subject, out var serialNumber);
                certGen.SetIssuerDN(new X509Name(true, issuer));

                // CA false keeps this certificate from being accepted as an issuer of further
                // certificates.
                certGen.AddExtension(X509Extensions.BasicConstraints.Id, false, new BasicConstraints(false));
                certGen.AddExtension(X509Extensions.KeyUsage.Id, false, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyEncipherment));
                certGen.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
                // The authority key identifier is derived from the signer's public key, not from
                // the new certificate's key, so chain building can match it to the root.
                var info = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectKeyPair.Public);
                var authorityKeyIdentifier = new AuthorityKeyIdentifier(info);
                certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, authorityKeyIdentifier);

                // Signed with the issuer's private key, while the public key in the certificate is
                // the fresh one from CreateNewCert.
                var signatureFactory = new Asn1SignatureFactory(PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString(), subjectKeyPair.Private);
                var x509Certificate = certGen.Generate(signatureFactory);
                return (ConvertToX509Certificate2(x509Certificate, keyStorageFlags));
            }
        }

        /// <summary>
        /// Returns the BouncyCastle certificate without a key bundled, so CreateClientCert and
        /// CreateClientCertPem can each attach the new private key in their own format.
        /// </summary>
        public X509Certificate CreateClientCertInternal(X509Certificate2 rootCert)
        {
            if (rootCert == null)
            {
                throw new ArgumentException("rootCert (X509Certificate2) is null");
            }

            // Same "S=" to "ST=" rewrite as in CreateServerCert so the issuer name parses in
            // BouncyCastle.
            var issuer = rootCert.Subject.Replace("S=", "ST=");

            using (var privateRsa = rootCert.GetRSAPrivateKey())
            {
                var subjectKeyPair = DotNetUtilities.GetKeyPair(privateRsa);

                var certGen = CreateNewCert(out var subject, out var serialNumber);
                certGen.SetIssuerDN(new X509Name(true, issuer));

                certGen.AddExtension(X509Extensions.BasicConstraints.Id, false, new BasicConstraints(false));
                certGen.AddExtension(X509Extensions.KeyUsage.Id, false, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyEncipherment));
                // Only client authentication is allowed, unlike the server variant.
                certGen.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_clientAuth));
                var info = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectKeyPair.Public);
                var authorityKeyIdentifier = new AuthorityKeyIdentifier(info);
                certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, authorityKeyIdentifier);

                var signatureFactory = new Asn1SignatureFactory(PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString(), subjectKeyPair.Private);
                return (certGen.Generate(signatureFactory));
            }
        }

        /// <summary>
        /// Builds a certificate for an OpenVPN peer, issued and signed like CreateServerCert; the
        /// server flag picks the server or client role in two extensions.
        /// </summary>
        public X509Certificate2 CreateOpenVpnCert(X509Certificate2 rootCert, bool server, X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet)
        {
            if (rootCert == null)
            {
                throw new ArgumentException("rootCert (X509Certificate2) is null");
            }

            var issuer = rootCert.Subject.Replace("S=", "ST=");

            using (var privateRsa = rootCert.GetRSAPrivateKey())
            {
                var subjectKeyPair = DotNetUtilities.GetKeyPair(privateRsa);

                var certGen = CreateNewCert(out var subject, out var serialNumber);
                certGen.SetIssuerDN(new X509Name(true, issuer));

                certGen.AddExtension(X509Extensions.BasicConstraints.Id, false, new BasicConstraints(false));
                // Adds the older Netscape certificate type extension alongside extended key usage,
                // set to SSL server or SSL client by the flag.
                certGen.AddExtension(MiscObjectIdentifiers.NetscapeCertType, false, new NetscapeCertType(server ? NetscapeCertType.SslServer : NetscapeCertType.SslClient));
                certGen.AddExtension(X509Extensions.KeyUsage.Id, false, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyEncipherment));
                // Extended key usage always includes the IPsec tunnel purpose, plus server or
                // client authentication depending on the flag.
                certGen.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(
                    KeyPurposeID.id_kp_ipsecTunnel,
                    server ? KeyPurposeID.id_kp_serverAuth : KeyPurposeID.id_kp_clientAuth
                    ));
                var info = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectKeyPair.Public);
                var authorityKeyIdentifier = new AuthorityKeyIdentifier(info);
                certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, authorityKeyIdentifier);

                var signatureFactory = new Asn1SignatureFactory(PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString(), subjectKeyPair.Private);
                var x509Certificate = certGen.Generate(signatureFactory);
                return (ConvertToX509Certificate2(x509Certificate, keyStorageFlags));
            }
        }

        /// <summary>
        /// The private key bundled into the result is the one CreateClientCertInternal just made
        /// through CreateNewCert.
        /// </summary>
        public X509Certificate2 CreateClientCert(X509Certificate2 rootCert, X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet)
        {
            var x509Certificate = CreateClientCertInternal(rootCert);
            return (ConvertToX509Certificate2(x509Certificate, keyStorageFlags));
        }

        /// <summary>
        /// Returns the certificate followed by its new private key in one PEM string.
        /// </summary>
        public string CreateClientCertPem(X509Certificate2 rootCert)
        {
            var x509Certificate = CreateClientCertInternal(rootCert);
            return (ConvertToPem(x509Certificate));
        }

        /// <summary>
        /// Output order is the certificate itself, then each chain entry in list order, then
        /// optionally the certificate's RSA private key.
        /// </summary>
        public static string ExportPem(List<X509Certificate2> chain, X509Certificate2 cert, bool exportKey = true)
        {
            var sw = new StringWriter();
            var writer = new PemWriter(sw);

            writer.WriteObject(DotNetUtilities.FromX509Certificate(cert));

            foreach (var certItem in chain)
            {
                var bouncyCert = DotNetUtilities.FromX509Certificate(certItem);
                writer.WriteObject(bouncyCert);
            }

            if (exportKey)
            {
                using (var privateRsa = cert.GetRSAPrivateKey())
                {
                    var kp = DotNetUtilities.GetKeyPair(privateRsa);
                    writer.WriteObject(kp.Private);
                }
            }

            sw.Flush();
            return sw.ToString();
        }

        /// <summary>
        /// Writes only certificates, in list order, with no private key.
        /// </summary>
        public static string ExportPem(List<X509Certificate2> list)
        {
            var sw = new StringWriter();
            var writer = new PemWriter(sw);

            foreach (var certItem in list)
            {
                var bouncyCert = DotNetUtilities.FromX509Certificate(certItem);
                writer.WriteObject(bouncyCert);
            }

            sw.Flush();
            return sw.ToString();
        }

        /// <summary>
        /// Builds a version 2 CRL signed with the root certificate's private key, listing each
        /// given serial as revoked today.
        /// </summary>
        private X509Crl CreateCrl(X509Certificate2 rootCertificate2, List<byte[]> revokedSerialsList)
        {
            if (m_SecureRandom == null)
                m_SecureRandom = new SecureRandom(new CryptoApiRandomGenerator());

            var x509Certificate = DotNetUtilities.FromX509Certificate(rootCertificate2) as X509Certificate;
            // Uses the PrivateKey property of the .NET certificate, so the root has to carry an
            // RSA private key.
            var issuerKeyPair = DotNetUtilities.GetKeyPair(rootCertificate2.PrivateKey);

            var issuer = rootCertificate2.Subject;

            var v2CrlGen = new X509V2CrlGenerator();

            // Takes the root's issuer name, which for a self-signed root is the same as its
            // subject.
            v2CrlGen.SetIssuerDN(x509Certificate.IssuerDN);
            // DateTime.Today is the local date at midnight, so this update time and each
            // revocation date carry no time of day.
            v2CrlGen.SetThisUpdate(DateTime.Today);

            foreach (var rsn in revokedSerialsList)
            {
                // BouncyCastle reads the bytes as a big-endian two's-complement number, so a
                // leading byte of 0x80 or higher gives a negative serial.
                BigInteger serialNumber = new BigInteger(rsn);
                // Every entry gets the same reason, privilege withdrawn, and today's date as its
                // revocation time.
                v2CrlGen.AddCrlEntry(serialNumber, DateTime.Today, CrlReason.PrivilegeWithdrawn);
            }

            var signatureFactory = new Asn1SignatureFactory(PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString(), issuerKeyPair.Private);
            var x509Crl = v2CrlGen.Generate(signatureFactory);

            return (x509Crl);
        }

        /// <summary>
        /// Uses a fresh generator instance, so no subject fields or key pair are needed; only the
        /// root certificate and the serial list matter.
        /// </summary>
        public static string ExportCrlPem(X509Certificate2 rootCertificate2, List<byte[]> revokedSerialsList)
        {
            var generator = new X509CertGenerator();
            var crl = generator.CreateCrl(rootCertificate2, revokedSerialsList);

            var sw = new StringWriter();
            var writer = new PemWriter(sw);

            writer.WriteObject(crl);

            sw.Flush();
            return sw.ToString();
        }

        /// <summary>
        /// Writes only the certificate's RSA private key as PEM.
        /// </summary>
        public static string ExportKeyPem(X509Certificate2 cert)
        {
            var sw = new StringWriter();
            var writer = new PemWriter(sw);

            using (var privateRsa = cert.GetRSAPrivateKey())
            {
                var kp = DotNetUtilities.GetKeyPair(privateRsa);
                writer.WriteObject(kp.Private);
            }

            sw.Flush();
            return sw.ToString();
        }

        /// <summary>
        /// Shared first step of each certificate-making method: it sets serial, subject, validity
        /// window, public key, alternative names and description, and leaves issuer, extensions and
        /// signing to the caller.
        /// </summary>
        private X509V3CertificateGenerator CreateNewCert(out string subject, out BigInteger serialNumber)
        {
            if (m_SecureRandom == null)
                m_SecureRandom = new SecureRandom(new CryptoApiRandomGenerator());

            // A new key pair is made on every call and replaces the previous one in the field,
            // which later conversion steps read; the serial drawn next lies between 1 and
            // Int64.MaxValue, so it is always positive.
            m_SubjectKeyPair = CreateRSAKeyPair(new KeyGenerationParameters(m_SecureRandom, m_KeySize));

            // The Certificate Generator
            serialNumber = BigIntegers.CreateRandomInRange(
                BigInteger.One, BigInteger.ValueOf(Int64.MaxValue), m_SecureRandom);

            // Throws here if SetDistinguishedNames has not stored a common name.
            subject = CreateSubject();

            var certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(serialNumber);
            certGen.SetSubjectDN(new X509Name(true, subject));
            // Validity starts at today's UTC midnight, so a certificate made at 15:00 UTC is
            // already valid from 00:00 that day.
            certGen.SetNotBefore(DateTime.UtcNow.Date);
            certGen.SetNotAfter(DateTime.UtcNow.Date + m_Validity);
            certGen.SetPublicKey(m_SubjectKeyPair.Public);

            SetSubjectAlternativeNames(certGen);

            // Skipped when Description is null or empty, so no empty extension is written.
            if (!string.IsNullOrEmpty(Description))
            {
                certGen.AddExtension(CertificateDescriptionOid,
                                     false,
                                     new DirectoryString(Description));
            }
            return (certGen);
        }

        /// <summary>
        /// Object identifier of the X.500 description attribute, used here as the identifier of a
        /// non-critical extension.
        /// </summary>
        public static readonly DerObjectIdentifier CertificateDescriptionOid = new DerObjectIdentifier("2.5.4.13");

        /// <summary>
        /// Goes through an in-memory PKCS#12 store because that is a format the X509Certificate2
        /// constructor loads together with a private key.
        /// </summary>
        private X509Certificate2 ConvertToX509Certificate2(X509Certificate certificate, X509KeyStorageFlags keyStorageFlags)
        {
            var store = new Pkcs12StoreBuilder().Build();
            var certificateEntry = new X509CertificateEntry(certificate);
            store.SetCertificateEntry(string.Empty, certificateEntry);
            // Pairs the most recently generated private key with the certificate, so this has to
            // run right after the CreateNewCert that set that certificate's public key.
            store.SetKeyEntry(string.Empty, new AsymmetricKeyEntry(m_SubjectKeyPair.Private), new[] { certificateEntry });

            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The password only needs to match between this save and the load on the next
                // line.
                store.Save(memoryStream, "dummy".ToCharArray(), m_SecureRandom);
                return new X509Certificate2(memoryStream.ToArray(), "dummy", keyStorageFlags);
            }
        }

        /// <summary>
        /// Writes the certificate and then the most recent private key, so it has to follow the
        /// CreateNewCert for the same certificate.
        /// </summary>
        private string ConvertToPem(X509Certificate certificate)
        {
            StringWriter sw = new StringWriter();
            PemWriter writer = new PemWriter(sw);

            // write cert
            writer.WriteObject(certificate);

            // write key
            writer.WriteObject(m_SubjectKeyPair.Private);

            sw.Flush();
            return sw.ToString();
        }

        /// <summary>
        /// Builds a comma-separated name with CN first, then C, ST, L, O and OU only when set; for
        /// example CN "pbx", C "NO" and O "Example" give "CN=pbx, C=NO, O=Example".
        /// </summary>
        private string CreateSubject()
        {
            if (String.IsNullOrEmpty(m_CommonName))
            {
                throw new ArgumentException("Common Name (String) is null or empty");
            }

            var subject = "CN=" + m_CommonName;

            if (!string.IsNullOrEmpty(m_CountryCode))
                subject += ", C=" + m_CountryCode;
            if (!string.IsNullOrEmpty(m_StateOrProvince))
                subject += ", ST=" + m_StateOrProvince;
            if (!string.IsNullOrEmpty(m_Locality))
                subject += ", L=" + m_Locality;
            if (!string.IsNullOrEmpty(m_Organization))
                subject += ", O=" + m_Organization;
            if (!string.IsNullOrEmpty(m_OrganizationalUnit))
                subject += ", OU=" + m_OrganizationalUnit;

            return (subject);
        }

        /// <summary>
        /// Makes an RSA key pair using the random source and modulus size in the given parameters.
        /// </summary>
        private static AsymmetricCipherKeyPair CreateRSAKeyPair(KeyGenerationParameters parameters)
        {
            var keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(parameters);
            var pair = keyPairGenerator.GenerateKeyPair();

            return (pair);
        }
    }
}
