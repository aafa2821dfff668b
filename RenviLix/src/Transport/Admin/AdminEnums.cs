using System;
using System.Runtime.Serialization;

namespace RenviLix.Transport.Admin
{
    /// <summary>The users as the admin console lists them.</summary>
    [DataContract]
    public class TUserAdminView1Enum : TEnum
    {
        [DataMember] public TUserAdminView1Entry[] UserAdminView1Entries;

        [DataContract]
        public class TUserAdminView1Entry
        {
            [DataMember] public int m_UserID;
            [DataMember] public string m_Name;
            [DataMember] public string m_Login;
            [DataMember] public string m_Location;
            [DataMember] public string m_UserEmailAddress;
            [DataMember] public string m_InternalNumbers;
            [DataMember] public string m_PublicNumbers;
            [DataMember] public string m_InternalFaxNumbers;
            [DataMember] public string m_PublicFaxNumbers;
            [DataMember] public DateTime? m_LastLoginTime;
            [DataMember] public long m_UserFileSize;
        }
    }

    /// <summary>The groups as the admin console lists them.</summary>
    [DataContract]
    public class TGroupAdminView1Enum : TEnum
    {
        [DataMember] public TGroupAdminView1Entry[] GroupAdminView1Entries;

        [DataContract]
        public class TGroupAdminView1Entry
        {
            [DataMember] public int m_GroupID;
            [DataMember] public string m_Name;
            [DataMember] public string m_Comment;
            [DataMember] public string m_EMailAddr;
            [DataMember] public int m_LocationID;
            [DataMember] public int m_ProfileID;
            [DataMember] public string m_InternalNumbers;
            [DataMember] public int m_MemberCount;
        }
    }

    /// <summary>The admin profiles (the rights an administrator account gets).</summary>
    [DataContract]
    public class TAdminProfileEnum : TEnum
    {
        [DataMember] public TAdminProfileEntry[] AdminProfileEntries;

        [DataContract]
        public class TAdminProfileEntry
        {
            [DataMember] public int m_AdminProfileID;
            [DataMember] public string m_Name;
            [DataMember] public string m_DisplayName;
            [DataMember] public string m_Description;
            [DataMember] public bool m_Hidden;
            [DataMember] public bool m_SystemProfile;
            [DataMember] public string[] m_Roles;
        }
    }

    /// <summary>Signal relations as the admin console reads and adds them; a column's _Is_Null flag marks it unset.</summary>
    [DataContract]
    public class TSignalRelationEnum : TEnum
    {
        [DataMember] public TSignalRelationEntry[] SignalRelationEntries;

        [DataContract]
        public class TSignalRelationEntry
        {
            [DataMember] public int m_GroupId;
            [DataMember] public bool m_GroupId_Is_Null;
            [DataMember] public int m_SignalToUserId;
            [DataMember] public bool m_SignalToUserId_Is_Null;
            [DataMember] public int m_Type;
            [DataMember] public bool m_Type_Is_Null;
            [DataMember] public int m_SigRelID;
            [DataMember] public int m_UserId;
            [DataMember] public bool m_UserId_Is_Null;
            [DataMember] public int m_SignalToGroupId;
            [DataMember] public bool m_SignalToGroupId_Is_Null;
            [DataMember] public int m_SiteId;
            [DataMember] public int m_SignalToSiteId;
        }
    }

    /// <summary>The calls the PBX server handles now.</summary>
    [DataContract]
    public class TActiveCallEnum : TEnum
    {
        [DataMember] public TActiveCallEntry[] ActiveCallEntries;

        [DataContract]
        public class TActiveCallEntry
        {
            [DataMember] public uint m_CallID;
            [DataMember] public int m_UserID;
            [DataMember] public int m_PortID;
            [DataMember] public string m_CallingNumber;
            [DataMember] public string m_CallingName;
            [DataMember] public string m_CalledNumber;
            [DataMember] public string m_CalledName;
            [DataMember] public int m_State;
            [DataMember] public DateTime m_StartTime;
        }
    }

