/*
 * Holds the shared checks of the phone client facade and its general operations. CheckUserAccess
 * resolves the target user and asserts the roles, and Fault logs a failure and wraps it for the
 * client; the call list operations depend on both. Most public operations trace the call, assert a
 * client role, then read from the security manager, configuration, SyncManager or a data adapter,
 * turning any exception into a fault. HasRole and HasRoleAndCheckAccess differ: a missing role
 * gives false instead of a fault.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Security;
using RenviLix.Server.Licensing;
using RenviLix.Server.SyncManager;
using RenviLix.WebServices.WCFUtils;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The common block of the phone client facade (version, identity, roles, server) and the shared
    /// checks of its operations.
    /// </summary>
    public partial class CPhoneClientFacadeImpl
    {
        /// <summary>
        /// The user an operation acts on: 0 stands for the caller. The caller's own data needs a client
        /// role, the data of another user the server or administrator roles (for a change the writing
        /// ones).
        /// </summary>
        private static int CheckUserAccess(int userId, bool write)
        {
            // The caller's id is read first; 0 here means the caller has no known IpPbx user.
            int currentUserId = SWSSecurityManager.GetCurrentIpPbxUserID();
            if (userId == 0) userId = currentUserId;
            // An id still 0 means neither the argument nor the caller names a user. For example, a
            // caller with no user who passes 0 gets UnknownIPPBXUserName, while the same caller
            // passing 42 goes on to the server role check for another user.
            if (userId == 0) throw new SSecurityException(SMessageResources.UnknownIPPBXUserName);

            // Passing the caller's own id is the same as passing 0: both need only accessRoles,
            // and write then makes no difference.
            if (userId == currentUserId)
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
            else
                SWSSecurityManager.AssertCallingPrincipalRole(write ? writeAccessRolesServer : accessRolesServer);
            // Callers must use this return value in place of their argument, since it is the
            // resolved id.
            return userId;
        }

        private static FaultException<TException> Fault(string method, Exception e)
        {
            ClassTrace.TraceError(method, "Failed with {0}", e.Message);
            ClassTrace.TraceExceptionStackTraceOnVerbose(e);
            // The fault is returned, not thrown, so each catch block writes throw Fault(...) and
            // never falls through. The exception is converted by SSoapException.CreateTException
            // into the fault detail.
            return new FaultException<TException>(SSoapException.CreateTException(e));
        }

        /// <summary>Tells the subscribers of the group (and the presence of its members) about the changed group.</summary>
        private static void NotifyGroupChanges(int groupId)
        {
            var group = new GroupDataAdapter().GetGroup(groupId);
            // When the group is not found, Name is null, but the change is still reported for the
            // id.
            ChangeManagement.ChangeManager.NotifyGroupChanged(groupId, new ChangeManagement.TGroup { GroupID = groupId, Name = group?.Name }, false, false);
        }

        /// <summary>
        /// No trace and no role check: any caller that reaches the service gets a normal return.
        /// </summary>
        public void Ping()
        {
        }

        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion");
            try
            {
                // The client version from the server context must be a key of the supported map.
                // Otherwise the fault carries the list of supported versions and the version that
                // was sent.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.PhoneClient).ContainsKey(SServerContext.Current.ClientVersion))
                    throw new SConfigDataException(SMessageResources.SupportedClientVersions,
                        WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient), SServerContext.Current.ClientVersion);
            }
            catch (Exception e)
            {
                throw Fault("CheckVersion", e);
            }
        }

        public string[] GetSupportedClientVersions()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions");
            try
            {
                // Returns the supported versions as strings without asserting a role, so a client
                // can call it before it proves its access.
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.PhoneClient);
            }
            catch (Exception e)
            {
                throw Fault("GetSupportedClientVersions", e);
            }
        }

        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID");
            try
            {
                // The role is asserted before the id is read, so a caller without client roles
                // never learns an id.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception e)
            {
                throw Fault("GetCurrentUserID", e);
            }
        }

        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception e)
            {
                throw Fault("GetCurrentUserName", e);
            }
        }

        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut");
                // Unlike most operations here, no role is asserted before the timeout is returned.
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception e)
            {
                throw Fault("GetServerRequestTimeOut", e);
            }
        }

        /// <summary>
        /// 1: argument, 2: system, 3: configuration data, 4: security access, 5: database; any other kind
        /// raises a plain exception. Each reaches the client as a fault.
        /// </summary>
        public void ThrowException(int iType)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "ThrowException");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // For example, iType 4 gives an SSecurityAccessException with the text "Test
                // exception 4". It still ends as a fault, not as a false result as in HasRole.
                string message = "Test exception " + iType;
                switch (iType)
                {
                    case 1: throw new SArgumentException(message);
                    case 2: throw new SSystemException(message);
                    case 3: throw new SConfigDataException(message);
                    case 4: throw new SSecurityAccessException(message);
                    case 5: throw new UserDbException(UserDbException.Err.UNEXPECTED_ERROR, message);
                    default: throw new InvalidOperationException(message);
                }
            }
            catch (Exception e)
            {
                throw Fault("ThrowException", e);
            }
        }

        public void Wait(int iMilliSeconds)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "Wait");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                ClassTrace.TraceInfo("Wait", "({0} ms)", iMilliSeconds);
                // Negative values are clamped to 0, because Thread.Sleep throws for negatives and
                // treats -1 as an endless wait.
                Thread.Sleep(Math.Max(0, iMilliSeconds));
            }
            catch (Exception e)
            {
                throw Fault("Wait", e);
            }
        }

        /// <summary>The global id of this site, which identifies the server among the connected ones.</summary>
        public Guid GetUniqueServerID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUniqueServerID");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // Only the client role is needed; the value comes straight from
                // SyncManager.gSideID.
                return SyncManager.gSideID;
            }
            catch (Exception e)
            {
                throw Fault("GetUniqueServerID", e);
            }
        }

        public string[] GetMyRoles()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetMyRoles");
            try
            {
                // No role is asserted, so any caller that reaches the method can list its roles; a
                // principal with none gets an empty array.
                return SWSSecurityManager.GetCurrentPrincipal().Roles.Select(x => x.ToString()).ToArray();
            }
            catch (Exception e)
            {
                throw Fault("GetMyRoles", e);
            }
        }

        /// <summary>Passes for a client of the PBX; any other caller gets the access fault.</summary>
        public void checkSecurity()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "checkSecurity");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
            }
            catch (Exception e)
            {
                throw Fault("checkSecurity", e);
            }
        }

        public bool HasRole(BuildInRoles role)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "HasRole");
                // A passing assert returns true. Only SSecurityAccessException gives false; any
                // other failure of the assert still becomes a fault.
                SWSSecurityManager.AssertCallingPrincipalRole(role);
                return true;
            }
            catch (SSecurityAccessException)
            {
                return false;
            }
            catch (Exception e)
            {
                throw Fault("HasRole", e);
            }
        }

        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames");
                // No role check: the names come from the current principal as the security manager
                // reports them.
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception e)
            {
                throw Fault("GetPossibleIpPbxUserNames", e);
            }
        }

        /// <summary>
        /// HasRole, and for a caller with the role and an IpPbx user, whether the user's password has
        /// expired and whether the password policy applies to the user.
        /// </summary>
        public bool HasRoleAndCheckAccess(BuildInRoles role, out bool passwordExpired, out bool passwordPolicyEnabled)
        {
            // Both outs are set before the try, so they are assigned on every path, including the
            // false return and the fault.
            passwordExpired = false;
            passwordPolicyEnabled = false;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "HasRoleAndCheckAccess");
                SWSSecurityManager.AssertCallingPrincipalRole(role);

                int userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                // A caller with the role but no IpPbx user (id 0) skips the password lookups, so
                // both flags stay false.
                if (userId != 0)
                {
                    var adapter = new UserDataAdapter();
                    // An SSecurityAccessException from either adapter call is caught below as well
                    // and turns into false.
                    passwordExpired = adapter.IsUserPasswordExpired(userId);
                    passwordPolicyEnabled = adapter.GetUserPasswordPolicyEnabled(userId);
                }
                return true;
            }
            catch (SSecurityAccessException)
            {
                return false;
            }
            catch (Exception e)
            {
                throw Fault("HasRoleAndCheckAccess", e);
            }
        }

        public int GetLocalSiteID()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetLocalSiteID");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // Returns SyncManager.iSideID after the client role check, the same value
                // GetServerInfo reports as SiteId.
                return SyncManager.iSideID;
            }
            catch (Exception e)
            {
                throw Fault("GetLocalSiteID", e);
            }
        }

        /// <summary>
        /// The newest phone client version this server supports and the version the caller's device
        /// (session id or MAC address) runs, empty when that device is not logged in; the client
        /// compares them to offer an update.
        /// </summary>
        public string[] GetNewestClientInfo(string deviceId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetNewestClientInfo");
            try
            {
                // Resolves the caller and asserts the client roles; a caller with no user fails
                // here.
                int userId = CheckUserAccess(0, false);
                // Max over the map's values picks the highest supported version. An empty map
                // fails the call.
                string newest = WSConfig.GetSupportedClientVersions(WSConfig.ClientType.PhoneClient).Values.Max().ToString();
                // A device matches on MAC address or on device name, both ignoring case. When
                // several match, the session with the latest login time supplies the version: of
                // two sessions on the same MAC, the one logged in later wins.
                string current = Server.Devices.DeviceListManager.GetUserDevices(userId)
                    .Where(x => string.Equals(x.m_sMacAddress, deviceId, StringComparison.OrdinalIgnoreCase) || string.Equals(x.m_sDeviceName, deviceId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(x => x.m_dLoginTime).Select(x => x.m_sVersion).FirstOrDefault();
                // A device with no match gives an empty string in the second slot, never null.
                return new[] { newest, current ?? string.Empty };
            }
            catch (Exception e)
            {
                throw Fault("GetNewestClientInfo", e);
            }
        }

        /// <summary>Version, site and domain of this server.</summary>
        public ServerInfo GetServerInfo()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetServerInfo");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var globalConfig = new DataSetGlobalConfig();
                new DMGlobalConfig().fillDataSet(ref globalConfig);
                return new ServerInfo
                {
                    Version = typeof(CPhoneClientFacadeImpl).Assembly.GetName().Version.ToString(),
                    SiteId = SyncManager.iSideID,
                    SiteGuid = SyncManager.gSideID,
                    DomainName = globalConfig.GlobalConfig.Count > 0 ? globalConfig.GlobalConfig[0].DefaultSIPRealm : string.Empty
                };
            }
            catch (Exception e)
            {
                throw Fault("GetServerInfo", e);
            }
        }

        /// <summary>Whether the client may ask the user for a product rating or for ideas (the reseller decides).</summary>
        public NetPromoterScoreAllowed GetNetPromoterScoreAllowed()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetNetPromoterScoreAllowed");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                ProductNetPromoterScoreConfiguration configuration = ProductNetPromoterScoreConfiguration.CachedInstance;
                return new NetPromoterScoreAllowed
                {
                    ProductRatingAllowed = configuration?.ResellerAllowsProductRating ?? false,
                    IdeasAllowed = configuration?.ResellersAllowsIdeas ?? false
                };
            }
            catch (Exception e)
            {
                throw Fault("GetNetPromoterScoreAllowed", e);
            }
        }

        public FederationConfigInfo GetFederationConfig()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetFederationConfig");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // A null federation configuration returns null to the client, not a fault.
                return RemoteStatus.FederationConfig()?.ToInfo();
            }
            catch (Exception e)
            {
                throw Fault("GetFederationConfig", e);
            }
        }
    }
}
