/*
 * Serves the connector REST routes: it returns a connector client certificate as a
 * password-protected PFX stream, either for a given user or for an administrator, returns the
 * current user's info, and checks a presented certificate thumbprint against the stored one. Each
 * operation logs its invocation and authorizes the caller by user id string, by role, or by the
 * current principal. It then asks a data adapter created for that call and turns any failure into
 * a WebFaultException that carries a WebApiFault with its HTTP status. The class holds only static
 * trace and role fields.
 */
using Newtonsoft.Json;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.ExtensionMethods;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Security;
using RenviLix.WebServices.WCFUtils;
using RenviLix.RestServices.Interfaces;
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using IpPbx.Web.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using SwaggerWcf.Attributes;
using IpPbx.Configuration.Model.Entities;

namespace RenviLix.RestServices
{
    /// <summary>
    /// One shared instance serves all requests in parallel, so the methods keep no instance state
    /// and create a fresh adapter on every call; faults are built explicitly by each method rather
    /// than from exception details.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = false, MaxItemsInObjectGraph = Int32.MaxValue, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [SwaggerWcf("/ippbx/client/v1.0/connector")]
    public class ConnectorService : IConnectorService
    {
        /// <summary>
        /// Shared tracer for every operation of this class, tagged with the REST service module.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.WSRESTService, typeof(ConnectorService));

        /// <summary>
        /// Roles the caller must hold to fetch the admin certificate; only Administrator is listed.
        /// </summary>
        private static BuildInRoles[] adminCertAccessRoles = new BuildInRoles[] { BuildInRoles.Administrator };

        #region IConnectorService Members

        [SwaggerWcfTag("Connector")]
        [SwaggerWcfHeader("Authorization", Required = true, DefaultValue = "bearer ")]
        public Stream GetConnectorClientCertificate(string userIdString, string pfxPassword)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetConnectorClientCertificate");

                // The lookup below uses the userId produced by this check, not the raw path
                // string.
                int userId; UserService.CheckAccessRights(userIdString, out userId);

                ClassTrace.TraceInfo("GetConnectorClientCertificate", "(UserID: {0})", userId);

                var remoteConnectorDataAdapter = new RemoteConnectorDataAdapter();
                var connectorCert = remoteConnectorDataAdapter.GetClientCertificate(userId);

                if (connectorCert != null)
                {
                    ClassTrace.TraceVerbose("GetConnectorClientCertificate",
                        "Returning x509 cert: {0}, PasswordThumbprint: {1}",
                        connectorCert.Subject, connectorCert.Thumbprint);

                    // The certificate is exported in PFX form protected by pfxPassword, and
                    // Position is set to 0 so the response is read from the first byte.
                    return new MemoryStream(connectorCert.Export(
                        System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, pfxPassword)) { Position = 0 };
                }

                ClassTrace.TraceInfo("GetConnectorClientCertificate", "No client connector certificate found");
                var error = SDiagnostics.CreateWebApiFault(HttpStatusCode.NotFound, "No client connector certificate found");
                throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
            }
            catch (WebFaultException<WebApiFault>)
            {
                // Faults already built in the try block, such as the 404 above, pass out
                // unchanged, so the general handler below does not rewrap them with another
                // status.
                throw;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetConnectorClientCertificate", "Failed with {0}", ex.Message);

                // Any other exception is turned into a WebApiFault by HandleException, and its
                // HttpStatusCode becomes the response status.
                WebApiFault webApiFault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }

        [SwaggerWcfTag("Connector")]
        [SwaggerWcfHeader("Authorization", Required = true, DefaultValue = "bearer ")]
        public Stream GetConnectorAdminClientCertificate(string pfxPassword)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetConnectorClientCertificate");

                // make sure client has adminrigts
                SWSSecurityManager.AssertCallingPrincipalRole(adminCertAccessRoles);

                ClassTrace.TraceInfo("GetConnectorClientCertificate", "()");

                var remoteConnectorDataAdapter = new RemoteConnectorDataAdapter();
                var connectorCert = remoteConnectorDataAdapter.GetClientCertificate();

                if (connectorCert != null)
                {
                    ClassTrace.TraceVerbose("GetConnectorClientCertificate",
                        "Returning x509 cert: {0}, PasswordThumbprint: {1}",
                        connectorCert.Subject, connectorCert.Thumbprint);

                    return new MemoryStream(connectorCert.Export(
                        System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, pfxPassword)) { Position = 0 };
                }

                ClassTrace.TraceInfo("GetConnectorClientCertificate", "No client connector certificate found");
                var error = SDiagnostics.CreateWebApiFault(HttpStatusCode.NotFound, "No client connector certificate found");
                throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
            }
            catch (WebFaultException<WebApiFault>)
            {
                throw;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetConnectorClientCertificate", "Failed with {0}", ex.Message);

                WebApiFault webApiFault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }

        [SwaggerWcfTag("Connector")]
        [SwaggerWcfHeader("Authorization", Required = true, DefaultValue = "bearer ")]
        public UserInfo GetUserInfo()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetUserInfo");
                UserDataAdapter adapter = new UserDataAdapter();
                int userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                return adapter.GetUserInfoByUserId(userId);
            }
            catch (Exception ex)
            {
                // This method has no separate WebFaultException catch, so every exception,
                // whatever its type, goes through HandleException.
                ClassTrace.TraceError("GetUserInfo", "Failed with {0}", ex.Message);

                WebApiFault webApiFault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }

        [SwaggerWcfTag("Connector")]
        [SwaggerWcfHeader("Authorization", Required = true, DefaultValue = "bearer ")]
        public void CheckClientCertificate(string userIdString, string thumbprint)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "CheckClientCertificate");

                int userId; UserService.CheckAccessRights(userIdString, out userId);

                ClassTrace.TraceInfo("CheckClientCertificate", "(UserID: {0})", userId);

                var userDataAdapter = new UserDataAdapter();
                // These starting values are overwritten by the out parameters of GetThumbprint.
                var storedThumbprint = string.Empty;
                var hasClientCert = false;
                userDataAdapter.GetThumbprint(userId, out storedThumbprint, out hasClientCert);

                // Example: a stored "A1B2" and a given "a1b2" compare as 0, which gives 200. When
                // hasClientCert is false the thumbprints are not compared and the answer is 410.
                if (hasClientCert && string.Compare(storedThumbprint, thumbprint, ignoreCase: true) == 0)
                {
                    ClassTrace.TraceInfo("CheckClientCertificate", "Client connector certificate found");
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                }
                else
                {
                    ClassTrace.TraceInfo("CheckClientCertificate", "No client connector certificate found");
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Gone;
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CheckClientCertificate", "Failed with {0}", ex.Message);

                WebApiFault webApiFault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }
        #endregion
    }
}