    /// <summary>The Windows accounts that administer the server, with their admin profile.</summary>
    [DataContract]
    public class TAdminUserEnum : TEnum
    {
        [DataMember] public TAdminUserEntry[] AdminUserEntries;

        [DataContract]
        public class TAdminUserEntry
        {
            [DataMember] public int m_AdminUserID;
            [DataMember] public string m_WindowsIdentity;
            [DataMember] public string m_SID;
            [DataMember] public int m_AdminProfileID;
            [DataMember] public string m_AdminProfileName;
        }
    }

    /// <summary>The routes the server makes by itself: each number range of a trunk routes to the trunk.</summary>
    [DataContract]
    public class TAutomaticRoutingTableAdminViewEnum : TEnum
    {
        [DataMember] public TAutomaticRoutingTableAdminViewEntry[] AutomaticRoutingTableAdminViewEntries;

        [DataContract]
        public class TAutomaticRoutingTableAdminViewEntry
        {
            [DataMember] public int m_PortID;
            [DataMember] public string m_PortName;
            [DataMember] public int m_PortBundleID;
            [DataMember] public string m_PortBundleName;
            [DataMember] public string m_Number;
            [DataMember] public string m_TailNumberStart;
            [DataMember] public string m_TailNumberEnd;
            [DataMember] public string m_Realm;
        }
    }

    /// <summary>Entries of the change log: who changed which attribute of which item, from what to what.</summary>
    [DataContract]
    public class TChangeLogEnum : TEnum
    {
        [DataMember] public TChangeLogEntry[] ChangeLogEntries;

        [DataContract]
        public class TChangeLogEntry
        {
            [DataMember] public int m_ChangeLogId;
            [DataMember] public string m_User;
            [DataMember] public string m_ItemName;
            [DataMember] public string m_OwnerName;
            [DataMember] public string m_AttributeName;
            [DataMember] public string m_OriginalValue;
            [DataMember] public string m_ModifiedValue;
            [DataMember] public string m_HostName;
            [DataMember] public DateTime m_Date;
            [DataMember] public bool m_BillingRelevant;
            [DataMember] public int m_Kind;
        }
    }

    /// <summary>The public numbers with the internal number they route to, its owner (user or group) and the trunks they come in on.</summary>
    [DataContract]
    public class TInternalAndExternalNumbersViewEnum : TEnum
    {
        [DataMember] public TInternalAndExternalNumbersViewEntry[] InternalAndExternalNumbersViewEntries;

        [DataContract]
        public class TInternalAndExternalNumbersViewEntry
        {
            [DataMember] public int m_PublicNumberID;
            [DataMember] public string m_PublicNumber;
            [DataMember] public int m_InternalNumberID;
            [DataMember] public string m_InternalNumber;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public int m_GroupID;
            [DataMember] public bool m_GroupID_Is_Null;
            [DataMember] public string m_UserOrGroupName;
            [DataMember] public string m_Trunks;
        }
    }

    /// <summary>The users' internal numbers with the public numbers that route to them.</summary>
    [DataContract]
    public class TNumberMappingAdminViewEnum : TEnum
    {
        [DataMember] public TNumberMappingAdminViewEntry[] NumberMappingAdminViewEntries;

        [DataContract]
        public class TNumberMappingAdminViewEntry
        {
            [DataMember] public int m_UserID;
            [DataMember] public string m_InternalNumber;
            [DataMember] public string m_PublicNumber;
        }
    }

    /// <summary>Number ranges of trunks: head number (with country and area code) and the range of tails.</summary>
    [DataContract]
    public class TNumberRangeAdminViewEnum : TEnum
    {
        [DataMember] public TNumberRangeAdminViewEntry[] NumberRangeAdminViewEntries;

