/*
 * Stores a user's two-factor preshared key and converts it between plain text and bytes encoded by
 * the AESEncryption helper with a certificate. Encrpyt reads PresharedKey and writes
 * PresharedKeyEncrypted and Thumbprint. Decrypyt reverses this and refills PresharedKey. Both
 * directions use Encoding.Unicode, so a round trip needs the same certificate.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using SWConfigDataSharedLib.Security;

namespace IpPbx.Configuration.Controller.Model
{
    public class UserTwoFactorAuthKey
    {
        public int UserId { get; set; }

        public DateTimeOffset CreatedAt { get; set; }

        public DateTimeOffset? LastUsedAt { get; set; }

        public byte[] PresharedKeyEncrypted { get; set; }
        
        public string PresharedKey { get; set; }

        /// <summary>
        /// SetPresharedKey sets this to the thumbprint of the encrypting certificate. It is left
        /// unchanged when the key is empty.
        /// </summary>
        public string Thumbprint { get; set; }

        public byte[] Timestamp { get; set; }
    }

    public static class UserTwoFactorAuthKeyExt
    {
        public static void Encrpyt(this UserTwoFactorAuthKey entry, X509Certificate2 cert)
        {
            entry.SetPresharedKey(cert, entry.PresharedKey);
        }

        public static void Decrypyt(this UserTwoFactorAuthKey entry, X509Certificate2 cert)
        {
            entry.PresharedKey = entry.GetPlainPassword(cert);
        }

        internal static void SetPresharedKey(this UserTwoFactorAuthKey entry, X509Certificate2 cert, string plainKey)
        {
            // A null or empty key is stored as a zero-length array rather than null.
            // GetPlainPassword maps this back to an empty string.
            if (string.IsNullOrEmpty(plainKey))
            {
                entry.PresharedKeyEncrypted = new byte[0];
            }
            else
            {
                var dataCrypt = new AESEncryption(cert);

                // Encoding.Unicode is UTF-16, two bytes per character, so a 16-character key
                // becomes 32 bytes before encoding.
                var bytes = dataCrypt.Encode(System.Text.Encoding.Unicode.GetBytes(plainKey));
                entry.PresharedKeyEncrypted = bytes;

                entry.Thumbprint = cert.Thumbprint;
            }
        }

        internal static string GetPlainPassword(this UserTwoFactorAuthKey entry, X509Certificate2 cert)
        {
            // Null and empty ciphertext both return String.Empty, so after Decrypyt the
            // PresharedKey is never null.
            if (entry.PresharedKeyEncrypted == null || entry.PresharedKeyEncrypted.Length == 0)
            {
                return String.Empty;
            }
            else
            {
                var dataCrypt = new AESEncryption(cert);
                
                var bytes = dataCrypt.Decode(entry.PresharedKeyEncrypted);

                return System.Text.Encoding.Unicode.GetString(bytes);
            }
        }
    }
}
