/*
 * Carries the stored content of one file data record, keyed by a GUID, with a validity flag, the
 * time of the last upload and the raw bytes.
 */
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.Web.Model.DataAnotations;
using System;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class FileDataEntry
    {
        [Required]
        [Display(Name = "File data ID")]
        public Guid FileDataId { get; set; }

        [Required]
        [Display(Name = "Valid")]
        public bool Valid { get; set; }

        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Last upload time")]
        [DateTimeKind(DateTimeKind.Local)]
        public DateTime LastUploadTime { get; set; }

        /// <summary>
        /// Optional; no attribute rejects null here.
        /// </summary>
        [Display(Name = "File data")]
        public byte[] FileData { get; set; }
    }
}
