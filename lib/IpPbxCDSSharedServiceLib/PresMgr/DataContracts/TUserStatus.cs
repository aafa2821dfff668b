using System;
using System.Runtime.Serialization;
using IpPbxCDSSharedServiceLib.CommonModules;

namespace IpPbxCDSSharedServiceLib.PresMgr.DataContracts
{
    /// <summary>
    /// State of a user of a site as sent to the other sites. cDateTime is the time of the change
    /// (the time of creation, in UTC); a receiver keeps only statuses newer than the one it has.
    /// </summary>
    [DataContract]
    public class TUserStatus
    {
        [DataMember] public Guid gSiteID;
        [DataMember] public int iUserID;
        [DataMember] public RichUserState eStatus;
        [DataMember] public DateTime cDateTime = DateTime.UtcNow;
        [DataMember] public string sAwayText = string.Empty;
    }

    /// <summary>User state with the forwarding settings.</summary>
    [DataContract]
    public class TRichUserStatus : TUserStatus
    {
        [DataMember] public bool bFwdToVoiceMail;
        [DataMember] public bool bFwdToNumber;
        [DataMember] public string sFwdNumber = string.Empty;
    }
}
