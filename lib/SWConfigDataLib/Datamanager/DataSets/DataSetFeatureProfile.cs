// Typed DataSet DataSetFeatureProfile: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetFeatureProfile : TypedDataSet
    {
        /// <summary>
        /// Creates the data set with both tables, so the relation below can refer to them by name.
        /// </summary>
        public DataSetFeatureProfile() : base("DataSetFeatureProfile", new FeatureProfileDataTable(), new FeatureProfileEntryDataTable())
        {
            // Makes FeatureProfile the parent of FeatureProfileEntry, matched on FeatureProfileID.
            // GetFeatureProfileEntryRows depends on this exact relation name.
            Relate("FK_FeatureProfile_FeatureProfileEntry", "FeatureProfile", "FeatureProfileID", "FeatureProfileEntry", "FeatureProfileID");
        }

        public FeatureProfileDataTable FeatureProfile => Table<FeatureProfileDataTable>("FeatureProfile");

        public class FeatureProfileDataTable : TypedTable<FeatureProfileRow>
        {
            /// <summary>
            /// FeatureProfileID is the column that FindByFeatureProfileID searches. Description,
            /// DisplayName and GlobalId have no typed property and are read through the row
            /// indexer.
            /// </summary>
            public FeatureProfileDataTable() : base("FeatureProfile", "FeatureProfileID", "FeatureProfileID:int+ Name:string! Description:string DisplayName:string GlobalId:Guid") { }
            public FeatureProfileRow FindByFeatureProfileID(int featureProfileID) => Find(featureProfileID);
        }

        public class FeatureProfileRow : TypedRow
        {
            internal FeatureProfileRow(DataRowBuilder builder) : base(builder) { }
            public int FeatureProfileID { get => F<int>("FeatureProfileID"); set => this["FeatureProfileID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            /// <summary>
            /// Follows the relation by name and returns the entries whose FeatureProfileID equals
            /// this row's.
            /// </summary>
            public FeatureProfileEntryRow[] GetFeatureProfileEntryRows() => Children<FeatureProfileEntryRow>("FK_FeatureProfile_FeatureProfileEntry");
        }

        public FeatureProfileEntryDataTable FeatureProfileEntry => Table<FeatureProfileEntryDataTable>("FeatureProfileEntry");

        public class FeatureProfileEntryDataTable : TypedTable<FeatureProfileEntryRow>
        {
            /// <summary>
            /// Each entry links one profile to one feature, given by the FeatureID Guid.
            /// </summary>
            public FeatureProfileEntryDataTable() : base("FeatureProfileEntry", "EntryID", "EntryID:int+ FeatureProfileID:int! FeatureID:Guid!") { }
        }

        public class FeatureProfileEntryRow : TypedRow
        {
            internal FeatureProfileEntryRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            /// <summary>
            /// FeatureProfileID has no typed property here; it is reached through the row indexer
            /// or the relation.
            /// </summary>
            public Guid FeatureID { get => F<Guid>("FeatureID"); set => this["FeatureID"] = value; }
        }
    }
}
