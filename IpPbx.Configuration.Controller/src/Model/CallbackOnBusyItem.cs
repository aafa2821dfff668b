/*
 * Stores one entry of a callback-on-busy list: the list it belongs to, its number within that
 * list, a UTC-tagged time, the peer's number with an optional PBX user name and user ID, the own
 * extension and line, and a Singaled flag. Every int and bool marked Required passes regardless of
 * value, since none can be null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using IpPbx.Web.Model.DataAnotations;

namespace IpPbx.Configuration.Controller.Model
{
  public class CallbackOnBusyItem
  {
    [Required, Display(Name = "Callback on busy item ID")]
    public int CallbackOnBusyItemId { get; set; }
    [Required, Display(Name = "Callback on busy list ID")]
    public int CallbackOnBusyListId { get; set; }
    [Required, Display(Name = "Callback on busy item number")]
    public int CallbackOnBusyItemNumber { get; set; }
    [Required, Display(Name = "Item ID")]
    public int ItemId { get; set; }
    [Required, DataType(DataType.DateTime), Display(Name = "Time"), DateTimeKind(DateTimeKind.Utc)]
    public System.DateTime Time { get; set; }
    /// <summary>
    /// AllowEmptyStrings lets an empty PeersNumber pass while null fails; a 257-character value
    /// fails both length checks.
    /// </summary>
    [Required(AllowEmptyStrings = true), MaxLength(256), StringLength(256), Display(Name = "Peers number")]
    public string PeersNumber { get; set; }
    [MaxLength(256), StringLength(256), Display(Name = "Peers pbx user name")]
    public string PeersPbxUserName { get; set; }
    /// <summary>
    /// Nullable, so an item can exist without a peer user ID.
    /// </summary>
    [Display(Name = "Peer user ID")]
    public int? PeerUserId { get; set; }
    [MaxLength(256), StringLength(256), Display(Name = "Own extension")]
    public string OwnExtension { get; set; }
    [Required, Display(Name = "Singaled")]
    public bool Singaled { get; set; }
    [Required, Display(Name = "Own line")]
    public int OwnLine { get; set; }

    public virtual CallbackOnBusyList CallbackOnBusyList { get; set; }
  }
}
