namespace RenviLix.WebServices
{
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Tracing;

    /// <summary>
    /// The shared state of the phone client facade that its operations use.
    /// </summary>
    public partial class CPhoneClientFacadeImpl
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServices, typeof(CPhoneClientFacadeImpl));

        /// <summary>A user accessing his own data.</summary>
        private static readonly BuildInRoles[] accessRoles = { BuildInRoles.IpPbx, BuildInRoles.Self };

        /// <summary>Servers and administrators reading the data of another user.</summary>
        private static readonly BuildInRoles[] accessRolesServer = { BuildInRoles.IpPbxServiceAccount, BuildInRoles.SystemAdministrator, BuildInRoles.SystemSupervisor };

        /// <summary>Servers and administrators changing the data of another user.</summary>
        private static readonly BuildInRoles[] writeAccessRolesServer = { BuildInRoles.IpPbxServiceAccount, BuildInRoles.SystemAdministrator };
    }
}
