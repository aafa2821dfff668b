using System.ServiceModel;
using System.ServiceModel.Channels;

namespace RenviLix.WebSockets
{
    /// <summary>
    /// WebSocket contract of the push notifications (PushNotificationSubscription): every frame the client
    /// sends arrives as one message; the first one carries the access token and the wanted change types.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IPushNotificationCallback), SessionMode = SessionMode.Required)]
    public interface IPushNotification
    {
        [OperationContract(IsOneWay = true, Action = "*")]
        void Receive(Message message);
    }

    /// <summary>
    /// Messages the service sends to the client over the WebSocket (one frame each).
    /// </summary>
    [ServiceContract]
    public interface IPushNotificationCallback
    {
        [OperationContract(IsOneWay = true, Action = "*")]
        void Send(Message message);
    }
}
