/*
 * Data contracts for a user's name key list and its entries; they only carry data. A list holds
 * its entries in NameKeyListEntries, and each entry refers back to its list through NameKeyListID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SWConfigDataSharedLib.Enums;

namespace SWConfigDataLib.Datamanager.ClientUserData
{
    /// <summary>A user's list of name keys (speed dial buttons), as the phone clients exchange it.</summary>
    [DataContract]
    public class NameKeyList
    {
        [DataMember] public int NameKeyListID { get; set; }
        [DataMember] public int UserID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public DateTime Created { get; set; }
        [DataMember] public DateTime Updated { get; set; }
        /// <summary>
        /// Unlike Created and Updated this may be null, so a list can carry no import time.
        /// </summary>
        [DataMember] public DateTime? Imported { get; set; }
        [DataMember] public int MaxNameKeyCount { get; set; }
        /// <summary>
        /// The initializer gives a newly built list an empty collection, but DataContractSerializer
        /// does not run initializers, so a received list that lacks this member has null here.
        /// </summary>
        [DataMember] public List<NameKeyListEntry> NameKeyListEntries { get; set; } = new List<NameKeyListEntry>();
    }

    /// <summary>
    /// One name key: what it dials and shows, its hotkey (null: none), and the contact it stands for (a plug-in
    /// contact or a PBX entity).
    /// </summary>
    [DataContract]
    public class NameKeyListEntry
    {
        [DataMember] public int NameKeyListEntryID { get; set; }
        [DataMember] public int NameKeyListID { get; set; }
        [DataMember] public int NameKeyNumber { get; set; }
        [DataMember] public string DialNumber { get; set; }
        [DataMember] public string Label { get; set; }
        [DataMember] public string UserBitmap { get; set; }
        [DataMember] public bool DeleteForDial { get; set; }
        [DataMember] public bool DialImmediately { get; set; }
        [DataMember] public bool DirectCall { get; set; }
        /// <summary>
        /// The three modifier flags and KeyCode, ScanCode and Command are nullable, so an entry
        /// without a hotkey carries nulls rather than false or zero.
        /// </summary>
        [DataMember] public bool? HotkeyCtrl { get; set; }
        [DataMember] public bool? HotkeyShift { get; set; }
        [DataMember] public bool? HotkeyAlt { get; set; }
        [DataMember] public int? KeyCode { get; set; }
        [DataMember] public int? ScanCode { get; set; }
        [DataMember] public int? Command { get; set; }
        [DataMember] public NamekeyContactDataSource SelectedNumberSource { get; set; }
        [DataMember] public NamekeyContactDataSource SelectedLabelSource { get; set; }
        /// <summary>
        /// The plug-in fields and the IpPbx fields below exist on every entry; nothing in these
        /// classes requires one group to be empty when the other is set.
        /// </summary>
        [DataMember] public string PluginID { get; set; }
        [DataMember] public string PluginContactID { get; set; }
        [DataMember] public string PluginSelectedNumberID { get; set; }
        /// <summary>
        /// The PBX entity, site and selected number IDs are nullable, while the two type fields are
        /// plain enums that always carry a value.
        /// </summary>
        [DataMember] public int? IpPbxEntityID { get; set; }
        [DataMember] public QualilifiedEntityType IpPbxEntityType { get; set; }
        [DataMember] public int? IpPbxSiteID { get; set; }
        [DataMember] public int? IpPbxSelectedNumberID { get; set; }
        [DataMember] public QualilifiedEntityNumberType IpPbxSelectedNumberType { get; set; }
    }
}
