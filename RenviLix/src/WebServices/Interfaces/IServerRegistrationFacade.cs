/*
 * Declares a small WCF contract with a connection test, client registration and lookup of
 * reporting periods by client ID. Unlike the other contracts here, it has no Ping or session
 * operations.
 */
using System;
using System.ServiceModel;
using System.Net.Mail;

using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.EntitiesConcreteClass;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.MediaEventLib;
using SWConfigDataSharedLib.Enums;
using SWConfigDataLib.Security;
using RenviLix.Transport;

namespace RenviLix.WebServices.Interfaces
{
  [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
  public interface IServerRegistrationFacade
  {

    [OperationContract]
    [FaultContract(typeof(TException))]
    void TestConnection();

    /// <summary>
    /// Returns a Guid and also sends back ResellerID, accessGranted and ServerSerialNumber as out
    /// values in the same reply. It keeps the contract's None protection level.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    Guid RegisterClient(Guid KnwonClientID, Guid KnwonResellerClientID, String name, String server, String cryptedConnectionString, out Guid ResellerID, out bool accessGranted, out string ServerSerialNumber);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TReportingPeriod[] GetReportingPeriods(Guid ClientID);
  }

}
