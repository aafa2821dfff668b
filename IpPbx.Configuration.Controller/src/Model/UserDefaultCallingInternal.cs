namespace IpPbx.Configuration.Controller.Model
{
	/// <summary>
	/// Helper class, used to map query results.
	/// </summary>
    public class  UserDefaultCallingInternal
	{

		public int UserID { get; set; }

		public string DefaultOutgoingInternal { get; set; }

		public string Name { get; set; }
    }
}
