/*
 * Describes one federated identity linked to a user: the user ID, the kind of federation endpoint,
 * an optional Oid and principal name of up to 50 characters each, and an address and display name.
 */
using IpPbx.Configuration.Model.Entities;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class FederatedIdentityListEntry
    {
        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }

        [Required]
        [Display(Name = "Federation endpoint type")]
        public FederationEndpointType FederationEndpointType { get; set; }

        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Oid")]
        public string Oid { get; set; }

        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Unique principal name")]
        public string UniquePrincipalName { get; set; }

        /// <summary>
        /// Address and Name must be non-null to pass validation, but an empty string passes.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Address")]
        public string Address { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(80)]
        [StringLength(80)]
        [Display(Name = "Name")]
        public string Name { get; set; }
    }
}
