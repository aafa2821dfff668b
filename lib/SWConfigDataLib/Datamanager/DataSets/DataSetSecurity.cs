// Typed DataSet DataSetSecurity: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetSecurity : TypedDataSet
    {
        /// <summary>
        /// Registers seven tables. RolesOfWindowsUser and IppbxUserWithRoles get an empty key
        /// argument and so have no key column.
        /// </summary>
        public DataSetSecurity() : base("DataSetSecurity", new AdminUsersDataTable(), new RolesDataTable(), new AdminProfilesDataTable(), new AdminProfileEntriesDataTable(), new RolesOfWindowsUserDataTable(), new IppbxUserWithRolesDataTable(), new IpPbxUserNamesDataTable())
        {
            // Both relations hang off AdminProfiles.AdminProfileID: this one makes AdminUsers rows
            // children of a profile, the next makes AdminProfileEntries rows children. Only the
            // second has a typed accessor, GetAdminProfileEntriesRows, which names it by the exact
            // string, so renaming a relation here means changing that call too.
            Relate("FK_AdminProfiles_AdminUsers", "AdminProfiles", "AdminProfileID", "AdminUsers", "AdminProfileID");
            Relate("FK_AdminProfiles_AdminProfileEntries", "AdminProfiles", "AdminProfileID", "AdminProfileEntries", "AdminProfileID");
        }

        public AdminUsersDataTable AdminUsers => Table<AdminUsersDataTable>("AdminUsers");

        public class AdminUsersDataTable : TypedTable<AdminUsersRow>
        {
            /// <summary>
            /// The column is spelled WindowsIdentitiy, so indexer lookups and the AddAdminUsersRow
            /// parameter use the same spelling. AdminProfileID carries !, while both identity
            /// columns may be left empty.
            /// </summary>
            public AdminUsersDataTable() : base("AdminUsers", "AdminUserID", "AdminUserID:int+ WindowsIdentitiy:string SID:string AdminProfileID:int!") { }
            /// <summary>
            /// Takes values in schema order after AdminUserID, which carries + and is left out. The
            /// AdminProfilesRow sits in the AdminProfileID slot, so the caller passes the parent
            /// row, not its number.
            /// </summary>
            public AdminUsersRow AddAdminUsersRow(string WindowsIdentitiy, string SID, AdminProfilesRow adminProfilesRow) => AddValues(WindowsIdentitiy, SID, adminProfilesRow);
        }

        public class AdminUsersRow : TypedRow
        {
            internal AdminUsersRow(DataRowBuilder builder) : base(builder) { }
            public int AdminUserID { get => F<int>("AdminUserID"); set => this["AdminUserID"] = value; }
            public int AdminProfileID { get => F<int>("AdminProfileID"); set => this["AdminProfileID"] = value; }
        }

        public RolesDataTable Roles => Table<RolesDataTable>("Roles");

        public class RolesDataTable : TypedTable<RolesRow>
        {
            /// <summary>
            /// RoleID is declared with ! rather than +, unlike the other key columns of this set.
            /// FindByRoleID searches it.
            /// </summary>
            public RolesDataTable() : base("Roles", "RoleID", "RoleID:int! RoleName:string!") { }
            public RolesRow FindByRoleID(int roleID) => Find(roleID);
        }

        public class RolesRow : TypedRow
        {
            internal RolesRow(DataRowBuilder builder) : base(builder) { }
            public int RoleID { get => F<int>("RoleID"); set => this["RoleID"] = value; }
        }

        public AdminProfilesDataTable AdminProfiles => Table<AdminProfilesDataTable>("AdminProfiles");

        public class AdminProfilesDataTable : TypedTable<AdminProfilesRow>
        {
            /// <summary>
            /// Description and DisplayName are the only columns here without !. Type and
            /// RequiredSecurityLevel are shorts and Hidden and SystemProfile are booleans, all
            /// required.
            /// </summary>
            public AdminProfilesDataTable() : base("AdminProfiles", "AdminProfileID", "AdminProfileID:int+ Name:string! Hidden:bool! SystemProfile:bool! Type:short! Description:string DisplayName:string RequiredSecurityLevel:short!") { }
            /// <summary>
            /// Create a row with NewAdminProfilesRow, set its ! columns, then attach it with
            /// AddAdminProfilesRow. Entries for that profile go in AdminProfileEntries with the
            /// same AdminProfileID.
            /// </summary>
            public AdminProfilesRow NewAdminProfilesRow() => NewTypedRow();
            public void AddAdminProfilesRow(AdminProfilesRow row) => Rows.Add(row);
        }

        public class AdminProfilesRow : TypedRow
        {
            internal AdminProfilesRow(DataRowBuilder builder) : base(builder) { }
            public int AdminProfileID { get => F<int>("AdminProfileID"); set => this["AdminProfileID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public bool Hidden { get => F<bool>("Hidden"); set => this["Hidden"] = value; }
            public bool SystemProfile { get => F<bool>("SystemProfile"); set => this["SystemProfile"] = value; }
            public short Type { get => F<short>("Type"); set => this["Type"] = value; }
            public string Description { get => F<string>("Description"); set => this["Description"] = value; }
            public string DisplayName { get => F<string>("DisplayName"); set => this["DisplayName"] = value; }
            public short RequiredSecurityLevel { get => F<short>("RequiredSecurityLevel"); set => this["RequiredSecurityLevel"] = value; }
            /// <summary>
            /// Returns the entries whose AdminProfileID equals this row's, through the
            /// FK_AdminProfiles_AdminProfileEntries relation set up in the constructor.
            /// </summary>
            public AdminProfileEntriesRow[] GetAdminProfileEntriesRows() => Children<AdminProfileEntriesRow>("FK_AdminProfiles_AdminProfileEntries");
        }

        public AdminProfileEntriesDataTable AdminProfileEntries => Table<AdminProfileEntriesDataTable>("AdminProfileEntries");

        public class AdminProfileEntriesDataTable : TypedTable<AdminProfileEntriesRow>
        {
            /// <summary>
            /// The DbTable extended property holds "AdminProfileEntry", singular, while the DataSet
            /// table is named AdminProfileEntries.
            /// </summary>
            public AdminProfileEntriesDataTable() : base("AdminProfileEntries", "AdminProfileEntryID", "AdminProfileEntryID:int+ AdminProfileID:int! APIRoleName:string!") { ExtendedProperties["DbTable"] = "AdminProfileEntry"; }
            public AdminProfileEntriesRow NewAdminProfileEntriesRow() => NewTypedRow();
            public void AddAdminProfileEntriesRow(AdminProfileEntriesRow row) => Rows.Add(row);
        }

        public class AdminProfileEntriesRow : TypedRow
        {
            internal AdminProfileEntriesRow(DataRowBuilder builder) : base(builder) { }
            public int AdminProfileEntryID { get => F<int>("AdminProfileEntryID"); set => this["AdminProfileEntryID"] = value; }
            public int AdminProfileID { get => F<int>("AdminProfileID"); set => this["AdminProfileID"] = value; }
            public string APIRoleName { get => F<string>("APIRoleName"); set => this["APIRoleName"] = value; }
        }

        public RolesOfWindowsUserDataTable RolesOfWindowsUser => Table<RolesOfWindowsUserDataTable>("RolesOfWindowsUser");

        public class RolesOfWindowsUserDataTable : TypedTable<RolesOfWindowsUserRow>
        {
            /// <summary>
            /// AdminUserID has no !, so a row may hold a role name with no user ID.
            /// IsAdminUserIDNull tells that case apart.
            /// </summary>
            public RolesOfWindowsUserDataTable() : base("RolesOfWindowsUser", "", "AdminUserID:int RoleName:string!") { }
        }

        public class RolesOfWindowsUserRow : TypedRow
        {
            internal RolesOfWindowsUserRow(DataRowBuilder builder) : base(builder) { }
            public int AdminUserID { get => F<int>("AdminUserID"); set => this["AdminUserID"] = value; }
            public string RoleName { get => F<string>("RoleName"); set => this["RoleName"] = value; }
            public bool IsAdminUserIDNull() => IsNull("AdminUserID");
        }

        public IppbxUserWithRolesDataTable IppbxUserWithRoles => Table<IppbxUserWithRolesDataTable>("IppbxUserWithRoles");

        public class IppbxUserWithRolesDataTable : TypedTable<IppbxUserWithRolesRow>
        {
            /// <summary>
            /// No key column is named, so one UserID can appear in several rows, for example with
            /// different RoleName values. The table offers no FindBy lookup.
            /// </summary>
            public IppbxUserWithRolesDataTable() : base("IppbxUserWithRoles", "", "UserID:int! Name:string! Locked:bool! RoleName:string!") { }
        }

        public class IppbxUserWithRolesRow : TypedRow
        {
            internal IppbxUserWithRolesRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public bool Locked { get => F<bool>("Locked"); set => this["Locked"] = value; }
            public string RoleName { get => F<string>("RoleName"); set => this["RoleName"] = value; }
        }

        public IpPbxUserNamesDataTable IpPbxUserNames => Table<IpPbxUserNamesDataTable>("IpPbxUserNames");

        public class IpPbxUserNamesDataTable : TypedTable<IpPbxUserNamesRow>
        {
            /// <summary>
            /// UserID is named as the key here, unlike IppbxUserWithRoles, and each row pairs it
            /// with a Name.
            /// </summary>
            public IpPbxUserNamesDataTable() : base("IpPbxUserNames", "UserID", "UserID:int! Name:string!") { }
        }

        public class IpPbxUserNamesRow : TypedRow
        {
            internal IpPbxUserNamesRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
        }
    }
}
