using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SWConfigDataSharedLib.Security
{
    /// <summary>
    /// Symmetric encryption of stored secrets (passwords in the database, crypted connection strings).
    /// Triple DES with key and IV derived from the product secret (appSetting "SCryptSecret") and an
    /// optional additional key of the caller; what one instance encrypts, any instance with the same
    /// keys decrypts.
    /// </summary>
    public class SCrypt
    {
        private const string DefaultSecret = "SWConfigDataSharedLib.SCrypt";
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("SWConfigData.Salt");
        private readonly byte[] key;
        private readonly byte[] iv;

        public SCrypt() : this(null)
        {
        }

        public SCrypt(string additionalKey)
        {
            string secret = ConfigurationManager.AppSettings["SCryptSecret"];
            if (string.IsNullOrEmpty(secret))
                secret = DefaultSecret;
            using (var derive = new Rfc2898DeriveBytes(secret + "|" + (additionalKey ?? string.Empty), Salt, 1000))
            {
                key = derive.GetBytes(24);
                iv = derive.GetBytes(8);
            }
        }

        public byte[] EncryptDES(string plainText)
        {
            using (var des = TripleDES.Create())
            using (var encryptor = des.CreateEncryptor(key, iv))
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>Decrypts what <see cref="EncryptDES"/> produced; throws CryptographicException for data of another key.</summary>
        public string DecryptDES(byte[] cipher)
        {
            if (cipher == null || cipher.Length == 0)
                return string.Empty;
            using (var des = TripleDES.Create())
            using (var decryptor = des.CreateDecryptor(key, iv))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        /// <summary>Encrypts to Base64 text (for values stored as strings, such as connection strings).</summary>
        public string EncryptString(string plainText) => Convert.ToBase64String(EncryptDES(plainText));

        public string DecryptString(string cipherText)
            => string.IsNullOrEmpty(cipherText) ? string.Empty : DecryptDES(Convert.FromBase64String(cipherText));
    }
}
