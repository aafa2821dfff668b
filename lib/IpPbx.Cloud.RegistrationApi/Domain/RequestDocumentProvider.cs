using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IpPbx.Cloud.RegistrationApi.Interfaces;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;

namespace IpPbx.Cloud.RegistrationApi.Domain
{
    /// <summary>
    /// Builds the requests an installation sends to the licence service: activation requests
    /// of each kind, its instance id and the hash that ties requests to this machine.
    /// </summary>
    public class RequestDocumentProvider
    {
        /// <summary>The licence service used when the configuration names none.</summary>
        public const string LicenseServerBaseUrl = "https://licensing.fenvedor.com/";

        private readonly ITraceAdapter _trace;

        public RequestDocumentProvider(ITraceAdapter trace)
        {
            _trace = trace;
        }

        /// <summary>
        /// SHA-256 over the machine name and the licence service address, hex: the same machine
        /// gives the same hash for one service.
        /// </summary>
        public static string CreateRequestHash(string baseAddress)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant() + "|" + (baseAddress ?? string.Empty).ToLowerInvariant()));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        public string CreateLocalInstanceId()
        {
            var instanceId = Guid.NewGuid().ToString();
            _trace?.Trace("CreateLocalInstanceId", instanceId);
            return instanceId;
        }

        public ActivationRequest CreateStandardActivationRequest(string activationKey, string instanceId, string password, string productVersion)
        {
            return Create(ActivationType.Standard, instanceId, password, productVersion, activationKey: activationKey);
        }

        public ActivationRequest CreateEvaluationActivationRequest(string instanceId, string password, string productVersion)
        {
            return Create(ActivationType.Evaluation, instanceId, password, productVersion);
        }

        public ActivationRequest CreateTrustedRelationActivationRequest(string instanceId, string password, string serialNumber, string macAddress, string productVersion)
        {
            return Create(ActivationType.TrustedRelation, instanceId, password, productVersion, serialNumber: serialNumber, macAddress: macAddress);
        }

        /// <summary>The request of a hosted instance for its activation document.</summary>
        public ActivationRequest CreateInfoActivationRequest(string instanceId, string password, string productVersion)
        {
            return Create(ActivationType.Standard, instanceId, password, productVersion);
        }

        private ActivationRequest Create(ActivationType type, string instanceId, string password, string productVersion,
            string activationKey = null, string serialNumber = null, string macAddress = null)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentException("An activation request needs an instance id", nameof(instanceId));
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("An activation request needs the activation password", nameof(password));
            }
            _trace?.Trace("CreateActivationRequest", $"{type}, instance {instanceId}, version {productVersion}");
            return new ActivationRequest
            {
                Type = type,
                ActivationKey = activationKey,
                InstanceId = instanceId,
                ActivationPassword = password,
                SerialNumber = serialNumber,
                MacAddress = macAddress,
                ProductVersion = productVersion,
            };
        }
    }

    /// <summary>Signs a text with the private key of a certificate (RSA, SHA-256).</summary>
    public static class StringSignature
    {
        public static byte[] CreateSignature(string text, X509Certificate2 certificate)
        {
            var rsa = certificate.GetRSAPrivateKey();
            if (rsa == null)
            {
                throw new CryptographicException("The certificate has no RSA private key");
            }
            return rsa.SignData(Encoding.UTF8.GetBytes(text ?? string.Empty), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}
