/*
 * Maps one key combination in a hot key list to a command. It holds the modifier flags, the key
 * and scan codes, and the id and navigation property of the owning list.
 */
using IpPbx.Web.Model.DataAnotations;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class HotKeyListEntry
    {
        /// <summary>
        /// Every property here is a non-nullable value type, so none of the Required attributes can
        /// fail; false and 0 pass.
        /// </summary>
        [Required]
        [Display(Name = "Hot key list entry ID")]
        public int HotKeyListEntryId { get; set; }

        [Required]
        [Display(Name = "Hot key list ID")]
        public int HotKeyListId { get; set; }

        [Required]
        [Display(Name = "Hot key number")]
        public int HotKeyNumber { get; set; }

        [Required]
        [Display(Name = "Hotkey ctrl")]
        public bool HotkeyCtrl { get; set; }

        [Required]
        [Display(Name = "Hotkey shift")]
        public bool HotkeyShift { get; set; }

        [Required]
        [Display(Name = "Hotkey alt")]
        public bool HotkeyAlt { get; set; }

        [Required]
        [Display(Name = "Key code")]
        public int KeyCode { get; set; }

        [Required]
        [Display(Name = "Scan code")]
        public int ScanCode { get; set; }

        [Required]
        [Display(Name = "Command")]
        public int Command { get; set; }

        /// <summary>
        /// Points back to the owning HotKeyList, whose id is also held in HotKeyListId.
        /// </summary>
        public virtual HotKeyList HotKeyList { get; set; }
    }
}
