/*
 * Value kinds a global configuration data item can have, stored as short.
 */
namespace IpPbx.Configuration.Controller.Model
{
	public enum GlobalConfigDataItemType : short
	{
		INT      = 0,
		STR      = 1,
		BIN      = 2,
		DEC      = 3,
		LONG     = 4,
		GUID     = 5,
        TEXT     = 6,
        DATETIME = 7
	};
}
