/*
 * Declares the WCF service contract through which a fax server registers itself by host name,
 * looks up fax number owners and fax forwarding entries, deletes fax jobs and fetches per-user
 * login IDs and PSK values. Every operation except Ping declares TException as its typed fault, so
 * a client can catch FaultException<TException> for errors the server reports through this
 * contract. The contract names IFaxFacadeCallback as its callback contract. It must therefore be
 * hosted on a duplex-capable binding, and the client supplies a callback object when it opens the
 * channel.
 */
namespace RenviLix.WebServices.Interfaces
{
    using IpPbx.Configuration.Controller.Adapter;
    using IpPbx.Configuration.Model.Info;
    using IpPbxCDSSharedServiceLib.Services.WCFUtils;
    using RenviLix.Security;
    using RenviLix.Server;
    using RenviLix.Transport.FaxServer;
    using RenviLix.Transport;
    using RenviLix.WebServices.WCFUtils;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Config;
    using SWConfigDataSharedLib.Exceptions;
    using SWConfigDataSharedLib.Tracing;
    using System.Collections.Generic;
    using System.Data;
    using System.ServiceModel;
    using System;

    /// <summary>
    /// Fax server registration, channels and jobs with the fax server callback (CFaxServerFacadeImpl), rebuilt from its implementation.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None, CallbackContract = typeof(IFaxFacadeCallback))]
    public interface IFaxServerFacade
    {
        /// <summary>
        /// Ping declares no fault contract, so any server-side error reaches the caller as an
        /// untyped fault and not as TException.
        /// </summary>
        [OperationContract]
        void Ping();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserID();

        /// <summary>
        /// The client passes nothing in, and two values come back in one reply: the int result and
        /// the UserName out parameter.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserName(out string UserName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void CheckVersion();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool HasRole(BuildInRoles role);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetPossibleIpPbxUserNames();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TimeSpan GetServerRequestTimeOut();

        [OperationContract]
        [FaultContract(typeof(TException))]
        Guid GetUserLoginID();

        /// <summary>
        /// This variant names the user by ID, where GetUserLoginID has no parameter to name one;
        /// GetCurrentPSK and GetCurrentPSKEx pair up the same way.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        Guid GetUserLoginIDEx(int UserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        byte[] GetCurrentPSK();

        [OperationContract]
        [FaultContract(typeof(TException))]
        byte[] GetCurrentPSKEx(int UserID);

        /// <summary>
        /// All job IDs travel in a single request as one array.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteFaxJobs(int[] jobIDs);

        /// <summary>
        /// RegisterFaxServer returns nothing, so the declared fault is its only way to report an
        /// error, whereas UnregisterFaxServer below also answers with a bool.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void RegisterFaxServer(string szHost, TFaxServerInfo faxServerInfo);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool UnregisterFaxServer(string szHost);

        /// <summary>
        /// Returns one string rather than a list, so the contract reports a single registered host.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetRegisteredFaxServer();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetInternalFaxNumberOwnerID(string number);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetNumberOfUserWithFaxNumbers();

        /// <summary>
        /// The enum result travels back in the same reply as three out values; numberOrName is the
        /// only input, even though it comes last in the signature.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxForwardingEnum GetFaxForwardingsForNumber(out int UserID, out string UserName, out string EMail, string numberOrName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetUserIdByUserName(string userName);

        /// <summary>
        /// The ICollection result is serialized as a sequence, so a generated client proxy sees an
        /// array or list and not the server's own collection type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<FaxForwardingEntryInfo> GetFaxForwardingsByUserId(int userId);

        /// <summary>
        /// Returns an int, which is the same type that DeleteFaxForwardingEntry takes as its
        /// faxForwardingId.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int AddFaxForwardingEntry(FaxForwardingEntryInfo entryInfo);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteFaxForwardingEntry(int faxForwardingId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetProductCulture();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetVelvodexAccessToken();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetMailSenderAddress();
    }
}
