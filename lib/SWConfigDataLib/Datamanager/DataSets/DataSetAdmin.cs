// Typed DataSet DataSetAdmin: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetAdmin : TypedDataSet
    {
        /// <summary>
        /// Creates the data set with a single table, UserAdminView1.
        /// </summary>
        public DataSetAdmin() : base("DataSetAdmin", new UserAdminView1DataTable())
        {
        }

        /// <summary>
        /// The table is looked up by name, so the name must match the one given in the table's
        /// constructor.
        /// </summary>
        public UserAdminView1DataTable UserAdminView1 => Table<UserAdminView1DataTable>("UserAdminView1");

        public class UserAdminView1DataTable : TypedTable<UserAdminView1Row>
        {
            /// <summary>
            /// The columns are given as one string of name:type entries. UserID, passed separately
            /// ahead of the list, is the column that FindByUserID searches.
            /// </summary>
            public UserAdminView1DataTable() : base("UserAdminView1", "UserID", "UserID:int! Name:string! Login:string Location:string UserEmailAddress:string InternalNumbers:string PublicNumbers:string InternalFaxNumbers:string PublicFaxNumbers:string") { }
            public UserAdminView1Row FindByUserID(int userID) => Find(userID);
        }

        /// <summary>
        /// Each property reads through F&lt;T&gt; and writes through the row indexer. The Name
        /// column has no property here and is read through row["Name"].
        /// </summary>
        public class UserAdminView1Row : TypedRow
        {
            internal UserAdminView1Row(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string Login { get => F<string>("Login"); set => this["Login"] = value; }
            public string Location { get => F<string>("Location"); set => this["Location"] = value; }
            public string UserEmailAddress { get => F<string>("UserEmailAddress"); set => this["UserEmailAddress"] = value; }
            public string InternalNumbers { get => F<string>("InternalNumbers"); set => this["InternalNumbers"] = value; }
            public string PublicNumbers { get => F<string>("PublicNumbers"); set => this["PublicNumbers"] = value; }
            public string InternalFaxNumbers { get => F<string>("InternalFaxNumbers"); set => this["InternalFaxNumbers"] = value; }
            public string PublicFaxNumbers { get => F<string>("PublicFaxNumbers"); set => this["PublicFaxNumbers"] = value; }
            /// <summary>
            /// These tell whether the Login and UserEmailAddress columns hold null.
            /// </summary>
            public bool IsLoginNull() => IsNull("Login");
            public bool IsUserEmailAddressNull() => IsNull("UserEmailAddress");
        }
    }
}
