/*
 * Records a platform entry by MsApplicationId and MsTenantId, with an optional customer Guid, a
 * public IP address of up to 50 characters and optional credentials.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
  public class AudioCodesLivePlatform
  {
    [Required, Display(Name = "Id")]
    public int Id { get; set; }
    [Required, Display(Name = "Msa pplication ID")]
    public System.Guid MsApplicationId { get; set; }
    [Required, Display(Name = "Mst enant ID")]
    public System.Guid MsTenantId { get; set; }
    [Display(Name = "Customer guid")]
    public System.Guid? CustomerGuid { get; set; }
    [MaxLength(50), StringLength(50), Display(Name = "Public ip address")]
    public string PublicIpAddress { get; set; }
    /// <summary>
    /// Nullable, so a platform can exist without credentials; when it is set, Credentials is the
    /// related object.
    /// </summary>
    [Display(Name = "Credentials ID")]
    public int? CredentialsId { get; set; }

    public virtual Credentials Credentials { get; set; }
  }
}
