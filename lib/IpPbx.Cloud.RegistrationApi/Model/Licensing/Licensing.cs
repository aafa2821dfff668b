using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;

namespace IpPbx.Cloud.RegistrationApi.Model.Licensing
{
    /// <summary>
    /// The document the registration service hands out on activation (stored as JSON): it
    /// carries the client certificate of the installation, a PKCS#12 container protected by the
    /// activation password.
    /// </summary>
    public class ActivationDocument
    {
        /// <summary>
        /// The client certificate with its key, PKCS#12, Base64 encoded.
        /// </summary>
        public string Certificate { get; set; }

        public X509Certificate2 GetCertificate(string password)
        {
            if (string.IsNullOrEmpty(Certificate))
            {
                return null;
            }
            return new X509Certificate2(Convert.FromBase64String(Certificate), password,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
        }
    }

    public class FeatureLicenseInfo
    {
    }

    /// <summary>
    /// A licence document of the registration service: XML, signed with an enveloped XML
    /// signature whose key info carries the signing certificate.
    /// </summary>
    [XmlRoot("LicenseDocument")]
    public class LicenseDocument
    {
        /// <summary>
        /// Checks the signature and reads the document; certificate is the certificate that
        /// signed it. A document without a valid signature is refused.
        /// </summary>
        public static LicenseDocument DeserializeFromXml(string xml, out X509Certificate2 certificate)
        {
            certificate = null;
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            document.LoadXml(xml);

            var signature = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
            if (signature == null)
            {
                throw new CryptographicException("The license document is not signed");
            }
            var signedXml = new SignedXml(document);
            signedXml.LoadXml(signature);
            var signer = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                .SelectMany(x => x.Certificates.OfType<X509Certificate2>())
                .FirstOrDefault();
            if (signer == null || !signedXml.CheckSignature(signer, true))
            {
                throw new CryptographicException("The signature of the license document is not valid");
            }

            using (var reader = new XmlNodeReader(document.DocumentElement))
            {
                var result = (LicenseDocument)new XmlSerializer(typeof(LicenseDocument)).Deserialize(reader);
                certificate = signer;
                return result;
            }
        }
    }

    public class ProfileLicenseInfo
    {
    }
}
