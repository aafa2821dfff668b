/*
 * Holds the stored mail server settings, which reference Credentials through SmtpCredentialsId,
 * and the join row that links a public number to a ProvisioningTask.
 */
using System.ComponentModel.DataAnnotations;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Model
{
  public class MailServer
  {
    [Required, Display(Name = "Entry ID")]
    public int EntryId { get; set; }
    [MaxLength(128), StringLength(128), Display(Name = "Smtp server")]
    public string SmtpServer { get; set; }
    /// <summary>
    /// Nullable; SmtpCredentials holds the Credentials object, unlike MailSettings, which holds the
    /// user and password as strings.
    /// </summary>
    [Display(Name = "Smtp credentials ID")]
    public int? SmtpCredentialsId { get; set; }
    [Required, Display(Name = "Use smtp authentication")]
    public bool UseSmtpAuthentication { get; set; }
    [MaxLength(128), StringLength(128), Display(Name = "Voice mail sender address")]
    public string VoiceMailSenderAddress { get; set; }
    /// <summary>
    /// Range rejects 0 and 65536 while 25 passes; Required adds nothing on an int.
    /// </summary>
    [Required, Range(1, 65535, ErrorMessage = "Allowed Port Range for SMTP: 1 - 65535"), Display(Name = "Smtp port")]
    public int SmtpPort { get; set; }
    [Required, Display(Name = "Smtp with tls")]
    public bool SmtpWithTls { get; set; }
    [Required, Display(Name = "Mail mode")]
    public MailMode MailMode { get; set; }

    public Credentials SmtpCredentials { get; set; }
  }

  public class PublicNumberProvisioning
  {
    [Required, Display(Name = "Public number ID")]
    public int PublicNumberId { get; set; }
    [Required, Display(Name = "Provisioning tasks ID")]
    public int ProvisioningTasksId { get; set; }

    public virtual ProvisioningTask ProvisioningTask { get; set; }
  }
}
