/*
 * DMFaxJob fills the FaxJobs and FaxJobStatus tables of a DataSetFaxServer through the DMBase fill
 * helpers and writes them back with Update. Its queue views share FillMasked, which adds a WHERE
 * condition on bit masks and an ORDER BY to the select of the FaxJobs columns. DMFaxServer does
 * the same for the fax client settings and the fax journal, and adds counts and a journal purge.
 * Views with a row limit read every matching row and then cut the table down in memory.
 */
using System;
using System.Data;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>The fax jobs (FaxJobs, FaxJobStatus) and the queue views the fax clients and servers read.</summary>
    public class DMFaxJob : DMBase
    {
        /// <summary>
        /// All has the same value as Status, so both ask for the status rows only.
        /// </summary>
        [Flags]
        public enum SubtableNames { None = 0, Status = 1, All = 1 }

        [Flags]
        public enum ValueLists { None = 0, Users = 1 }

        /// <summary>Fax directions (FaxJobs.Direction).</summary>
        public enum Direction { Outgoing = 0, Incoming = 1 }

        /// <summary>
        /// A static field shared by every instance; selectSingleEntry uses it whenever subtables
        /// are asked for.
        /// </summary>
        public static SubtableNames embeddedSubTables = SubtableNames.Status;

        public DMFaxJob() { }

        public DMFaxJob(SDBConnection connection, bool unused = false) : base(connection) { }

        public void fillDataSetByJobID(DataSetFaxServer ds, int JobID, SubtableNames sub)
        {
            FillWhere(ds.FaxJobs, "[JobID] = @p0", JobID);
            // The status rows are read only when the Status bit is set in sub.
            if ((sub & SubtableNames.Status) != 0)
                fillDataSetWithFaxJobStatusByJobID(ds, JobID);
        }

        public DataSetFaxServer.FaxJobsRow selectSingleEntry(ref DataSetFaxServer ds, int JobID, bool withSubtables)
        {
            fillDataSetByJobID(ds, JobID, withSubtables ? embeddedSubTables : SubtableNames.None);
            // The lookup goes by the primary key of FaxJobs and returns null when no job with that
            // ID was read.
            return ds.FaxJobs.FindByJobID(JobID);
        }

        public void fillDataSetWithFaxJobStatusByJobID(DataSetFaxServer ds, int JobID) => FillWhere(ds.FaxJobStatus, "[JobID] = @p0", JobID);

        /// <summary>
        /// Deletions go FaxJobStatus first and then FaxJobs; inserts go FaxJobs first, so a new
        /// job's identity can reach its status rows before they are written.
        /// </summary>
        public int updateDataSet(DataSetFaxServer ds) => Update(ds, "FaxJobs", "FaxJobStatus");

        public int updateDataSetWithFaxJobStatus(DataSetFaxServer ds) => Update(ds.FaxJobStatus);

        /// <summary>The jobs the fax server still has to process, whose priority and status bits are in the masks, by priority.</summary>
        public void fillDataSetWithFaxServerQueueView(DataSetFaxServer ds, int PriorityMask, int StatusMask) =>
            FillMasked(ds, "(([Priority] & @p0) <> 0 OR [Priority] = 0) AND ([Status] & @p1) <> 0", "[Priority] DESC, [CreationTime]", PriorityMask, StatusMask);

        /// <summary>At most Top jobs whose status bits are in the mask, oldest or newest first.</summary>
        public void fillDataSetWithFaxAdminQueueView(DataSetFaxServer ds, int StatusMask, int Top, bool OldestOnTop)
        {
            // An empty suffix sorts ascending, so the oldest job comes first.
            FillMasked(ds, "([Status] & @p0) <> 0", "[CreationTime]" + (OldestOnTop ? "" : " DESC"), StatusMask);
            // Top of 0 or less keeps all rows; with 12 rows and Top 5, indexes 11 down to 5 go and
            // 5 remain. RemoveAt takes the rows out without marking them deleted, so a later
            // Update leaves them in the database.
            for (int i = ds.FaxJobs.Count - 1; Top > 0 && i >= Top; i--)
                ds.FaxJobs.Rows.RemoveAt(i);
        }

        public void fillDataSetWithFaxClientInboxView(DataSetFaxServer ds, int IpPbxUserID, int StatusMask) =>
            FillMasked(ds, "[UserID] = @p0 AND [Direction] = @p1 AND ([Status] & @p2) <> 0", "[CreationTime] DESC", IpPbxUserID, (int)Direction.Incoming, StatusMask);

        public void fillDataSetWithFaxClientOutboxView(DataSetFaxServer ds, int IpPbxUserID, int StatusMask) =>
            FillMasked(ds, "[UserID] = @p0 AND [Direction] = @p1 AND ([Status] & @p2) <> 0", "[CreationTime] DESC", IpPbxUserID, (int)Direction.Outgoing, StatusMask);

        public void fillDataSetWithFaxClientArchiveView(DataSetFaxServer ds, int IpPbxUserID, int StatusMask) =>
            FillMasked(ds, "[UserID] = @p0 AND ([Status] & @p1) <> 0", "[CreationTime] DESC", IpPbxUserID, StatusMask);

        public void fillDataSetWithFaxPrinterGatewayView(DataSetFaxServer ds, int StatusMask, string GatewayName) =>
            FillMasked(ds, "[PrinterGateway] = @p1 AND ([Status] & @p0) <> 0", "[CreationTime]", StatusMask, GatewayName);

        private void FillMasked(DataSetFaxServer ds, string where, string order, params object[] args) =>
            Fill(ds.FaxJobs, Select(ds.FaxJobs) + " WHERE " + where + " ORDER BY " + order, args);

        /// <summary>
        /// The Users table is added and filled only when the Users bit is set in lists.
        /// </summary>
        public DataSet getValueLists(ValueLists lists) => ValueLists(lists, List(ValueLists.Users, "SELECT [UserID], [Name] FROM [Users]"));
    }

    /// <summary>The fax server's settings, the fax clients' settings and the fax journal.</summary>
    public class DMFaxServer : DMBase
    {
        /// <summary>A change the fax server instances are told about.</summary>
        public class FaxServerNotify
        {
            public enum NotifyTypeID { Config = 0, FaxNumber = 1 }

            public enum ActionTypeID { UpdateConfig = 0, ModifyChannel = 1 }

            /// <summary>
            /// A notification built without a type is a Config notification.
            /// </summary>
            public FaxServerNotify(ActionTypeID action, int id) : this(NotifyTypeID.Config, action, id) { }

            public FaxServerNotify(NotifyTypeID type, ActionTypeID action, int id)
            {
                NotifyType = type;
                Action = action;
                ID = id;
            }

            public NotifyTypeID NotifyType { get; }

            public ActionTypeID Action { get; }

            public int ID { get; }
        }

        public DMFaxServer() { }

        public DMFaxServer(SDBConnection connection, bool unused = false) : base(connection) { }

        public void fillDataSetWithFaxClientSettings(DataSetFaxServer ds, int UserID) => FillWhere(ds.FaxClientLocalConfig, "[UserID] = @p0", UserID);

        public int updateDataSetWithFaxClientSettings(DataSetFaxServer ds) => Update(ds.FaxClientLocalConfig);

        /// <summary>At most LimitCount journal entries up to LimitDate, newest first (all with a count of 0 or less).</summary>
        public void fillDataSetWithFaxJournalView(DataSetFaxServer ds, DateTime LimitDate, int LimitCount)
        {
            Fill(ds.FaxJournal, Select(ds.FaxJournal) + " WHERE [DateTime] <= @p0 ORDER BY [DateTime] DESC", LimitDate);
            // A LimitCount of 0 or less keeps every entry up to LimitDate; the removed rows are
            // not marked deleted either.
            for (int i = ds.FaxJournal.Count - 1; LimitCount > 0 && i >= LimitCount; i--)
                ds.FaxJournal.Rows.RemoveAt(i);
        }

        public int updateDataSetWithFaxJournalView(DataSetFaxServer ds) => Update(ds.FaxJournal);

        /// <summary>Deletes the journal entries up to the date and returns how many.</summary>
        public int DeleteJournalUpToDate(DateTime LimitDateUTC) => Exec("DELETE FROM [FaxJournal] WHERE [DateTime] <= @p0", LimitDateUTC);

        /// <summary>
        /// Scalar converts the count to int and returns 0 when the result is NULL.
        /// </summary>
        public int GetFaxJobCount() => Scalar<int>("SELECT COUNT(*) FROM [FaxJobs]");

        /// <summary>How many users own at least one internal fax number.</summary>
        public int GetFaxUserCountCount() => Scalar<int>("SELECT COUNT(DISTINCT [UserID]) FROM [InternalNumbers] WHERE [IsFaxNumber] = 1 AND [UserID] IS NOT NULL");
    }
}
