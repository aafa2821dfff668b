using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SWConfigDataSharedLib.Security
{
    /// <summary>
    /// Encryption of data for the holder of a certificate: each call encrypts with a new AES-256 key,
    /// which travels RSA-encrypted (OAEP) with the certificate's public key ahead of the IV and the data.
    /// Decoding needs the certificate's private key.
    /// Layout: key length (int32), encrypted key, IV (16 bytes), AES-CBC data.
    /// </summary>
    public class AESEncryption
    {
        private readonly X509Certificate2 certificate;

        public AESEncryption(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        /// <summary>Uses the certificate with the given thumbprint from a certificate store.</summary>
        public AESEncryption(StoreName storeName, StoreLocation storeLocation, string thumbprint)
            : this(GetCertificateFromStoreByThumbprint(storeName, storeLocation, thumbprint))
        {
        }

        public AESEncryption(string storeName, string storeLocation, string thumbprint)
            : this((StoreName)Enum.Parse(typeof(StoreName), storeName, true), (StoreLocation)Enum.Parse(typeof(StoreLocation), storeLocation, true), thumbprint)
        {
        }

        public X509Certificate2 Certificate => certificate;

        /// <summary>Whether a certificate is configured (found) for this encryption.</summary>
        public bool EncryptionConfigured => certificate != null;

        /// <summary>Whether there is a certificate with an RSA public key to encrypt for.</summary>
        public bool ValidForEncryption => certificate != null && certificate.GetRSAPublicKey() != null;

        public bool ValidForDecryption => certificate != null && certificate.HasPrivateKey;

        public byte[] Encode(byte[] data)
        {
            if (!ValidForEncryption)
                throw new CryptographicException("No certificate to encrypt for");
            using (RSA rsa = certificate.GetRSAPublicKey())
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.GenerateKey();
                aes.GenerateIV();
                byte[] key = rsa.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA1);
                using (var output = new MemoryStream())
                {
                    output.Write(BitConverter.GetBytes(key.Length), 0, 4);
                    output.Write(key, 0, key.Length);
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        byte[] cipher = encryptor.TransformFinalBlock(data ?? new byte[0], 0, data?.Length ?? 0);
                        output.Write(cipher, 0, cipher.Length);
                    }
                    return output.ToArray();
                }
            }
        }

        public byte[] Decode(byte[] data)
        {
            if (!ValidForDecryption)
                throw new CryptographicException("No certificate with private key to decrypt with");
            if (data == null || data.Length < 4)
                throw new CryptographicException("Not encrypted data");
            int keyLength = BitConverter.ToInt32(data, 0);
            if (keyLength <= 0 || 4 + keyLength + 16 > data.Length)
                throw new CryptographicException("Not encrypted data");
            var key = new byte[keyLength];
            Buffer.BlockCopy(data, 4, key, 0, keyLength);
            var iv = new byte[16];
            Buffer.BlockCopy(data, 4 + keyLength, iv, 0, 16);
            int offset = 4 + keyLength + 16;
            using (RSA rsa = certificate.GetRSAPrivateKey())
            using (var aes = Aes.Create())
            {
                aes.Key = rsa.Decrypt(key, RSAEncryptionPadding.OaepSHA1);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return decryptor.TransformFinalBlock(data, offset, data.Length - offset);
            }
        }

        /// <summary>The certificate with the thumbprint in the store, or null.</summary>
        public static X509Certificate2 GetCertificateFromStoreByThumbprint(StoreName storeName, StoreLocation storeLocation, string thumbprint)
        {
            if (string.IsNullOrWhiteSpace(thumbprint))
                return null;
            var store = new X509Store(storeName, storeLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", string.Empty), false);
                return found.Count > 0 ? found[0] : null;
            }
            catch (CryptographicException)
            {
                return null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
