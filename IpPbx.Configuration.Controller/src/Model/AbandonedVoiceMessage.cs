/*
 * Describes a stored voice message by file ID, name and last modification time. Its validation
 * attributes let Name be empty but not null, and cap it at 256 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
  public class AbandonedVoiceMessage
  {
    [Required, Display(Name = "File ID")]
    public System.Guid FileId { get; set; }
    [Required(AllowEmptyStrings = true), MaxLength(256), StringLength(256), Display(Name = "Name")]
    public string Name { get; set; }
    [Required, DataType(DataType.DateTime), Display(Name = "Last modification")]
    public System.DateTime LastModification { get; set; }
  }
}
