// Typed DataSet DataSetPortManager: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetPortManager : TypedDataSet
    {
        /// <summary>
        /// Two tables joined by FK_Port_PortParameters, declared under the same name as in
        /// DataSetPortBundle; GetPortParametersRows on PortRow depends on that exact string.
        /// </summary>
        public DataSetPortManager() : base("DataSetPortManager", new PortDataTable(), new PortParametersDataTable())
        {
            Relate("FK_Port_PortParameters", "Port", "PortID", "PortParameters", "PortID");
        }

        public PortDataTable Port => Table<PortDataTable>("Port");

        public class PortDataTable : TypedTable<PortRow>
        {
            /// <summary>
            /// Unlike Port in DataSetPortBundle, PortID carries '!' rather than '+', and the table
            /// also holds PortBundleType, which DataSetPortBundle keeps on PortBundle; the codec
            /// and number-handling columns are absent.
            /// </summary>
            public PortDataTable() : base("Port", "PortID", "PortID:int! PortBundleID:int! Name:string! Host:string! Enabled:bool! PortBundleType:short! SiteConnectionType:int! TransportDataType:int! SyncDataType:int! MaxCalls:int Description:string") { }
        }

        public class PortRow : TypedRow
        {
            internal PortRow(DataRowBuilder builder) : base(builder) { }
            public int PortID { get => F<int>("PortID"); set => this["PortID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public bool Enabled { get => F<bool>("Enabled"); set => this["Enabled"] = value; }
            public short PortBundleType { get => F<short>("PortBundleType"); set => this["PortBundleType"] = value; }
            public int SiteConnectionType { get => F<int>("SiteConnectionType"); set => this["SiteConnectionType"] = value; }
            public int TransportDataType { get => F<int>("TransportDataType"); set => this["TransportDataType"] = value; }
            public int SyncDataType { get => F<int>("SyncDataType"); set => this["SyncDataType"] = value; }
            /// <summary>
            /// Returns the parameter rows whose PortID equals this port's PortID, through
            /// FK_Port_PortParameters.
            /// </summary>
            public PortParametersRow[] GetPortParametersRows() => Children<PortParametersRow>("FK_Port_PortParameters");
        }

        public PortParametersDataTable PortParameters => Table<PortParametersDataTable>("PortParameters");

        public class PortParametersDataTable : TypedTable<PortParametersRow>
        {
            /// <summary>
            /// Same column list and EntryID key as PortParameters in DataSetPortBundle.
            /// </summary>
            public PortParametersDataTable() : base("PortParameters", "EntryID", "EntryID:int+ PortID:int! Name:string! ValueType:short! ValueString:string ValueText:string ValueInt:int ValueDecimal:decimal ValueGuid:Guid ValueBinary:bytes ValueBit:bool") { }
            /// <summary>
            /// The first value is the parent PortRow itself, placed where PortID falls once
            /// EntryID, marked '+', is left out; the other nine follow column order from Name to
            /// ValueBit. ValueInt, ValueDecimal, ValueGuid and ValueBit are value types, so every
            /// call passes something for each of them.
            /// </summary>
            public PortParametersRow AddPortParametersRow(PortRow portRow, string Name, short ValueType, string ValueString, string ValueText, int ValueInt, decimal ValueDecimal, Guid ValueGuid, byte[] ValueBinary, bool ValueBit) => AddValues(portRow, Name, ValueType, ValueString, ValueText, ValueInt, ValueDecimal, ValueGuid, ValueBinary, ValueBit);
        }

        public class PortParametersRow : TypedRow
        {
            internal PortParametersRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            public int PortID { get => F<int>("PortID"); set => this["PortID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public short ValueType { get => F<short>("ValueType"); set => this["ValueType"] = value; }
            public string ValueString { get => F<string>("ValueString"); set => this["ValueString"] = value; }
            public int ValueInt { get => F<int>("ValueInt"); set => this["ValueInt"] = value; }
            public byte[] ValueBinary { get => F<byte[]>("ValueBinary"); set => this["ValueBinary"] = value; }
            /// <summary>
            /// ValueBinary and ValueString are the only columns on this row with IsNull tests.
            /// </summary>
            public bool IsValueBinaryNull() => IsNull("ValueBinary");
            public bool IsValueStringNull() => IsNull("ValueString");
        }
    }
}
