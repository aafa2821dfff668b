using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>
    /// The usage reports of a hosting installation: resellers (Reseller) and their client servers
    /// (Client), the reports (Report) with the documents mailed for them (ReportDoc), and the daily
    /// accounting snapshots the clients upload (Accounting, named by AccountingItems and FeatureList).
    /// </summary>
    public class DMReport : DMBase
    {
        /// <summary>Name, first access and deactivation date of a client server.</summary>
        public class ClientInfo
        {
            public string m_sServer;
            public DateTime m_scFirstAccess;
            public DateTime m_scDeactivationDate;
        }

        private DbConnection readerConnection;

        private const string Accountings = " FROM [Accounting] a JOIN [Client] c ON c.[ClientID] = a.[ClientID] JOIN [Report] r ON r.[ResellerID] = c.[ResellerID] "
            + "WHERE r.[ReportID] = @p0 AND a.[AccountingTime] >= r.[PeriodBegin] AND a.[AccountingTime] < r.[PeriodEnd]";

        public DMReport() { }

        public DMReport(SDBConnection connection, bool unused = false) : base(connection) { }

        /// <summary>Every reseller with the generation time of its last report (SQL minimum date when there is none).</summary>
        public Hashtable LastReportTimes()
        {
            var result = new Hashtable();
            foreach (DataRow row in Query("SELECT s.[ResellerID], (SELECT MAX(r.[GenerationDate]) FROM [Report] r WHERE r.[ResellerID] = s.[ResellerID]) FROM [Reseller] s").Rows)
                result[row[0]] = row[1] is DateTime time ? time : System.Data.SqlTypes.SqlDateTime.MinValue.Value;
            return result;
        }

        public string GetResellerName(Guid resellerID) => Scalar<string>("SELECT [Name] FROM [Reseller] WHERE [ResellerID] = @p0", resellerID);

        /// <summary>An automatic report of the reseller without documents, or Guid.Empty.</summary>
        public Guid GetReportWithNoDocuments(Guid resellerID) =>
            Column<Guid>("SELECT r.[ReportID] FROM [Report] r WHERE r.[ResellerID] = @p0 AND r.[ReportType] = @p1 "
                + "AND NOT EXISTS (SELECT 1 FROM [ReportDoc] d WHERE d.[ReportID] = r.[ReportID]) ORDER BY r.[GenerationDate]", resellerID, (short)ReportType.automatic).FirstOrDefault();

        public void GetReportPeriod(Guid reportID, out DateTime start, out DateTime end)
        {
            DataRow row = Query("SELECT [PeriodBegin], [PeriodEnd] FROM [Report] WHERE [ReportID] = @p0", reportID).Rows.Cast<DataRow>().FirstOrDefault()
                ?? throw new ArgumentException("Unknown report " + reportID);
            start = (DateTime)row[0];
            end = (DateTime)row[1];
        }

        public bool IsReportManual(Guid reportID) => Scalar<short>("SELECT [ReportType] FROM [Report] WHERE [ReportID] = @p0", reportID) == (short)ReportType.manual;

        /// <summary>Where the reseller's next report starts: the end of its last report, else its clients' first access, else now.</summary>
        public DateTime NewReportPeriodStart(Guid resellerID) =>
            Scalar<DateTime?>("SELECT MAX([PeriodEnd]) FROM [Report] WHERE [ResellerID] = @p0", resellerID)
            ?? Scalar<DateTime?>("SELECT MIN([FirstClientAccess]) FROM [Client] WHERE [ResellerID] = @p0", resellerID)
            ?? DateTime.UtcNow;

        /// <summary>Stores a document of the report for the vendor or the provider and returns its ID.</summary>
        public void CreateReportDoc(Guid reportID, bool toVendor, string address, string subject, string body, byte[] document, out Guid reportDocID)
        {
            reportDocID = Guid.NewGuid();
            Exec("INSERT INTO [ReportDoc] ([ReportDocID], [ReportID], [Recipient], [RecipientAddress], [MailSubject], [MailBody], [ReportDoc], [Sent]) "
                + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, 0)", reportDocID, reportID, (toVendor ? Recipient.s : Recipient.p).ToString(), address ?? string.Empty, subject, body, document);
        }

        public string RecipientAddress(Guid reportDocID) => Scalar<string>("SELECT [RecipientAddress] FROM [ReportDoc] WHERE [ReportDocID] = @p0", reportDocID);

        public Recipient GetRecipient(Guid reportDocID) =>
            (Recipient)Enum.Parse(typeof(Recipient), Scalar<string>("SELECT [Recipient] FROM [ReportDoc] WHERE [ReportDocID] = @p0", reportDocID) ?? Recipient.p.ToString());

        public void MailData(Guid reportDocID, out string subject, out string body, out byte[] document)
        {
            DataRow row = Query("SELECT [MailSubject], [MailBody], [ReportDoc] FROM [ReportDoc] WHERE [ReportDocID] = @p0", reportDocID).Rows.Cast<DataRow>().FirstOrDefault()
                ?? throw new ArgumentException("Unknown report document " + reportDocID);
            subject = row[0] as string;
            body = row[1] as string;
            document = row[2] as byte[];
        }

        /// <summary>Records whether the document was sent, and when.</summary>
        public void SetSendStati(Guid reportDocID, bool sent) =>
            Exec("UPDATE [ReportDoc] SET [Sent] = @p1, [SendTime] = @p2 WHERE [ReportDocID] = @p0", reportDocID, sent, sent ? (object)DateTime.UtcNow : DBNull.Value);

        public string GetProviderEmailAddressByReportId(Guid reportID) =>
            Scalar<string>("SELECT s.[ProviderEMail] FROM [Report] r JOIN [Reseller] s ON s.[ResellerID] = r.[ResellerID] WHERE r.[ReportID] = @p0", reportID) ?? string.Empty;

        public void GetResellerData(Guid reportID, out string name, out string street, out string zip, out string city)
        {
            DataRow row = Query("SELECT s.[Name], s.[Street], s.[ZIP], s.[City] FROM [Report] r JOIN [Reseller] s ON s.[ResellerID] = r.[ResellerID] WHERE r.[ReportID] = @p0", reportID)
                .Rows.Cast<DataRow>().FirstOrDefault();
            name = row?[0] as string ?? string.Empty;
            street = row?[1] as string ?? string.Empty;
            zip = row?[2] as string ?? string.Empty;
            city = row?[3] as string ?? string.Empty;
        }

        /// <summary>Feature names by feature ID.</summary>
        public Hashtable FeatureNames() => Table("SELECT [FeatureID], [Name] FROM [FeatureList]");

        /// <summary>Accounting item names by item type.</summary>
        public Hashtable AccountingItemNames() => Table("SELECT [ItemType], [Name] FROM [AccountingItems]");

        public Hashtable ClientInfos()
        {
            var result = new Hashtable();
            foreach (DataRow row in Query("SELECT [ClientID], [Server], [FirstClientAccess], [DeactivationDate] FROM [Client]").Rows)
                result[row[0]] = new ClientInfo { m_sServer = row[1] as string, m_scFirstAccess = To<DateTime>(row[2]), m_scDeactivationDate = row[3] is DateTime d ? d : System.Data.SqlTypes.SqlDateTime.MaxValue.Value };
            return result;
        }

        private Hashtable Table(string sql)
        {
            var result = new Hashtable();
            foreach (DataRow row in Query(sql).Rows)
                result[row[0]] = row[1];
            return result;
        }

        /// <summary>The accounting snapshots of the report's period and reseller, by client and time.</summary>
        public SqlDataReader AccountingDataReaderRaw(Guid reportID) =>
            Reader("SELECT a.[ClientID] AS [Client], a.[AccountingTime] AS [Time], a.[ItemType], a.[FeatureID] AS [Feature], a.[Amount], a.[FeatureProfile] AS [FProfile], a.[Status]"
                + Accountings + " AND a.[ClientAccess] IS NULL ORDER BY a.[ClientID], a.[AccountingTime]", reportID);

        /// <summary>The snapshots of the report that failed.</summary>
        public SqlDataReader AccountingDataReaderRawForFailedAccounting(Guid reportID) =>
            Reader("SELECT a.[ClientID] AS [Client], a.[AccountingTime] AS [Time]" + Accountings + " AND a.[Status] <> @p1 ORDER BY a.[ClientID], a.[AccountingTime]",
                reportID, (short)DMReportLicensing.SnapshotStatus.Succeeded);

        /// <summary>The registrations (client accesses) of the clients in the report's period.</summary>
        public SqlDataReader AccountingDataReaderRawForClientChecks(Guid reportID) =>
            Reader("SELECT a.[ClientID] AS [Client], a.[ClientAccess]" + Accountings + " AND a.[ClientAccess] IS NOT NULL ORDER BY a.[ClientID]", reportID);

        private SqlDataReader Reader(string sql, params object[] args)
        {
            SqlConnectionClose();
            readerConnection = Open();
            return (SqlDataReader)Command(readerConnection, sql, args).ExecuteReader();
        }

        /// <summary>Closes the connection of the last reader.</summary>
        public void SqlConnectionClose()
        {
            readerConnection?.Dispose();
            readerConnection = null;
        }
    }

    /// <summary>Reports, resellers and the registration of client servers for the usage reports.</summary>
    public class DMReportLicensing : DMBase
    {
        /// <summary>Result of a client's accounting snapshot (Accounting.Status).</summary>
        public enum SnapshotStatus : short { Failed = 0, Succeeded = 1 }

        public DMReportLicensing() { }

        public DMReportLicensing(SDBConnection connection, bool unused = false) : base(connection) { }

        /// <summary>Creates a report of the reseller for the period and returns its ID.</summary>
        public Guid CreateReport(Guid resellerID, ReportType type, DateTime periodBegin, DateTime periodEnd)
        {
            Guid reportID = Guid.NewGuid();
            Exec("INSERT INTO [Report] ([ReportID], [ResellerID], [ReportType], [PeriodBegin], [PeriodEnd], [GenerationDate]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                reportID, resellerID, (short)type, periodBegin, periodEnd, DateTime.UtcNow);
            return reportID;
        }

        public void DeleteReport(Guid reportID) => Exec("DELETE FROM [Report] WHERE [ReportID] = @p0", reportID);

        public void DeleteReportDocs(Guid reportID) => Exec("DELETE FROM [ReportDoc] WHERE [ReportID] = @p0", reportID);

        public void DeleteAccountings() => Exec("DELETE FROM [Accounting]");

        public DataSetReportLicensing.ClientRow GetClient(Guid clientID)
        {
            var ds = new DataSetReportLicensing();
            fillDataSetWithClientsByClientID(ds, clientID);
            return ds.Client.FindByClientID(clientID);
        }

        /// <summary>
        /// Registers a client server: a new one (unknown ID) is added with its first access now and no
        /// access granted yet; a known one gets the given name, server and database. changed tells
        /// whether anything was stored.
        /// </summary>
        public DataSetReportLicensing.ClientRow AddClient(Guid clientID, Guid resellerID, string name, string server, string clientConnection, string dataSource,
            string dataBaseName, out bool changed)
        {
            var ds = new DataSetReportLicensing();
            fillDataSetWithClientsByClientID(ds, clientID);
            DataSetReportLicensing.ClientRow row = ds.Client.FindByClientID(clientID);
            if (row == null)
            {
                row = ds.Client.NewClientRow();
                row.ClientID = clientID == Guid.Empty ? Guid.NewGuid() : clientID;
                row.FirstClientAccess = DateTime.UtcNow;
                row.ExpirationDate = DateTime.UtcNow;
                row.Status = (short)ClientStatus.Missing;
                ds.Client.AddClientRow(row);
            }
            if (row.RowState == DataRowState.Added || resellerID != Guid.Empty)
                row.ResellerID = resellerID;
            row.Name = name;
            row.Server = server;
            row.ClientConnection = clientConnection;
            row.DataSource = dataSource;
            row.DataBaseName = dataBaseName;
            changed = row.RowState == DataRowState.Added || row.ItemArray.Where((v, i) => !Equals(v, row[i, DataRowVersion.Original])).Any();
            if (changed)
                updateDataSet(ds);
            else
                row.AcceptChanges();
            return row;
        }

        /// <summary>Counts a registration of the client (a client access entry in Accounting).</summary>
        public void AddClientAccessAccounting(Guid clientID) =>
            Exec("INSERT INTO [Accounting] ([ClientID], [AccountingTime], [AccountingDay], [Status], [ClientAccess]) VALUES (@p0, @p1, @p2, @p3, 1)",
                clientID, DateTime.UtcNow, DateTime.UtcNow.Date, (short)SnapshotStatus.Succeeded);

        public void fillDataSetWithAllResellers(DataSetReportLicensing ds)
        {
            FillWhere(ds.Reseller, null);
            FillWhere(ds.Client, null);
        }

        public void fillDataSetWithReseller(DataSetReportLicensing ds, Guid resellerID) => FillWhere(ds.Reseller, "[ResellerID] = @p0", resellerID);

        public void fillDataSetWithAllClients(DataSetReportLicensing ds) => FillWhere(ds.Client, null);

        public void fillDataSetWithClientsByClientID(DataSetReportLicensing ds, Guid clientID) => FillWhere(ds.Client, "[ClientID] = @p0", clientID);

        public void fillDataSetWithReportList(DataSetReportLicensing ds) => Fill(ds.ReportList, Select(ds.ReportList) + " ORDER BY [GenerationDate]");

        /// <summary>The newest report of the type.</summary>
        public void fillDataSetWithLastReport(DataSetReportLicensing ds, ReportType type) =>
            FillWhere(ds.ReportList, "[ReportType] = @p0 AND [GenerationDate] = (SELECT MAX([GenerationDate]) FROM [Report] WHERE [ReportType] = @p0)", (short)type);

        /// <summary>The periods of the reports of the client's reseller since the client's first access.</summary>
        public void fillDataSetWithReportPreriodList(DataSetReportLicensing ds, Guid clientID, DateTime firstAccess) =>
            Fill(ds.ReportingPeriods, "SELECT c.[ClientID], r.[PeriodBegin], r.[PeriodEnd] FROM [Report] r JOIN [Client] c ON c.[ResellerID] = r.[ResellerID] "
                + "WHERE c.[ClientID] = @p0 AND r.[PeriodEnd] > @p1 ORDER BY r.[PeriodBegin]", clientID, firstAccess);

        public int updateDataSet(DataSetReportLicensing ds) => Update(ds, "Reseller", "Client", "ReportList");
    }
}
