/*
 * Describes one stored file without its content: its ID, name, last modification time, compression
 * flag, size, where its data is kept and the ID of its data record, plus a category string.
 */
using System;
using System.ComponentModel.DataAnnotations;
using SWConfigDataSharedLib.Common;

namespace IpPbx.Configuration.Controller.Model
{

    public class FileDataInfo
    {
        [Required]
        [Display(Name = "File ID")]
        public Guid FileId { get; set; }

        /// <summary>
        /// Name and Category must be non-null to validate; empty strings pass, and their lengths
        /// are capped at 256 and 50 characters.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Name")]
        public string Name { get; set; }

        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Last modification")]
        public DateTime LastModification { get; set; }

        [Required]
        [Display(Name = "Compressed")]
        public bool Compressed { get; set; }

        [Required]
        [Display(Name = "File size")]
        public int FileSize { get; set; }

        [Required]
        [Display(Name = "File data location")]
        public FileDataLocation FileDataLocation { get; set; }

        [Required]
        [Display(Name = "File data ID")]
        public Guid FileDataId { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Category")]
        public string Category { get; set; }
    }
}