        [DataContract]
        public class TNumberRangeAdminViewEntry
        {
            [DataMember] public int m_PortNumberRangeID;
            [DataMember] public int m_PortID;
            [DataMember] public int m_NumberType;
            [DataMember] public string m_CountryCode;
            [DataMember] public string m_AreaCode;
            [DataMember] public string m_HeadNumber;
            [DataMember] public string m_TailNumberStart;
            [DataMember] public string m_TailNumberEnd;
            [DataMember] public string m_Realm;
        }
    }

    /// <summary>Phone controller configurations (scan period, rescan interval, start) with the address ranges each scans.</summary>
    [DataContract]
    public class TPhoneControllerEnum : TEnum
    {
        [DataMember] public TPhoneControllerEntry[] PhoneControllerEntries;

        [DataContract]
        public class TPhoneControllerEntry
        {
            [DataMember] public int m_PhoneControllerID;
            [DataMember] public int m_Period;
            [DataMember] public int m_RescanInterval;
            [DataMember] public DateTime m_StartTime;
            [DataMember] public TPhoneControllerAddressRange[] AddressRanges;
        }

        /// <summary>An address range a phone controller scans, with its phone manager and fallback.</summary>
        [DataContract]
        public class TPhoneControllerAddressRange
        {
            [DataMember] public int m_PhoneControllerAddressRangeID;
            [DataMember] public int m_PhoneControllerID;
            [DataMember] public string m_BeginAddress;
            [DataMember] public string m_EndAddress;
            [DataMember] public string m_FallBackPhoneMgr;
            [DataMember] public int m_Id;
            [DataMember] public string m_PhoneMgr;
        }
    }

    /// <summary>The routing table the administrator enters: the numbers routed to each trunk group.</summary>
    [DataContract]
    public class TRoutingTableAdminView1Enum : TEnum
    {
        [DataMember] public TRoutingTableAdminView1Entry[] RoutingTableAdminView1Entries;

        [DataContract]
        public class TRoutingTableAdminView1Entry
        {
            [DataMember] public int m_RoutedNumberID;
            [DataMember] public int m_PortBundleID;
            [DataMember] public string m_PortBundleName;
            [DataMember] public string m_Number;
            [DataMember] public string m_Description;
        }
    }

    /// <summary>The Windows accounts (SIDs) mapped to users, with the account names they stand for.</summary>
    [DataContract]
    public class TSIDNTAccountEnum : TEnum
    {
        [DataMember] public TSIDNTAccountEntry[] SIDNTAccountEntries;

        [DataContract]
        public class TSIDNTAccountEntry
        {
            [DataMember] public int m_EntryID;
            [DataMember] public int m_UserID;
            [DataMember] public string m_UserName;
            [DataMember] public string m_SID;
            [DataMember] public string m_AccountName;
        }
    }

    /// <summary>Signal relations with the names of the users and groups at both ends.</summary>
    [DataContract]
    public class TSignalRelationViewEnum : TEnum
    {
        [DataMember] public TSignalRelationViewEntry[] SignalRelationViewEntries;

        [DataContract]
        public class TSignalRelationViewEntry
        {
            [DataMember] public int m_SigRelID;
            [DataMember] public int m_UserId;
            [DataMember] public int m_GroupId;
            [DataMember] public int m_SiteId;
            [DataMember] public int m_SignalToUserId;
            [DataMember] public int m_SignalToGroupId;
            [DataMember] public int m_SignalToSiteId;
            [DataMember] public string m_FromUserName;
            [DataMember] public string m_FromGroupsName;
            [DataMember] public string m_ToUserName;
            [DataMember] public string m_ToGroupsName;
        }
    }

    /// <summary>Signal relations, one entry per source and target with all the types between them (0: no user or group).</summary>
    [DataContract]
    public class TSignalRelationsAggregatedTypeEnum : TEnum
    {
        [DataMember] public TSignalRelationsAggregatedTypeEntry[] SignalRelationsAggregatedTypeEntries;

