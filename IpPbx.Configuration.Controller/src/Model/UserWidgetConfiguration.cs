/*
 * Defines small records: a user's widget configuration as a JSON string, a group's internal and
 * public contact numbers with a Hide flag, firmware entries by phone ID and file type, and mail
 * settings with SMTP user and password strings.
 */
using System.ComponentModel.DataAnnotations;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Model
{
  public class UserWidgetConfiguration
  {
    [Required, Display(Name = "User ID")]
    public int UserId { get; set; }
    /// <summary>
    /// Empty JSON text passes and null fails; no length limit is set, so validation does not bound
    /// the size.
    /// </summary>
    [Required(AllowEmptyStrings = true), Display(Name = "Config json")]
    public string ConfigJson { get; set; }
  }

  public class GroupInternalContactNumber
  {
    [Required, Display(Name = "Group ID")]
    public int GroupId { get; set; }
    [Required, Display(Name = "Internal number ID")]
    public int InternalNumberId { get; set; }
    [Required(AllowEmptyStrings = true), MaxLength(80), StringLength(80), Display(Name = "Name")]
    public string Name { get; set; }
    /// <summary>
    /// Internal numbers allow 30 characters and public ones 256; a 31-character internal number
    /// fails both length checks.
    /// </summary>
    [Required(AllowEmptyStrings = true), MaxLength(30), StringLength(30), Display(Name = "Number")]
    public string Number { get; set; }
    [Required, Display(Name = "Hide")]
    public bool Hide { get; set; }
  }

  public class GroupPublicContactNumber
  {
    [Required, Display(Name = "Group ID")]
    public int GroupId { get; set; }
    [Required, Display(Name = "Public number ID")]
    public int PublicNumberId { get; set; }
    [Required(AllowEmptyStrings = true), MaxLength(80), StringLength(80), Display(Name = "Name")]
    public string Name { get; set; }
    [Required(AllowEmptyStrings = true), MaxLength(256), StringLength(256), Display(Name = "Number")]
    public string Number { get; set; }
    [Required, Display(Name = "Hide")]
    public bool Hide { get; set; }
  }

  public class Firmware
  {
    public int EntryID { get; set; }
    public string PhoneID { get; set; }
    public FirmwareFileType FileType { get; set; }
    public string Version { get; set; }
    public string Url { get; set; }
    public bool Enabled { get; set; }
    public System.Guid FileID { get; set; }
    public bool SupportsLogoOnDevice { get; set; }
  }

  public class MailSettings
  {
    /// <summary>
    /// Only StringLength checks the length here, with no MaxLength; an empty value passes and null
    /// fails.
    /// </summary>
    [StringLength(128), Required(AllowEmptyStrings = true)]
    public string SmtpServer { get; set; }
    /// <summary>
    /// The ushort type already caps the value at 65535, so the range only rejects 0.
    /// </summary>
    [Range(1, 65535, ErrorMessage = "Allowed Port Range for SMTP: 1 - 65535")]
    public ushort SmtpPort { get; set; }
    public bool UseSsl { get; set; }
    public bool UseSmtpAuthentication { get; set; }
    public string SmtpUser { get; set; }
    public string SmtpPassword { get; set; }
    public string SenderAddress { get; set; }
    public MailMode MailMode { get; set; }
  }
}
