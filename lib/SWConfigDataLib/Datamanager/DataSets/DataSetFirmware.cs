// Typed DataSet DataSetFirmware: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetFirmware : TypedDataSet
    {
        public DataSetFirmware() : base("DataSetFirmware", new FirmwareDataTable())
        {
        }

        public FirmwareDataTable Firmware => Table<FirmwareDataTable>("Firmware");

        public class FirmwareDataTable : TypedTable<FirmwareRow>
        {
            public FirmwareDataTable() : base("Firmware", "EntryID", "EntryID:int+ PhoneID:string! FirmwareFile:string FirmwareVersion:string Enabled:bool!") { }
        }

        public class FirmwareRow : TypedRow
        {
            internal FirmwareRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
        }
    }
}
