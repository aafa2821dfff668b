using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Represents the federated contact number.
    /// </summary>
    public class FederatedContactNumber
    {
        /// <summary>
        /// Gets or sets the number ID.
        /// </summary>
        /// <value>
        /// The number ID.
        /// </value>
        [Required]
        [Display(Name = "Number ID")]
        public int NumberId { get; set; }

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
        /// Gets or sets the orig number.
        /// </summary>
        /// <value>
        /// The orig number.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Orig number")]
        public string OrigNumber { get; set; }

        /// <summary>
        /// Gets or sets the search number.
        /// </summary>
        /// <value>
        /// The search number.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Search number")]
        public string SearchNumber { get; set; }

        /// <summary>
        /// Gets or sets the canonical number.
        /// </summary>
        /// <value>
        /// The canonical number.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Canonical number")]
        public string CanonicalNumber { get; set; }

        /// <summary>
        /// Gets or sets the type of the number.
        /// </summary>
        /// <value>
        /// The type of the number.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Number type")]
        public string NumberType { get; set; }

        /// <summary>
        /// Gets or sets the location ID.
        /// </summary>
        /// <value>
        /// The location ID.
        /// </value>
        [Required]
        [Display(Name = "Location ID")]
        public int LocationId { get; set; }

        /// <summary>
        /// Gets or sets the federated contact.
        /// </summary>
        /// <value>
        /// The federated contact.
        /// </value>
        public virtual FederatedContact FederatedContact { get; set; }
    }
}
