using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Defines a number that a user is not allowed to invade
    /// </summary>
	public class UserIntrusionNumber
	{
        /// <summary>
        /// Gets or sets entry id
        /// </summary>
        [Required]
        [Display(Name = "Entry ID")]
        public int EntryId { get; set; }
        
        /// <summary>
        /// Gets or sets user id
        /// </summary>
        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }
        
        /// <summary>
        /// Gets or sets intrusion number id
        /// </summary>
        [Required]
        [Display(Name = "Internal number ID")]
        public int InternalNumberId { get; set; }
	}
}
