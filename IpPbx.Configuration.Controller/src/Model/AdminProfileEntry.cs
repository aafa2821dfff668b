/*
 * Links one APIRoleName to an AdminProfile through AdminProfileID and the AdminProfile navigation
 * property.
 */
namespace IpPbx.Configuration.Controller.Model
{
  public class AdminProfileEntry
  {
    public int AdminProfileEntryID { get; set; }
    public int AdminProfileID { get; set; }
    public string APIRoleName { get; set; }

    public virtual AdminProfile AdminProfile { get; set; }
  }
}
