using System.Runtime.Serialization;

namespace IpPbx.Configuration.Model.Parameters
{
    /// <summary>New address of the control center portal and its password reset pages.</summary>
    [DataContract]
    public class ControlCenterConfiguration
    {
        [DataMember]
        public string BaseUrl { get; set; }

        [DataMember]
        public string PasswordResetCreateRelativePath { get; set; }

        [DataMember]
        public string PasswordResetPerformRelativePath { get; set; }
    }
}
