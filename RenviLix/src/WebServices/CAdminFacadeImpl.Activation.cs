/*
 * Adds the licensing operations to the admin facade. Every public operation follows one pattern:
 * report the call to diagnostics, assert the caller's roles, then do the work through the licence
 * data adapter, the global configuration, the settings or the licence service clients. Any
 * exception is traced and rethrown as a FaultException carrying a TException, so remote callers
 * get a typed fault. Changes to the activation key, instance id, activation and proxy settings are
 * each recorded through WriteLicensingChange. Changing proxy settings resets the cached
 * licence-service address and register client.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.ServiceModel;
using IpPbx.Cloud.RegistrationApi.Domain;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Info;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Server.Licensing;
using RenviLix.Server.PowerCloud;
using RenviLix.Transport.Admin;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's cloud licensing: the activation of the installation at the licence service
    /// (key, instance id, activation requests), the connection to the service (address, outbound
    /// proxy), the reseller and the licences and usage of the licence document. Every call that needs
    /// the licence service goes through the licence manager's clients and fails while the service
    /// refuses or cannot be reached.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>The user the licence system writes its changes to the change log under.</summary>
        private const string LicenseSystemChangeLogUser = "FenveDor Backend";

        /// <summary>Roles that read the activation and the licence service settings: the admin views and the licence administrators.</summary>
        private static readonly BuildInRoles[] LicenseViewRoles = { BuildInRoles.Administrators, BuildInRoles.ConfigRead, BuildInRoles.LicensingAdministrator, BuildInRoles.ConferenceManager };

        /// <summary>
        /// Keys in the licensing subsection of the server's global configuration; the password item
        /// holds the Protect output or an empty string, never the plain password.
        /// </summary>
        private const string OutboundHttpProxyAddressKey = "OutboundHttpProxyAddress";
        private const string OutboundHttpProxyUserKey = "OutboundHttpProxyUser";
        private const string OutboundHttpProxyPasswordKey = "OutboundHttpProxyPassword";

        #region reseller

        public TenantPbxInstanceResellerInfo GetResellerInfo()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetResellerInfo");
            try
            {
                // A failed role check ends in the catch below, like any failure of the read, and
                // reaches the caller as a fault.
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return new LicenseDataAdapter().GetResellerInfoDocument();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetResellerInfo", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region activation key and instance id

        /// <summary>Asks the licence service for a new activation key of this tenant.</summary>
        public string CreateActivationKey()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CreateActivationKey");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseWriteRoles);

                // The register api is created and disposed within this block; when it isn't
                // connected, no key is requested and the caller gets a fault with the message
                // below.
                using (var api = new PbxRegisterApi(true))
                {
                    if (!api.Connected)
                    {
                        throw new SSystemException("License Service is not available");
                    }
                    // The key is requested for the instance id the licence manager holds.
                    return api.CreateActivationKey(LicenseManager.InstanceId);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CreateActivationKey", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>Whether the licence service accepts the key for an activation.</summary>
        public bool ValidateActivationKey(string key)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "ValidateActivationKey");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseWriteRoles);
                // Blank or whitespace-only input answers false without contacting the service;
                // otherwise surrounding whitespace is trimmed first, the same way PutActivationKey
                // stores keys.
                if (string.IsNullOrWhiteSpace(key))
                {
                    return false;
                }

                using (var api = new PublicActivationApi())
                {
                    return api.ValidateActivationKey(key.Trim());
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("ValidateActivationKey", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void PutActivationKey(string key)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutActivationKey");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseWriteRoles);

                var adapter = new LicenseDataAdapter();
                // The old key is read first so the change log can show old and new values; the new
                // key is stored trimmed, and null stays null.
                string oldKey = adapter.GetActivationKey();
                adapter.SetActivationKey(key?.Trim());
                WriteLicensingChange("ActivationKey", oldKey, key?.Trim());
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutActivationKey", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public string GetActivationKey()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetActivationKey");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseViewRoles);

                return new LicenseDataAdapter().GetActivationKey();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetActivationKey", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>The id this installation activates itself with; made once and kept in the settings.</summary>
        public string GetInstanceId()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetInstanceId");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseViewRoles);

                // The licence manager supplies the id, given a request document provider that
                // traces through this class's trace source.
                return LicenseManager.GetLocalVelvodexInstanceId(new RequestDocumentProvider(new Adapters.TraceAdapter(ClassTrace)));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetInstanceId", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>Drops the instance id (a copied installation); the next activation request gets a new one.</summary>
        public void ClearInstanceId()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "ClearInstanceId");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseWriteRoles);

                // The old id is kept for the change log; Save persists the emptied value at once.
                string oldId = Properties.Settings.Default.VelvodexWareInstanceId;
                Properties.Settings.Default.VelvodexWareInstanceId = string.Empty;
                Properties.Settings.Default.Save();
                WriteLicensingChange("InstanceId", oldId, string.Empty);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("ClearInstanceId", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region activation

        public LicenseActivationStatus GetActivationStatus()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetActivationStatus");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseViewRoles);

                // RemoteStatus supplies the status; SendActivationRequestInternal resets it after
                // a successful activation.
                return RemoteStatus.ActivationStatus();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetActivationStatus", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public bool SendActivationRequest(ActivationType type)
        {
            // Discards the result info and returns only whether an activation document arrived and
            // was stored.
            return SendActivationRequestWithDetailedResult(type, out ActivationResultInfo _);
        }

        public bool SendActivationRequestWithDetailedResult(ActivationType type, out ActivationResultInfo activationResultInfo)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SendActivationRequest");
            try
            {
                // Only ConferenceManager may send activations, unlike the other write operations
                // here, which check LicenseWriteRoles.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConferenceManager);

                return SendActivationRequestInternal(type, out activationResultInfo);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SendActivationRequest", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Sends the activation request of the type to the licence service and, when the service answers
        /// with an activation document, validates and stores it and lets the licence manager take it
        /// over. False when the service refuses; the reason is in the result info.
        /// </summary>
        private bool SendActivationRequestInternal(ActivationType type, out ActivationResultInfo activationResultInfo)
        {
            ClassTrace.Trace("SendActivationRequestInternal", $"type: {type}");

            // The same request object is used again below: its ActivationPassword is stored
            // together with the document text.
            ActivationRequest request = CreateActivationRequest(type);
            using (var api = new PublicActivationApi())
            {
                ActivationDocument document = api.GetActivationDocument(request, out string documentText, out activationResultInfo);
                // A refused request returns false without touching stored data; the reason is
                // traced and stays in activationResultInfo for the caller.
                if (document == null)
                {
                    ClassTrace.TraceError("SendActivationRequestInternal", "No activation document: {0}", activationResultInfo?.Message);
                    return false;
                }

                // Validate runs before anything is stored, so a document that throws here leaves
                // the stored activation as it was, and the exception reaches the public method's
                // catch.
                document.Validate();
                var adapter = new LicenseDataAdapter();
                // The raw document text is stored, not the parsed object, together with this
                // request's password; the reactivation code is then cleared.
                adapter.SetActivationDocument(documentText, request.ActivationPassword);
                adapter.SetReactivationCode(null);
                WriteLicensingChange("Activation", null, $"{type} ({document.Mode})");
                ClassTrace.Trace("SendActivationRequestInternal", "Done. InstanceId: " + document.FenveDorInstanceId);
            }

            // Runs only after the document is stored and the api disposed: the remote status is
            // reset, then the licence manager is told which activation type was done.
            RemoteStatus.Reset();
            LicenseManager.OnActivationDone(type);
            return true;
        }

        #endregion

        #region licence service connection and outbound proxy

        public string GetLicensingServerBaseAddress()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetLicensingServerBaseAddress");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseViewRoles);

                // When the global configuration has no such item,
                // RequestDocumentProvider.LicenseServerBaseUrl is returned.
                return (string)new DMGlobalConfig().ReadGlobalConfigItem(DMGlobalConfig.ServerSection, DMGlobalConfig.LicensingSubSection,
                    "LicensingServerBaseAddress", RequestDocumentProvider.LicenseServerBaseUrl, false);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetLicensingServerBaseAddress", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>Whether the licence service answers (through the outbound proxy, when one is set).</summary>
        public bool TestLicenseServerConnection()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "TestLicenseServerConnection");
            try
            {
                // Only the role check becomes a fault; failing to reach the service is handled by
                // the second try and yields false.
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseViewRoles);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("TestLicenseServerConnection", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }

            try
            {
                using (var api = new PublicActivationApi())
                {
                    var version = api.GetApiVersion();
                    ClassTrace.TraceInfo("TestLicenseServerConnection", "Licence server version: {0}.{1}", version?.Major, version?.Minor);
                    // A missing version gives false, and any exception ends in the catch below and
                    // also gives false, logged as a warning with the innermost exception's
                    // message.
                    return version != null;
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceWarning("TestLicenseServerConnection", "Licence server not reachable: {0}", e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>The proxy (host:port) the requests to the licence service go through; empty for none.</summary>
        public void SetOutboundHttpProxyAddress(string uri)
        {
            // Null is stored as an empty string.
            SetOutboundHttpProxyItems("SetOutboundHttpProxyAddress", new KeyValuePair<string, string>(OutboundHttpProxyAddressKey, uri?.Trim() ?? string.Empty));
        }

        public string GetOutboundHttpProxyAddress()
        {
            return ReadOutboundHttpProxyItem("GetOutboundHttpProxyAddress", OutboundHttpProxyAddressKey);
        }

        public void SetOutboundHttpProxyCredentials(string username, string password)
        {
            // Both items go through one SetOutboundHttpProxyItems call, so they share one role
            // check and one reset of the licence-service connection; an empty password is stored
            // empty, not protected.
            SetOutboundHttpProxyItems("SetOutboundHttpProxyCredentials",
                new KeyValuePair<string, string>(OutboundHttpProxyUserKey, username ?? string.Empty),
                new KeyValuePair<string, string>(OutboundHttpProxyPasswordKey, string.IsNullOrEmpty(password) ? string.Empty : password.Protect()));
        }

        /// <summary>
        /// Changes only the user name; the stored password is left as it is.
        /// </summary>
        public void SetOutboundHttpProxyUsername(string username)
        {
            SetOutboundHttpProxyItems("SetOutboundHttpProxyUsername", new KeyValuePair<string, string>(OutboundHttpProxyUserKey, username ?? string.Empty));
        }

        /// <summary>The user name of the proxy credentials; the password is never handed out.</summary>
        public string GetOutboundHttpProxyCredentials()
        {
            return ReadOutboundHttpProxyItem("GetOutboundHttpProxyCredentials", OutboundHttpProxyUserKey);
        }

        public void DeleteOutboundHttpProxyCredentials()
        {
            SetOutboundHttpProxyItems("DeleteOutboundHttpProxyCredentials",
                new KeyValuePair<string, string>(OutboundHttpProxyUserKey, string.Empty),
                new KeyValuePair<string, string>(OutboundHttpProxyPasswordKey, string.Empty));
        }

        /// <summary>
        /// Shared reader for the proxy items; an item that is missing reads as an empty string.
        /// </summary>
        private string ReadOutboundHttpProxyItem(string operation, string key)
        {
            SDiagnostics.OnCallReceived(ClassTrace, operation);
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseViewRoles);

                return (string)new DMGlobalConfig().ReadGlobalConfigItem(DMGlobalConfig.ServerSection, DMGlobalConfig.LicensingSubSection, key, string.Empty, false);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>Stores the items and drops the connection settings of the licence service, so the next request uses them.</summary>
        private void SetOutboundHttpProxyItems(string operation, params KeyValuePair<string, string>[] items)
        {
            SDiagnostics.OnCallReceived(ClassTrace, operation);
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseWriteRoles);

                var globalConfig = new DMGlobalConfig();
                // Items are written one at a time in the given order; if one write fails, the
                // earlier ones stay written and the reset below is skipped.
                foreach (var item in items)
                {
                    string oldValue = (string)globalConfig.ReadGlobalConfigItem(DMGlobalConfig.ServerSection, DMGlobalConfig.LicensingSubSection, item.Key, string.Empty, false);
                    globalConfig.WriteGlobalConfigItem(DMGlobalConfig.ServerSection, DMGlobalConfig.LicensingSubSection, item.Key, item.Value);
                    // The change log never gets the password item's value: a non-empty old or new
                    // value is shown as five asterisks, an empty one as empty. For example,
                    // deleting credentials while a password is set logs asterisks to empty for the
                    // password, and the old user name to empty for the user.
                    bool secret = item.Key == OutboundHttpProxyPasswordKey;
                    WriteLicensingChange(item.Key, secret && !string.IsNullOrEmpty(oldValue) ? "*****" : secret ? string.Empty : oldValue,
                        secret && !string.IsNullOrEmpty(item.Value) ? "*****" : secret ? string.Empty : item.Value);
                }

                // Runs only after every item is written, so the cached address and register client
                // are dropped once per call.
                LicenseManager.LicenseServerAddress = null;
                PbxRegisterApi.Reset();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        private static void WriteLicensingChange(string attribute, string oldValue, string newValue)
        {
            // Each call writes its own log with a single entry, so a call that sets several proxy
            // items produces one entry per item.
            var changeLog = new ChangeLog();
            changeLog.Add(new ChangeInfo { Type = KindOfChange.Change, ItemName = "Licensing", ItemAttributeName = attribute, ParentName = string.Empty, OldValue = oldValue, NewValue = newValue });
            changeLog.WriteChangeLog();
        }

        #endregion

        #region licences and usage

        public List<Usage> GetLicenseUsageList()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetLicenseUsageList");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.NetPhone, BuildInRoles.ConferenceManager);

                // Open to the NetPhone and ConferenceManager roles rather than the admin roles.
                return CloudLicenseBroker.Get().GetUsageList();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetLicenseUsageList", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public LicenseInfoCollections GetLicenseInfo()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetLicenseInfo");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.NetPhone, BuildInRoles.ConferenceManager);

                return CloudLicenseBroker.Get().GetLicenseInfo();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetLicenseInfo", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>Fetches the licence document from the licence service now; the date of the document, empty when none came.</summary>
        public string ReloadLicenseDocument()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "ReloadLicenseDocument");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConferenceManager);

                DateTimeOffset? documentDate = LicenseManager.ReloadLicenseDocument();
                // Formatted with the round-trip "o" format, which keeps the offset; no date gives
                // an empty string.
                return documentDate?.ToString("o") ?? string.Empty;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("ReloadLicenseDocument", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public TChangeLogEnum GetLicenseSystemChangeLog()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetLicenseSystemChangeLog");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Reads the whole range SqlDateTime allows, without paging, so every entry under
                // the licence system's change-log user is returned; the total count is discarded.
                return ToChangeLogEnum(new PlatformDataAdatper().GetChangeLog(LicenseSystemChangeLogUser,
                    SqlDateTime.MinValue.Value, SqlDateTime.MaxValue.Value, null, null, out int _));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetLicenseSystemChangeLog", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public ICollection<ChangeLogEntry> GetLicenseSystemChangeLogWebView(DateTime start, DateTime end, int? page, int? pageSize, out int totalCount)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetLicenseSystemChangeLogWebView");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Same filter by the licence system's change-log user, limited to the given range
                // and page; totalCount comes straight from the adapter.
                return new PlatformDataAdatper().GetChangeLog(LicenseSystemChangeLogUser, start, end, page, pageSize, out totalCount);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetLicenseSystemChangeLogWebView", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion
    }
}
