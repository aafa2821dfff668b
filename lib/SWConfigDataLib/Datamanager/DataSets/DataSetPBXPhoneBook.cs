// Typed DataSet DataSetPBXPhoneBook: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetPBXPhoneBook : TypedDataSet
    {
        /// <summary>
        /// The base constructor receives the data set's name and one instance of each table it
        /// holds; here that is a single table, so the data set has no relations to declare.
        /// </summary>
        public DataSetPBXPhoneBook() : base("DataSetPBXPhoneBook", new ixtenex_getPBXPhoneBookElementUsersDataTable())
        {
        }

        /// <summary>
        /// Fetches the table by the same name string its constructor passes to the base class, so
        /// the two strings have to change together.
        /// </summary>
        public ixtenex_getPBXPhoneBookElementUsersDataTable ixtenex_getPBXPhoneBookElementUsers => Table<ixtenex_getPBXPhoneBookElementUsersDataTable>("ixtenex_getPBXPhoneBookElementUsers");

        public class ixtenex_getPBXPhoneBookElementUsersDataTable : TypedTable<ixtenex_getPBXPhoneBookElementUsersRow>
        {
            /// <summary>
            /// Unlike the keyed tables in the other data sets, the second argument is empty: no key
            /// columns are named and no Find helper is offered, so rows are reached by scanning.
            /// iSiteID, UserID and Name carry a '!' mark; ChatUserId does not.
            /// </summary>
            public ixtenex_getPBXPhoneBookElementUsersDataTable() : base("ixtenex_getPBXPhoneBookElementUsers", "", "iSiteID:int! UserID:int! Name:string! ChatUserId:string") { }
        }

        public class ixtenex_getPBXPhoneBookElementUsersRow : TypedRow
        {
            internal ixtenex_getPBXPhoneBookElementUsersRow(DataRowBuilder builder) : base(builder) { }
            public int iSiteID { get => F<int>("iSiteID"); set => this["iSiteID"] = value; }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public string ChatUserId { get => F<string>("ChatUserId"); set => this["ChatUserId"] = value; }
            /// <summary>
            /// ChatUserId is the only column here without '!', and the only one with an IsNull
            /// test.
            /// </summary>
            public bool IsChatUserIdNull() => IsNull("ChatUserId");
        }
    }
}
