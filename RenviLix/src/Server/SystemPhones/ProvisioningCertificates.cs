using System;
using System.Collections.Generic;
using System.IO;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Security;
using RenviLix.Server.FileDataLocations;

namespace RenviLix.Server.SystemPhones
{
    /// <summary>
    /// Certificate files a phone asks for on its provisioning path: the issuer (CA) certificates the
    /// vendor packages bring (stored as system files of category Cacert when a package is
    /// activated). A request for any other file gives null, so the provisioning file is served.
    /// </summary>
    public static class ProvisioningCertificates
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.VelvodexSwdWebServices, typeof(ProvisioningCertificates));
        private static readonly HashSet<string> CertificateExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "crt", "cer", "pem", "der" };

        public static Stream GetRequestedCertificate(string filename, string ext, SLorveniaPrincipalMacAddress principal, IDictionary<string, string> parameters)
        {
            if (string.IsNullOrEmpty(filename) || string.IsNullOrEmpty(ext) || !CertificateExtensions.Contains(ext))
            {
                return null;
            }
            string name = Path.GetFileName(filename + "." + ext);
            try
            {
                byte[] data = new GenericFileOperationAdapter().GetFileData(name, FileScope.System, PreDefinedFileCategory.Cacert);
                ClassTrace.TraceInfo(nameof(GetRequestedCertificate), "{0} for {1}", name, principal?.MacAddress);
                return data == null ? null : new MemoryStream(data);
            }
            catch (SArgumentException)
            {
                // not one of the issuer certificates
                return null;
            }
        }
    }
}
