using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Represents the phone settings.
    /// </summary>
    public class PhoneSetting
    {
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
        /// Gets or sets the user ID.
        /// </summary>
        /// <value>
        /// The user ID.
        /// </value>
        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }

        /// <summary>
        /// Gets or sets the type of the phone.
        /// </summary>
        /// <value>
        /// The type of the phone.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Phone type")]
        public string PhoneType { get; set; }

        /// <summary>
        /// Gets or sets the ringing tone internal.
        /// </summary>
        /// <value>
        /// The ringing tone internal.
        /// </value>
        [Display(Name = "Ringing tone internal")]
        public int? RingingToneInternal { get; set; }

        /// <summary>
        /// Gets or sets the volume of ringing tone internal.
        /// </summary>
        /// <value>
        /// The volume of ringing tone internal.
        /// </value>
        [Display(Name = "Volume of ringing tone internal")]
        public int? VolumeOfRingingToneInternal { get; set; }

        /// <summary>
        /// Gets or sets the ringing tone external.
        /// </summary>
        /// <value>
        /// The ringing tone external.
        /// </value>
        [Display(Name = "Ringing tone external")]
        public int? RingingToneExternal { get; set; }

        /// <summary>
        /// Gets or sets the volume of ringing tone external.
        /// </summary>
        /// <value>
        /// The volume of ringing tone external.
        /// </value>
        [Display(Name = "Volume of ringing tone external")]
        public int? VolumeOfRingingToneExternal { get; set; }

        /// <summary>
        /// Gets or sets the volume of handsfree speaker.
        /// </summary>
        /// <value>
        /// The volume of handsfree speaker.
        /// </value>
        [Display(Name = "Volume of handsfree speaker")]
        public int? VolumeOfHandsfreeSpeaker { get; set; }

        /// <summary>
        /// Gets or sets the volume of handset speaker.
        /// </summary>
        /// <value>
        /// The volume of handset speaker.
        /// </value>
        [Display(Name = "Volume of handset speaker")]
        public int? VolumeOfHandsetSpeaker { get; set; }

        /// <summary>
        /// Gets or sets the volume of headset speaker.
        /// </summary>
        /// <value>
        /// The volume of headset speaker.
        /// </value>
        [Display(Name = "Volume of headset speaker")]
        public int? VolumeOfHeadsetSpeaker { get; set; }

        /// <summary>
        /// Gets or sets the volume of handsfree microphone.
        /// </summary>
        /// <value>
        /// The volume of handsfree microphone.
        /// </value>
        [Display(Name = "Volume of handsfree microphone")]
        public int? VolumeOfHandsfreeMicrophone { get; set; }

        /// <summary>
        /// Gets or sets the self labeling flags.
        /// </summary>
        /// <value>
        /// The self labeling flags.
        /// </value>
        [Display(Name = "Self labeling flags")]
        public int? SelfLabelingFlags { get; set; }

        /// <summary>
        /// Gets or sets the created.
        /// </summary>
        /// <value>
        /// The created.
        /// </value>
        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Created")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Gets or sets the updated.
        /// </summary>
        /// <value>
        /// The updated.
        /// </value>
        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Updated")]
        public DateTime Updated { get; set; }

        /// <summary>
        /// Gets or sets the imported.
        /// </summary>
        /// <value>
        /// The imported.
        /// </value>
        [DataType(DataType.DateTime)]
        [Display(Name = "Imported")]
        public DateTime? Imported { get; set; }

        /// <summary>
        /// Gets or sets the lcd contrast value.
        /// </summary>
        /// <value>
        /// The lcd contrast value.
        /// </value>
        [Display(Name = "Lcd contrast value")]
        public int LcdContrastValue { get; set; } = 2;

        /// <summary>
        /// Gets or sets the label contrast value.
        /// </summary>
        /// <value>
        /// The label contrast value.
        /// </value>
        [Display(Name = "Label contrast value")]
        public int LabelContrastValue { get; set; } = 2;

        /// <summary>
        /// Gets or sets the option label contrast value 1.
        /// </summary>
        /// <value>
        /// The option label contrast value 1.
        /// </value>
        [Display(Name = "Option label contrast value 1")]
        public int OptionLabelContrastValue1 { get; set; } = 2;

        /// <summary>
        /// Gets or sets the option label contrast value 2.
        /// </summary>
        /// <value>
        /// The option label contrast value 2.
        /// </value>
        [Display(Name = "Option label contrast value 2")]
        public int OptionLabelContrastValue2 { get; set; } = 2;

        /// <summary>
        /// Gets or sets the option label contrast value 3.
        /// </summary>
        /// <value>
        /// The option label contrast value 3.
        /// </value>
        [Display(Name = "Option label contrast value 3")]
        public int OptionLabelContrastValue3 { get; set; } = 2;

        /// <summary>
        /// Gets or sets the option label contrast value 4.
        /// </summary>
        /// <value>
        /// The option label contrast value 4.
        /// </value>
        [Display(Name = "Option label contrast value 4")]
        public int OptionLabelContrastValue4 { get; set; } = 2;

        /// <summary>
        /// Gets or sets the max prog key count.
        /// </summary>
        /// <value>
        /// The max prog key count.
        /// </value>
        [Required]
        [Display(Name = "Max prog key count")]
        public int MaxProgKeyCount { get; set; }

        /// <summary>
        /// Gets or sets the phone setting prog keys.
        /// </summary>
        /// <value>
        /// The phone setting prog keys.
        /// </value>
        public virtual ICollection<PhoneSettingProgKey> PhoneSettingProgKeys { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PhoneSetting"/> class.
        /// </summary>
        public PhoneSetting()
        {
            // Starting with an empty list lets callers add prog keys straight after construction
            // without a null check. When Entity Framework loads a stored setting, it calls this
            // constructor first and then fills or replaces the collection, so this list only holds
            // for new objects. Nothing in this class caps the number of keys at MaxProgKeyCount; a
            // caller that needs that limit has to check the count itself before adding. The
            // contrast values above default to 2 through their initializers, while MaxProgKeyCount
            // stays at 0 until it is set. A new setting therefore reports no key capacity until
            // the caller assigns one.
            PhoneSettingProgKeys = new List<PhoneSettingProgKey>();
        }
    }
}
