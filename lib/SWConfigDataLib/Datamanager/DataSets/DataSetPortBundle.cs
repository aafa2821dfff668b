// Typed DataSet DataSetPortBundle: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetPortBundle : TypedDataSet
    {
        /// <summary>
        /// Eight tables; the relations below link all but PortPSK into one tree: PortBundle over
        /// Port, PortBundleParameters, PortBundleLineOutNumRepls and RoutedNumbers, and Port over
        /// PortParameters and PortNumberRanges.
        /// </summary>
        public DataSetPortBundle() : base("DataSetPortBundle", new PortBundleDataTable(), new PortDataTable(), new PortParametersDataTable(), new PortNumberRangesDataTable(), new PortBundleParametersDataTable(), new PortBundleLineOutNumReplsDataTable(), new RoutedNumbersDataTable(), new PortPSKDataTable())
        {
            // Runs after the base constructor has registered the tables, which each relation names
            // by string. A relation's name is also the string that the row accessors pass to
            // Children, Parent and SetParent, so renaming one here means renaming it there:
            // FK_PortBundle_Port serves both GetPortRows and PortRow.PortBundleRow.
            Relate("FK_PortBundle_Port", "PortBundle", "PortBundleID", "Port", "PortBundleID");
            Relate("FK_Port_PortParameters", "Port", "PortID", "PortParameters", "PortID");
            Relate("FK_Port_PortNumberRanges", "Port", "PortID", "PortNumberRanges", "PortID");
            Relate("FK_PortBundle_PortBundleParameters", "PortBundle", "PortBundleID", "PortBundleParameters", "PortBundleID");
            Relate("FK_PortBundle_PortBundleLineOutNumRepls", "PortBundle", "PortBundleID", "PortBundleLineOutNumRepls", "PortBundleID");
            Relate("FK_PortBundle_RoutedNumbers", "PortBundle", "PortBundleID", "RoutedNumbers", "PortBundleID");
        }

        /// <summary>
        /// Each table property fetches its table by the name string that the table's constructor
        /// gives the base class.
        /// </summary>
        public PortBundleDataTable PortBundle => Table<PortBundleDataTable>("PortBundle");

        public class PortBundleDataTable : TypedTable<PortBundleRow>
        {
            /// <summary>
            /// PortBundleID is marked '+' and is the single key column, so FindByPortBundleID takes
            /// one id; every child table below points back at it through its own PortBundleID
            /// column.
            /// </summary>
            public PortBundleDataTable() : base("PortBundle", "PortBundleID", "PortBundleID:int+ LocationID:int! ProfileID:int! Name:string! AccessPrefix:string PortBundleType:short! ProviderID:string! CustomProviderSettingsEnabled:bool! ProviderSettingsName:string! Description:string OutBoundCalledNumberConversion:string OutBoundCallingNumberConversion:string InBoundCalledNumberConversion:string InBoundCallingNumberConversion:string EnableCallRecording:bool! MasterPBXPublicAccessPrefix:string") { }
            public PortBundleRow FindByPortBundleID(int portBundleID) => Find(portBundleID);
        }

        public class PortBundleRow : TypedRow
        {
            internal PortBundleRow(DataRowBuilder builder) : base(builder) { }
            public int PortBundleID { get => F<int>("PortBundleID"); set => this["PortBundleID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public short PortBundleType { get => F<short>("PortBundleType"); set => this["PortBundleType"] = value; }
            /// <summary>
            /// Each getter returns the child rows that its named relation links to this bundle
            /// through equal PortBundleID values: ports here, then the bundle's parameters,
            /// line-out replacements and routed numbers.
            /// </summary>
            public PortRow[] GetPortRows() => Children<PortRow>("FK_PortBundle_Port");
            public PortBundleParametersRow[] GetPortBundleParametersRows() => Children<PortBundleParametersRow>("FK_PortBundle_PortBundleParameters");
            public PortBundleLineOutNumReplsRow[] GetPortBundleLineOutNumReplsRows() => Children<PortBundleLineOutNumReplsRow>("FK_PortBundle_PortBundleLineOutNumRepls");
            public RoutedNumbersRow[] GetRoutedNumbersRows() => Children<RoutedNumbersRow>("FK_PortBundle_RoutedNumbers");
        }

        public PortDataTable Port => Table<PortDataTable>("Port");

        public class PortDataTable : TypedTable<PortRow>
        {
            /// <summary>
            /// Key PortID, marked '+'; PortBundleID ties each port to its bundle through
            /// FK_PortBundle_Port. The codec, preference and encryption columns are the same ones
            /// Users has in DataSetPhoneClient, plus two fax-related flags.
            /// </summary>
            public PortDataTable() : base("Port", "PortID", "PortID:int+ PortBundleID:int! Name:string! Host:string! NonMatchingNumberBehavior:byte! NonMatchingNumberCallingNumber:string MaxIncommingCalls:int MaxOutgoingCalls:int MaxCalls:int Enabled:bool! Description:string CodecG711:bool! CodecG729:bool! CodecT38:bool! CodecG722:bool! SiteConnectionType:int! TransportDataType:int! SyncDataType:int! MediaEncryptionType:short! CodecTransparent:bool! NoSupportOfInitialInvitesWithG711AndT38:bool! SupportsFaxmethod3:bool! CodecG711_A_law:bool! CodecPreferenceMode:short!") { }
        }

        public class PortRow : TypedRow
        {
            internal PortRow(DataRowBuilder builder) : base(builder) { }
            public int PortID { get => F<int>("PortID"); set => this["PortID"] = value; }
            public int PortBundleID { get => F<int>("PortBundleID"); set => this["PortBundleID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            /// <summary>
            /// The getter reads the bundle row that FK_PortBundle_Port pairs with this port; the
            /// setter hands a new bundle row to SetParent under the same relation name.
            /// </summary>
            public PortBundleRow PortBundleRow { get => Parent<PortBundleRow>("FK_PortBundle_Port"); set => SetParent("FK_PortBundle_Port", value); }
            /// <summary>
            /// Parameters and number ranges hang off the port, not the bundle, through the two Port
            /// relations declared in the data set's constructor.
            /// </summary>
            public PortParametersRow[] GetPortParametersRows() => Children<PortParametersRow>("FK_Port_PortParameters");
            public PortNumberRangesRow[] GetPortNumberRangesRows() => Children<PortNumberRangesRow>("FK_Port_PortNumberRanges");
        }

        public PortParametersDataTable PortParameters => Table<PortParametersDataTable>("PortParameters");

        public class PortParametersDataTable : TypedTable<PortParametersRow>
        {
            /// <summary>
            /// Same columns as PortBundleParameters except that the owner column is PortID instead
            /// of PortBundleID; EntryID is the key in both. Next to Name and ValueType each row
            /// carries one column per value type, from ValueString to ValueBit, none of them marked
            /// '!'.
            /// </summary>
            public PortParametersDataTable() : base("PortParameters", "EntryID", "EntryID:int+ PortID:int! Name:string! ValueType:short! ValueString:string ValueText:string ValueInt:int ValueDecimal:decimal ValueGuid:Guid ValueBinary:bytes ValueBit:bool") { }
        }

        public class PortParametersRow : TypedRow
        {
            internal PortParametersRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            public int PortID { get => F<int>("PortID"); set => this["PortID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            /// <summary>
            /// Reaches the owning port through FK_Port_PortParameters, which pairs this row's
            /// PortID with a Port row's PortID.
            /// </summary>
            public PortRow PortRow { get => Parent<PortRow>("FK_Port_PortParameters"); set => SetParent("FK_Port_PortParameters", value); }
        }

        public PortNumberRangesDataTable PortNumberRanges => Table<PortNumberRangesDataTable>("PortNumberRanges");

        public class PortNumberRangesDataTable : TypedTable<PortNumberRangesRow>
        {
            /// <summary>
            /// Keyed on PortNumberRangeID; every other column carries '!'. The tail bounds are
            /// strings, so compared as text "9" sorts after "10"; code that treats TailNumberStart
            /// and TailNumberEnd as numbers has to convert them first.
            /// </summary>
            public PortNumberRangesDataTable() : base("PortNumberRanges", "PortNumberRangeID", "PortNumberRangeID:int+ PortID:int! NumberType:int! CountryCode:string! AreaCode:string! HeadNumber:string! TailNumberStart:string! TailNumberEnd:string! Realm:string!") { }
        }

        public class PortNumberRangesRow : TypedRow
        {
            internal PortNumberRangesRow(DataRowBuilder builder) : base(builder) { }
            public int PortNumberRangeID { get => F<int>("PortNumberRangeID"); set => this["PortNumberRangeID"] = value; }
            public int PortID { get => F<int>("PortID"); set => this["PortID"] = value; }
            /// <summary>
            /// Reaches the owning port through FK_Port_PortNumberRanges on PortID.
            /// </summary>
            public PortRow PortRow { get => Parent<PortRow>("FK_Port_PortNumberRanges"); set => SetParent("FK_Port_PortNumberRanges", value); }
        }

        public PortBundleParametersDataTable PortBundleParameters => Table<PortBundleParametersDataTable>("PortBundleParameters");

        public class PortBundleParametersDataTable : TypedTable<PortBundleParametersRow>
        {
            /// <summary>
            /// The bundle-level twin of PortParameters; its rows reach their bundle through
            /// FK_PortBundle_PortBundleParameters.
            /// </summary>
            public PortBundleParametersDataTable() : base("PortBundleParameters", "EntryID", "EntryID:int+ PortBundleID:int! Name:string! ValueType:short! ValueString:string ValueText:string ValueInt:int ValueDecimal:decimal ValueGuid:Guid ValueBinary:bytes ValueBit:bool") { }
        }

        public class PortBundleParametersRow : TypedRow
        {
            internal PortBundleParametersRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public PortBundleRow PortBundleRow { get => Parent<PortBundleRow>("FK_PortBundle_PortBundleParameters"); set => SetParent("FK_PortBundle_PortBundleParameters", value); }
        }

        public PortBundleLineOutNumReplsDataTable PortBundleLineOutNumRepls => Table<PortBundleLineOutNumReplsDataTable>("PortBundleLineOutNumRepls");

        public class PortBundleLineOutNumReplsDataTable : TypedTable<PortBundleLineOutNumReplsRow>
        {
            /// <summary>
            /// Keyed on EntryID; Number, ReplacementType and PartyType carry '!', while Replacement
            /// does not. The two type columns are plain ints and are not interpreted anywhere in
            /// this data set.
            /// </summary>
            public PortBundleLineOutNumReplsDataTable() : base("PortBundleLineOutNumRepls", "EntryID", "EntryID:int+ PortBundleID:int! Number:string! ReplacementType:int! PartyType:int! Replacement:string") { }
        }

        public class PortBundleLineOutNumReplsRow : TypedRow
        {
            internal PortBundleLineOutNumReplsRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            public string Number { get => F<string>("Number"); set => this["Number"] = value; }
            public int ReplacementType { get => F<int>("ReplacementType"); set => this["ReplacementType"] = value; }
            public int PartyType { get => F<int>("PartyType"); set => this["PartyType"] = value; }
            /// <summary>
            /// Reaches the owning bundle through FK_PortBundle_PortBundleLineOutNumRepls on
            /// PortBundleID.
            /// </summary>
            public PortBundleRow PortBundleRow { get => Parent<PortBundleRow>("FK_PortBundle_PortBundleLineOutNumRepls"); set => SetParent("FK_PortBundle_PortBundleLineOutNumRepls", value); }
        }

        public RoutedNumbersDataTable RoutedNumbers => Table<RoutedNumbersDataTable>("RoutedNumbers");

        public class RoutedNumbersDataTable : TypedTable<RoutedNumbersRow>
        {
            /// <summary>
            /// Keyed on RoutedNumberID; several numbers may belong to one bundle through
            /// PortBundleID, and nothing in this definition keeps a number from appearing under two
            /// bundles.
            /// </summary>
            public RoutedNumbersDataTable() : base("RoutedNumbers", "RoutedNumberID", "RoutedNumberID:int+ PortBundleID:int! Number:string! Description:string") { }
        }

        public class RoutedNumbersRow : TypedRow
        {
            internal RoutedNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int RoutedNumberID { get => F<int>("RoutedNumberID"); set => this["RoutedNumberID"] = value; }
        }

        public PortPSKDataTable PortPSK => Table<PortPSKDataTable>("PortPSK");

        public class PortPSKDataTable : TypedTable<PortPSKRow>
        {
            /// <summary>
            /// Composite key PortID and Type, so a port holds at most one PSK per Type value. No
            /// relation includes this table, so no row accessor leads to it from PortRow.
            /// </summary>
            public PortPSKDataTable() : base("PortPSK", "PortID,Type", "PortID:int! Type:short! PSK:bytes") { }
            /// <summary>
            /// Takes all three columns in order; PSK is the only one without '!'.
            /// </summary>
            public PortPSKRow AddPortPSKRow(int PortID, short Type, byte[] PSK) => AddValues(PortID, Type, PSK);
        }

        public class PortPSKRow : TypedRow
        {
            internal PortPSKRow(DataRowBuilder builder) : base(builder) { }
            public int PortID { get => F<int>("PortID"); set => this["PortID"] = value; }
            public short Type { get => F<short>("Type"); set => this["Type"] = value; }
            public byte[] PSK { get => F<byte[]>("PSK"); set => this["PSK"] = value; }
        }
    }
}
