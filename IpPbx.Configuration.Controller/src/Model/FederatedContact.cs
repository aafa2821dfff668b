using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Represents the federated contact.
    /// </summary>
    public class FederatedContact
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
        /// Gets or sets the federated ID.
        /// </summary>
        /// <value>
        /// The federated ID.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(250)]
        [StringLength(250)]
        [Display(Name = "Federated ID")]
        public string FederatedId { get; set; }

        /// <summary>
        /// Gets or sets the source.
        /// </summary>
        /// <value>
        /// The source.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(250)]
        [StringLength(250)]
        [Display(Name = "Source")]
        public string Source { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(120)]
        [StringLength(120)]
        [Display(Name = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the last modified date time.
        /// </summary>
        /// <value>
        /// The last modified date time.
        /// </value>
        [DataType(DataType.DateTime)]
        [Display(Name = "Last modified date time")]
        public DateTimeOffset? LastModifiedDateTime { get; set; }

        /// <summary>
        /// Gets or sets the federated contact numbers.
        /// </summary>
        /// <value>
        /// The federated contact numbers.
        /// </value>
        public virtual ICollection<FederatedContactNumber> FederatedContactNumbers { get; set; }

        /// <summary>
        /// Gets or sets the federated contact owners.
        /// </summary>
        /// <value>
        /// The federated contact owners.
        /// </value>
        public virtual ICollection<FederatedContactOwner> FederatedContactOwners { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FederatedContact"/> class.
        /// </summary>
        public FederatedContact()
        {
            // Both collections start empty so a new contact can get numbers and owners before it
            // is saved. Each FederatedContactNumber and FederatedContactOwner points back through
            // ContactId and its FederatedContact navigation. Adding to these lists does not set
            // those fields on the child objects. For loaded contacts, Entity Framework fills or
            // replaces these lists after the constructor has run.
            FederatedContactNumbers = new List<FederatedContactNumber>();
            // A contact can have no owners, so an empty list here is a valid state for a contact.
            // Owners are keyed by UserOid strings rather than numeric user IDs.
            FederatedContactOwners = new List<FederatedContactOwner>();
        }
    }
}
