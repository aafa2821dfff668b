/*
 * Reports one file whose data is stored at a different location than expected, giving the file ID
 * together with both the expected and the actual FileDataLocation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using SWConfigDataSharedLib.Common;

namespace IpPbx.Configuration.Controller.Model
{
    public class FilesWithWrongLocation
    {
        [Required]
        [Display(Name = "File ID")]
        public Guid FileId { get; set; }

        [Required]
        [Display(Name = "Expected")]
        public FileDataLocation Expected { get; set; }

        [Required]
        [Display(Name = "Actual")]
        public FileDataLocation Actual { get; set; }
    }
}
