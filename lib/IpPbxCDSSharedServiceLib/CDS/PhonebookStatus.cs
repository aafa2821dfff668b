using System;
using System.Runtime.Serialization;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;

namespace IpPbxCDSSharedServiceLib.CDS
{
    /// <summary>Status of a user as the phonebook shows it.</summary>
    [DataContract]
    public enum PhonebookStatus
    {
        [EnumMember] Undefined = 0,
        UNDEFINED = Undefined,
        [EnumMember] LoggedOut = 1,
        [EnumMember] LoggedIn = 2,
        [EnumMember] OnCall = 3,
        [EnumMember] LoggedInAway = 4,
        [EnumMember] LoggedInDoNotDisturb = 5,
        [EnumMember] Unavailable = 6,
    }

    /// <summary>A change of a user's phonebook status, from eOldStatus to eStatus.</summary>
    [DataContract]
    public class UserPhonebookStatus
    {
        [DataMember] public int iSiteID;
        [DataMember] public int iUserID;
        [DataMember] public PhonebookStatus eOldStatus;
        [DataMember] public PhonebookStatus eStatus;
    }

    /// <summary>
    /// A user's phonebook status with the rich data: away text, forwarding and the current and
    /// next free/busy state from the calendar, each with the time it lasts until (null: unknown).
    /// </summary>
    [DataContract]
    public class UserPhonebookRichStatus : UserPhonebookStatus
    {
        [DataMember] public string sAwayText;
        [DataMember] public bool bFwdToVoiceMail;
        [DataMember] public bool bFwdToNumber;
        [DataMember] public string sFwdNumber;
        [DataMember] public ShowAs eCurrentBusyState;
        [DataMember] public DateTimeOffset? dCurrentBusyStateTill;
        [DataMember] public ShowAs? eNextBusyState;
        [DataMember] public DateTimeOffset? dNextBusyStateTill;
    }
}
