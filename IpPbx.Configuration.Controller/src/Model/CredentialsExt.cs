namespace IpPbx.Configuration.Controller.Model
{
    using global::System;
    using global::System.Linq;
    using global::System.Security;
    using global::System.Security.Cryptography.X509Certificates;

    using IpPbx.Configuration.Controller.Common;
    using IpPbx.Configuration.Model.Entities;

    using SWConfigDataSharedLib.Security;
    using SWConfigDataSharedLib.Tracing;

    /// <summary>
    /// Extension methods that encrypt and decrypt credential passwords with an X.509 certificate
    /// and keep the certificate thumbprint beside the ciphertext.
    /// </summary>
    public static class CredentialsExt
    {
        /// <summary>
        /// All failures in this class are traced here rather than thrown to the caller.
        /// </summary>
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.Undefined, typeof(CredentialsExt));

        /// <summary>
        /// Set the password of a credential entity using the specified certificate.
        /// </summary>
        /// <param name="credentials">The credential entity</param>
        /// <param name="cert">The certificate, the private key is required</param>
        /// <param name="password">The password</param>
        /// <param name="protectWithMachineKey">Protect password with Maschine Key (True), default is disabled (False), need also to be considered in get password</param>
        public static void SetPassword(this Credentials credentials, X509Certificate2 cert, string password, bool protectWithMachineKey = false)
        {
            // Any failure is only traced, so a failed encryption leaves the old PasswordEncrypted
            // and PasswordThumbprint unchanged.
            try
            {
                // An empty or null password is stored as a zero-length array with no thumbprint;
                // GetPassword returns an empty string for it.
                if (string.IsNullOrEmpty(password))
                {
                    // empty password
                    credentials.PasswordEncrypted = new byte[0];
                    credentials.PasswordThumbprint = null;
                    return;
                }
                // default is do not protect passwords, as this is encrypted in a certificate store, if it should be protected, we need to consider this in get
                if (protectWithMachineKey) password = password.Protect();
                // The same certificate must be available later to decrypt, which is why its
                // thumbprint is saved.
                var aes = new AESEncryption(cert);
                // Encoded as UTF-16; GetPassword must decode with the same encoding.
                var encodedPassword = aes.Encode(System.Text.Encoding.Unicode.GetBytes(password));

                credentials.PasswordEncrypted = encodedPassword;
                // Set after the ciphertext so both fields only change when encryption succeeds.
                credentials.PasswordThumbprint = cert.Thumbprint;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("Encrypt", "Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the decrypted password of a credential using the certificate from the store referenced by thumbprint to encrypt the content
        /// </summary>
        /// <param name="credentials">The credentials</param>
        /// <param name="cert">The certificate used for encrption, if not specified or null, a certificate is searched in the windows certificate store with the specified thumbprint</param>
        /// <param name="isProtectWithMachineKey">If true, the additional protection is used and need to remain the same</param>
        /// <returns>The password or null if unknown certificate</returns>
        public static string GetPassword(this Credentials credentials, X509Certificate2 cert, bool isProtectWithMachineKey = false)
        {
            // Errors are traced and then an empty string is returned, which is the same result as
            // an empty password.
            try
            {
                if (credentials.PasswordEncrypted == null || credentials.PasswordEncrypted.Length == 0)
                    return string.Empty;

                // When the given certificate is missing or its thumbprint differs from the stored
                // one, the certificate is looked up in LocalMachine\My by the stored thumbprint
                // instead.
                if (cert == null || (!string.IsNullOrEmpty(credentials.PasswordThumbprint) && string.CompareOrdinal(cert.Thumbprint, credentials.PasswordThumbprint) != 0))
                {
                    cert = AESEncryption.GetCertificateFromStoreByThumbprint(StoreName.My, StoreLocation.LocalMachine, credentials.PasswordThumbprint);
                    if (cert == null)
                    {
                        ClassTrace.TraceError("GetPassword", "Cannot find certificate with thumbprint $" +credentials.PasswordThumbprint );
                        // Null, not empty, tells the caller the certificate could not be found.
                        return null;
                    }
                    // Decryption needs the private key, so a certificate without it is refused.
                    if (!cert.HasPrivateKey)
                    {
                        ClassTrace.TraceError("GetPassword",  "Certificate "+ cert.FriendlyName + " with thumbprint $" +credentials.PasswordThumbprint + " ha no private key.");
                        return null;
                    }
                }

                var aes = new AESEncryption(cert);
                var decodedPassword = aes.Decode(credentials.PasswordEncrypted);

                var password = System.Text.Encoding.Unicode.GetString(decodedPassword);

                // Must match the flag used in SetPassword, or the value returned will still be
                // protected.
                if (isProtectWithMachineKey)
                {
                    try
                    {
                        // If unprotecting fails, the value is taken as stored without protection.
                        password = password.Unprotect();
                    }
                    catch
                    {
                        ClassTrace.TraceWarning("GetPassword", "ProtectionAPI not used");
                        // Stores the password again with machine key protection, so the next read
                        // unprotects cleanly.
                        credentials.SetPassword(cert, password, true);
                        ClassTrace.Trace("GetPassword", "Credentials new encrypted");
                        return password;
                    }
                }
                return password;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetPassword", "Failed: " + e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the certificate of a credential, use the password of the credential to decrypt the content
        /// </summary>
        /// <param name="credentials">The certificate of a credential using the certificate to encrpyt the password</param>
        /// <param name="cert">The authentication certificate for used to decrypt the password. If this is null, it is searched in the certificate store by thumbprint</param>
        /// <param name="isProtectWithMachineKey">True if the password is protected wiht machinekey (Protection API)</param>
        /// <returns>The certificate, maybe null if the certificate isnt found</returns>
        public static X509Certificate2 GetCertificate(this Credentials credentials, X509Certificate2 cert, bool isProtectWithMachineKey = false)
        {
            try
            {
                // Only certificate credentials carry certificate data.
                if (credentials.CredentialType != CredentialType.Certificate) return null;
                if (credentials.PasswordEncrypted == null || credentials.PasswordEncrypted.Length == 0) return null;
                if (credentials.AuthenticationCertificateData == null) return null;
                // The credential password serves as the password of the certificate data, which is
                // loaded as exportable.
                return new X509Certificate2(
                    credentials.AuthenticationCertificateData, 
                    credentials.GetPassword(cert, isProtectWithMachineKey),
                    X509KeyStorageFlags.Exportable);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCertificate", "Failed: " + e.Message);
            }
            return null;
        }


        /// <summary>
        /// Turns a null result from GetPassword into an empty SecureString.
        /// </summary>
        public static SecureString GetSecureStringPassword(this Credentials credentials, X509Certificate2 cert)
        {
            string stringPassword = credentials.GetPassword(cert) ?? String.Empty;
            SecureString securePassword = new SecureString();
            foreach (char c in stringPassword)
                securePassword.AppendChar(c);
            return securePassword;
        }
    }
}
