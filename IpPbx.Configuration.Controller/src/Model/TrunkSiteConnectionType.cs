/*
 * Trunk site connection types; TightP2P aliases Tight, so both equal 1.
 */
namespace IpPbx.Configuration.Controller.Model
{
	public enum TrunkSiteConnectionType
	{
		None = 0,
		Tight = 1,
		TightP2P = Tight,
		Loose = 2
	};
}
