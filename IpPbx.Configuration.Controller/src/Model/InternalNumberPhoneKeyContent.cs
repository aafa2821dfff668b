/*
 * Assigns an internal number of up to 30 characters to one phone key of a user. Under validation
 * the number may be empty but not null.
 */
namespace IpPbx.Configuration.Controller.Model
{
    using System.ComponentModel.DataAnnotations;
    
    public class InternalNumberPhoneKeyContent
    {
        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }

        [Required]
        public int PhoneKeyId { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(30)]
        [StringLength(30)]
        [Display(Name = "Internal number")]
        public string InternalNumber { get; set; }
    }
}
