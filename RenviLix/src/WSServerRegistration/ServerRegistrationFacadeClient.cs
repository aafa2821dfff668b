/*
 * Gives typed access to the registration server's facade; each method forwards to the WCF channel,
 * and RegisterClient's out parameters are filled from the reply. TReportingPeriod fixes its
 * contract name and namespace so the data the server sends maps onto it, whatever namespace this
 * class lives in.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace RenviLix.WSServerRegistration
{
    /// <summary>
    /// Client of the reseller registration server (licence server) facade.
    /// </summary>
    public class ServerRegistrationFacadeClient : ClientBase<IServerRegistrationFacade>, IServerRegistrationFacade
    {
        public ServerRegistrationFacadeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public void TestConnection()
        {
            Channel.TestConnection();
        }

        /// <summary>
        /// The parameter names are passed on as they stand; the returned Guid and all out values
        /// come from the same service reply.
        /// </summary>
        public Guid RegisterClient(out Guid ResellerID, out bool accessGranted, out string ServerSerialNumber, Guid KnwonClientID, Guid KnwonResellerClientID, string name, string server, string cryptedConnectionString)
        {
            return Channel.RegisterClient(out ResellerID, out accessGranted, out ServerSerialNumber, KnwonClientID, KnwonResellerClientID, name, server, cryptedConnectionString);
        }

        public TReportingPeriod[] GetReportingPeriods(Guid ClientID)
        {
            return Channel.GetReportingPeriods(ClientID);
        }
    }

    /// <summary>
    /// A reporting period as the registration server sends it (the server's RenviLix.Transport.TReportingPeriod).
    /// </summary>
    [DataContract(Name = "TReportingPeriod", Namespace = "http://schemas.datacontract.org/2004/07/RenviLix.Transport")]
    public class TReportingPeriod
    {
        [DataMember]
        public DateTime m_PeriodStart;

        [DataMember]
        public DateTime m_PeriodEnd;
    }
}
