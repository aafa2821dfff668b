/*
 * Serves the admin requests for identity federation: reading and removing endpoint configurations,
 * reading the federation log and the directory identities, and unlinking or matching a PBX user's
 * identity. Each method reports the call and asserts FederationReadRoles or FederationWriteRoles.
 * It then works through a new FederationDataAdapter or the static FederatedIdentityImporter, and
 * turns any exception into a traced FaultException<TException>. Removing an endpoint writes a
 * DMChangeLog entry, then resets sign-in validation, the OpenID Connect configuration provider and
 * the importer, and notifies the services that depended on it. A user lookup runs on a background
 * task, and the request returns before the lookup ends.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Security.OpenIdConnect;
using RenviLix.Server.Monitoring;
using RenviLix.Server.UserSync;
using RenviLix.WebServices.WCFUtils;
using RenviLix.WebSockets;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ChangeLog;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's identity federation: the stored endpoint configurations (the identity
    /// provider's directory, the presence sync service ...), the federation log, the identities of
    /// the directory and their links to the PBX users.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>Roles that change the federation, as for storing an endpoint configuration.</summary>
        private static readonly BuildInRoles[] FederationWriteRoles = { BuildInRoles.SuperAdmin, BuildInRoles.ConfigAdmin };

        /// <summary>
        /// ConfigRead may read configurations, the federation log and identities, but it cannot
        /// change them or read the authentication certificate.
        /// </summary>
        private static readonly BuildInRoles[] FederationReadRoles = { BuildInRoles.SuperAdmin, BuildInRoles.ConfigAdmin, BuildInRoles.ConfigRead };

        public FederationEndpointConfiguration GetIdentityFederationEndpointConfiguration(FederationEndpointType type)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetIdentityFederationEndpointConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(FederationReadRoles);

                // Along with the type, the adapter receives the importer's combined credentials
                // status and the health telemetry kept under the presence sync service's name.
                return new FederationDataAdapter().GetFederationConfiguration(type, FederatedIdentityImporter.GetCombinedCredentialsStatus(), SystemHealth.GetServiceTelemetry("MsTeamsPresenceSync"));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetIdentityFederationEndpointConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>The certificate the service authenticates with at the endpoint; false when the endpoint has none.</summary>
        public bool GetIdentityFederationEndpointAuthenticationCertificate(FederationEndpointType type, out byte[] certData)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetIdentityFederationEndpointAuthenticationCertificate");
            try
            {
                // The certificate needs write roles even though this method only reads it.
                SWSSecurityManager.AssertCallingPrincipalRole(FederationWriteRoles);

                new FederationDataAdapter().GetFederationEndpoint(type, out Credentials credentials, out _);
                // Missing credentials give null data and false; an empty array is handed out as it
                // is but also gives false.
                certData = credentials?.AuthenticationCertificateData;
                return certData != null && certData.Length > 0;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetIdentityFederationEndpointAuthenticationCertificate", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Removes the endpoint; the federation then runs on what is left (sign-in, directory import and
        /// the mail server's calendar sync are told as when an endpoint is stored).
        /// </summary>
        public bool DeleteIdentityFederationEndpointConfiguration(FederationEndpointType type)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteIdentityFederationEndpointConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(FederationWriteRoles);
                ClassTrace.TraceInfo("DeleteIdentityFederationEndpointConfiguration", $"{type}");

                var adapter = new FederationDataAdapter();
                // Read before the delete because afterwards the old settings are gone, and the
                // calendar sync check below needs them.
                var oldConfig = adapter.GetFederationConfiguration(type, FederatedIdentityImporter.GetCombinedCredentialsStatus(), SystemHealth.GetServiceTelemetry("MsTeamsPresenceSync"));
                // When the adapter removes nothing, the method returns false with no log entry, no
                // reset and no notification.
                if (!adapter.DeleteFederationConfiguration(type))
                {
                    return false;
                }

                string actor = SWSSecurityManager.GetCurrentPrincipalName();
                var changelog = new DMChangeLog(actor);
                changelog.AddLogEntry(KindOfChange.Delete, string.Empty, "FederationEndpoint", "EndpointType", type.ToString(), string.Empty);
                changelog.WriteLogEntries();

                // The three resets run in this order after the log entry is written, and the
                // importer's reset runs under the same actor name as the log entry.
                OpenIdValidation.Reset();
                OpenIdConnectConfigurationProvider.Reset();
                FederatedIdentityImporter.Reset(actor, true, true);

                if (type == FederationEndpointType.PresenceSyncApi)
                {
                    // Only a removed presence sync endpoint sends a push notification, telling the
                    // sync service that the configuration is now disabled.
                    PushNotificationEndpoint.NotifyPresenceSyncServiceConfiguration(new PresenceSyncServiceConfiguration { EndpointType = type, Enabled = false });
                }
                // The mail server is notified only when the removed endpoint was enabled with
                // calendar sync on. A null old configuration, or one with either flag off, sends
                // nothing.
                if (oldConfig != null && oldConfig.Enabled && oldConfig.CalendarSyncEnabled)
                {
                    ChangeManager.NotifyChanged(SubscriptionType.IpPbxSrvMailServer, (int)ChangeSenderAction.GatewayConfigServiceChanged);
                }
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteIdentityFederationEndpointConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public List<FederationLogEntry> GetFederationLog(FederationLogQuery queryParameter, out int totalCount)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetFederationLog");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(FederationReadRoles);

                // A null query is replaced by a default FederationLogQuery; totalCount is whatever
                // the adapter reports.
                return new FederationDataAdapter().GetFederationLog(queryParameter ?? new FederationLogQuery(), out totalCount);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFederationLog", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>The users of the directory as the last import read them, each with the PBX user it is linked to.</summary>
        public UserListFromFederationIdProvider GetFederationIdentities()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetFederationIdentities");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(FederationReadRoles);

                return FederatedIdentityImporter.GetFederationIdentities();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFederationIdentities", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>Unlinks the user from its directory identity; false when it had none.</summary>
        public bool DeleteFederatedIdentity(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteFederatedIdentity");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(FederationWriteRoles);

                string actor = SWSSecurityManager.GetCurrentPrincipalName();
                // Read before the link is removed, because OnDeleteUser below ends it and the
                // return value must tell whether a link existed.
                bool linked = FederatedIdentityImporter.HasFederatedIdentity(userId);
                string oid = FederatedIdentityImporter.GetUserOid(userId);
                // With no object ID there is nothing to remove from the federation data, but
                // OnDeleteUser still runs for the user.
                if (!string.IsNullOrEmpty(oid))
                {
                    // This removal is written to the federation log under the admin's name.
                    new FederationDataAdapter().DeleteFederatedIdentity(actor, oid);
                }
                FederatedIdentityImporter.OnDeleteUser(userId);
                return linked;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteFederatedIdentity", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Starts looking for a directory user whose principal name is the user's e-mail address and
        /// links it; false when the user has no address to look for.
        /// </summary>
        public bool StartLookUpUserForMatchingIdentity(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "StartLookUpUserForMatchingIdentity");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(FederationWriteRoles);

                // A user without an e-mail address returns false and starts no lookup.
                string address = new FederationDataAdapter().GetUserEmailAddress(userId);
                if (string.IsNullOrEmpty(address))
                {
                    return false;
                }

                // The actor's name is read on the request's thread before the task starts and is
                // passed into it.
                string actor = SWSSecurityManager.GetCurrentPrincipalName();
                // The task is not awaited. True means only that the lookup was started, not that
                // an identity was found, and an exception inside the task never reaches this
                // method's fault handling.
                Task.Run(() => FederatedIdentityImporter.LookUpUserEmailAddress(actor, userId, address));
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("StartLookUpUserForMatchingIdentity", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
    }
}
