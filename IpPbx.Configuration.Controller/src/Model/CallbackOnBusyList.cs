/*
 * Models a per-user callback-on-busy list with a name, a display name, created and updated times,
 * an optional import time, a MaxCount, and the items it holds. The constructor starts
 * CallbackOnBusyItems empty, so a new list can take items at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using IpPbx.Web.Model.DataAnotations;

namespace IpPbx.Configuration.Controller.Model
{
  public class CallbackOnBusyList
  {
    public CallbackOnBusyList()
    {
      CallbackOnBusyItems = new List<CallbackOnBusyItem>();
    }
    [Required, Display(Name = "Callback on busy list ID")]
    public int CallbackOnBusyListId { get; set; }
    [Required, Display(Name = "User ID")]
    public int UserId { get; set; }
    [Required(AllowEmptyStrings = true), MaxLength(50), StringLength(50), Display(Name = "Name")]
    public string Name { get; set; }
    [MaxLength(100), StringLength(100), Display(Name = "Display name")]
    public string DisplayName { get; set; }
    [Required, DataType(DataType.DateTime), Display(Name = "Created"), DateTimeKind(DateTimeKind.Utc)]
    public System.DateTime Created { get; set; }
    [Required, DataType(DataType.DateTime), Display(Name = "Updated"), DateTimeKind(DateTimeKind.Utc)]
    public System.DateTime Updated { get; set; }
    /// <summary>
    /// Nullable, unlike Created and Updated, so a list may have no import time.
    /// </summary>
    [DataType(DataType.DateTime), Display(Name = "Imported"), DateTimeKind(DateTimeKind.Utc)]
    public DateTime? Imported { get; set; }
    /// <summary>
    /// No Range attribute is set, so any int, including zero or a negative value, passes
    /// validation.
    /// </summary>
    [Required, Display(Name = "Max count")]
    public int MaxCount { get; set; }

    public virtual ICollection<CallbackOnBusyItem> CallbackOnBusyItems { get; set; }
  }
}
