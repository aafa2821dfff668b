namespace RenviLix.ChangeManagement.Interfaces
{
    using System;
    using System.ServiceModel;
    using SWConfigDataSharedLib.Exceptions;

    /// <summary>
    /// Change subscriptions of the clients (CCallbackFacadeImpl): a client subscribes to a kind of change
    /// (optionally of one entity or for one user) and receives the notifications on its callback channel.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ICDSFacadeCallback))]
    public interface ICallbackFacade
    {
        [OperationContract]
        void Ping();

        [OperationContract]
        [FaultContract(typeof(TException))]
        Guid Subscribe(Guid subscriberID, SubscriptionType type, int id);

        [OperationContract]
        [FaultContract(typeof(TException))]
        Guid UserSubscribe(int userID, Guid subscriberID, SubscriptionType type, int id);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SubscribeForServerControl(bool value);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void UnSubscribe(SubscriptionType Type, Guid gID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void UnSubscribeAll(Guid SubscriberID);
    }
}
