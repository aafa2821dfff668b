using System.Runtime.Serialization;

namespace SWConfigDataLib.Datamanager.PhoneClient
{
    /// <summary>What a desk phone's PIN login needs of a user: the LAN phone PIN, the auto login phone and the user's state.</summary>
    [DataContract]
    public class UserPinAuthEntry
    {
        [DataMember] public int UserID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string LanPhonePin { get; set; }
        [DataMember] public bool AutoLogin { get; set; }
        [DataMember] public string AutoLoginPhone { get; set; }
        [DataMember] public bool Locked { get; set; }
        [DataMember] public int LocationID { get; set; }
        [DataMember] public int FeatureProfileID { get; set; }
    }
}
