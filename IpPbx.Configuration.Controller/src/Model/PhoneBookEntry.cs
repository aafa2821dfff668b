using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Represents the phone book entry.
    /// </summary>
    public class PhoneBookEntry
    {
        /// <summary>
        /// Gets or sets the entry ID.
        /// </summary>
        /// <value>
        /// The entry ID.
        /// </value>
        [Required]
        [Display(Name = "Entry ID")]
        public int EntryId { get; set; }

        /// <summary>
        /// Gets or sets the user ID.
        /// </summary>
        /// <value>
        /// The user ID.
        /// </value>
        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the number.
        /// </summary>
        /// <value>
        /// The number.
        /// </value>
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Number")]
        public string Number { get; set; }

        /// <summary>
        /// Gets or sets the search number.
        /// </summary>
        /// <value>
        /// The search number.
        /// </value>
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Search number")]
        public string SearchNumber { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="PhoneBookEntry"/> is hide.
        /// </summary>
        /// <value>
        ///   <c>true</c> if hide; otherwise, <c>false</c>.
        /// </value>
        [Required]
        [Display(Name = "Hide")]
        public bool Hide { get; set; } = false;
    }
}
