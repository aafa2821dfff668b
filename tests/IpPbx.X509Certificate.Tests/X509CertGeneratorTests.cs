/*
 * Exercises X509CertGenerator and IssuerList. A root certificate is generated for a subject, and a
 * server certificate is signed by it. The pair is then checked three ways: by the platform's
 * X509Chain, by IssuerList's signature check, and through a revocation list parsed and verified
 * with BouncyCastle. Every certificate is created with Exportable key storage, and the server
 * certificate is expected to carry its private key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using IpPbx.X509Certificate.IpPbx.X509Certificate;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;
using VelbeNo.Certificate;
using Xunit;

namespace IpPbx.X509Certificate.Tests
{
    public class X509CertGeneratorTests
    {
        private static X509Certificate2 CreateRoot(string commonName)
        {
            var generator = new X509CertGenerator { KeySize = 1024 };
            generator.SetDistinguishedNames(commonName, "DE", "NRW", "Dortmund", "Example", "PBX");
            return generator.CreateRootCert(X509KeyStorageFlags.Exportable);
        }

        private static X509Certificate2 CreateServer(X509Certificate2 root)
        {
            var generator = new X509CertGenerator { KeySize = 1024 };
            // The trailing array lists the host name and the IP address the server certificate is
            // made for.
            generator.SetDistinguishedNames("pbx.example.test", "DE", null, null, "Example", null, new[] { "pbx.example.test", "127.0.0.1" });
            return generator.CreateServerCert(root, X509KeyStorageFlags.Exportable);
        }

        [Fact]
        public void ServerCertificateChainsToItsRoot()
        {
            var root = CreateRoot("Example Root CA");
            var server = CreateServer(root);

            Assert.True(server.HasPrivateKey);
            Assert.Equal(root.Subject, server.Issuer);

            using (var chain = new X509Chain())
            {
                // Revocation is not looked up, and an untrusted root is allowed, because the root
                // is only in ExtraStore, which lets the chain find it without installing it.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.ExtraStore.Add(root);
                // On failure, the message lists the chain's status texts.
                Assert.True(chain.Build(server), string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation)));
                Assert.Equal(2, chain.ChainElements.Count);
                // Element 0 is the server certificate and element 1 is the root.
                Assert.Equal(root.Thumbprint, chain.ChainElements[1].Certificate.Thumbprint);
            }

            var issuers = new IssuerList();
            issuers.Add(root);
            Assert.True(issuers.ValidateSignature(server, out var exception));
            Assert.Null(exception);
        }

        [Fact]
        public void IssuerListRefusesUnknownAndForgedIssuers()
        {
            var root = CreateRoot("Example Root CA");
            var server = CreateServer(root);

            var empty = new IssuerList();
            // An issuer missing from the list makes the check return false with a
            // KeyNotFoundException as the out value, rather than throwing.
            Assert.False(empty.ValidateSignature(server, out var unknown));
            Assert.IsType<KeyNotFoundException>(unknown);

            // Same subject, other key: the signature does not verify.
            var impostor = new IssuerList();
            impostor.Add(CreateRoot("Example Root CA"));
            Assert.False(impostor.ValidateSignature(server, out var forged));
            Assert.NotNull(forged);
        }

        [Fact]
        public void RevocationListNamesTheRevokedSerials()
        {
            var root = CreateRoot("Example Root CA");
            var server = CreateServer(root);

            // GetSerialNumber returns the serial least significant byte first, so it is reversed
            // into big-endian order for the CRL.
            var pem = X509CertGenerator.ExportCrlPem(root, new List<byte[]> { server.GetSerialNumber().Reverse().ToArray() });

            var crl = (X509Crl)new PemReader(new StringReader(pem)).ReadObject();
            // Verify throws unless the CRL was signed with the root's key, which fails the test.
            crl.Verify(new X509CertificateParser().ReadCertificate(root.RawData).GetPublicKey());
            Assert.True(crl.IsRevoked(new X509CertificateParser().ReadCertificate(server.RawData)));
        }

        [Fact]
        public void SubjectWithoutCommonNameIsRefused()
        {
            var generator = new X509CertGenerator();
            // An empty common name is rejected, and the generator is left without a usable
            // subject, so CreateRootCert throws.
            Assert.False(generator.SetDistinguishedNames("", "DE", null, null, null, null));
            Assert.Throws<ArgumentException>(() => generator.CreateRootCert());
        }
    }
}
