using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Security
{
    /// <summary>
    /// Token signing keys of the service when no STS certificate is configured (see
    /// StsCertCredentials): one RSA key pair per calendar month, created on first use and kept in
    /// the global configuration (CDS/STS/SigningKey-yyyyMM), so every service of the installation
    /// signs and validates with the same keys. Tokens are signed with the key of the current month;
    /// validation accepts the current, the last and the next month's key (tokens issued around a
    /// month change). Only the public part is handed out for validation (GetFederationMetadata).
    /// </summary>
    internal static class STSCredentials
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SYSTEM, typeof(STSCredentials));
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, RSAParameters> Keys = new Dictionary<string, RSAParameters>();

        private static string MonthOf(DateTime time) => time.ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture);

        private static RSAParameters GetKeyPair(DateTime time)
        {
            string month = MonthOf(time);
            lock (Sync)
            {
                if (Keys.TryGetValue(month, out var cached))
                {
                    return cached;
                }
                var config = new DMGlobalConfig();
                string keyName = "SigningKey-" + month;
                string xml = config.ReadGlobalConfigItem("CDS", "STS", keyName, null) as string;
                using (var rsa = new RSACryptoServiceProvider(2048))
                {
                    if (string.IsNullOrEmpty(xml))
                    {
                        xml = rsa.ToXmlString(true);
                        config.WriteGlobalConfigItem("CDS", "STS", keyName, xml);
                        ClassTrace.TraceInfo("GetKeyPair", "New token signing key for {0}", month);
                    }
                    else
                    {
                        rsa.FromXmlString(xml);
                    }
                    var parameters = rsa.ExportParameters(true);
                    Keys[month] = parameters;
                    return parameters;
                }
            }
        }

        /// <summary>The public key of the month of <paramref name="time"/>.</summary>
        public static SecurityKey GetSigningKeyForValidation(DateTime time)
        {
            var pair = GetKeyPair(time);
            var publicOnly = new RSAParameters { Exponent = pair.Exponent, Modulus = pair.Modulus };
            return new RsaSecurityKey(publicOnly) { KeyId = "cds-" + MonthOf(time) };
        }

        /// <summary>Signs with the private key of the current month.</summary>
        public static SigningCredentials GetSigningCredentials(DateTime now)
        {
            var key = new RsaSecurityKey(GetKeyPair(now)) { KeyId = "cds-" + MonthOf(now) };
            return new SigningCredentials(key, SecurityAlgorithms.RsaSha256);
        }

        /// <summary>The keys a token may be signed with: this, the last and the next month's.</summary>
        public static IEnumerable<SecurityKey> GetValidationKeys(DateTime now)
        {
            var firstOfMonth = new DateTime(now.Year, now.Month, 1);
            return new[]
            {
                GetSigningKeyForValidation(firstOfMonth),
                GetSigningKeyForValidation(firstOfMonth.AddMonths(-1)),
                GetSigningKeyForValidation(firstOfMonth.AddMonths(1)),
            };
        }
    }
}
