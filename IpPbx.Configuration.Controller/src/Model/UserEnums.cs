/*
 * User password policy, stored as a byte, and user app mode, each with a server-default option.
 */
namespace IpPbx.Configuration.Controller.Model
{
	public enum UserPasswordPolicy : byte
	{
		No = 0,
		Yes = 1,
		ServerDefault = 2
	}

	public enum UserAppMode
	{
		Modern = 0,
		Classic = 1,
		Teams = 2,
		UseServerDefault = 3
	}
}
