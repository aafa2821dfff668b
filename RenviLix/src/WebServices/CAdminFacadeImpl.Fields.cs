namespace RenviLix.WebServices
{
    using IpPbx.Configuration.Controller.Model;
    using IpPbx.Configuration.Model.Info;
    using SWConfigDataSharedLib.Tracing;
    using RenviLix.ChangeManagement.Interfaces;

    /// <summary>
    /// The shared state of the admin facade that its operations use.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServices, typeof(CAdminFacadeImpl));

        /// <summary>Connection info of the firmware information service, built once from the settings.</summary>
        private static FisConnectionInfo _fisConnectionInfo;

        /// <summary>
        /// Callback channel of the server (the PBX server subscribed for server control); null while none is
        /// subscribed or after it failed.
        /// </summary>
        internal static ICDSFacadeCallback ServerControlCallback { get; set; }
    }
}
