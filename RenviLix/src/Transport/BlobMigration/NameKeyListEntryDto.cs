using System.Runtime.Serialization;
using SWConfigDataSharedLib.Enums;

namespace RenviLix.Transport.BlobMigration
{
    /// <summary>
    /// The contract name and namespace are what peers match on the wire. They must stay as they
    /// are, even though they differ from the class name and the C# namespace; changing either makes
    /// existing senders and receivers stop recognizing the type. Only members marked DataMember
    /// travel, each under its property name, so renaming a property also changes the contract.
    /// </summary>
    [DataContract(Name = "NameKeyListEntry", Namespace = "http://schemas.datacontract.org/2004/07/SWConfigDataLib.Datamanager.ClientUserData")]
    public class NameKeyListEntryDto
    {
        /// <summary>
        /// The namekey position in the namekey array.
        /// </summary>
        [DataMember]
        public int NameKeyNumber { get; set; }

        /// <summary>
        /// Number to call. Only use if IpPbxSelectedContactNumberID is null (IPBXPreprocessors currently do not work correctly iwth a hybrid).
        /// </summary>
        [DataMember]
        public string DialNumber { get; set; }

        /// <summary>
        /// Label or name. Only use if IpPbxEntityID iss null (IPBXPreprocessors currently do not work correctly iwth a hybrid)
        /// </summary>
        [DataMember]
        public string Label { get; set; }

        /// <summary>
        /// Base64-encoded bitmap for the userbutton color
        /// </summary>
        [DataMember]
        public string UserBitmap { get; set; }

        /// <summary>
        /// Will be inactive if true
        /// </summary>
        [DataMember]
        public bool DeleteForDial { get; set; }

        [DataMember]
        public bool DialImmediately { get; set; }

        [DataMember]
        public bool DirectCall { get; set; }

        /// <summary>
        /// null = hotkey not set
        /// </summary>
        [DataMember]
        public bool? HotkeyCtrl { get; set; }

        /// <summary>
        /// null = hotkey not set
        /// </summary>
        [DataMember]
        public bool? HotkeyShift { get; set; }

        /// <summary>
        /// null = hotkey not set
        /// </summary>
        [DataMember]
        public bool? HotkeyAlt { get; set; }

        /// <summary>
        /// null = hotkey not set
        /// </summary>
        [DataMember]
        public int? KeyCode { get; set; }

        /// <summary>
        /// null = hotkey not set
        /// </summary>
        [DataMember]
        public int? ScanCode { get; set; }

        /// <summary>
        /// null = hotkey not set
        /// </summary>
        [DataMember]
        public int? Command { get; set; }

        // SmartLink data

        /// <summary>
        /// Which data source is used to read the number?
        /// </summary>
        [DataMember]
        public NamekeyContactDataSource SelectedNumberSource { get; set; }

        /// <summary>
        /// Which data source is used to read the label?
        /// </summary>
        [DataMember]
        public NamekeyContactDataSource SelectedLabelSource { get; set; }

        [DataMember]
        public string PluginID { get; set; }

        [DataMember]
        public string PluginContactID { get; set; }

        [DataMember]
        public string PluginSelectedNumberID { get; set; }

        // IpPbx data

        /// <summary>
        /// If null, this is not an IpPbx namekey. For IpPbx namekeys, this is the QualifiedEntityId of the person, not the n-th number
        /// </summary>
        [DataMember]
        public int? IpPbxEntityID { get; set; }

        /// <summary>
        /// Enum values are written by member name. Renaming or removing a member of this enum
        /// breaks exchange with peers that still use the old name.
        /// </summary>
        [DataMember]
        public QualilifiedEntityType IpPbxEntityType { get; set; }

        /// <summary>
        /// Not null for global contacts
        /// </summary>
        [DataMember]
        public int? IpPbxSiteID { get; set; }

        /// <summary>
        /// If the contact shows an IpPbx contact number, then the number = IpPbxContactNumberID
        /// </summary>
        [DataMember]
        public int? IpPbxSelectedNumberID { get; set; }

        /// <summary>
        /// Which kind of number is IpPbxSelectedNumberID? Currently obsolete and not needed.
        /// </summary>
        [DataMember]
        public QualilifiedEntityNumberType IpPbxSelectedNumberType { get; set; }

    }
}
