/*
 * Encrypts and decrypts strings with Windows DPAPI at machine scope and carries the ciphertext as
 * Base64 text. Unprotect only reverses Protect when both run on the same machine with the same
 * fixed entropy bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace IpPbx.Configuration.Controller.Common
{
    public static class ProtectionExtension
    {
        public static string Protect(this string input)
        {
            // Null and empty strings pass through unchanged in both directions.
            if ( string.IsNullOrEmpty( input ) )
                return input;
            var encryptedData = ProtectedData.Protect(Encoding.Unicode.GetBytes(input), _protectionSalt, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encryptedData);
        }

        public static string Unprotect(this string input)
        {
            if(string.IsNullOrEmpty(input))
                return input;
            // Input that is not valid Base64 throws here, before decryption is tried.
            var data = Convert.FromBase64String(input);
            var decrypted = ProtectedData.Unprotect( data, _protectionSalt, DataProtectionScope.LocalMachine );
            return Encoding.Unicode.GetString(decrypted);
        }

        private static readonly byte[] _protectionSalt = Encoding.ASCII.GetBytes("PROTECTION_SALT_PLACEHOLDER");
    }
}
