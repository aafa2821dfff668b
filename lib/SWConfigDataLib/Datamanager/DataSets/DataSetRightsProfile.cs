// Typed DataSet DataSetRightsProfile: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetRightsProfile : TypedDataSet
    {
        /// <summary>
        /// Registers two tables whose names must match the strings used by the accessors and by
        /// Relate.
        /// </summary>
        public DataSetRightsProfile() : base("DataSetRightsProfile", new ProfilesDataTable(), new ProfileItemDataTable())
        {
            // Makes each ProfileItem a child of the Profiles row with the same ProfileID. The
            // child column is declared int with ! to match the parent key's type.
            Relate("FK_Profiles_ProfileItem", "Profiles", "ProfileID", "ProfileItem", "ProfileID");
        }

        public ProfilesDataTable Profiles => Table<ProfilesDataTable>("Profiles");

        public class ProfilesDataTable : TypedTable<ProfilesRow>
        {
            /// <summary>
            /// ProfileID carries + instead of !, as does ProfileItemID, and FindByProfileID
            /// searches it. Name and Description have no typed properties on the row.
            /// </summary>
            public ProfilesDataTable() : base("Profiles", "ProfileID", "ProfileID:int+ Name:string! Description:string!") { }
            public ProfilesRow FindByProfileID(int profileID) => Find(profileID);
        }

        public class ProfilesRow : TypedRow
        {
            internal ProfilesRow(DataRowBuilder builder) : base(builder) { }
            public int ProfileID { get => F<int>("ProfileID"); set => this["ProfileID"] = value; }
        }

        public ProfileItemDataTable ProfileItem => Table<ProfileItemDataTable>("ProfileItem");

        public class ProfileItemDataTable : TypedTable<ProfileItemRow>
        {
            /// <summary>
            /// PortBundleID and PublicAccessPrefix carry no ! and have neither typed properties nor
            /// null helpers. Only ProfileItemID is wrapped on the row; the rest are read by name.
            /// </summary>
            public ProfileItemDataTable() : base("ProfileItem", "ProfileItemID", "ProfileItemID:int+ ProfileID:int! CalledParty:string! Deny:bool! PortBundleID:int PublicAccessPrefix:string") { }
        }

        public class ProfileItemRow : TypedRow
        {
            internal ProfileItemRow(DataRowBuilder builder) : base(builder) { }
            public int ProfileItemID { get => F<int>("ProfileItemID"); set => this["ProfileItemID"] = value; }
        }
    }
}
