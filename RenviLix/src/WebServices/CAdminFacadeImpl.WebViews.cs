/*
 * Serves the read-only web admin pages: user lists, group members, signal relations, the
 * public-to-internal number mapping, the change log, the caller's own roles, and name, address and
 * count checks. Every operation follows one pattern. It records the call with SDiagnostics,
 * asserts that the caller holds UserViewRoles or AdminViewRoles, then hands the work to a newly
 * created data adapter or validator. Any exception, a failed role check included, is traced by its
 * message and rethrown as FaultException<TException> from SSoapException.CreateTException, so
 * clients see one fault type. Nothing is kept between calls except the static role array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Transport.Admin;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's web admin views (users, group members, signal relations, internal numbers),
    /// the change log view, the caller's roles and the uniqueness and count checks of the admin pages.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>Roles that read users (as the user enumeration's readers).</summary>
        private static readonly BuildInRoles[] UserViewRoles = { BuildInRoles.SystemSupervisor, BuildInRoles.SystemAdministrator };

        #region user web views

        /// <summary>
        /// Returns one user's web admin row by id, exactly as UserDataAdapter builds it.
        /// </summary>
        public UserWebInfo GetUserWebAdminViewEntry(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserWebAdminViewEntry");
            try
            {
                // A caller holding neither role makes this throw; the catch below turns that into
                // the same fault as any data error.
                SWSSecurityManager.AssertCallingPrincipalRole(UserViewRoles);

                return new UserDataAdapter().GetUserWebAdminViewEntry(userId);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetUserWebAdminViewEntry", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the first admin user's row, as UserDataAdapter chooses it, under the same user
        /// roles.
        /// </summary>
        public UserWebInfo GetFirstAdminUserWebViewEntry()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetFirstAdminUserWebViewEntry");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(UserViewRoles);

                return new UserDataAdapter().GetFirstAdminUserWebViewEntry();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFirstAdminUserWebViewEntry", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Same list as GetUserWebAdminViewEx with the total count discarded, so the role check and
        /// fault handling come from there.
        /// </summary>
        public ICollection<UserWebInfo> GetUserWebAdminView(UserViewParameters parameters)
        {
            return GetUserWebAdminViewEx(parameters, out int _);
        }

        /// <summary>
        /// Returns one page of the user view as the adapter filters and pages it, with totalCount
        /// holding the size of the whole unpaged result.
        /// </summary>
        public ICollection<UserWebInfo> GetUserWebAdminViewEx(UserViewParameters parameters, out int totalCount)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserWebAdminViewEx");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(UserViewRoles);

                // A null parameters object is replaced by a default UserViewParameters, so the
                // adapter is never given null.
                return new UserDataAdapter().GetUserWebAdminView(parameters ?? new UserViewParameters(), out totalCount);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetUserWebAdminViewEx", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Counts the rows of the user view, optionally only admins. string.IsNullOrEmpty treats ""
        /// like null, so an empty name never filters.
        /// </summary>
        public int GetUserWebAdminViewCount(string name, bool onlyAdmins)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserWebAdminViewCount");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(UserViewRoles);

                // Without a name every user of the view counts.
                var adapter = new UserDataAdapter();
                return string.IsNullOrEmpty(name) ? adapter.GetUserWebAdminViewCount(onlyAdmins) : adapter.GetUserWebAdminViewCount(name, onlyAdmins);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetUserWebAdminViewCount", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Lists one group's members page by page, with count set by the adapter. This and the rest
        /// of the file require AdminViewRoles rather than the user roles.
        /// </summary>
        public ICollection<GroupMemberWebInfo> GetGroupMemberWebView(int groupId, out int count, int? page, int? pageSize)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetGroupMemberWebView");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return new UserDataAdapter().GetGroupMemberWebView(groupId, out count, page, pageSize);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetGroupMemberWebView", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Pages the signal relations, narrowed by the optional user, group and filter text.
        /// </summary>
        public ICollection<SignalRelationWebInfo> GetSignalRelationsView(int? userId, int? groupId, string filter, out int count, int? page, int? pageSize)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetSignalRelationsView");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Only relations with an end at this site are shown.
                int localSiteId = new UserPresenceDataAdapter().GetLocalSiteId();
                // The local site id is read afresh from the presence adapter on every call and
                // passed as the first query argument.
                return new UserDataAdapter().GetSignalRelationsView(localSiteId, userId, groupId, filter, out count, page, pageSize);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetSignalRelationsView", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// True only when the adapter finds no user with this e-mail address. A failed lookup
        /// becomes a fault, not false.
        /// </summary>
        public bool IsUserEmialAddressFree(string userEmailAddress)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "IsUserEmialAddressFree");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(UserViewRoles);

                // The adapter answers 0 when no user has the address.
                return new UserDataAdapter().GetUserIdByUserEmailAddress(userEmailAddress) == 0;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("IsUserEmialAddressFree", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// True when UserDataAdapter returns no SIP credentials for the id, so an id already in use
        /// gives false.
        /// </summary>
        public bool IsSipUserIdFree(string sipUserId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "IsSipUserIdFree");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(UserViewRoles);

                return new UserDataAdapter().GetSipCredentials(sipUserId) == null;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("IsSipUserIdFree", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region internal numbers

        /// <summary>Every public number with the internal number it routes to, the owner and the trunks it comes in on.</summary>
        public TInternalAndExternalNumbersViewEnum GetInternalAndExternalNumbersView()
        {
            // Reads the number mapping view through PlatformDataAdatper and copies each row into
            // the transport type.
            SDiagnostics.OnCallReceived(ClassTrace, "GetInternalAndExternalNumbersView");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var rows = new PlatformDataAdatper().CreateNumberMappingAdminView(out int procResult);
                // A non-zero procedure result is only traced as a warning; the rows that came back
                // are still returned.
                if (procResult != 0)
                {
                    ClassTrace.TraceWarning("GetInternalAndExternalNumbersView", "Number mapping view returned {0}", procResult);
                }
                // Nullable user and group ids are split into a value and an _Is_Null flag. For
                // example, a row whose UserID is null yields m_UserID = 0 and m_UserID_Is_Null =
                // true, so clients can tell it from a real id.
                return new TInternalAndExternalNumbersViewEnum
                {
                    InternalAndExternalNumbersViewEntries = rows.Select(r => new TInternalAndExternalNumbersViewEnum.TInternalAndExternalNumbersViewEntry
                    {
                        m_PublicNumberID = r.PublicNumberID,
                        m_PublicNumber = r.PublicNumber,
                        m_InternalNumberID = r.InternalNumberID,
                        m_InternalNumber = r.InternalNumber,
                        m_UserID = r.UserID ?? 0,
                        m_UserID_Is_Null = !r.UserID.HasValue,
                        m_GroupID = r.GroupID ?? 0,
                        m_GroupID_Is_Null = !r.GroupID.HasValue,
                        m_UserOrGroupName = r.UserOrGroupName,
                        m_Trunks = r.Trunks
                    }).ToArray()
                };
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetInternalAndExternalNumbersView", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// ToList forces any deferred query to run inside the try, so its errors become faults here
        /// rather than while the result is serialized.
        /// </summary>
        public IEnumerable<InternalNumberInfo> GetUserInternalNumbers()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserInternalNumbers");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return new UserDataAdapter().GetUsersInternalNumbers().ToList();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetUserInternalNumbers", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Same shape as GetUserInternalNumbers over the adapter's full internal number list, also
        /// materialized inside the try.
        /// </summary>
        public IEnumerable<InternalNumberInfo> GetInternalNumberInfos()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetInternalNumberInfos");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return new UserDataAdapter().GetInternalNumberInfos().ToList();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetInternalNumberInfos", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region change log

        /// <summary>
        /// Pages the change log between start and end through PlatformDataAdatper, which sets
        /// totalCount for the whole range.
        /// </summary>
        public ICollection<ChangeLogEntry> GetChangeLogWebView(DateTime start, DateTime end, int? page, int? pageSize, out int totalCount)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetChangeLogWebView");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return new PlatformDataAdatper().GetChangeLog(start, end, page, pageSize, out totalCount);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetChangeLogWebView", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Fetches a single change log entry by its id.
        /// </summary>
        public ChangeLogEntry GetChangeLogWebViewEntry(int changeLogId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetChangeLogWebViewEntry");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return new PlatformDataAdatper().GetChangeLog(changeLogId);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetChangeLogWebViewEntry", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Builds the kind list from the KindOfChange enum itself, so a new member appears without
        /// other changes. Enum.GetValues yields one entry per member, and two members sharing the
        /// value 1 give two identical entries, because ToString returns one name per value.
        /// Grouping by Kind and keeping the first leaves one row per value.
        /// </summary>
        public ICollection<KindOfChangeInfo> GetAllKindsOfChangeInfos()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetAllKindsOfChangeInfos");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // The change log stores a change's kind by its value (ChangeLogEntry.Kind); the view
                // shows it by name.
                return Enum.GetValues(typeof(KindOfChange)).Cast<KindOfChange>()
                    .Select(kind => new KindOfChangeInfo { Kind = (int)kind, Name = kind.ToString() })
                    .GroupBy(info => info.Kind).Select(g => g.First())
                    .ToList();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetAllKindsOfChangeInfos", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region current user

        /// <summary>
        /// Reads everything from one principal object, so the roles, the admin profile name and the
        /// four ApiRoles flags describe the same caller.
        /// </summary>
        public ICollection<BuildInRoles> GetCurrentUserRoles(out string administrativeProfile, out bool isServerAdmin, out bool isProviderAdmin, out bool isResellerAdmin, out bool isTenantAdmin)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserRoles");
            try
            {
                // Every caller may ask for its own roles.
                SPrincipal principal = SWSSecurityManager.GetCurrentPrincipal();
                administrativeProfile = principal.GetAdminProfileName();
                isServerAdmin = ApiRoles.IsServerAdmin(principal);
                isProviderAdmin = ApiRoles.IsProviderAdmin(principal);
                isResellerAdmin = ApiRoles.IsResellerAdmin(principal);
                isTenantAdmin = ApiRoles.IsTenantAdmin(principal);
                // The roles are returned as the principal holds them; the flags above are derived
                // from it, not from this list.
                return principal.Roles;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCurrentUserRoles", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Integer form of GetCurrentUserRoles. The out values pass through unchanged, and failures
        /// already arrive as faults from the inner call.
        /// </summary>
        public ICollection<int> GetCurrentUserRoleValues(out string administrativeProfile, out bool isServerAdmin, out bool isProviderAdmin, out bool isResellerAdmin, out bool isTenantAdmin)
        {
            return GetCurrentUserRoles(out administrativeProfile, out isServerAdmin, out isProviderAdmin, out isResellerAdmin, out isTenantAdmin)
                .Select(role => (int)role).ToList();
        }

        #endregion

        #region uniqueness and counts

        /// <summary>
        /// Asks EntityIdentifierValidator, built from entityType and id, whether name is unique. id
        /// defaults to 0 when omitted.
        /// </summary>
        public bool IsNameUniqueWithinVelvodexWare(string name, EntityIdentifierType entityType, int id = 0)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "IsNameUniqueWithinVelvodexWare");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return new EntityIdentifierValidator(entityType, id).IsNameUniqueWithinVelvodexWare(name);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("IsNameUniqueWithinVelvodexWare", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the user and group counts from one UserDataAdapter for the admin pages.
        /// </summary>
        public EntitiesCountInfo GetEntitiesCountInfo()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetEntitiesCountInfo");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var adapter = new UserDataAdapter();
                return new EntitiesCountInfo
                {
                    // Counts the users the admin pages list (short name none or "admin"): with none
                    // left no new user can be created.
                    UsersCount = adapter.GetUsersCount(),
                    GroupsCount = adapter.GetGroupsCount()
                };
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetEntitiesCountInfo", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion
    }
}
