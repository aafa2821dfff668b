/*
 * Declares the WCF contract for fax jobs: general service calls (ping, version checks, current
 * user, roles, timeout), editing fax job entries and enums, reading and setting job status,
 * locking jobs, filtered queue and inbox views, job control and the fax journal. Every operation
 * except Ping declares a TException fault. ProtectionLevel None means the contract itself requires
 * neither signing nor encryption of messages.
 */
namespace RenviLix.WebServices.Interfaces
{
    using RenviLix.Security;
    using RenviLix.Transport.FaxJobs;
    using RenviLix.Transport;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Exceptions;
    using System.Linq;
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Fax jobs of the fax clients and the fax server (CFaxJobEnumImpl), rebuilt from its implementation.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface IFaxJobEnum
    {
        /// <summary>
        /// The only operation without a FaultContract, so no typed TException fault is declared for
        /// it.
        /// </summary>
        [OperationContract]
        void Ping();

        [OperationContract]
        [FaultContract(typeof(TException))]
        String[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserID();

        /// <summary>
        /// Returns an int and also sends the user name back through the out parameter.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserName(out String UserName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void CheckVersion();

        [OperationContract]
        [FaultContract(typeof(TException))]
        Boolean HasRole(BuildInRoles role);

        [OperationContract]
        [FaultContract(typeof(TException))]
        String[] GetPossibleIpPbxUserNames();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TimeSpan GetServerRequestTimeOut();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void Clear(Guid RowId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TOrderBy[] getOrderByList();

        /// <summary>
        /// Because the entry is passed by ref, WCF sends it to the service and returns the
        /// service's version of it in the reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEntry(ref Transport.FaxJobs.TFaxJobEnum.TFaxJobEntry entry, Boolean validateAndSave);

        /// <summary>
        /// The enum is passed by ref, so the caller receives it back in the reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEnum(ref TFaxJobEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void reloadEnum(ref Transport.FaxJobs.TFaxJobEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TValueList[] getValueLists(UInt32 ValueLists);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxJobStatusEnum getFaxJobStatusEnum();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxJobStatusEnum.TFaxJobStatusEntry getFaxJobStatusEntry(Int32 JobID);

        /// <summary>
        /// Takes the job ID separately from the status entry that is sent for it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void setFaxJobStatusEntry(Int32 JobID, TFaxJobStatusEnum.TFaxJobStatusEntry entry);

        /// <summary>
        /// Takes a job ID and a Boolean value.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void LockJob(int JobID, Boolean value);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int UnlockAllJobs();

        [OperationContract]
        [FaultContract(typeof(TException))]
        Int32 GetTotalNumberofFaxJobs();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxJobEnum getEnumByID(Int32 JobID, Guid lastDataRowID);

        /// <summary>
        /// Both filters are Int32 masks, passed as arguments separate from the returned view enum.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxServerQueueViewEnum getFaxServerQueueView(Int32 PriorityMask, Int32 StatusMask);

        /// <summary>
        /// Besides the status mask, the caller supplies a Top value and an OldestOnTop flag.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxAdminJobQueueViewEnum getFaxAdminJobQueueView(Int32 StatusMask, Int32 Top, Boolean OldestOnTop);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxClientInboxViewEnum getFaxclientInboxView(Int32 StatusMask);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxClientOutboxViewEnum getFaxclientOutboxView(Int32 StatusMask);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxClientArchiveViewEnum getFaxclientArchiveView(Int32 StatusMask);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxPrinterGatewayViewEnum getFaxPrinterGatewayView(Int32 StatusMask, String strGatewayName);

        /// <summary>
        /// The action is sent as a raw UInt32 together with a reason string.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void ControlFaxJob(Int32 JobID, UInt32 Action, String Reason);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxJournalEnum getFaxJournal(DateTime LimitDate, Int32 LimitCount);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void addFaxJournalEntry(TFaxJournalEnum.TFaxJournalEntry tEntry);

        /// <summary>
        /// The limit is named as a UTC date, while getFaxJournal takes a DateTime with no such
        /// marker.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int deleteFaxJournalUpToDate(DateTime LimitDateUTC);

        /// <summary>
        /// Takes a count of the oldest journal entries to delete and returns an int.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int deleteOldestFaxJournalEntries(int Count);
    }
}
