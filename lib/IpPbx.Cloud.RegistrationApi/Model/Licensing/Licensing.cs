using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;
using IpPbx.Cloud.RegistrationApi.Interfaces;

namespace IpPbx.Cloud.RegistrationApi.Model.Licensing
{
    /// <summary>
    /// The document the registration service hands out on activation (stored as JSON): it
    /// carries the client certificate of the installation, a PKCS#12 container protected by the
    /// activation password, the instance id the service gave the installation, the thumbprint
    /// of the certificate that signs its licence documents and the credentials of its account.
    /// </summary>
    public class ActivationDocument
    {
        /// <summary>
        /// The client certificate with its key, PKCS#12, Base64 encoded.
        /// </summary>
        public string Certificate { get; set; }

        public string FenveDorInstanceId { get; set; }

        public ActivationMode Mode { get; set; }

        public string ServerCertificateThumbprint { get; set; }

        public ServiceCredentials ServiceCredentials { get; set; }

        public X509Certificate2 GetCertificate(string password)
        {
            if (string.IsNullOrEmpty(Certificate))
            {
                return null;
            }
            return new X509Certificate2(Convert.FromBase64String(Certificate), password,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// A document without certificate, instance id, signer thumbprint or credentials is
        /// refused.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(Certificate) || string.IsNullOrEmpty(FenveDorInstanceId)
                || string.IsNullOrEmpty(ServerCertificateThumbprint) || ServiceCredentials == null)
            {
                throw new CryptographicException("The activation document is incomplete");
            }
        }
    }

    /// <summary>
    /// The account of the installation at the licence service. The password is encrypted for
    /// the installation's client certificate (RSA, OAEP), Base64 encoded.
    /// </summary>
    public class ServiceCredentials
    {
        public string LoginName { get; set; }

        public string EncryptedPassword { get; set; }

        public string GetPassword(ITraceAdapter trace, X509Certificate2 certificate)
        {
            if (string.IsNullOrEmpty(EncryptedPassword) || certificate == null || !certificate.HasPrivateKey)
            {
                trace?.TraceWarning("GetPassword", "No password or no certificate to decrypt it");
                return null;
            }
            try
            {
                var rsa = certificate.GetRSAPrivateKey();
                var plain = rsa.Decrypt(Convert.FromBase64String(EncryptedPassword), RSAEncryptionPadding.OaepSHA1);
                return System.Text.Encoding.UTF8.GetString(plain);
            }
            catch (Exception e)
            {
                trace?.TraceError("GetPassword", "Cannot decrypt the service password: " + e.Message);
                return null;
            }
        }
    }

    public enum ActivationMode
    {
        unlicensed,
        eval,
        licensed,
        Trusted,
    }

    /// <summary>How an installation asks to be activated.</summary>
    [DataContract]
    public enum ActivationType
    {
        [EnumMember] Standard,
        [EnumMember] Evaluation,
        [EnumMember] TrustedRelation,
        [EnumMember] FailedReactivation,
    }

    /// <summary>An activation request: who asks, and the password the certificate is to be protected with.</summary>
    public class ActivationRequest
    {
        public ActivationType Type { get; set; }
        public string ActivationKey { get; set; }
        public string InstanceId { get; set; }
        public string ActivationPassword { get; set; }
        public string SerialNumber { get; set; }
        public string MacAddress { get; set; }
        public string ProductVersion { get; set; }
    }

    [DataContract]
    public class ActivationResultInfo
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string Message { get; set; }
    }

    [DataContract]
    public class LicenseActivationStatus
    {
        [DataMember]
        public bool IsActivated { get; set; }

        [DataMember]
        public bool IsLicensed { get; set; }

        [DataMember]
        public bool IsEvaluation { get; set; }
    }

    /// <summary>A licence and a profile or feature it grants.</summary>
    public enum LicenseType
    {
        Invalid,
        Regular,
        Subscription,
        Perpetual,
    }

    public class VersionLimit
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int Revision { get; set; }
    }

    public abstract class License
    {
        public LicenseType LicenseType { get; set; }
        public int Amount { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public VersionLimit VersionLimit { get; set; }
        public string BssLicenseId { get; set; }
    }

    public class ProfileLicense : License
    {
        public Guid GlobalFeatureProfileId { get; set; }
    }

    public class FeatureLicense : License
    {
        public Guid FeatureId { get; set; }
    }

    /// <summary>A feature profile as the licence document defines it: its features by id.</summary>
    public class LicensedFeatureProfile
    {
        public Guid GlobalProfileId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public List<Guid> FeatureProfileEntries { get; set; } = new List<Guid>();
    }

    /// <summary>
    /// A licence document of the registration service: XML, signed with an enveloped XML
    /// signature whose key info carries the signing certificate.
    /// </summary>
    [XmlRoot("LicenseDocument")]
    public class LicenseDocument
    {
        public string TenantInstanceId { get; set; }
        public string Version { get; set; }
        public string TenantDomain { get; set; }
        public bool TenantEnabled { get; set; }

        /// <summary>Whether licences or profiles changed since the document the request named.</summary>
        public bool Changed { get; set; }

        [XmlIgnore]
        public DateTimeOffset DocumentDate { get; set; }

        [XmlIgnore]
        public DateTimeOffset LicenseRequestDate { get; set; }

        public DateTime LicensedUntil { get; set; }
        public DateTime NextConnectAt { get; set; }
        public Guid? DefaultFeatureProfileId { get; set; }

        [XmlArrayItem(typeof(ProfileLicense))]
        [XmlArrayItem(typeof(FeatureLicense))]
        public List<License> Licenses { get; set; } = new List<License>();

        [XmlArrayItem("FeatureProfile")]
        public List<LicensedFeatureProfile> FeatureProfiles { get; set; } = new List<LicensedFeatureProfile>();

        [XmlElement("DocumentDate")]
        public string DocumentDateText
        {
            get => XmlConvert.ToString(DocumentDate);
            set => DocumentDate = XmlConvert.ToDateTimeOffset(value);
        }

        [XmlElement("LicenseRequestDate")]
        public string LicenseRequestDateText
        {
            get => XmlConvert.ToString(LicenseRequestDate);
            set => LicenseRequestDate = XmlConvert.ToDateTimeOffset(value);
        }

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

    /// <summary>A profile licence as the licence overview shows it.</summary>
    public class ProfileLicenseInfo
    {
        public Guid GlobalFeatureProfileId { get; set; }
        public string Name { get; set; }
        public int Amount { get; set; }
        public LicenseType LicenseType { get; set; }
        public DateTime? ExpirationDate { get; set; }

        public static ProfileLicenseInfo ToInfo(ProfileLicense license, string name)
        {
            return new ProfileLicenseInfo
            {
                GlobalFeatureProfileId = license.GlobalFeatureProfileId,
                Name = name,
                Amount = license.Amount,
                LicenseType = license.LicenseType,
                ExpirationDate = license.ExpirationDate,
            };
        }
    }

    /// <summary>A tenant or add-on feature licence as the licence overview shows it.</summary>
    public class FeatureLicenseInfo
    {
        public Guid FeatureId { get; set; }
        public string Name { get; set; }
        public int Amount { get; set; }
        public LicenseType LicenseType { get; set; }
        public DateTime? ExpirationDate { get; set; }

        public static FeatureLicenseInfo ToInfo(FeatureLicense license, string name)
        {
            return new FeatureLicenseInfo
            {
                FeatureId = license.FeatureId,
                Name = name,
                Amount = license.Amount,
                LicenseType = license.LicenseType,
                ExpirationDate = license.ExpirationDate,
            };
        }
    }
}
