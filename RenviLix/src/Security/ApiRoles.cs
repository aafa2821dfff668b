using System.Security.Principal;
using System.Web;
using SWConfigDataLib.Datamanager;

namespace RenviLix.Security
{
    /// <summary>
    /// Roles of selfcare api
    /// </summary>
    public class ApiRoles
    {
        /// <summary>
        /// returns info if the given principal is in role Server Admin on the server
        /// This defines special admin permissions.
        /// </summary>
        /// <param name="principal">an instance of WindowsPrincipal that was authenticated by the server</param>
        /// <returns>true if the principal is in role Server Admin</returns>
        public static bool IsServerAdmin(System.Security.Principal.IPrincipal principal)
        {
            // Each check in this class tests the same ApiAdmin role, so all four levels grant or
            // deny together for a given principal.
            if (principal.IsInRole(BuildInRoles.ApiAdmin.ToString()))
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// returns info if the given principal is in role Provider Admin on the server
        /// This defines special admin permissions.
        /// </summary>
        /// <param name="principal">an instance of WindowsPrincipal that was authenticated by the server</param>
        /// <returns>true if the principal is in role Provider Admin</returns>
        public static bool IsProviderAdmin(System.Security.Principal.IPrincipal principal)
        {
            // Same role test as IsServerAdmin: a provider admin check succeeds only for an API
            // administrator.
            if (principal.IsInRole(BuildInRoles.ApiAdmin.ToString()))
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// returns info if the given principal is in role ResellerAdmin on the server
        /// This defines special admin permissions.
        /// </summary>
        /// <param name="principal">an instance of WindowsPrincipal that was authenticated by the server</param>
        /// <returns>true if the principal is in role Reseller Admin</returns>
        public static bool IsResellerAdmin(System.Security.Principal.IPrincipal principal)
        {
            // Same role test as IsServerAdmin: a reseller admin check succeeds only for an API
            // administrator.
            if (principal.IsInRole(BuildInRoles.ApiAdmin.ToString()))
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// returns info if the given principal is in role TenantAdmin on the server
        /// This defines special admin permissions.
        /// </summary>
        /// <param name="principal">an instance of WindowsPrincipal that was authenticated by the server</param>
        /// <returns>true if the principal is in role Tenant Admin</returns>
        public static bool IsTenantAdmin(System.Security.Principal.IPrincipal principal)
        {
            // Same role test as IsServerAdmin: a tenant admin check succeeds only for an API
            // administrator. A null principal throws in every one of these checks.
            if (principal.IsInRole(BuildInRoles.ApiAdmin.ToString()))
            {
                return true;
            }
            else return false;
        }

    }

}
