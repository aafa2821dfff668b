namespace RenviLix.ChangeManagement.Detection.Partials
{
    using System.Runtime.Serialization;
    using RenviLix.Server.Messages;

    /// <summary>
    /// The message counts of a user and which of them changed, as sent to the subscribers of
    /// SubscriptionType.MessageCount and to the push clients.
    /// </summary>
    [DataContract]
    public class TMessageCount
    {
        [DataMember]
        public NumMessages NumMessages { get; set; }

        [DataMember]
        public bool IncomingCallsChanged { get; set; }

        [DataMember]
        public bool OutgoingCallsChanged { get; set; }

        [DataMember]
        public bool VoiceMailChanged { get; set; }
    }
}
