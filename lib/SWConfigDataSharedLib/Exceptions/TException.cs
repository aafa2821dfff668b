using System.Runtime.Serialization;

namespace SWConfigDataSharedLib.Exceptions
{
    /// <summary>
    /// Detail of the product's WCF faults (FaultException&lt;TException&gt;): what failed on the server,
    /// built by <see cref="SSoapException.CreateTException"/>.
    /// </summary>
    [DataContract]
    public class TException
    {
        /// <summary>Name of the exception class on the server (e.g. SSecurityAccessException).</summary>
        [DataMember]
        public string ExceptionType { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>Key of the message (<see cref="SMessageResources"/> name), empty where the exception carried plain text.</summary>
        [DataMember]
        public string MessageID { get; set; }

        [DataMember]
        public string[] Parameters { get; set; }

        /// <summary>Err/AccessErr value of the exception, 0 where it has none.</summary>
        [DataMember]
        public int ErrorCode { get; set; }

        [DataMember]
        public int UserID { get; set; }

        [DataMember]
        public string InnerMessage { get; set; }
    }
}
