/*
 * Defines one rule of a calling rights profile: a called party with a Deny flag, an optional port
 * bundle ID and a public access prefix.
 */
namespace IpPbx.Configuration.Controller.Model
{
  public class CallingRightsProfileItem
  {
    public int ProfileItemID { get; set; }
    public int ProfileID { get; set; }
    public string CalledParty { get; set; }
    public bool Deny { get; set; }
    public int? PortBundleID { get; set; }
    public string PublicAccessPrefix { get; set; }

    public virtual CallingRightsProfile Profile { get; set; }
  }
}
