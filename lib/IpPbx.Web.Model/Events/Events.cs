namespace IpPbx.Web.Model.Events
{
    /// <summary>
    /// The envelope of a push message: the payload's type name, the event and the payload as
    /// JSON.
    /// </summary>
    public class PushNotification
    {
        public string Type { get; set; }
        public string Event { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// The first push message of a subscription.
    /// </summary>
    public class SubscriptionResult
    {
        public bool Succeeded { get; set; }
        public int UserId { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// An event the cloud platform pushes to this instance: the event type, its name and an
    /// optional value.
    /// </summary>
    public class InstanceEvent
    {
        public string Type { get; set; }
        public string Event { get; set; }
        public string Data { get; set; }
    }
}
