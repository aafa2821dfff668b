/*
 * Carries an admin user's identity, tenant domain and admin profile details, checked by data
 * annotations; WindowsIdentitiy may be null, while TenantDomain and AdminProfileName may be empty
 * but not null.
 */
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
  public class AdminUserIdentity
  {
    /// <summary>
    /// Required on a non-nullable int never fails, because the value cannot be null; it only marks
    /// the field.
    /// </summary>
    [Required, Display(Name = "Admin user ID")]
    public int AdminUserId { get; set; }
    [MaxLength(128), StringLength(128), Display(Name = "Windows identitiy")]
    public string WindowsIdentitiy { get; set; }
    [Required(AllowEmptyStrings = true), MaxLength(120), StringLength(120), Display(Name = "Tenant domain")]
    public string TenantDomain { get; set; }
    [Required(AllowEmptyStrings = true), MaxLength(100), StringLength(100), Display(Name = "Admin profile name")]
    public string AdminProfileName { get; set; }
    [Required, Display(Name = "Admin profile ID")]
    public int AdminProfileId { get; set; }
    [Required, Display(Name = "Required security level")]
    public short RequiredSecurityLevel { get; set; }
  }
}
