using System;

namespace IpPbx.Cloud.RegistrationApi.Model.Model
{
    public enum CentralizedServicesEventType
    {
        Ping,
        Ack,
        Done,
        Failed,
    }

    /// <summary>
    /// A message on the websocket of the centralized services (JSON): a ping, an
    /// acknowledgement, or the outcome of a transcription the instance asked for.
    /// </summary>
    public class CentralizedServicesEvent
    {
        public CentralizedServicesEventType EventType { get; set; }
        public Guid ConversationId { get; set; }
        public byte[] Transcription { get; set; }
        public byte? ConfidenceLevel { get; set; }
        public int TranscriptionDurationInSeconds { get; set; }
        public string Message { get; set; }
    }
}
