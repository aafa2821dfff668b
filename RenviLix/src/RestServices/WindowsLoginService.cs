/*
 * Exchanges a caller's Windows identity for IpPbx access and refresh tokens, and lists the IpPbx
 * user names the current Windows principal could map to. AcquireToken builds a trusted principal
 * from the WCF security context, rejects missing, ambiguous, locked or mismatched users with 403
 * faults, and only then asks SWSSecurityManager for tokens. Both methods turn failures into
 * WebFaultException<WebApiFault>. The service attributes make one instance serve concurrent calls,
 * and the class keeps only static trace state.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Protocols.WSTrust;
using System.Net;
using System.ServiceModel;
using System.Security.Principal;
using System.ServiceModel.Activation;
using IpPbx.Web.Model;
using RenviLix.RestServices.Interfaces;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Security;
using SwaggerWcf.Attributes;
using RenviLix.WebServices;
using RenviLix.WebServices.WCFUtils;

using System.IdentityModel.Selectors;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using SWConfigDataSharedLib.Globalization;

namespace RenviLix.RestServices
{
    [SwaggerWcfAttribute("/ippbx/client/v1.0/windowslogin")]
    [ServiceBehavior(IncludeExceptionDetailInFaults = false, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public class WindowsLoginService : IWindowsLoginService
    {
        static STraceInfo ClassTrace = new STraceInfo(TraceModules.WindowsLoginModule, typeof(WindowsLoginService));

        [SwaggerWcfTag("WindowsLogin")]
        public AuthenticationResult AcquireToken(WindowsLoginCredentials credentials = null)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "AcquireToken");

                // With no credentials, or with the flag unset, principal resolution is limited to
                // IpPbx users by default.
                var onlyip = credentials?.OnlyIpPbxUsers ?? true;
                ClassTrace.TraceVerbose("AcquireToken", $"IpPbxUserName:'{credentials?.UserName ?? ""}' onlyIpBxUsers: {onlyip}");

                var result = new AuthenticationResult();
                // Only Windows identities can get a token; any other identity falls through to the
                // 403 "no ippbx account" fault below.
                if (ServiceSecurityContext.Current.PrimaryIdentity is WindowsIdentity wid)
                {
                    SWindowsPrincipal spri;
                    // The lock object comes from LoginThreadLocks for the caller's identity, so
                    // principal construction is serialized for calls that share that lock; the
                    // tracing marks entry and exit for diagnosing waits.
                    lock (LoginThreadLocks.GetLock(ServiceSecurityContext.Current.PrimaryIdentity))
                    {
                        ClassTrace.TraceVerbose("AcquireToken", "EnterLock");
                        spri = new STrustedPrincipal(ServiceSecurityContext.Current.PrimaryIdentity, onlyip, credentials?.UserName);
                    }
                    ClassTrace.TraceVerbose("AcquireToken", "ExitLock");

                    // A user ID of 0 is treated the same as an ambiguous mapping, and the client
                    // is asked to name the IpPbx user.
                    if (spri.IsWindowsUserAmbiguous || spri.GetIpPbxUserID() == 0)
                    {
                        string serr = SResourceManager.Localize("Windows user has none or more than one ippbx user. Specify the name of the ippbx user");
                        var webApiFaultAmbi = SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden, serr);
                        throw new WebFaultException<WebApiFault>(webApiFaultAmbi, webApiFaultAmbi.HttpStatusCode);
                    }
                    if (spri.Locked)
                    {
                        string slock = SResourceManager.Localize("VelvodexWare user is locked");
                        var webApiFaultLock = SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden, slock);
                        throw new WebFaultException<WebApiFault>(webApiFaultLock, webApiFaultLock.HttpStatusCode);
                    }

                    // A supplied name must match the resolved principal, so a client cannot name a
                    // different user than the Windows mapping produced.
                    if (credentials != null)
                    {
                        var specifiedUserName = credentials.UserName;
                        // An optional "ippbx:" prefix is stripped in any case before comparing,
                        // e.g. "IPPBX:Alice" becomes "Alice", which then matches a resolved name
                        // "alice" because the comparison also ignores case.
                        if (specifiedUserName.StartsWith("ippbx:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            specifiedUserName = specifiedUserName.Substring("ippbx:".Length);
                        }

                        if (!spri.GetIpPbxUserName().Equals(specifiedUserName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            var webApiFaultWrongUserName = SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden, "Wrong ippbx user name");
                            throw new WebFaultException<WebApiFault>(webApiFaultWrongUserName, webApiFaultWrongUserName.HttpStatusCode);
                        }
                    }

                    // All three result fields come from the same validated principal, so UserId is
                    // non-zero here.
                    result.AccessToken = SWSSecurityManager.GetSecurityToken(spri, AccessTokenType.Default);
                    result.UserId = spri.GetIpPbxUserID();
                    result.RefreshToken = SWSSecurityManager.GetSecurityRefreshToken(spri);

                    return result;
                }
                var webApiFaultNoIpPbxAccount = SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden, "Windows user has no ippbx account");
                throw new WebFaultException<WebApiFault>(webApiFaultNoIpPbxAccount, webApiFaultNoIpPbxAccount.HttpStatusCode);
            }
            catch (WebFaultException<WebApiFault>)
            {
                // Faults already built above are rethrown unchanged so their 403 status and
                // message are not replaced by the general handler.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is traced and mapped by SDiagnostics.HandleException to a
                // fault carrying that fault's own HTTP status code.
                ClassTrace.TraceError("AcquireToken", "Failed with {0}", ex.Message);
                var webApiFault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }

        [SwaggerWcfTag("WindowsLogin")]
        public ICollection<string> GetPossibleIpPbxUserNames()
        {
            try
            {
                // A current principal that is not a Windows principal yields an empty list rather
                // than a fault.
                var pri = SWSSecurityManager.GetCurrentPrincipal() as SWindowsPrincipal;
                if (pri == null)
                {
                    return new List<string>();
                }

                return pri.GetPossibleIpPbxUserNames();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("MySid", "Failed with {0}", ex.Message);
                var webApiFault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }
        
    }
}
