using System;
using System.Data;
using System.Linq;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>
    /// The server-wide configuration: the one GlobalConfig row (and its read-only and server-property
    /// views) and the typed key-value items of GlobalConfigItems (Section, SubSection, KeyName).
    /// </summary>
    public class DMGlobalConfig : DMBase
    {
        public const string ServerSection = "Server";
        public const string LicensingSubSection = "Licensing";

        /// <summary>GlobalConfigItems.ValueType: which value column holds the item.</summary>
        private enum ItemType : short { INT = 0, STR = 1, BIN = 2, DEC = 3, LONG = 4, GUID = 5, TEXT = 6, DATETIME = 7 }

        public DMGlobalConfig() { }

        public DMGlobalConfig(SDBConnection connection) : base(connection) { }

        public DMGlobalConfig(SDBConnection.ConnectionType type) { }

        public void fillDataSet(ref DataSetGlobalConfig ds) => FillWhere(ds.GlobalConfig, null);

        public int updateDataSet(DataSetGlobalConfig ds) => Update(ds.GlobalConfig);

        public void fillDataSetReadOnlySettings(ref DataSetGlobalConfig ds) => FillWhere(ds.GlobalConfigReadOnly, null);

        public int updateDataSetReadOnlySettings(DataSetGlobalConfig ds) => Update(ds.GlobalConfigReadOnly);

        /// <summary>
        /// The stored value of an item, typed by its ValueType; the default when the item is missing or
        /// its value is NULL. With writeDefault a missing item is stored with the default, so later reads
        /// return the same value.
        /// </summary>
        public object ReadGlobalConfigItem(string section, string subSection, string keyName, object defaultValue = null, bool writeDefault = false)
        {
            DataTable item = Query("SELECT [ValueType], [ValueString], [ValueBinary], [ValueInt], [ValueLong], [ValueDecimal], [ValueGuid], [ValueText], [ValueDateTime] "
                + "FROM [GlobalConfigItems] WHERE [Section] = @p0 AND [SubSection] = @p1 AND [KeyName] = @p2", section, subSection, keyName);
            if (item.Rows.Count == 0)
            {
                if (writeDefault && defaultValue != null)
                    WriteGlobalConfigItem(section, subSection, keyName, defaultValue);
                return defaultValue;
            }
            DataRow row = item.Rows[0];
            object value;
            switch ((ItemType)Convert.ToInt16(row["ValueType"]))
            {
                case ItemType.INT: value = row["ValueInt"]; break;
                case ItemType.STR: value = row["ValueString"]; break;
                case ItemType.BIN: value = row["ValueBinary"]; break;
                case ItemType.DEC: value = row["ValueDecimal"]; break;
                case ItemType.LONG: value = row["ValueLong"]; break;
                case ItemType.GUID: value = row["ValueGuid"]; break;
                case ItemType.TEXT: value = row["ValueText"]; break;
                default: value = row["ValueDateTime"]; break;
            }
            return value is DBNull ? defaultValue : value;
        }

        /// <summary>
        /// Stores an item (int, long, string, decimal, Guid, byte[] or DateTime; strings over 256
        /// characters as TEXT), replacing its value and type.
        /// </summary>
        public void WriteGlobalConfigItem(string section, string subSection, string keyName, object value)
        {
            ItemType type;
            string column;
            switch (value)
            {
                case Guid _: type = ItemType.GUID; column = "ValueGuid"; break;
                case long _: type = ItemType.LONG; column = "ValueLong"; break;
                case int _: type = ItemType.INT; column = "ValueInt"; break;
                case string s when s.Length > 256: type = ItemType.TEXT; column = "ValueText"; break;
                case string _: type = ItemType.STR; column = "ValueString"; break;
                case decimal _: type = ItemType.DEC; column = "ValueDecimal"; break;
                case byte[] _: type = ItemType.BIN; column = "ValueBinary"; break;
                case DateTime _: type = ItemType.DATETIME; column = "ValueDateTime"; break;
                default: throw new SArgumentException("Not supported datatype in GlobalConfigItems.");
            }
            string clear = string.Join(", ", new[] { "ValueString", "ValueBinary", "ValueInt", "ValueLong", "ValueDecimal", "ValueGuid", "ValueText", "ValueDateTime" }
                .Where(c => c != column).Select(c => "[" + c + "] = NULL"));
            if (Exec("UPDATE [GlobalConfigItems] SET " + clear + ", [ValueType] = @p3, [" + column + "] = @p4 WHERE [Section] = @p0 AND [SubSection] = @p1 AND [KeyName] = @p2",
                    section, subSection, keyName, (short)type, value) == 0)
                Exec("INSERT INTO [GlobalConfigItems] ([Section], [SubSection], [KeyName], [ValueType], [" + column + "]) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    section, subSection, keyName, (short)type, value);
        }

        /// <summary>The current schema version of the configuration database.</summary>
        public int GetDBSchema() => Scalar<int>("SELECT MAX([Version]) FROM [SchemaVersion]");

        public DateTime GetDateOfCurrentDBScheme() => Scalar<DateTime>("SELECT [DateTime] FROM [SchemaVersion] WHERE [Version] = (SELECT MAX([Version]) FROM [SchemaVersion])");

        /// <summary>The engine edition of the database server (SERVERPROPERTY EngineEdition).</summary>
        public int GetDatabaseEngineEdition() => Scalar<int>("SELECT CAST(SERVERPROPERTY('EngineEdition') AS int)");
    }
}
