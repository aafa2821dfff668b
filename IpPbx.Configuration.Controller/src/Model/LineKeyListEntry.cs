/*
 * One line key in a line key list. It holds the outgoing extension, the incoming extensions, a
 * label and per-line flags, plus an optional wrap-up timeout.
 */
using IpPbx.Configuration.Model.Entities;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class LineKeyListEntry
    {
        [Required]
        [Display(Name = "Line key list entry ID")]
        public int LineKeyListEntryID { get; set; }

        [Required]
        [Display(Name = "Line key list ID")]
        public int LineKeyListID { get; set; }

        [Required]
        [Display(Name = "Line key number")]
        public int LineKeyNumber { get; set; }

        /// <summary>
        /// The three strings are required but may be empty: null fails, "" passes, each within its
        /// own cap of 30, 1024 or 256 characters.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(30)]
        [StringLength(30)]
        [Display(Name = "Extension outgoing")]
        public string ExtensionOutgoing { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(1024)]
        [StringLength(1024)]
        [Display(Name = "Extensions incomming")]
        public string ExtensionsIncomming { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Label")]
        public string Label { get; set; }

        /// <summary>
        /// Required on the bool flags never fails, because a bool always has a value.
        /// </summary>
        [Required]
        [Display(Name = "Ext out by admin")]
        public bool ExtOutByAdmin { get; set; }

        [Required]
        [Display(Name = "Hide dial number")]
        public bool HideDialNumber { get; set; }

        [Required]
        [Display(Name = "Enable wrap up time")]
        public bool EnableWrapUpTime { get; set; }

        /// <summary>
        /// Nullable with no Required, so null passes. No attribute here ties it to
        /// EnableWrapUpTime.
        /// </summary>
        [Display(Name = "Wrap up timeout")]
        public int? WrapUpTimeout { get; set; }

        [Required]
        [Display(Name = "Line disabled")]
        public bool LineDisabled { get; set; }

        [Required]
        [Display(Name = "Default line")]
        public bool DefaultLine { get; set; }

        /// <summary>
        /// Points back to the owning list, whose id is also stored in LineKeyListID.
        /// </summary>
        public virtual LineKeyList LineKeyList { get; set; }
    }
}
