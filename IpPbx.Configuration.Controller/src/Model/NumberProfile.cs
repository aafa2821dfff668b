/*
 * Describes one number profile with its numeric key, a string profile ID and a name of up to 30
 * characters each, the ID of a file, a node string, and where the profile came from.
 */
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class NumberProfile
    {
        [Required]
        [Display(Name = "Number profile ID")]
        public int NumberProfileId { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(30)]
        [StringLength(30)]
        [Display(Name = "Profile ID")]
        public string ProfileId { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(30)]
        [StringLength(30)]
        [Display(Name = "Profile name")]
        public string ProfileName { get; set; }

        [Required]
        [Display(Name = "File ID")]
        public int FileId { get; set; }

        /// <summary>
        /// A MaxLength and StringLength of int.MaxValue put no practical cap on Node; only null
        /// fails.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(int.MaxValue)]
        [StringLength(int.MaxValue)]
        [Display(Name = "Node")]
        public string Node { get; set; }

        [Required]
        [Display(Name = "Origin")]
        public ProfileOrigin Origin { get; set; }

        /// <summary>
        /// Nullable, so a profile may carry no origin date; when set, it keeps its time zone
        /// offset.
        /// </summary>
        [DataType(DataType.DateTime)]
        [Display(Name = "Origin date")]
        public System.DateTimeOffset? OriginDate { get; set; }
    }
}
