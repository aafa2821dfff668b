using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server.SystemPhones
{
    /// <summary>
    /// A provisioning step for one desk phone (OpenVPN setup or renewal, redirect service registration or
    /// removal), run one after the other by OpnVpnProvisioning's worker.
    /// </summary>
    public abstract class DeviceAction
    {
        public abstract void ProcessAction(STraceInfo trace);

        /// <summary>
        /// Validity of the OpenVPN certificates in days: global configuration
        /// LORVENIA/OpenVpn/CertificateValidityDays, one year by default.
        /// </summary>
        public static int GetValiditySpanDays()
        {
            return System.Convert.ToInt32(new DMGlobalConfig().ReadGlobalConfigItem("LORVENIA", "OpenVpn", "CertificateValidityDays", 365));
        }
    }
}
