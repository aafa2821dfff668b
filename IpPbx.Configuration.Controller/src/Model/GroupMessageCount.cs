/*
 * Gives a user's total and new group voice message counts for one group.
 */
namespace IpPbx.Configuration.Controller.Model
{
	using System;
    using System.ComponentModel.DataAnnotations;
    
    public class GroupMessageCount
    {
        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }

        [Required]
        [Display(Name = "Group ID")]
        public int GroupId { get; set; }

        /// <summary>
        /// Both counts are nullable, so a missing count stays distinct from zero.
        /// </summary>
        [Display(Name = "Num group voice messages")]
        public Nullable<int> NumGroupVoiceMessages { get; set; }

        [Display(Name = "Num new group voice messages")]
        public Nullable<int> NumNewGroupVoiceMessages { get; set; }
    }
}
