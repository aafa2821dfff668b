// Typed DataSet DataSetFaxServer: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetFaxServer : TypedDataSet
    {
        /// <summary>
        /// Creates the data set with all five tables, so they exist before the relation below
        /// refers to them by name.
        /// </summary>
        public DataSetFaxServer() : base("DataSetFaxServer", new FaxServerConfigDataTable(), new FaxClientLocalConfigDataTable(), new FaxJobsDataTable(), new FaxJobStatusDataTable(), new FaxJournalDataTable())
        {
            // Makes FaxJobs the parent of FaxJobStatus, matched on JobID. This is the only
            // relation, so FaxJournal's JobID column is not tied to FaxJobs here.
            Relate("FK_FaxJobs_FaxJobStatus", "FaxJobs", "JobID", "FaxJobStatus", "JobID");
        }

        /// <summary>
        /// Each table property looks its table up by the same name its constructor passes to
        /// TypedTable.
        /// </summary>
        public FaxServerConfigDataTable FaxServerConfig => Table<FaxServerConfigDataTable>("FaxServerConfig");

        public class FaxServerConfigDataTable : TypedTable<FaxServerConfigRow>
        {
            /// <summary>
            /// ServerID is named separately ahead of the column list; the other configuration
            /// columns are read through the row indexer.
            /// </summary>
            public FaxServerConfigDataTable() : base("FaxServerConfig", "ServerID", "ServerID:int! H323Alias:string QueueScanInterval:int Bps:int FaxHeader:string JournalIncomingEnabled:bool JournalOutgoingEnabled:bool CoverPageFile:string ActivityLogType:int LastJournalPrintTime:DateTime") { }
        }

        /// <summary>
        /// Only ServerID has a typed property; every other column is reached by name.
        /// </summary>
        public class FaxServerConfigRow : TypedRow
        {
            internal FaxServerConfigRow(DataRowBuilder builder) : base(builder) { }
            public int ServerID { get => F<int>("ServerID"); set => this["ServerID"] = value; }
        }

        public FaxClientLocalConfigDataTable FaxClientLocalConfig => Table<FaxClientLocalConfigDataTable>("FaxClientLocalConfig");

        public class FaxClientLocalConfigDataTable : TypedTable<FaxClientLocalConfigRow>
        {
            /// <summary>
            /// One row per UserID, which is named separately ahead of the column list.
            /// </summary>
            public FaxClientLocalConfigDataTable() : base("FaxClientLocalConfig", "UserID", "UserID:int! FaxHeader:string CoverPageFile:string SendConfirmation:bool ConfirmationMode:int NotifyByEmail:bool EmailAddress:string PrinterName:string") { }
        }

        /// <summary>
        /// Like the other row classes in this data set, it types only its key column.
        /// </summary>
        public class FaxClientLocalConfigRow : TypedRow
        {
            internal FaxClientLocalConfigRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
        }

        public FaxJobsDataTable FaxJobs => Table<FaxJobsDataTable>("FaxJobs");

        public class FaxJobsDataTable : TypedTable<FaxJobsRow>
        {
            /// <summary>
            /// JobID is the column that FindByJobID searches, and the only one with a typed
            /// property on FaxJobsRow.
            /// </summary>
            public FaxJobsDataTable() : base("FaxJobs", "JobID", "JobID:int+ UserID:int Direction:int! Priority:int! Status:int! Number:string Subject:string Pages:int PrinterGateway:string CreationTime:DateTime! LastModification:DateTime") { }
            /// <summary>
            /// FaxJobs is the only table in this data set with a typed find method.
            /// </summary>
            public FaxJobsRow FindByJobID(int jobID) => Find(jobID);
        }

        public class FaxJobsRow : TypedRow
        {
            internal FaxJobsRow(DataRowBuilder builder) : base(builder) { }
            public int JobID { get => F<int>("JobID"); set => this["JobID"] = value; }
        }

        public FaxJobStatusDataTable FaxJobStatus => Table<FaxJobStatusDataTable>("FaxJobStatus");

        public class FaxJobStatusDataTable : TypedTable<FaxJobStatusRow>
        {
            /// <summary>
            /// Its JobID is the child side of the relation made in the constructor.
            /// </summary>
            public FaxJobStatusDataTable() : base("FaxJobStatus", "JobID", "JobID:int! Status:int! StatusText:string Pages:int LastModification:DateTime") { }
        }

        public class FaxJobStatusRow : TypedRow
        {
            internal FaxJobStatusRow(DataRowBuilder builder) : base(builder) { }
            public int JobID { get => F<int>("JobID"); set => this["JobID"] = value; }
        }

        public FaxJournalDataTable FaxJournal => Table<FaxJournalDataTable>("FaxJournal");

        public class FaxJournalDataTable : TypedTable<FaxJournalRow>
        {
            /// <summary>
            /// EntryID is named separately ahead of the column list, and it is the only column
            /// typed on FaxJournalRow.
            /// </summary>
            public FaxJournalDataTable() : base("FaxJournal", "EntryID", "EntryID:int+ JobID:int UserID:int Direction:int! Number:string Status:int! Pages:int DateTime:DateTime!") { }
        }

        public class FaxJournalRow : TypedRow
        {
            internal FaxJournalRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
        }
    }
}
