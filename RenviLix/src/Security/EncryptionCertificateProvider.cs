using System;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Security
{
    /// <summary>
    /// Provides the default certificate and allows to set another certificate for testing.
    /// </summary>
    public static class EncryptionCertificateProvider
    {
        static readonly STraceInfo _classTrace = new STraceInfo(TraceModules.PasswordManager, typeof(EncryptionCertificateProvider));

        /// <summary>
        /// Shared by all callers and cached once found; a null value means the lookup has not yet
        /// succeeded.
        /// </summary>
        static X509Certificate2 _certificate = null;

        /// <summary>
        /// gives the default password certificate (if not set it looks it up)
        /// </summary>
        /// <returns></returns>
        public static X509Certificate2 GetDefault()
        {
            // A failed lookup leaves the field null, so the store is searched again on every later
            // call until one succeeds.
            if (_certificate == null)
            {
                try
                {
                    _certificate = AESEncryption.GetCertificateFromStoreByThumbprint(StoreName.My, StoreLocation.LocalMachine, Properties.Settings.Default.PasswordCertificateThumbprint);
                }
                catch (Exception ex)
                {
                    // The error is only traced; callers get null back and must check for it.
                    _classTrace.TraceError("GetDefault", "Failed with {0}", ex.Message);
                }
            }
            return _certificate;

        }

        /// <summary>
        /// sets the certificate that later is returned in GetDefault.
        /// </summary>
        /// <remarks>Is mainly used for tests. Please be aware that this overrules the certificate defined in the settings.</remarks>
        /// <param name="cert"></param>
        public static void SetDefaultCertificate(X509Certificate2 cert)
        {
            // The cert is dereferenced for the trace, so passing null throws before the field
            // changes.
            _classTrace.TraceWarning("SetDefaultCertificate", "Only valid in test scenario: " + cert.SubjectName.Name);
            _certificate = cert;
        }
    }
}
