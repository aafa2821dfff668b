using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Represents the user forwarding configuration.
    /// </summary>
    public class UserForwardingConfig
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
        /// Gets or sets the default FWD.
        /// </summary>
        /// <value>
        /// The default FWD.
        /// </value>
        [Display(Name = "Default fwd")]
        public short? DefaultFwd { get; set; }

        /// <summary>
        /// Gets or sets the default FWD num.
        /// </summary>
        /// <value>
        /// The default FWD num.
        /// </value>
        [MaxLength(30)]
        [StringLength(30)]
        [Display(Name = "Default fwd num")]
        public string DefaultFwdNum { get; set; }

        /// <summary>
        /// Gets or sets the FWD on busy.
        /// </summary>
        /// <value>
        /// The FWD on busy.
        /// </value>
        [Display(Name = "Fwd on busy")]
        public short? FwdOnBusy { get; set; }

        /// <summary>
        /// Gets or sets the FWD on busy number.
        /// </summary>
        /// <value>
        /// The FWD on busy number.
        /// </value>
        [MaxLength(30)]
        [StringLength(30)]
        [Display(Name = "Fwd on busy number")]
        public string FwdOnBusyNumber { get; set; }

        /// <summary>
        /// Gets or sets the FWD on no answer.
        /// </summary>
        /// <value>
        /// The FWD on no answer.
        /// </value>
        [Display(Name = "Fwd on no answer")]
        public short? FwdOnNoAnswer { get; set; }

        /// <summary>
        /// Gets or sets the FWD on no answer number.
        /// </summary>
        /// <value>
        /// The FWD on no answer number.
        /// </value>
        [MaxLength(30)]
        [StringLength(30)]
        [Display(Name = "Fwd on no answer number")]
        public string FwdOnNoAnswerNumber { get; set; }

        /// <summary>
        /// Gets or sets the FWD on no answer timeout.
        /// </summary>
        /// <value>
        /// The FWD on no answer timeout.
        /// </value>
        [Display(Name = "Fwd on no answer timeout")]
        public int? FwdOnNoAnswerTimeout { get; set; }

        /// <summary>
        /// Gets or sets the name of the voice mail file.
        /// </summary>
        /// <value>
        /// The name of the voice mail file.
        /// </value>
        [MaxLength(512)]
        [StringLength(512)]
        [Display(Name = "Voice mail file")]
        public string VoiceMailFile { get; set; }

        /// <summary>
        /// Gets or sets the enable parallel calls.
        /// </summary>
        /// <value>
        /// The enable parallel calls.
        /// </value>
        [Display(Name = "Enable parallel calls")]
        public bool? EnableParallelCalls { get; set; }

        /// <summary>
        /// Gets or sets the max length of the voice mail rec.
        /// </summary>
        /// <value>
        /// The max length of the voice mail rec.
        /// </value>
        [Display(Name = "Max voice mail rec len")]
        public int? MaxVoiceMailRecLen { get; set; }

        /// <summary>
        /// Gets or sets the voice message quota handling.
        /// </summary>
        /// <value>
        /// The voice message quota handling.
        /// </value>
        [Required]
        [Display(Name = "Voice message quota handling")]
        public int VoiceMessageQuotaHandling { get; set; }

        /// <summary>
        /// Gets or sets the voice transcription enabled.
        /// </summary>
        /// <value>
        /// The voice transcription enabled.
        /// </value>
        [Required]
        [Display(Name = "Voice transcription enabled")]
        public int VoiceTranscriptionEnabled { get; set; }

        /// <summary>
        /// Gets or sets the e mail addr.
        /// </summary>
        /// <value>
        /// The e mail addr.
        /// </value>
        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Em ail addr")]
        public string EMailAddr { get; set; }

        /// <summary>
        /// Gets or sets the FWD sec call.
        /// </summary>
        /// <value>
        /// The FWD sec call.
        /// </value>
        [Display(Name = "Fwd sec call")]
        public short? FwdSecCall { get; set; }

        /// <summary>
        /// Gets or sets the second call enabled.
        /// </summary>
        /// <value>
        /// The second call enabled.
        /// </value>
        [Display(Name = "Second call enabled")]
        public short? SecondCallEnabled { get; set; }

        /// <summary>
        /// Gets or sets the type of the login device.
        /// </summary>
        /// <value>
        /// The type of the login device.
        /// </value>
        [Required]
        [Display(Name = "Login device type")]
        public byte LoginDeviceType { get; set; }

        /// <summary>
        /// Gets or sets the suppress own number.
        /// </summary>
        /// <value>
        /// The suppress own number.
        /// </value>
        [Display(Name = "Suppress own number")]
        public short? SuppressOwnNumber { get; set; }

        /// <summary>
        /// Gets or sets the recording codec.
        /// </summary>
        /// <value>
        /// The recording codec.
        /// </value>
        [Display(Name = "Recording codec")]
        public byte? RecordingCodec { get; set; }
    }
}
