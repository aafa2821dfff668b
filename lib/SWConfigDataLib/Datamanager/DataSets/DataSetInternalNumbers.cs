// Typed DataSet DataSetInternalNumbers: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetInternalNumbers : TypedDataSet
    {
        /// <summary>
        /// The five tables are related so that InternalNumbers is a child of both Users and Groups
        /// and the parent of PublicNumbers. ValidPortBundles takes part in no relation.
        /// </summary>
        public DataSetInternalNumbers() : base("DataSetInternalNumbers", new InternalNumbersDataTable(), new UsersDataTable(), new GroupsDataTable(), new PublicNumbersDataTable(), new ValidPortBundlesDataTable())
        {
            // Through this relation and the next, one InternalNumbers row can be reached from a
            // user and from a group. Its UserID and GroupID are both declared without !.
            Relate("FK_Users_InternalNumbers", "Users", "UserID", "InternalNumbers", "UserID");
            Relate("FK_Groups_InternalNumbers", "Groups", "GroupID", "InternalNumbers", "GroupID");
            // Here InternalNumbers is the parent table: PublicNumbers rows point back to it
            // through their own InternalNumberID column.
            Relate("FK_InternalNumbers_PublicNumbers", "InternalNumbers", "InternalNumberID", "PublicNumbers", "InternalNumberID");
        }

        public InternalNumbersDataTable InternalNumbers => Table<InternalNumbersDataTable>("InternalNumbers");

        public class InternalNumbersDataTable : TypedTable<InternalNumbersRow>
        {
            /// <summary>
            /// This column list matches the InternalNumbers table of DataSetGroups, but it is a
            /// separate nested type. Rows of one dataset's table are therefore a different type
            /// from rows of the other's.
            /// </summary>
            public InternalNumbersDataTable() : base("InternalNumbers", "InternalNumberID", "InternalNumberID:int+ Number:string! Hide:bool! UserID:int GroupID:int IsFaxNumber:bool!") { }
            /// <summary>
            /// Looks up a number row by its InternalNumberID key.
            /// </summary>
            public InternalNumbersRow FindByInternalNumberID(int internalNumberID) => Find(internalNumberID);
        }

        public class InternalNumbersRow : TypedRow
        {
            internal InternalNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int InternalNumberID { get => F<int>("InternalNumberID"); set => this["InternalNumberID"] = value; }
            public string Number { get => F<string>("Number"); set => this["Number"] = value; }
            /// <summary>
            /// UserID and GroupID have null tests below, so call IsUserIDNull or IsGroupIDNull
            /// before reading these int properties.
            /// </summary>
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
            public bool IsFaxNumber { get => F<bool>("IsFaxNumber"); set => this["IsFaxNumber"] = value; }
            public bool IsGroupIDNull() => IsNull("GroupID");
            public bool IsUserIDNull() => IsNull("UserID");
            /// <summary>
            /// Only UserID can be set to DBNull.Value through this row type. GroupID can be tested
            /// for null but has no matching setter.
            /// </summary>
            public void SetUserIDNull() => this["UserID"] = DBNull.Value;
        }

        public UsersDataTable Users => Table<UsersDataTable>("Users");

        public class UsersDataTable : TypedTable<UsersRow>
        {
            /// <summary>
            /// Users and Groups here carry only an ID and a Name. Their keys are declared int!,
            /// whereas the Groups table in DataSetGroups declares its key int+.
            /// </summary>
            public UsersDataTable() : base("Users", "UserID", "UserID:int! Name:string!") { }
        }

        public class UsersRow : TypedRow
        {
            internal UsersRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
        }

        public GroupsDataTable Groups => Table<GroupsDataTable>("Groups");

        public class GroupsDataTable : TypedTable<GroupsRow>
        {
            public GroupsDataTable() : base("Groups", "GroupID", "GroupID:int! Name:string!") { }
        }

        public class GroupsRow : TypedRow
        {
            internal GroupsRow(DataRowBuilder builder) : base(builder) { }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
        }

        public PublicNumbersDataTable PublicNumbers => Table<PublicNumbersDataTable>("PublicNumbers");

        public class PublicNumbersDataTable : TypedTable<PublicNumbersRow>
        {
            /// <summary>
            /// InternalNumberID is the only column here written without !. It is the child column
            /// of FK_InternalNumbers_PublicNumbers.
            /// </summary>
            public PublicNumbersDataTable() : base("PublicNumbers", "PublicNumberID", "PublicNumberID:int! InternalNumberID:int Number:string! Hide:bool!") { }
        }

        public class PublicNumbersRow : TypedRow
        {
            internal PublicNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int PublicNumberID { get => F<int>("PublicNumberID"); set => this["PublicNumberID"] = value; }
        }

        public ValidPortBundlesDataTable ValidPortBundles => Table<ValidPortBundlesDataTable>("ValidPortBundles");

        public class ValidPortBundlesDataTable : TypedTable<ValidPortBundlesRow>
        {
            public ValidPortBundlesDataTable() : base("ValidPortBundles", "PortBundleID", "PortBundleID:int! Name:string!") { }
            /// <summary>
            /// The values go to AddValues in the order the column list declares them, PortBundleID
            /// then Name. Keep the parameter order in step with that list.
            /// </summary>
            public ValidPortBundlesRow AddValidPortBundlesRow(int PortBundleID, string Name) => AddValues(PortBundleID, Name);
            /// <summary>
            /// Looks up a bundle by its PortBundleID key among the rows currently loaded in the
            /// table.
            /// </summary>
            public ValidPortBundlesRow FindByPortBundleID(int portBundleID) => Find(portBundleID);
        }

        public class ValidPortBundlesRow : TypedRow
        {
            internal ValidPortBundlesRow(DataRowBuilder builder) : base(builder) { }
            public int PortBundleID { get => F<int>("PortBundleID"); set => this["PortBundleID"] = value; }
        }
    }
}
