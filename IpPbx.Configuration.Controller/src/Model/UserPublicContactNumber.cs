using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Represents the user public contact number.
    /// </summary>
    public class UserPublicContactNumber
    {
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
        /// Gets or sets the public number ID.
        /// </summary>
        /// <value>
        /// The public number ID.
        /// </value>
        [Required]
        [Display(Name = "Public number ID")]
        public int PublicNumberId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(80)]
        [StringLength(80)]
        [Display(Name = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the number.
        /// </summary>
        /// <value>
        /// The number.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Number")]
        public string Number { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="UserPublicContactNumber"/> is hide.
        /// </summary>
        /// <value>
        ///   <c>true</c> if hide; otherwise, <c>false</c>.
        /// </value>
        [Required]
        [Display(Name = "Hide")]
        public bool Hide { get; set; }
    }
}
