/*
 * Defines provisioning records. ProvisioningTask holds a task's type, state, optional result,
 * request and response documents, and created, sent and finished times. It links to ports and
 * public numbers through the PortProvisioning and PublicNumberProvisioning join rows, each holding
 * a target ID and ProvisioningTasksId. PortParameter stores a named, typed value for a port.
 */
using System;
using System.ComponentModel.DataAnnotations;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Model
{
  /// <summary>
  /// Repeats TaskType, TaskState, TaskResult, FinishedAt, Item and UserPrincipalName from
  /// ProvisioningTask, but has no documents, no CreatedAt or SentAt, and no navigation collections.
  /// </summary>
  public class AbandonedPublicNumberProvisioningTask
  {
    [Required, Display(Name = "Id")]
    public int Id { get; set; }
    [DataType(DataType.DateTime), Display(Name = "Finished at")]
    public DateTimeOffset? FinishedAt { get; set; }
    [Display(Name = "Task result")]
    public ProvTaskResult? TaskResult { get; set; }
    [Required, Display(Name = "Task type")]
    public ProvTaskType TaskType { get; set; }
    [Required, Display(Name = "Task state")]
    public ProvTaskState TaskState { get; set; }
    [MaxLength(150), StringLength(150), Display(Name = "User principal name")]
    public string UserPrincipalName { get; set; }
    [MaxLength(250), StringLength(250), Display(Name = "Item")]
    public string Item { get; set; }
  }

  /// <summary>
  /// Join row between a port and a ProvisioningTask; PortId and ProvisioningTasksId hold the two
  /// ends, and ProvisioningTask is the object for the second.
  /// </summary>
  public class PortProvisioning
  {
    [Required, Display(Name = "Port ID")]
    public int PortId { get; set; }
    [Required, Display(Name = "Provisioning tasks ID")]
    public int ProvisioningTasksId { get; set; }

    public virtual ProvisioningTask ProvisioningTask { get; set; }
  }

  /// <summary>
  /// Each value kind has its own nullable slot next to the short ValueType code, so a parameter can
  /// carry a string, long text, int, decimal, Guid, binary or bit value.
  /// </summary>
  public class PortParameter
  {
    [Required, Display(Name = "Entry ID")]
    public int EntryId { get; set; }
    [Required, Display(Name = "Port ID")]
    public int PortId { get; set; }
    [Required(AllowEmptyStrings = true), MaxLength(40), StringLength(40), Display(Name = "Name")]
    public string Name { get; set; }
    [Required, Display(Name = "Value type")]
    public short ValueType { get; set; }
    [MaxLength(256), StringLength(256), Display(Name = "Value string")]
    public string ValueString { get; set; }
    /// <summary>
    /// 2147483647 is int.MaxValue, so both length checks accept any string .NET can hold.
    /// </summary>
    [MaxLength(2147483647), StringLength(2147483647), Display(Name = "Value text")]
    public string ValueText { get; set; }
    [Display(Name = "Value int")]
    public int? ValueInt { get; set; }
    [Display(Name = "Value decimal")]
    public decimal? ValueDecimal { get; set; }
    [Display(Name = "Value guid")]
    public System.Guid? ValueGuid { get; set; }
    /// <summary>
    /// Only MaxLength is set because StringLength applies to strings, not byte arrays; a 129-byte
    /// value fails validation.
    /// </summary>
    [MaxLength(128), Display(Name = "Value binary")]
    public byte[] ValueBinary { get; set; }
    [Display(Name = "Value bit")]
    public bool? ValueBit { get; set; }

    public virtual Port Port { get; set; }
  }

  public class ProvisioningTask
  {
    [Required, Display(Name = "Id")]
    public int Id { get; set; }
    [Required, Display(Name = "Task type")]
    public ProvTaskType TaskType { get; set; }
    [Required, Display(Name = "Task state")]
    public ProvTaskState TaskState { get; set; }
    [Display(Name = "Task result")]
    public ProvTaskResult? TaskResult { get; set; }
    [MaxLength(250), StringLength(250), Display(Name = "Item")]
    public string Item { get; set; }
    [Display(Name = "Request document")]
    public string RequestDocument { get; set; }
    [Display(Name = "Respons docment")]
    public string ResponseDocment { get; set; }
    [Display(Name = "Back end task ID")]
    public int? BackEndTaskId { get; set; }
    /// <summary>
    /// DateTimeOffset keeps the offset with the instant; CreatedAt is non-nullable, while SentAt
    /// and FinishedAt may stay null.
    /// </summary>
    [Required, DataType(DataType.DateTime), Display(Name = "Created at")]
    public DateTimeOffset CreatedAt { get; set; }
    [DataType(DataType.DateTime), Display(Name = "Sent at")]
    public DateTimeOffset? SentAt { get; set; }
    [DataType(DataType.DateTime), Display(Name = "Finished at")]
    public DateTimeOffset? FinishedAt { get; set; }
    [MaxLength(250), StringLength(250), Display(Name = "Description")]
    public string Description { get; set; }
    [MaxLength(250), StringLength(250), Display(Name = "Display result")]
    public string DisplayResult { get; set; }
    [Display(Name = "History")]
    public string History { get; set; }
    [MaxLength(150), StringLength(150), Display(Name = "User principal name")]
    public string UserPrincipalName { get; set; }

    /// <summary>
    /// Both navigation collections start empty, so a new task can take port and public number links
    /// without null checks.
    /// </summary>
    public ProvisioningTask()
    {
      PortProvisionings = new System.Collections.Generic.List<PortProvisioning>();
      PublicNumberProvisionings = new System.Collections.Generic.List<PublicNumberProvisioning>();
    }

    public virtual System.Collections.Generic.ICollection<PortProvisioning> PortProvisionings { get; set; }
    public virtual System.Collections.Generic.ICollection<PublicNumberProvisioning> PublicNumberProvisionings { get; set; }
  }
}
