/*
 * Links each installation state back to the certificate whose state collection holds it.
 */
namespace IpPbx.Configuration.Controller.Model
{
    public partial class BeldanixCertificateInstallationState
    {
        public virtual BeldanixCertificate BeldanixCertificate { get; set; }
    }
}
