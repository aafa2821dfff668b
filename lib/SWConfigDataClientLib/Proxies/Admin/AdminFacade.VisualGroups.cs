/*
 * Extends the admin facade with licence summaries, feature checks and the user, group, admin
 * profile and signal relation views, and defines the data contracts their answers use. Each proxy
 * method calls the channel and wraps the raw array in a typed List subclass, so a null array or a
 * null wrapper object becomes an empty list. Where a DataMember gives a Name, only that Name is on
 * the wire, so the C# member can be renamed; elsewhere the member name itself is the wire name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SWConfigDataClientLib.Proxies.Admin
{
    /// <summary>The admin facade's licence, feature, view and signal relation operations.</summary>
    public partial interface IAdminFacade
    {
        [OperationContract]
        int GetTotalLicenseSummary14(out SCl14TotalLicenseSummary TotalLicenseSummary);

        [OperationContract]
        int GetAllLicenseInfos(out SCl4LicenseInfo[] LicenseInfos);

        [OperationContract]
        string FillFeatureList(int UserID, ref TFeature[] Features);

        [OperationContract]
        TUserAdminView1Enum GetUserAdminView1(int UserID, int GroupID, bool ShowUserFileSize, out UserDeviceSmall[] aSmallUserDevices);

        [OperationContract]
        TGroupAdminView1Enum GetGroupAdminView1(int GroupID);

        [OperationContract]
        TAdminProfileEnum GetAdminProfilesView();

        [OperationContract]
        TSignalRelationEnum GetAllSignalRelations();

        [OperationContract]
        SignalRelationEntry AddSignalRelation(SignalRelationEntry newEntry);
    }

    public partial class AdminFacade
    {
        /// <summary>
        /// Reverses the channel's shape: the channel returns a status code and puts out the
        /// summary, while this method returns the summary and puts out the code; the summary can be
        /// null if the server sends none.
        /// </summary>
        public SCl14TotalLicenseSummary GetTotalLicenseSummary14(out int result)
        {
            result = Channel.GetTotalLicenseSummary14(out SCl14TotalLicenseSummary summary);
            return summary;
        }

        /// <summary>
        /// Same reversal; a null array becomes an empty list, because List's constructor throws on
        /// a null sequence.
        /// </summary>
        public SCl4LicenseInfoList GetLicenseInfoList(out int result)
        {
            result = Channel.GetAllLicenseInfos(out SCl4LicenseInfo[] infos);
            return new SCl4LicenseInfoList(infos ?? new SCl4LicenseInfo[0]);
        }

        /// <summary>Sets Enabled and Licensed of each feature of the list for the user.</summary>
        public void CheckFeatureList(int userID, FeatureList features)
        {
            // Only Feature is set, so Enabled and Licensed start false and the server fills them
            // in through the ref array.
            TFeature[] transfer = features.Keys.Select(id => new TFeature { Feature = id }).ToArray();
            Channel.FillFeatureList(userID, ref transfer);
            // The ref array can come back null, and then no feature is changed.
            foreach (TFeature feature in transfer ?? new TFeature[0])
            {
                // Ids the server adds are ignored, and features it leaves out keep their old
                // values: if features holds A and B and only A comes back, only A's flags change.
                if (features.TryGetValue(feature.Feature, out var target))
                {
                    target.Enabled = feature.Enabled;
                    target.Licensed = feature.Licensed;
                }
            }
        }

        /// <summary>All users (no user or group filter), with their devices.</summary>
        public UserAdminView1PrimaryCollection GetUserAdminView1(bool showUserFileSize, out UserDeviceSmallMap devices)
        {
            // The devices come back as a flat list in the order received and are not matched to
            // users here.
            TUserAdminView1Enum view = Channel.GetUserAdminView1(0, 0, showUserFileSize, out UserDeviceSmall[] small);
            devices = new UserDeviceSmallMap();
            devices.AddRange(small ?? new UserDeviceSmall[0]);
            // A null view gives null through ?., which the collection's constructor turns into an
            // empty list.
            return new UserAdminView1PrimaryCollection(view?.UserAdminView1Entries);
        }

        /// <summary>All groups (no group filter).</summary>
        public GroupAdminView1PrimaryCollection GetGroupAdminView1() =>
            new GroupAdminView1PrimaryCollection(Channel.GetGroupAdminView1(0)?.GroupAdminView1Entries);

        /// <summary>
        /// Same null-to-empty pattern as the user and group views.
        /// </summary>
        public AdminProfilePrimaryCollection GetAdminProfilesView() =>
            new AdminProfilePrimaryCollection(Channel.GetAdminProfilesView()?.AdminProfileEntries);

        public SignalRelationPrimaryCollection GetAllSignalRelations() =>
            new SignalRelationPrimaryCollection(Channel.GetAllSignalRelations()?.SignalRelationEntries);

        /// <summary>
        /// The returned entry is a new object deserialized from the reply; the entry that was
        /// passed in is not updated.
        /// </summary>
        public SignalRelationEntry AddSignalRelation(SignalRelationEntry entry) => Channel.AddSignalRelation(entry);
    }

    /// <summary>The data contract namespaces of the admin facade's answers.</summary>
    internal static class AdminTransport
    {
        /// <summary>
        /// View types use Namespace and licence types use Licensing; a type placed under the wrong
        /// one no longer matches the server's answer.
        /// </summary>
        internal const string Namespace = "http://schemas.datacontract.org/2004/07/RenviLix.Transport.Admin";
        internal const string Licensing = "http://schemas.datacontract.org/2004/07/IpPbxSrvRCW";
    }

    /// <summary>The effective licence totals of the server.</summary>
    [DataContract(Name = "TSCl14TotalLicenseSummary", Namespace = AdminTransport.Licensing)]
    public class SCl14TotalLicenseSummary
    {
        /// <summary>
        /// Totals are unsigned, so they are never negative.
        /// </summary>
        [DataMember(Name = "m_EffectiveTotalUsers")] public uint EffectiveTotalUsers;
        [DataMember(Name = "m_EffectiveTotalChannels")] public uint EffectiveTotalChannels;
        [DataMember(Name = "m_EffectiveTotalVelvodexPlusVisualGroupsStandard")] public uint EffectiveTotalVelvodexPlusVisualGroupsStandard;
        [DataMember(Name = "m_EffectiveTotalVelvodexPlusVisualGroupsEnhanced")] public uint EffectiveTotalVelvodexPlusVisualGroupsEnhanced;
    }

    /// <summary>
    /// EnumMember without a Value sends the member name, so renaming a member changes the value on
    /// the wire.
    /// </summary>
    [DataContract(Name = "TSCl4LicenseType", Namespace = AdminTransport.Licensing)]
    public enum SCl4LicenseType
    {
        [EnumMember] Permanent,
        [EnumMember] Floating,
        [EnumMember] Temporary
    }

    /// <summary>One licence installed on the server.</summary>
    [DataContract(Name = "TSCl4LicenseInfo", Namespace = AdminTransport.Licensing)]
    public class SCl4LicenseInfo
    {
        [DataMember(Name = "m_ProductID")] public uint ProductID;
        [DataMember(Name = "m_LicenseCount")] public uint LicenseCount;
        [DataMember(Name = "m_Type")] public SCl4LicenseType Type;
    }

    /// <summary>
    /// Only GetLicenseInfoList builds it, and that method never passes null.
    /// </summary>
    public class SCl4LicenseInfoList : List<SCl4LicenseInfo>
    {
        public SCl4LicenseInfoList(IEnumerable<SCl4LicenseInfo> infos) : base(infos)
        {
        }
    }

    /// <summary>A feature's state as the store's FillFeatureList reads and sets it.</summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/RenviLix.Transport")]
    public class TFeature
    {
        /// <summary>
        /// The Guid matches the keys of the FeatureList that CheckFeatureList fills.
        /// </summary>
        [DataMember] public Guid Feature;
        [DataMember] public bool Enabled;
        [DataMember] public bool Licensed;
    }

    /// <summary>A device of a user, as the user view lists it.</summary>
    [DataContract(Name = "TUserDeviceSmall", Namespace = "http://schemas.datacontract.org/2004/07/IpPbxCDSSharedServiceLib.PresMgr.DataContracts")]
    public class UserDeviceSmall
    {
        [DataMember(Name = "m_iDeviceType")] public int DeviceType;
        [DataMember(Name = "m_sDeviceName")] public string DeviceName;
    }

    public class UserDeviceSmallMap : List<UserDeviceSmall>
    {
    }

    [DataContract(Namespace = AdminTransport.Namespace)]
    public class TUserAdminView1Enum
    {
        /// <summary>
        /// No Name is given here, so the field name itself is the wire name.
        /// </summary>
        [DataMember] public UserAdminView1Entry[] UserAdminView1Entries;
    }

    /// <summary>One user of the admin user view.</summary>
    [DataContract(Name = "TUserAdminView1Enum.TUserAdminView1Entry", Namespace = AdminTransport.Namespace)]
    public class UserAdminView1Entry
    {
        [DataMember(Name = "m_UserID")] public int UserID;
        [DataMember(Name = "m_Name")] public string Name;
    }

    public class UserAdminView1PrimaryCollection : List<UserAdminView1Entry>
    {
        /// <summary>
        /// Internal, so these views are built only by the proxy, and a null sequence gives an empty
        /// list.
        /// </summary>
        internal UserAdminView1PrimaryCollection(IEnumerable<UserAdminView1Entry> entries) : base(entries ?? new UserAdminView1Entry[0])
        {
        }
    }

    [DataContract(Namespace = AdminTransport.Namespace)]
    public class TGroupAdminView1Enum
    {
        [DataMember] public GroupAdminView1Entry[] GroupAdminView1Entries;
    }

    /// <summary>One group of the admin group view.</summary>
    [DataContract(Name = "TGroupAdminView1Enum.TGroupAdminView1Entry", Namespace = AdminTransport.Namespace)]
    public class GroupAdminView1Entry
    {
        [DataMember(Name = "m_GroupID")] public int GroupID;
        [DataMember(Name = "m_Name")] public string Name;
    }

    public class GroupAdminView1PrimaryCollection : List<GroupAdminView1Entry>
    {
        internal GroupAdminView1PrimaryCollection(IEnumerable<GroupAdminView1Entry> entries) : base(entries ?? new GroupAdminView1Entry[0])
        {
        }
    }

    [DataContract(Namespace = AdminTransport.Namespace)]
    public class TAdminProfileEnum
    {
        [DataMember] public AdminProfileEntry[] AdminProfileEntries;
    }

    /// <summary>One admin profile (the rights an administrator account gets).</summary>
    [DataContract(Name = "TAdminProfileEnum.TAdminProfileEntry", Namespace = AdminTransport.Namespace)]
    public class AdminProfileEntry
    {
        [DataMember(Name = "m_AdminProfileID")] public int AdminProfileID;
        [DataMember(Name = "m_Name")] public string Name;
    }

    public class AdminProfilePrimaryCollection : List<AdminProfileEntry>
    {
        internal AdminProfilePrimaryCollection(IEnumerable<AdminProfileEntry> entries) : base(entries ?? new AdminProfileEntry[0])
        {
        }
    }

    /// <summary>The kinds of signal relation; System relations signal a group's state to a user.</summary>
    public enum SignalType
    {
        /// <summary>
        /// The only named value; the Type getter casts whatever int arrives, so other kinds come
        /// back as unnamed SignalType values.
        /// </summary>
        System = 2
    }

    [DataContract(Namespace = AdminTransport.Namespace)]
    public class TSignalRelationEnum
    {
        [DataMember] public SignalRelationEntry[] SignalRelationEntries;
    }

    /// <summary>
    /// One signal relation: a user or group whose state is signalled to a user. Its columns may be
    /// null; setting one clears its null flag (the user and target group this client doesn't set
    /// stay null).
    /// </summary>
    [DataContract(Name = "TSignalRelationEnum.TSignalRelationEntry", Namespace = AdminTransport.Namespace)]
    public class SignalRelationEntry
    {
        /// <summary>
        /// Each value is paired with a null flag that starts true; the user id and the target group
        /// have only a flag, so they always go out as null.
        /// </summary>
        [DataMember(Name = "m_GroupId")] private int groupId;
        [DataMember(Name = "m_GroupId_Is_Null")] private bool groupIdIsNull = true;
        [DataMember(Name = "m_SignalToUserId")] private int signalToUserId;
        [DataMember(Name = "m_SignalToUserId_Is_Null")] private bool signalToUserIdIsNull = true;
        [DataMember(Name = "m_Type")] private int type;
        [DataMember(Name = "m_Type_Is_Null")] private bool typeIsNull = true;
        [DataMember(Name = "m_UserId_Is_Null")] private bool userIdIsNull = true;
        [DataMember(Name = "m_SignalToGroupId_Is_Null")] private bool signalToGroupIdIsNull = true;

        public int GroupId
        {
            get => groupId;
            // Setting any value clears the flag: GroupId = 0 sends m_GroupId 0 with
            // m_GroupId_Is_Null false, which differs from never setting it.
            set { groupId = value; groupIdIsNull = false; }
        }

        public int SignalToUserId
        {
            get => signalToUserId;
            set { signalToUserId = value; signalToUserIdIsNull = false; }
        }

        public SignalType Type
        {
            // The cast accepts any int, including values SignalType does not name.
            get => (SignalType)type;
            set { type = (int)value; typeIsNull = false; }
        }

        public bool IsGroupIdNull => groupIdIsNull;

        public bool IsSignalToUserIdNull => signalToUserIdIsNull;

        public bool IsTypeNull => typeIsNull;

        /// <summary>
        /// Marks the three columns null again but keeps their values, so after GroupId = 5 and this
        /// call, GroupId still returns 5 while IsGroupIdNull is true.
        /// </summary>
        public void SetDefaultValues()
        {
            groupIdIsNull = signalToUserIdIsNull = typeIsNull = true;
        }
    }

    public class SignalRelationPrimaryCollection : List<SignalRelationEntry>
    {
        internal SignalRelationPrimaryCollection(IEnumerable<SignalRelationEntry> entries) : base(entries ?? new SignalRelationEntry[0])
        {
        }
    }
}
