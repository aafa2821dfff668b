/*
 * Holds one emergency number with its country code as a pair of validated strings, where null
 * fails validation but an empty string passes.
 */
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class EmergencyNumber
    {
        [Required(AllowEmptyStrings = true)]
        [MaxLength(10)]
        [StringLength(10)]
        [Display(Name = "Country code")]
        public string CountryCode { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(30)]
        [StringLength(30)]
        [Display(Name = "Number")]
        public string Number { get; set; }
    }
}
