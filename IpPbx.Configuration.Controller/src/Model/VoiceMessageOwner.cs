using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// This class contains additional information about voice message.
    /// </summary>
	public class VoiceMessageOwner
	{
        /// <summary>
        /// Gets or sets call id
        /// </summary>
        [Required]
        [Display(Name = "Call ID")]
        public int CallId { get; set; } //Primary Key

        /// <summary>
        /// Gets or sets user Id
        /// </summary>
        [Display(Name = "User ID")]
        public int? UserId { get; set; } //Primary Key

        /// <summary>
        /// Gets or sets group id
        /// </summary>
        [Display(Name = "Group ID")]
        public int? GroupId { get; set; } //Primary Key
	}
}
