/*
 * Keeps the public keys of known issuer certificates, keyed by subject name, and checks whether a
 * certificate's signature was made by the key registered under that certificate's issuer name.
 * BouncyCastle converts the .NET certificates and performs the verification.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace IpPbx.X509Certificate.IpPbx.X509Certificate
{
    public class IssuerList
    {
        private readonly Dictionary<string, AsymmetricKeyParameter> _issuerPublicKeys = new Dictionary<string, AsymmetricKeyParameter>();

        public void Add(X509Certificate2 certificate)
        {
            // Adding a second certificate with the same subject string replaces the earlier key.
            _issuerPublicKeys[certificate.Subject] = DotNetUtilities.FromX509Certificate(certificate).GetPublicKey();
        }

        public bool ValidateSignature(X509Certificate2 certificate, out Exception exception)
        {
            exception = null;
            // Lookup uses exact, case-sensitive string equality between the issuer name and the
            // stored subject names.
            if (_issuerPublicKeys.TryGetValue(certificate.Issuer, out var publicKey))
            {
                try
                {
                    // Verify throws when the signature does not match; the exception is handed
                    // back through the out parameter rather than rethrown.
                    DotNetUtilities.FromX509Certificate(certificate).Verify(publicKey);
                    return true;
                }
                catch (Exception ex)
                {
                    exception = ex;
                    return false;
                }
            }

            exception = new KeyNotFoundException("Issuer unknown: " + certificate.Issuer);
            return false;
        }
    }
}