        [DataContract]
        public class TSignalRelationsAggregatedTypeEntry
        {
            [DataMember] public int m_UserId;
            [DataMember] public int m_GroupId;
            [DataMember] public int m_SiteId;
            [DataMember] public int m_SignalToUserId;
            [DataMember] public int m_SignalToGroupId;
            [DataMember] public int m_SignalToSiteId;
            [DataMember] public int[] m_Types;
        }
    }

    /// <summary>The trunks with their trunk group and the login time of their devices.</summary>
    [DataContract]
    public class TTrunkAdminView1Enum : TEnum
    {
        [DataMember] public TTrunkAdminView1Entry[] TrunkAdminView1Entries;

        [DataContract]
        public class TTrunkAdminView1Entry
        {
            [DataMember] public int m_PortID;
            [DataMember] public int m_PortBundleID;
            [DataMember] public string m_Name;
            [DataMember] public string m_Host;
            [DataMember] public bool m_Enabled;
            [DataMember] public int m_MaxCalls;
            [DataMember] public int m_MaxIncommingCalls;
            [DataMember] public int m_MaxOutgoingCalls;
            [DataMember] public string m_PortBundleName;
            [DataMember] public short m_PortBundleType;
            [DataMember] public int m_LocationID;
            [DataMember] public string m_AccessPrefix;
            [DataMember] public string m_Description;
            [DataMember] public DateTime? m_LoginTime;
        }
    }

    /// <summary>The trunk groups with the number of their trunks.</summary>
    [DataContract]
    public class TTrunkGroupAdminView1Enum : TEnum
    {
        [DataMember] public TTrunkGroupAdminView1Entry[] TrunkGroupAdminView1Entries;

        [DataContract]
        public class TTrunkGroupAdminView1Entry
        {
            [DataMember] public int m_PortBundleID;
            [DataMember] public string m_Name;
            [DataMember] public short m_PortBundleType;
            [DataMember] public int m_LocationID;
            [DataMember] public int m_ProfileID;
            [DataMember] public string m_AccessPrefix;
            [DataMember] public string m_ProviderID;
            [DataMember] public string m_Description;
            [DataMember] public int m_PortCount;
        }
    }

    /// <summary>Internal numbers in use as substituted numbers: the number and the user or group (m_Name) that uses it.</summary>
    [DataContract]
    public class TUsedSubstitutionNumberEnum : TEnum
    {
        [DataMember] public TUsedSubstitutionNumberEntry[] UsedSubstitutionNumberEntries;

        [DataContract]
        public class TUsedSubstitutionNumberEntry
        {
            [DataMember] public int m_SubstitutedNumberID;
            [DataMember] public int m_InternalNumberID;
            [DataMember] public string m_Number;
            [DataMember] public int m_UserID;
            [DataMember] public int m_GroupID;
            [DataMember] public string m_Name;
        }
    }

    /// <summary>A card port of a gateway board.</summary>
    [DataContract]
    public class TCardPortID
    {
        [DataMember] public int m_CardID;
        [DataMember] public int m_CardPortID;
    }

    /// <summary>The operating system of the server.</summary>
    [DataContract]
    public class TOperatingSystem
    {
        [DataMember] public string m_Platform;
        [DataMember] public string m_Version;
        [DataMember] public string m_ServicePack;
        [DataMember] public string m_VersionString;
        [DataMember] public bool m_Is64Bit;
        [DataMember] public string m_MachineName;
    }

    /// <summary>The SSL certificate bound to a port of the server; m_Bound is false while none is.</summary>
    [DataContract]
    public class TSslCertificateInfo
    {
        [DataMember] public int m_Port;
        [DataMember] public bool m_Bound;
        [DataMember] public Guid m_AppId;
        [DataMember] public string m_Info;
        [DataMember] public string m_Subject;
        [DataMember] public string m_Issuer;
        [DataMember] public string m_Thumbprint;
        [DataMember] public DateTime m_NotBefore;
        [DataMember] public DateTime m_NotAfter;
    }

    /// <summary>A user as the signal destinations and senders name it.</summary>
    [DataContract]
    public class TUserID
    {
        [DataMember] public int m_UserID;
    }
}
