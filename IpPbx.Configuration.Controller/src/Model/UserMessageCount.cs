using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Class contains number of messages for a user. The message counts are valid at the time when
    /// the user logged in. The user shall be logged out when the message counts are changed to update
    /// this information
    /// </summary>
	public class UserMessageCount
	{
        /// <summary>
        /// Gets or sets user id
        /// </summary>
        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }
        
        /// <summary>
        /// Gets or sets num new voicemails
        /// </summary>
        [Required]
        [Display(Name = "Num new voicemails")] 
        public int NumNewVoicemails { get; set; }
        
        /// <summary>
        /// Gets or sets num new voicemessages
        /// </summary>
        [Display(Name = "Num new voicemessages")] 
        public int? NumNewVoiceMessages { get; set; }
        
        /// <summary>
        /// Gets or sets num voicemessages
        /// </summary>
        [Display(Name = "Num voicemessages")] 
        public int? NumVoiceMessages { get; set; }
        
        /// <summary>
        /// Gets or sets num new calls incoming
        /// </summary>
        [Display(Name = "Num new calls incoming")] 
        public int? NumNewCallsIncoming { get; set; }
        
        /// <summary>
        /// Gets or sets num calls incoming
        /// </summary>
        [Display(Name = "Num calls incoming")] 
        public int? NumCallsIncoming { get; set; }
        
        /// <summary>
        /// Gets or sets num calls outgoing
        /// </summary>
        [Display(Name = "Num calls outgoing")] 
        public int? NumCallsOutgoing { get; set; }
	}
}
