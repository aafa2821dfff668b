using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Defines the phone configuration of a user
    /// </summary>
	public class UserPhoneConfig
	{
        /// <summary>
        /// Gets or sets the id of the user account
        /// </summary>
        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }
        
        /// <summary>
        /// Gets or sets the name of the person using this configuration
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(80), StringLength(80)]
        [Display(Name = "Name")]
        public string Name { get; set; }
        
        /// <summary>
        /// Gets or sets the pin required to unlock a LAN phone using this configuration
        /// </summary>
        [MaxLength(16), StringLength(16)]
        [Display(Name = "Lan phone pin")]
        public string LanPhonePin { get; set; }
        
        /// <summary>
        /// Gets or sets how many times the user has already tried an invalid pin
        /// </summary>
        [Display(Name = "Num failed pina uth")]
        public int? NumFailedPinAuth { get; set; }
        
        /// <summary>
        /// Gets or sets whether the user is automatically logged in when phone is connected
        /// </summary>
        [Required]
        [Display(Name = "Auto login")]
        public bool AutoLogin { get; set; }
        
        /// <summary>
        /// Gets or sets the endpoint to be used for automatic login
        /// </summary>
        [Display(Name = "Auto login endpoint")]
        public byte? AutoLoginEndpoint { get; set; }
        
        /// <summary>
        /// Gets or sets the phone number to use for automatic login
        /// </summary>
        [MaxLength(20), StringLength(20)]
        [Display(Name = "Auto login phone")]
        public string AutoLoginPhone { get; set; }
        
        /// <summary>
        /// Gets or sets whether this configuration is locked
        /// </summary>
        [Required]
        [Display(Name = "Locked")]
        public bool Locked { get; set; }
        
        /// <summary>
        /// Gets or sets the id of the location
        /// </summary>
        [Required]
        [Display(Name = "Location ID")]
        public int LocationId { get; set; }
        
        /// <summary>
        /// Gets or sets the id of the feature profile used to configure this phone
        /// </summary>
        [Required]
        [Display(Name = "Feature profile ID")]
        public int FeatureProfileId { get; set; }
	}
}
