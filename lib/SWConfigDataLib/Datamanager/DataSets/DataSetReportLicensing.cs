// Typed DataSet DataSetReportLicensing: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetReportLicensing : TypedDataSet
    {
        /// <summary>
        /// Each table's name is fixed in its own constructor. The accessor properties and Relate
        /// below look tables up by that same string, so the two must stay identical.
        /// </summary>
        public DataSetReportLicensing() : base("DataSetReportLicensing", new ResellerDataTable(), new ClientDataTable(), new ReportListDataTable(), new ReportingPeriodsDataTable())
        {
            // Makes each Client row a child of the Reseller row with the same ResellerID. Both
            // columns are declared Guid with !, and a DataRelation needs its parent and child
            // columns to have the same type.
            Relate("FK_Reseller_Client", "Reseller", "ResellerID", "Client", "ResellerID");
        }

        /// <summary>
        /// Looks the table up by the name "Reseller" given in ResellerDataTable's constructor.
        /// </summary>
        public ResellerDataTable Reseller => Table<ResellerDataTable>("Reseller");

        public class ResellerDataTable : TypedTable<ResellerRow>
        {
            /// <summary>
            /// The schema string lists columns as name:type. ResellerID is named separately as the
            /// key. Name carries ! while EMail, Street, ZIP, City and ProviderEMail do not. Only
            /// ResellerID and EMail get typed properties on the row, so the other columns are
            /// reached by name through the row indexer.
            /// </summary>
            public ResellerDataTable() : base("Reseller", "ResellerID", "ResellerID:Guid! Name:string! EMail:string Street:string ZIP:string City:string ProviderEMail:string") { }
        }

        public class ResellerRow : TypedRow
        {
            /// <summary>
            /// This constructor is internal, so rows come only from the table, which supplies the
            /// DataRowBuilder that System.Data row constructors take.
            /// </summary>
            internal ResellerRow(DataRowBuilder builder) : base(builder) { }
            public Guid ResellerID { get => F<Guid>("ResellerID"); set => this["ResellerID"] = value; }
            public string EMail { get => F<string>("EMail"); set => this["EMail"] = value; }
        }

        public ClientDataTable Client => Table<ClientDataTable>("Client");

        public class ClientDataTable : TypedTable<ClientRow>
        {
            /// <summary>
            /// ClientID is the key that FindByClientID searches. DataSource, DataBaseName,
            /// ClientConnection, ExpirationDate and DeactivationDate carry no ! and the rest do. Of
            /// those five, only DeactivationDate has null helpers on the row.
            /// </summary>
            public ClientDataTable() : base("Client", "ClientID", "ClientID:Guid! ResellerID:Guid! Name:string! Server:string! DataSource:string DataBaseName:string ClientConnection:string FirstClientAccess:DateTime! ExpirationDate:DateTime DeactivationDate:DateTime Status:short!") { }
            /// <summary>
            /// NewClientRow returns a row not yet in the table. Set its ! columns, then pass it to
            /// AddClientRow, which attaches it through Rows.Add.
            /// </summary>
            public ClientRow NewClientRow() => NewTypedRow();
            public void AddClientRow(ClientRow row) => Rows.Add(row);
            public ClientRow FindByClientID(Guid clientID) => Find(clientID);
        }

        public class ClientRow : TypedRow
        {
            internal ClientRow(DataRowBuilder builder) : base(builder) { }
            public Guid ClientID { get => F<Guid>("ClientID"); set => this["ClientID"] = value; }
            /// <summary>
            /// Holds the parent Reseller's key; FK_Reseller_Client matches on this column.
            /// </summary>
            public Guid ResellerID { get => F<Guid>("ResellerID"); set => this["ResellerID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public string Server { get => F<string>("Server"); set => this["Server"] = value; }
            public string DataSource { get => F<string>("DataSource"); set => this["DataSource"] = value; }
            public string DataBaseName { get => F<string>("DataBaseName"); set => this["DataBaseName"] = value; }
            public string ClientConnection { get => F<string>("ClientConnection"); set => this["ClientConnection"] = value; }
            public DateTime FirstClientAccess { get => F<DateTime>("FirstClientAccess"); set => this["FirstClientAccess"] = value; }
            public DateTime ExpirationDate { get => F<DateTime>("ExpirationDate"); set => this["ExpirationDate"] = value; }
            public DateTime DeactivationDate { get => F<DateTime>("DeactivationDate"); set => this["DeactivationDate"] = value; }
            public short Status { get => F<short>("Status"); set => this["Status"] = value; }
            /// <summary>
            /// SetDeactivationDateNull writes DBNull.Value. IsDeactivationDateNull tells that empty
            /// state apart from a stored date before DeactivationDate is read.
            /// </summary>
            public bool IsDeactivationDateNull() => IsNull("DeactivationDate");
            public void SetDeactivationDateNull() => this["DeactivationDate"] = DBNull.Value;
        }

        public ReportListDataTable ReportList => Table<ReportListDataTable>("ReportList");

        public class ReportListDataTable : TypedTable<ReportListRow>
        {
            /// <summary>
            /// Also stores "Report" under the DbTable key of the table's ExtendedProperties, so
            /// code reading that key gets a name different from the DataSet table name ReportList.
            /// ResellerID and ReportType have no typed properties on ReportListRow.
            /// </summary>
            public ReportListDataTable() : base("ReportList", "ReportID", "ReportID:Guid! ResellerID:Guid! ReportType:short! PeriodBegin:DateTime! PeriodEnd:DateTime! GenerationDate:DateTime!") { ExtendedProperties["DbTable"] = "Report"; }
        }

        public class ReportListRow : TypedRow
        {
            internal ReportListRow(DataRowBuilder builder) : base(builder) { }
            public Guid ReportID { get => F<Guid>("ReportID"); set => this["ReportID"] = value; }
            public DateTime PeriodBegin { get => F<DateTime>("PeriodBegin"); set => this["PeriodBegin"] = value; }
            public DateTime PeriodEnd { get => F<DateTime>("PeriodEnd"); set => this["PeriodEnd"] = value; }
            public DateTime GenerationDate { get => F<DateTime>("GenerationDate"); set => this["GenerationDate"] = value; }
        }

        public ReportingPeriodsDataTable ReportingPeriods => Table<ReportingPeriodsDataTable>("ReportingPeriods");

        public class ReportingPeriodsDataTable : TypedTable<ReportingPeriodsRow>
        {
            /// <summary>
            /// The empty key argument leaves this table without a key column or a FindBy method.
            /// Its rows expose no typed properties, so ClientID, PeriodBegin and PeriodEnd are
            /// reached only by name through the row indexer.
            /// </summary>
            public ReportingPeriodsDataTable() : base("ReportingPeriods", "", "ClientID:Guid! PeriodBegin:DateTime! PeriodEnd:DateTime!") { }
        }

        public class ReportingPeriodsRow : TypedRow
        {
            internal ReportingPeriodsRow(DataRowBuilder builder) : base(builder) { }
        }
    }
}
