/*
 * Rejects client X.509 certificates during WCF authentication unless
 * ClientCertificates.ValidateSignature accepts them.
 */
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.Configuration.Controller.Model;
using RenviLix.Security.Certificates;

namespace RenviLix.Security.WCF
{
    /// <summary>
    /// An X509CertificateValidator that verifies the certificate was issued by the appropriate service platform.
    /// </summary>
    public class LorveniaDeviceCertificateValidator : System.IdentityModel.Selectors.X509CertificateValidator
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.WSSECURITY,
                                                                           typeof(RenviLix.Security.WCF.LorveniaDeviceCertificateValidator));

        /// <summary>
        /// Returning normally accepts the certificate and throwing rejects it; the subject name is
        /// traced first, whatever the outcome.
        /// </summary>
        public override void Validate(X509Certificate2 certificate)
        {
            ClassTrace.Trace("Validate", "SN: " + certificate.SubjectName.Name);

            // Check that the certificate issuer matches the configured issuer
            if (!ClientCertificates.ValidateSignature(certificate))
            {
                // SecurityTokenValidationException is the exception type WCF certificate
                // validators use to signal that a certificate is refused.
                throw new SecurityTokenValidationException("Certificate was not issued by a trusted issuer");
            }
        }
    }
}
