/*
 * Plain data holder with no validation attributes or navigation; its Timestamp is a long, unlike
 * the byte-array timestamps elsewhere.
 */
namespace IpPbx.Configuration.Controller.Model
{
	public class SyncPort
	{
		public int PortID { get; set; }
		public int ConnectedIpPbxID { get; set; }
		public int Hops { get; set; }
		public long Timestamp { get; set; }
		public int RoutingIpPbxID { get; set; }
		public string CallbackIpAddress { get; set; }
	}
}
