// Typed DataSet DataSetIppbxServer: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetIppbxServer : TypedDataSet
    {
        /// <summary>
        /// Registers eleven tables declared here, plus a fresh instance of
        /// DataSetPortBundle.PortParametersDataTable. That table type is reused from the other
        /// dataset instead of being declared in this one.
        /// </summary>
        public DataSetIppbxServer() : base("DataSetIppbxServer", new PortsDataTable(), new PortSelectionDataTable(), new UserNTAccountsDataTable(), new NumberMappingDataTable(), new RoutedNumbersDataTable(), new NumberOwnerListDataTable(), new NamesByNumberDataTable(), new PBXPhonebookDataTable(), new NumberPossibleHitsDataTable(), new UserPublicNumbersDataTable(), new UserInternalNumbersDataTable(), new DataSetPortBundle.PortParametersDataTable())
        {
            // This is the only relation in this dataset. Each Ports row is the parent of the
            // PortParameters rows that share its PortID, so it relies on the reused table having a
            // PortID column.
            Relate("FK_Ports_PortParameters", "Ports", "PortID", "PortParameters", "PortID");
        }

        public PortsDataTable Ports => Table<PortsDataTable>("Ports");

        /// <summary>The parameters of the ports (same table as the port bundle's).</summary>
        public DataSetPortBundle.PortParametersDataTable PortParameters => Table<DataSetPortBundle.PortParametersDataTable>("PortParameters");

        public class PortsDataTable : TypedTable<PortsRow>
        {
            /// <summary>
            /// PortID is declared int!, not int+, and PortBundleType is the one short column.
            /// MaxIncommingCalls keeps that spelling, which any code reading the column by name has
            /// to repeat.
            /// </summary>
            public PortsDataTable() : base("Ports", "PortID", "PortID:int! PortBundleID:int! Name:string! Host:string! Enabled:bool! MaxCalls:int MaxIncommingCalls:int MaxOutgoingCalls:int PortBundleName:string PortBundleType:short! LocationID:int! ProfileID:int! AccessPrefix:string Description:string") { }
            /// <summary>
            /// Ports is the only table in this dataset with a Find helper.
            /// </summary>
            public PortsRow FindByPortID(int portID) => Find(portID);
        }

        public class PortsRow : TypedRow
        {
            internal PortsRow(DataRowBuilder builder) : base(builder) { }
            public int PortID { get => F<int>("PortID"); set => this["PortID"] = value; }
        }

        public PortSelectionDataTable PortSelection => Table<PortSelectionDataTable>("PortSelection");

        public class PortSelectionDataTable : TypedTable<PortSelectionRow>
        {
            /// <summary>
            /// Besides the port's own columns, each row carries CallingNumber, CalledNumber and a
            /// required Priority. The table offers no lookup helper.
            /// </summary>
            public PortSelectionDataTable() : base("PortSelection", "", "PortID:int! PortBundleID:int! Name:string! Host:string! CallingNumber:string CalledNumber:string Priority:int!") { }
        }

        public class PortSelectionRow : TypedRow
        {
            /// <summary>
            /// This row type declares no typed properties, so its columns are reached only through
            /// the inherited indexer by name. The same holds for the other bare row types in this
            /// dataset.
            /// </summary>
            internal PortSelectionRow(DataRowBuilder builder) : base(builder) { }
        }

        public UserNTAccountsDataTable UserNTAccounts => Table<UserNTAccountsDataTable>("UserNTAccounts");

        public class UserNTAccountsDataTable : TypedTable<UserNTAccountsRow>
        {
            /// <summary>
            /// The key is EntryID rather than UserID, so the key alone does not limit a user to one
            /// NTAccount row.
            /// </summary>
            public UserNTAccountsDataTable() : base("UserNTAccounts", "EntryID", "EntryID:int! UserID:int! NTAccount:string! UserName:string!") { }
        }

        public class UserNTAccountsRow : TypedRow
        {
            internal UserNTAccountsRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
        }

        public NumberMappingDataTable NumberMapping => Table<NumberMappingDataTable>("NumberMapping");

        public class NumberMappingDataTable : TypedTable<NumberMappingRow>
        {
            /// <summary>
            /// InternalNumber and PublicNumber are declared without ! here, while UserPublicNumbers
            /// below declares both with !.
            /// </summary>
            public NumberMappingDataTable() : base("NumberMapping", "", "UserID:int! InternalNumber:string PublicNumber:string") { }
        }

        public class NumberMappingRow : TypedRow
        {
            internal NumberMappingRow(DataRowBuilder builder) : base(builder) { }
        }

        public RoutedNumbersDataTable RoutedNumbers => Table<RoutedNumbersDataTable>("RoutedNumbers");

        public class RoutedNumbersDataTable : TypedTable<RoutedNumbersRow>
        {
            /// <summary>
            /// RoutedNumbers has the columns of NumberOwnerList plus PortID and MatchLength.
            /// OwnerType is declared short, so a typed read of it needs short, not int.
            /// </summary>
            public RoutedNumbersDataTable() : base("RoutedNumbers", "", "OwnerType:short! OwnerID:int! Name:string Number:string! IsInternal:bool! IsFaxNumber:bool! Hide:bool! SiteID:int! PortID:int MatchLength:int!") { }
        }

        public class RoutedNumbersRow : TypedRow
        {
            internal RoutedNumbersRow(DataRowBuilder builder) : base(builder) { }
        }

        public NumberOwnerListDataTable NumberOwnerList => Table<NumberOwnerListDataTable>("NumberOwnerList");

        public class NumberOwnerListDataTable : TypedTable<NumberOwnerListRow>
        {
            /// <summary>
            /// This is the same column set as RoutedNumbers minus PortID and MatchLength, with
            /// Number required and Name declared without !.
            /// </summary>
            public NumberOwnerListDataTable() : base("NumberOwnerList", "", "OwnerType:short! OwnerID:int! Name:string Number:string! IsInternal:bool! IsFaxNumber:bool! Hide:bool! SiteID:int!") { }
        }

        public class NumberOwnerListRow : TypedRow
        {
            internal NumberOwnerListRow(DataRowBuilder builder) : base(builder) { }
        }

        public NamesByNumberDataTable NamesByNumber => Table<NamesByNumberDataTable>("NamesByNumber");

        public class NamesByNumberDataTable : TypedTable<NamesByNumberRow>
        {
            /// <summary>
            /// A narrower set than NumberOwnerList: there are no IsInternal or IsFaxNumber columns.
            /// </summary>
            public NamesByNumberDataTable() : base("NamesByNumber", "", "OwnerType:short! OwnerID:int! Name:string Number:string! Hide:bool! SiteID:int!") { }
        }

        public class NamesByNumberRow : TypedRow
        {
            internal NamesByNumberRow(DataRowBuilder builder) : base(builder) { }
        }

        public PBXPhonebookDataTable PBXPhonebook => Table<PBXPhonebookDataTable>("PBXPhonebook");

        public class PBXPhonebookDataTable : TypedTable<PBXPhonebookRow>
        {
            /// <summary>
            /// Here Name is declared with ! and Number without, which is the reverse of
            /// NamesByNumber and NumberOwnerList. Comment is the extra column.
            /// </summary>
            public PBXPhonebookDataTable() : base("PBXPhonebook", "", "OwnerType:short! OwnerID:int! Name:string! Number:string Hide:bool! SiteID:int! Comment:string") { }
        }

        public class PBXPhonebookRow : TypedRow
        {
            internal PBXPhonebookRow(DataRowBuilder builder) : base(builder) { }
        }

        public NumberPossibleHitsDataTable NumberPossibleHits => Table<NumberPossibleHitsDataTable>("NumberPossibleHits");

        public class NumberPossibleHitsDataTable : TypedTable<NumberPossibleHitsRow>
        {
            /// <summary>
            /// Four counters and one flag, all declared with !, so every row needs all five values.
            /// </summary>
            public NumberPossibleHitsDataTable() : base("NumberPossibleHits", "", "PublicNumberHits:int! InternalNumberHits:int! MobileNumberHits:int! ExternalNumberHits:int! IsExactMatch:bool!") { }
            /// <summary>
            /// Passes the arguments to AddValues in the column order of the list above. For
            /// example, AddNumberPossibleHitsRow(2, 1, 0, 0, false) lines up 2 with
            /// PublicNumberHits, 1 with InternalNumberHits, 0 with MobileNumberHits and
            /// ExternalNumberHits, and false with IsExactMatch.
            /// </summary>
            public NumberPossibleHitsRow AddNumberPossibleHitsRow(int PublicNumberHits, int InternalNumberHits, int MobileNumberHits, int ExternalNumberHits, bool IsExactMatch) => AddValues(PublicNumberHits, InternalNumberHits, MobileNumberHits, ExternalNumberHits, IsExactMatch);
        }

        public class NumberPossibleHitsRow : TypedRow
        {
            internal NumberPossibleHitsRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// All five properties read columns declared with !, so no null tests accompany them.
            /// </summary>
            public int PublicNumberHits { get => F<int>("PublicNumberHits"); set => this["PublicNumberHits"] = value; }
            public int InternalNumberHits { get => F<int>("InternalNumberHits"); set => this["InternalNumberHits"] = value; }
            public int MobileNumberHits { get => F<int>("MobileNumberHits"); set => this["MobileNumberHits"] = value; }
            public int ExternalNumberHits { get => F<int>("ExternalNumberHits"); set => this["ExternalNumberHits"] = value; }
            public bool IsExactMatch { get => F<bool>("IsExactMatch"); set => this["IsExactMatch"] = value; }
        }

        public UserPublicNumbersDataTable UserPublicNumbers => Table<UserPublicNumbersDataTable>("UserPublicNumbers");

        public class UserPublicNumbersDataTable : TypedTable<UserPublicNumbersRow>
        {
            /// <summary>
            /// UserPublicNumbers pairs a user's internal number with a public one, both required.
            /// UserInternalNumbers below keeps only the internal number.
            /// </summary>
            public UserPublicNumbersDataTable() : base("UserPublicNumbers", "", "UserID:int! InternalNumber:string! PublicNumber:string!") { }
        }

        public class UserPublicNumbersRow : TypedRow
        {
            internal UserPublicNumbersRow(DataRowBuilder builder) : base(builder) { }
        }

        public UserInternalNumbersDataTable UserInternalNumbers => Table<UserInternalNumbersDataTable>("UserInternalNumbers");

        public class UserInternalNumbersDataTable : TypedTable<UserInternalNumbersRow>
        {
            public UserInternalNumbersDataTable() : base("UserInternalNumbers", "", "UserID:int! InternalNumber:string!") { }
        }

        public class UserInternalNumbersRow : TypedRow
        {
            internal UserInternalNumbersRow(DataRowBuilder builder) : base(builder) { }
        }
    }
}
