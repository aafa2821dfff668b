/*
 * Ties a conference room, identified by a Guid, to a user and an optional dial number of up to 30
 * characters.
 */
namespace IpPbx.Configuration.Controller.Model
{
	using System;
    using System.ComponentModel.DataAnnotations;
    
    public class ConferenceRoom
    {
        /// <summary>
        /// Required cannot fail on a non-nullable Guid, so Guid.Empty still passes validation.
        /// </summary>
        [Required]
        [Display(Name = "Id")]
        public Guid Id { get; set; }

        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }

        [MaxLength(30)]
        [StringLength(30)]
        [Display(Name = "Number")]
        public string Number { get; set; }
    }
}
