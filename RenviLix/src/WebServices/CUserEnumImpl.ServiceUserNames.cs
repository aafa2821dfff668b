/*
 * Decides whether a user entry counts as a service user, and holds the class's shared settings: a
 * trace logger, the role sets for read and write access, and a list with one password policy
 * config key. IsServiceUser is static and reads only the entry passed in.
 */
namespace RenviLix.WebServices
{
    using System;
    using System.ServiceModel;
    using System.Security;
    using System.IdentityModel.Tokens.Jwt;
    using System.Collections.Generic;
    using System.Security.Claims;
    using RenviLix.WebServices.Interfaces;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Tracing;
    using RenviLix.Transport.BasicDefinitions;
    using RenviLix.Transport.Users;
    using  RenviLix.Database;
    using System.IdentityModel;

    public partial class CUserEnumImpl : IUserEnum
    {
        /// <summary>
        /// Checks run in order, and the first match decides: a conference user is always a service
        /// user, before any check on the short name.
        /// </summary>
        internal static bool IsServiceUser(TUserEnum.TUserEntry entry)
        {
            if (entry.m_ConferenceUser) return true;
            // The null flag is checked before the string itself, so a set flag gives false even
            // when m_ShortName holds text.
            if (entry.m_ShortName_Is_Null) return false;
            if (string.IsNullOrEmpty(entry.m_ShortName)) return false;
            // Only a whole-name match against these seven names counts, ignoring case: "fax" gives
            // true, but "FAX1" gives false.
            return (entry.m_ShortName.Equals("FAX", StringComparison.OrdinalIgnoreCase)) || (entry.m_ShortName.Equals("3pcc", StringComparison.OrdinalIgnoreCase)) || (entry.m_ShortName.Equals("MEMU", StringComparison.OrdinalIgnoreCase)) || (entry.m_ShortName.Equals("visgroup", StringComparison.OrdinalIgnoreCase)) || (entry.m_ShortName.Equals("lorveniaPool", StringComparison.OrdinalIgnoreCase)) || (entry.m_ShortName.Equals("genSrv", StringComparison.OrdinalIgnoreCase)) || (entry.m_ShortName.Equals("routing", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// This list is per instance, unlike the static role arrays below.
        /// </summary>
        private List<string> passwordPolicyList = new List<string>()
        {
            "TGlobalConfig.DefaultPasswordPolicyEnabled"
        };

        // private config logger
        private static STraceInfo ClassTrace = new STraceInfo((SWConfigDataSharedLib.Tracing.TraceModules)58, typeof(CUserEnumImpl));

        /// <summary>
        /// Roles allowed to read
        /// </summary>
        private static BuildInRoles[] accessRoles = new SWConfigDataLib.Datamanager.BuildInRoles[]
            {
            BuildInRoles.SystemSupervisor,
            BuildInRoles.SystemAdministrator,
            };

        /// <summary>
        /// only for admin
        /// </summary>
        private static BuildInRoles[] writeRoles = new BuildInRoles[]
            {
            BuildInRoles.SystemAdministrator,
            };
    }
}
