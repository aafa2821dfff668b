using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace RenviLix.WSServerRegistration
{
    /// <summary>
    /// Defines the <see cref="IServerRegistrationFacade" />
    /// </summary>
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "WSServerRegistration.IServerRegistrationFacade")]
    public interface IServerRegistrationFacade
    {

        [OperationContract(Action = "http://tempuri.org/IServerRegistrationFacade/TestConnection", ReplyAction = "http://tempuri.org/IServerRegistrationFacade/TestConnectionResponse")]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException), Action = "http://tempuri.org/IServerRegistrationFacade/TestConnectionTExceptionFault", Name = "TException", Namespace = "http://schemas.datacontract.org/2004/07/SWConfigDataSharedLib.Exceptions")]
        void TestConnection();

        [OperationContract(Action = "http://tempuri.org/IServerRegistrationFacade/RegisterClient", ReplyAction = "http://tempuri.org/IServerRegistrationFacade/RegisterClientResponse")]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException), Action = "http://tempuri.org/IServerRegistrationFacade/RegisterClientTExceptionFault", Name = "TException", Namespace = "http://schemas.datacontract.org/2004/07/SWConfigDataSharedLib.Exceptions")]
        Guid RegisterClient(out System.Guid ResellerID, out bool accessGranted, out string ServerSerialNumber, Guid KnwonClientID, Guid KnwonResellerClientID, string name, string server, string cryptedConnectionString);

        [OperationContract(Action = "http://tempuri.org/IServerRegistrationFacade/GetReportingPeriods", ReplyAction = "http://tempuri.org/IServerRegistrationFacade/GetReportingPeriodsResponse")]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException), Action = "http://tempuri.org/IServerRegistrationFacade/GetReportingPeriodsTExceptionFault", Name = "TException", Namespace = "http://schemas.datacontract.org/2004/07/SWConfigDataSharedLib.Exceptions")]
        TReportingPeriod[] GetReportingPeriods(System.Guid ClientID);
    }
}
