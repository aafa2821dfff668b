/*
 * Stores the OpenVPN server settings and keeps their password only in encrypted form. SetPassword
 * encodes the password as UTF-16, encrypts it with an AESEncryption built from a certificate, and
 * stores the cipher bytes together with that certificate's thumbprint. GetPassword reverses these
 * steps and loads the certificate from the local machine store by the stored thumbprint when
 * needed. Both methods trace failures instead of throwing them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.Configuration.Controller.Model
{
    public static class OpenVpnConfigurationExt
    {
        /// <summary>
        /// Shared trace target for the errors of both extension methods.
        /// </summary>
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.None, typeof(CredentialsExt));
        
        public static void SetPassword(this OpenVpnConfiguration config,
            X509Certificate2 encryptionCertificate2, string password)
        {
            // Any exception is traced and swallowed, so the caller gets no sign of failure and the
            // stored values may stay as they were.
            try
            {
                AESEncryption encryption = new AESEncryption(encryptionCertificate2);
                // Encoding.Unicode is UTF-16, and GetPassword must decode with the same encoding;
                // for example, "ab" becomes 4 bytes before encryption.
                byte[] encrypt = encryption.Encode(Encoding.Unicode.GetBytes(password));
                config.PasswordEncrypted = encrypt;
                // Storing the thumbprint lets GetPassword find the matching certificate later
                // without being handed it.
                config.EncryptionThumbprint = encryptionCertificate2.Thumbprint;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("Encrypt", $"Failed: {ex.Message}");
            }
        }


        public static string GetPassword(this OpenVpnConfiguration config, X509Certificate2 encryptionCertificate2 = null)
        {
            try
            {
                // No stored cipher bytes means no password was set, so the result is an empty
                // string, not null.
                if (config.PasswordEncrypted == null || config.PasswordEncrypted.Length == 0)
                    return string.Empty;

                // The store is searched when no certificate is passed, or when one is passed but
                // its thumbprint differs from a non-empty stored thumbprint; a passed certificate
                // is used as it is when no thumbprint is stored.
                if (encryptionCertificate2 == null || (!string.IsNullOrEmpty(config.EncryptionThumbprint) &&
                                                       string.CompareOrdinal(encryptionCertificate2.Thumbprint,
                                                           config.EncryptionThumbprint) != 0))
                {
                    encryptionCertificate2 =
                        AESEncryption.GetCertificateFromStoreByThumbprint(StoreName.My, StoreLocation.LocalMachine,
                            config.EncryptionThumbprint);
                    if (encryptionCertificate2 == null)
                    {
                        ClassTrace.TraceError("GetPassword",
                            "Cannot find certificate with thumbprint $" + config.EncryptionThumbprint);
                        // Null here tells the caller that the certificate could not be used,
                        // unlike the empty string returned for a missing password or an exception.
                        return null;
                    }

                    // Decryption needs the private key, so a certificate holding only the public
                    // key is rejected.
                    if (!encryptionCertificate2.HasPrivateKey)
                    {
                        ClassTrace.TraceError("GetPassword",
                            "Certificate " + encryptionCertificate2.FriendlyName + " with thumbprint $" +
                            config.EncryptionThumbprint + " ha no private key.");
                        return null;
                    }
                }

                AESEncryption encryption = new AESEncryption(encryptionCertificate2);
                byte[] decrypt = encryption.Decode(config.PasswordEncrypted);
                string clearText = Encoding.Unicode.GetString(decrypt);
                return clearText;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPassword", $"Failed: {ex.Message}");
            }

            return string.Empty;
        }
    }

    public class OpenVpnConfiguration
    {
        [Required]
        [Display(Name = "Id")]
        public int Id { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Root cert thumbprint")]
        public string RootCertThumbprint { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Server cert thumbprint")]
        public string ServerCertThumbprint { get; set; }

        [Required]
        [Display(Name = "Public endpoint ID")]
        public int PublicEndpointId { get; set; }

        [Required]
        [Display(Name = "Open vpn server setup state")]
        public OpenVpnServerSetupState OpenVpnServerSetupState { get; set; }

        [Display(Name = "Password encrypted")]
        public byte[] PasswordEncrypted { get; set; }

        [MaxLength(80)]
        [StringLength(80)]
        [Display(Name = "Encryption thumbprint")]
        public string EncryptionThumbprint { get; set; }
    }
}
