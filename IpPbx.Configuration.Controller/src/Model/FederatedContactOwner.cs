using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Represents the federated contact owner.
    /// </summary>
    public class FederatedContactOwner
    {
        /// <summary>
        /// Gets or sets the contact ID.
        /// </summary>
        /// <value>
        /// The contact ID.
        /// </value>
        [Required]
        [Display(Name = "Contact ID")]
        public int ContactId { get; set; }

        /// <summary>
        /// Gets or sets the user oid.
        /// </summary>
        /// <value>
        /// The user oid.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "User oid")]
        public string UserOid { get; set; }

        /// <summary>
        /// Gets or sets the federated contact.
        /// </summary>
        /// <value>
        /// The federated contact.
        /// </value>
        public virtual FederatedContact FederatedContact { get; set; }
    }
}
