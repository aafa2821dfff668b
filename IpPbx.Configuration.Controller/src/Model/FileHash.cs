/*
 * Pairs a file ID with a hash string of at most 80 characters; the hash may be empty but not null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class FileHash
    {
        [Required]
        [Display(Name = "File ID")]
        public Guid FileId { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(80)]
        [StringLength(80)]
        [Display(Name = "Hash")]
        public string Hash { get; set; }
    }
}
