using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Repersents the prog key of the phone setting.
    /// </summary>
    public class PhoneSettingProgKey
    {
        /// <summary>
        /// Gets or sets the phone setting prog key ID.
        /// </summary>
        /// <value>
        /// The phone setting prog key ID.
        /// </value>
        [Required]
        [Display(Name = "Phone setting prog key ID")]
        public int PhoneSettingProgKeyId { get; set; }

        /// <summary>
        /// Gets or sets the phone setting ID.
        /// </summary>
        /// <value>
        /// The phone setting ID.
        /// </value>
        [Required]
        [Display(Name = "Phone setting ID")]
        public int PhoneSettingId { get; set; }

        /// <summary>
        /// Gets or sets the itsp key code.
        /// </summary>
        /// <value>
        /// The itsp key code.
        /// </value>
        [Required]
        [Display(Name = "Itsp key code")]
        public int ItspKeyCode { get; set; }

        /// <summary>
        /// Gets or sets the sort of key.
        /// </summary>
        /// <value>
        /// The sort of key.
        /// </value>
        [Required]
        [Display(Name = "Sort of key")]
        public int SortOfKey { get; set; }

        /// <summary>
        /// Gets or sets the mapping.
        /// </summary>
        /// <value>
        /// The mapping.
        /// </value>
        [Required]
        [Display(Name = "Mapping")]
        public int Mapping { get; set; }

        /// <summary>
        /// Gets or sets the phone setting.
        /// </summary>
        /// <value>
        /// The phone setting.
        /// </value>
        public virtual PhoneSetting PhoneSetting { get; set; }
    }
}
