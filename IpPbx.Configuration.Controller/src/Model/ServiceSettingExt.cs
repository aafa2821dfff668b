/*
 * Encrypts and decrypts the string value of a ServiceSetting with a certificate, as extension
 * methods. Encrypt moves ValueString into ValueStringEncrypted and records the certificate
 * thumbprint. Decrypt reverses this, looking up the recorded certificate in the machine store when
 * it differs from the one passed in. It then reports the outcome through DecryptionSucceeded,
 * ObscureInUI and ErrorMessage. Settings of any other value type are left untouched, and failures
 * are traced rather than thrown to the caller.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.Configuration.Controller.Model
{
    internal static class ServiceSettingExt
    {
        public static void Encrypt(this ServiceSetting setting, X509Certificate2 cert)
        {
            // Only strings can be encrypted
            if (setting.ValueType != ServiceSettingValueType.String)
            {
                return;
            }

            // An empty or null value clears any earlier ciphertext and leaves ValueString as it
            // was, so Decrypt later reports it as an empty string.
            if (string.IsNullOrEmpty(setting.ValueString))
            {
                setting.ValueStringEncrypted = null;
                _classTrace.Trace("Encrypt",
                    $"Do not encrypt empty value string. Host: {setting.HostName}, Service: {setting.Service}, Setting: {setting.Key}");
                return;
            }

            // Longer values are skipped, not truncated: ValueString stays in plain text and
            // ValueStringEncrypted keeps whatever it held before.
            if (setting.ValueString.Length > 250)
            {
                _classTrace.TraceError("Encrypt",
                    "Do no encrypt to value string exceeding 250 chars.");
                return;
            }

            try
            {
                // ValueString is cleared only after SetEncrpytedText returns; if that call throws,
                // the plain value survives and the error is only traced.
                setting.SetEncrpytedText(cert, setting.ValueString);
                setting.ValueString = null;
            }
            catch (Exception ex)
            {
                _classTrace.TraceError("Encrypt", $"Failed: {ex.Message}");
            }
        }

        public static void Decrypt(this ServiceSetting setting, X509Certificate2 cert)
        {
            // Reset before the type check so a non-string setting ends with null, meaning neither
            // success nor failure.
            setting.DecryptionSucceeded = null;

            if (setting.ValueType != ServiceSettingValueType.String)
            {
                // Only strings can be decrypted
                return;
            }
            try
            {
                // GetPlainText returns null rather than throwing when the stored thumbprint's
                // certificate is missing or lacks a private key, so a null value is reported
                // as a failed decryption.
                var plainText = setting.GetPlainText(cert);
                if (plainText == null)
                    throw new SArgumentException(SMessageResources.CertificateNotValidForDecryption);
                setting.ValueString = plainText;
                setting.ObscureInUI = true;
                setting.DecryptionSucceeded = true;
                setting.ErrorMessage = null;
            }
            catch (Exception ex)
            {
                // On any failure the value is dropped rather than left as ciphertext, and the
                // caller sees only the localized message; the exception text goes to the trace.
                setting.ValueString = null;
                setting.ObscureInUI = true;
                setting.DecryptionSucceeded = false;
                setting.ErrorMessage = SResourceManager.Localize(SStringResources.DecryptionFailed);
                _classTrace.TraceError("Decrypt", $"Failed: {ex.Message}");
            }
        }

        #region private methods
        private static void SetEncrpytedText(this ServiceSetting setting, X509Certificate2 cert, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                setting.ValueStringEncrypted = new byte[0];
                return;
            }
            // The UTF-16 bytes are encoded twice with the same AESEncryption instance, and
            // GetPlainText undoes this with two Decode calls; a 250-char value gives 500 bytes
            // before the first pass.
            var aes = new AESEncryption(cert);
            var encText = aes.Encode(Encoding.Unicode.GetBytes(text));
            setting.ValueStringEncrypted = aes.Encode(encText);
            setting.ObscureInUI = true;
            // The stored thumbprint lets GetPlainText find this certificate again when a different
            // one is passed for decryption.
            setting.Thumbprint = cert.Thumbprint; 
        }

        private static string GetPlainText(this ServiceSetting setting, X509Certificate2 cert)
        {
            // Missing or zero-length ciphertext decodes to an empty string, not null, so Decrypt
            // treats it as a success.
            if (setting.ValueStringEncrypted == null || setting.ValueStringEncrypted.Length == 0)
            {
                return string.Empty;
            }

            // The comparison is ordinal and thus case-sensitive; with no stored thumbprint the
            // passed certificate is used as is.
            if (!string.IsNullOrEmpty(setting.Thumbprint) && string.CompareOrdinal(cert.Thumbprint, setting.Thumbprint) != 0)
            {
                cert = AESEncryption.GetCertificateFromStoreByThumbprint(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, setting.Thumbprint);
                if ( cert == null )
                {
                    _classTrace.TraceError("GetPlainText", $"Cannot find certificate with thumbprint ${setting.Thumbprint}");
                    return null;
                }
                if (!cert.HasPrivateKey)
                {
                    _classTrace.TraceError("GetPlainText", $"Certificate {cert.FriendlyName} with thumbprint ${setting.Thumbprint} ha no private key.");
                    return null;
                }
            }

            var aes = new AESEncryption(cert);
            if ( !aes.ValidForDecryption )
                throw new SArgumentException(SMessageResources.CertificateNotValidForDecryption);

            // Two passes, undoing the two Encode calls in SetEncrpytedText.
            var encData = aes.Decode(setting.ValueStringEncrypted);
            encData = aes.Decode(encData);

            return Encoding.Unicode.GetString(encData);
        }
        #endregion // private methods

        #region private members

        /// <summary>
        /// Shared by every method here for tracing under the ManagementCommon module.
        /// </summary>
        private static STraceInfo _classTrace =
            new STraceInfo(TraceModules.ManagementCommon, typeof(ServiceSettingExt));
        #endregion // private members

    }
};
