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
        }
    }

    [DataContract] public class TActiveCallEnum : TEnum { }
    [DataContract] public class TAdminUserEnum : TEnum { }
    [DataContract] public class TAutomaticRoutingTableAdminViewEnum : TEnum { }
    [DataContract] public class TChangeLogEnum : TEnum { }
    [DataContract] public class TInternalAndExternalNumbersViewEnum : TEnum { }
    [DataContract] public class TNumberMappingAdminViewEnum : TEnum { }
    [DataContract] public class TNumberRangeAdminViewEnum : TEnum { }
    [DataContract] public class TPhoneControllerEnum : TEnum { }
    [DataContract] public class TRoutingTableAdminView1Enum : TEnum { }
    [DataContract] public class TSIDNTAccountEnum : TEnum { }
    [DataContract] public class TSignalRelationViewEnum : TEnum { }
    [DataContract] public class TSignalRelationsAggregatedTypeEnum : TEnum { }
    [DataContract] public class TTrunkAdminView1Enum : TEnum { }
    [DataContract] public class TTrunkGroupAdminView1Enum : TEnum { }
    [DataContract] public class TUsedSubstitutionNumberEnum : TEnum { }

    /// <summary>A card port of a gateway board.</summary>
    [DataContract] public class TCardPortID { }

    /// <summary>The operating system of the server.</summary>
    [DataContract] public class TOperatingSystem { }

    /// <summary>The SSL certificate bound to a port of the server.</summary>
    [DataContract] public class TSslCertificateInfo { }

    /// <summary>A user as the signal destinations and senders name it.</summary>
    [DataContract] public class TUserID { }
}
