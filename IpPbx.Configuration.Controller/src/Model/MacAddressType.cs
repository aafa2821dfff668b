/*
 * MAC address types: None is 0, and OldVelvodexConnect100 is 1.
 */
namespace IpPbx.Configuration.Controller.Model
{
	public enum MacAddressType
	{
		None = 0,
		OldVelvodexConnect100 = 1
	};
}
