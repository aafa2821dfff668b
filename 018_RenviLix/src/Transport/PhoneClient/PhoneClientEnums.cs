using System.Runtime.Serialization;

namespace RenviLix.Transport.PhoneClient
{
    /// <summary>The user data a phone client reads about its user; the secrets are hidden before it is sent.</summary>
    [DataContract]
    public class TUserEnum : TEnum
    {
        [DataContract]
        public class TUserEntry
        {
            [DataMember] public int m_UserID;
            [DataMember] public byte[] m_RIPIN;
            [DataMember] public byte[] m_IpPbxPassword;
            [DataMember] public byte[] m_RIPassword;
        }
    }

    /// <summary>The users a phone client lists; their remote inquiry PINs are hidden before they are sent.</summary>
    [DataContract]
    public class TPhoneClientViewEnum : TEnum
    {
        [DataContract]
        public class TPhoneClientViewEntry
        {
            [DataMember] public byte[] m_RIPIN;
        }
    }

    /// <summary>The redial list of a phone client's user.</summary>
    [DataContract]
    public class TRedialItemEnum : TEnum
    {
        [DataContract]
        public class TRedialItemEntry
        {
        }
    }

    /// <summary>The call list of a phone client's user.</summary>
    [DataContract]
    public class TUserPhoneCallListEnum : TEnum
    {
    }

    /// <summary>The callback requests of a phone client's user.</summary>
    [DataContract]
    public class TUserPhoneCallbackRequestEnum : TEnum
    {
    }

    /// <summary>The numbers of the users, as a phone client maps them to names.</summary>
    [DataContract]
    public class TUserNumberMappingViewEnum : TEnum
    {
    }

    /// <summary>A short list of users for a phone client.</summary>
    [DataContract]
    public class TNarrowUserListEnum : TEnum
    {
    }

    /// <summary>The LAN phone PINs and MAC addresses of the users.</summary>
    [DataContract]
    public class TUserLanPhonePINMACListEnum : TEnum
    {
    }

    /// <summary>The CTI settings of a phone client's user.</summary>
    [DataContract]
    public class TCtiSettings
    {
        [DataMember] public int m_UserID;
        [DataMember] public string m_ControlledNumber;
        [DataMember] public bool m_EnableDeliveryTo3pcc;
        [DataMember] public bool m_UseAsSystemPhone;
        [DataMember] public bool m_Use3pccAllowed;
    }
}
