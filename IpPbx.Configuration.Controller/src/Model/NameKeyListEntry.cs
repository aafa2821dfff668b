using System.ComponentModel.DataAnnotations;
using SWConfigDataSharedLib.Enums;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Represents the name key entries. Only one type of entry, i.e. additional fields should be nullable, the same also applies for plugin and ipPbx properties.
    /// </summary>
    public class NameKeyListEntry
    {
        /// <summary>
        /// Gets or sets the name key list entry ID.
        /// </summary>
        /// <value>
        /// The name key list entry ID.
        /// </value>
        [Required]
        [Display(Name = "Name key list entry ID")]
        public int NameKeyListEntryId { get; set; }

        /// <summary>
        /// Gets or sets the name key list ID.
        /// </summary>
        /// <value>
        /// The name key list ID.
        /// </value>
        [Required]
        [Display(Name = "Name key list ID")]
        public int NameKeyListId { get; set; }

        /// <summary>
        /// Gets or sets the name key number.
        /// </summary>
        /// <value>
        /// The name key number.
        /// </value>
        [Required]
        [Display(Name = "Name key number")]
        public int NameKeyNumber { get; set; }

        /// <summary>
        /// Gets or sets the dial number.
        /// </summary>
        /// <value>
        /// The dial number.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Dial number")]
        public string DialNumber { get; set; }

        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        /// <value>
        /// The label.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Label")]
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets the user bitmap.
        /// </summary>
        /// <value>
        /// The user bitmap.
        /// </value>
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "User bitmap")]
        public string UserBitmap { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [delete for dial].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [delete for dial]; otherwise, <c>false</c>.
        /// </value>
        [Required]
        [Display(Name = "Delete for dial")]
        public bool DeleteForDial { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [dial immediately].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [dial immediately]; otherwise, <c>false</c>.
        /// </value>
        [Required]
        [Display(Name = "Dial immediately")]
        public bool DialImmediately { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [direct call].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [direct call]; otherwise, <c>false</c>.
        /// </value>
        [Required]
        [Display(Name = "Direct call")]
        public bool DirectCall { get; set; }

        /// <summary>
        /// Gets or sets the hotkey control.
        /// </summary>
        /// <value>
        /// The hotkey control.
        /// </value>
        [Display(Name = "Hotkey ctrl")]
        public bool? HotkeyCtrl { get; set; }

        /// <summary>
        /// Gets or sets the hotkey shift.
        /// </summary>
        /// <value>
        /// The hotkey shift.
        /// </value>
        [Display(Name = "Hotkey shift")]
        public bool? HotkeyShift { get; set; }

        /// <summary>
        /// Gets or sets the hotkey alt.
        /// </summary>
        /// <value>
        /// The hotkey alt.
        /// </value>
        [Display(Name = "Hotkey alt")]
        public bool? HotkeyAlt { get; set; }

        /// <summary>
        /// Gets or sets the key code.
        /// </summary>
        /// <value>
        /// The key code.
        /// </value>
        [Display(Name = "Key code")]
        public int? KeyCode { get; set; }

        /// <summary>
        /// Gets or sets the scan code.
        /// </summary>
        /// <value>
        /// The scan code.
        /// </value>
        [Display(Name = "Scan code")]
        public int? ScanCode { get; set; }

        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        /// <value>
        /// The command.
        /// </value>
        [Display(Name = "Command")]
        public int? Command { get; set; }

        /// <summary>
        /// Gets or sets the selected number source.
        /// </summary>
        /// <value>
        /// The selected number source.
        /// </value>
        [Display(Name = "Selected number source")]
        public NamekeyContactDataSource? SelectedNumberSource { get; set; }

        /// <summary>
        /// Gets or sets the selected label source.
        /// </summary>
        /// <value>
        /// The selected label source.
        /// </value>
        [Display(Name = "Selected label source")]
        public NamekeyContactDataSource? SelectedLabelSource { get; set; }

        /// <summary>
        /// Gets or sets the plugin ID.
        /// </summary>
        /// <value>
        /// The plugin ID.
        /// </value>
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Plugin ID")]
        public string PluginId { get; set; }

        /// <summary>
        /// Gets or sets the plugin contact ID.
        /// </summary>
        /// <value>
        /// The plugin contact ID.
        /// </value>
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Plugin contact ID")]
        public string PluginContactId { get; set; }

        /// <summary>
        /// Gets or sets the plugin selected number ID.
        /// </summary>
        /// <value>
        /// The plugin selected number ID.
        /// </value>
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Plugin selected number ID")]
        public string PluginSelectedNumberId { get; set; }

        /// <summary>
        /// Gets or sets the ip pbx entity ID.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        [Display(Name = "Ip pbx entity ID")]
        public int? IpPbxEntityId { get; set; }

        /// <summary>
        /// Gets or sets the type of the ip pbx entity.
        /// </summary>
        /// <value>
        /// The type of the ip pbx entity.
        /// </value>
        [Display(Name = "Ip pbx entity type")]
        public QualilifiedEntityType? IpPbxEntityType { get; set; }

        /// <summary>
        /// Gets or sets the ip pbx site ID.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        [Display(Name = "Ip pbx site ID")]
        public int? IpPbxSiteId { get; set; }

        /// <summary>
        /// Gets or sets the ip pbx selected number ID.
        /// </summary>
        /// <value>
        /// The ip pbx selected number ID.
        /// </value>
        [Display(Name = "Ip pbx selected number ID")]
        public int? IpPbxSelectedNumberId { get; set; }

        /// <summary>
        /// Gets or sets the type of the ip pbx selected number.
        /// </summary>
        /// <value>
        /// The type of the ip pbx selected number.
        /// </value>
        [Display(Name = "Ip pbx selected number type")]
        public QualilifiedEntityNumberType? IpPbxSelectedNumberType { get; set; }

        /// <summary>
        /// Gets or sets the name key list.
        /// </summary>
        /// <value>
        /// The name key list.
        /// </value>
        public virtual NameKeyList NameKeyList { get; set; }
    }
}
