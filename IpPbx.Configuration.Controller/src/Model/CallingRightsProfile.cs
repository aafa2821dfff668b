/*
 * Names a calling rights profile and holds its items, which start as an empty list so a new
 * profile can take items directly.
 */
using System.Collections.Generic;

namespace IpPbx.Configuration.Controller.Model
{
  public class CallingRightsProfile
  {
    public CallingRightsProfile()
    {
      ProfileItems = new List<CallingRightsProfileItem>();
    }

    public int ProfileID { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }

    public virtual ICollection<CallingRightsProfileItem> ProfileItems { get; set; }
  }
}
