using System.Runtime.Serialization;

namespace IpPbx.Configuration.Model.Info
{
    /// <summary>Address of the control center portal and its password reset pages.</summary>
    [DataContract]
    public class ControlCenterConfigurationInfo
    {
        [DataMember]
        public string BaseUrl { get; set; }

        [DataMember]
        public string PasswordResetCreateRelativePath { get; set; }

        [DataMember]
        public string PasswordResetPerformRelativePath { get; set; }

        [DataMember]
        public bool MailServerConfigured { get; set; }
    }
}
