/*
 * Revocation certificate types: None is 0 and OpenVpnDevice is 1.
 */
namespace IpPbx.Configuration.Controller.Model
{
	public enum RevocationCertType
	{
		None = 0,
		OpenVpnDevice = 1
	};
}
