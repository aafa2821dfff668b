namespace IpPbx.Configuration.Controller.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Defines the abandoned trunking file.
    /// </summary>
    public class AbandonedTrunkRecording
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AbandonedTrunkRecording" /> class.
        /// </summary>
        public AbandonedTrunkRecording()
        {
        }

        /// <summary>
        /// Gets or sets the File ID.
        /// </summary>
        [Required]
        [Display(Name = "File ID")]
        public Guid FileId { get; set; }

        /// <summary>
        /// Gets or sets the Name.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets when the file was last modified.
        /// </summary>
        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Last modification")]
        public DateTime LastModification { get; set; }
    }
}
