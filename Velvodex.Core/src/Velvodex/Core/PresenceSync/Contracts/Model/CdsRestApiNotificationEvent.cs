namespace Velvodex.Core.PresenceSync.Contracts.Model
{
    /// <summary>
    /// One push notification of the CDS socket: Data holds the JSON of the object named by Type.
    /// </summary>
    public class CdsRestApiNotificationEvent
    {
        public string Type { get; set; }

        public string Event { get; set; }

        public string Data { get; set; }
    }

    public class CdsRestApiServerStatus
    {
        public bool Active { get; set; }
    }

    public class CdsRestApiUserPresence
    {
        public int SiteId { get; set; }

        public int UserId { get; set; }

        public Velvodex.Core.CdsRestClient.Model.CdsRestApiPresenceStatus PresenceStatus { get; set; }
    }
}
