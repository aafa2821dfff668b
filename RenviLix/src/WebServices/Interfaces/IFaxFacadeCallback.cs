/*
 * Declares the WCF contract for calls to the fax service: one request-reply ping and three one-way
 * notifications.
 */
using System.Net.Security;
using System.ServiceModel;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// Callback interface for notifying the fax service
    /// </summary>
    [ServiceContract(ProtectionLevel = ProtectionLevel.None)]
    public interface IFaxFacadeCallback
    {
        /// <summary>
        /// Not one-way, so the caller waits for the reply and sees a failure if the receiver does
        /// not answer.
        /// </summary>
        [OperationContract]
        void PingCallback();

        /// <summary>
        /// One-way: the sender gets no reply or fault, so it cannot tell whether the action took
        /// effect.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ControlFaxJob(int dwJobID,
                           uint dwAction,
                           string strReason);

        [OperationContract(IsOneWay = true)]
        void ControlFaxChannel(int dwChannelID,
                               uint dwAction,
                               string strReason);

        [OperationContract(IsOneWay = true)]
        void SettingChangeNotification(int dwItemID,
                                       uint dwSettingId);
    }
}
