using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;

namespace IpPbx.Configuration.Model.Helpers
{
    /// <summary>
    /// Prepares a configuration object for a provisioning task: properties whose name contains
    /// "Secret" are encrypted for a certificate (RSA, OAEP, Base64), so only the holder of its
    /// private key can read them.
    /// </summary>
    public static class JsonEncryptionHelper
    {
        public static JObject EncryptSecretsInObject(object value, X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate), "No certificate to encrypt the secrets with");
            }
            var result = JObject.FromObject(value);
            using (var rsa = certificate.GetRSAPublicKey())
            {
                foreach (var property in result.Properties().Where(p => p.Name.IndexOf("Secret", StringComparison.OrdinalIgnoreCase) >= 0
                    && p.Value.Type == JTokenType.String))
                {
                    var encrypted = rsa.Encrypt(Encoding.UTF8.GetBytes((string)property.Value), RSAEncryptionPadding.OaepSHA1);
                    property.Value = Convert.ToBase64String(encrypted);
                }
            }
            return result;
        }

        public static JObject RemoveProperty(object value, string propertyName)
        {
            var result = JObject.FromObject(value);
            result.Remove(propertyName);
            return result;
        }
    }
}
