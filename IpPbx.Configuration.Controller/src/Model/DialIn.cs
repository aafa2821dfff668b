/*
 * Two join rows link a WebExtension to users and to groups. Each pairs WebExtensionId with a
 * UserId or a GroupId and carries the WebExtension navigation property.
 */
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
  public class WebExtensionUser
  {
    [Required, Display(Name = "Web extension ID")]
    public int WebExtensionId { get; set; }
    [Required, Display(Name = "User ID")]
    public int UserId { get; set; }

    public virtual WebExtension WebExtension { get; set; }
  }

  public class WebExtensionGroup
  {
    [Required, Display(Name = "Web extension ID")]
    public int WebExtensionId { get; set; }
    [Required, Display(Name = "Group ID")]
    public int GroupId { get; set; }

    public virtual WebExtension WebExtension { get; set; }
  }
}
