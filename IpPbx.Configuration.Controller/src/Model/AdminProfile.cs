/*
 * Holds an admin profile and its entries. The constructor starts AdminProfileEntries as an empty
 * list, so entries can be added to a new profile without a null check.
 */
using System;
using System.Collections.Generic;

namespace IpPbx.Configuration.Controller.Model
{
  public class AdminProfile
  {
    public AdminProfile()
    {
      AdminProfileEntries = new List<AdminProfileEntry>();
    }

    public int AdminProfileID { get; set; }
    public string Name { get; set; }
    public bool Hidden { get; set; }
    public bool SystemProfile { get; set; }
    public short Type { get; set; }
    public string Description { get; set; }
    public string DisplayName { get; set; }
    public short RequiredSecurityLevel { get; set; }

    public virtual ICollection<AdminProfileEntry> AdminProfileEntries { get; set; }
  }
}
