using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;

namespace RenviLix.Transport
{
    /// <summary>The SIP credentials of a user without the password.</summary>
    [DataContract]
    public class TUserSipCredentialsShort
    {
        [DataMember] public int UserID;
        [DataMember] public string SipUserID;
        [DataMember] public string SipUserName;
        [DataMember] public string SipRealm;
    }

    /// <summary>One element of a user's profile data: its key and its string or number value.</summary>
    [DataContract]
    public class TUserProfileElement
    {
        [DataMember] public string Key;
        [DataMember] public string ValueString;
        [DataMember] public int ValueInt;
    }

    /// <summary>A public number of a user and the internal number it is routed to.</summary>
    [DataContract]
    public class TUserNumberMapping
    {
        [DataMember] public int m_UserID;
        [DataMember] public string m_InternalNumber;
        [DataMember] public string m_PublicNumber;

        public TUserNumberMapping()
        {
        }

        public TUserNumberMapping(DataSetIppbxServer.UserPublicNumbersRow row)
        {
            m_UserID = (int)row["UserID"];
            m_InternalNumber = (string)row["InternalNumber"];
            m_PublicNumber = (string)row["PublicNumber"];
        }
    }

    /// <summary>An internal number of a user.</summary>
    [DataContract]
    public class TUserInternalNumberMapping
    {
        [DataMember] public int m_UserID;
        [DataMember] public string m_InternalNumber;

        public TUserInternalNumberMapping()
        {
        }

        public TUserInternalNumberMapping(DataSetIppbxServer.UserInternalNumbersRow row)
        {
            m_UserID = (int)row["UserID"];
            m_InternalNumber = (string)row["InternalNumber"];
        }
    }
}
