using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>Kind of an admin profile (AdminProfiles.Type).</summary>
    public enum AdminProfileClass : short { CDS_AdminProfile = 0 }

    /// <summary>
    /// Roles and rights: the roles (Roles), the admin profiles with the API roles they grant
    /// (AdminProfiles, AdminProfileEntry) and the Windows accounts that hold an admin profile
    /// (AdminUsers). A PBX user holds the roles of its admin profile (Users.AdminProfileID) and always
    /// the IpPbxUser role.
    /// </summary>
    public class DMSecurity : DMBase
    {
        [Flags]
        public enum SubtableNames { None = 0, All = 0 }

        public static SubtableNames embeddedSubTables = SubtableNames.None;

        private const string UserRoles = "SELECT u.[UserID], u.[Name], u.[Locked], e.[APIRoleName] AS [RoleName] FROM [Users] u "
            + "JOIN [AdminProfileEntry] e ON e.[AdminProfileID] = u.[AdminProfileID] WHERE {0} "
            + "UNION SELECT u.[UserID], u.[Name], u.[Locked], 'IpPbxUser' AS [RoleName] FROM [Users] u WHERE {0}";

        public DMSecurity() { }

        public DMSecurity(string connectionString) : base(connectionString) { }

        public DMSecurity(SDBConnection connection, bool unused = false) : base(connection) { }

        public void fillDataSetAll(ref DataSetSecurity ds, OrderBy[] orderBy, SubtableNames sub) => FillWhere(ds.Roles, orderBy, null);

        public void fillDataSetByID(ref DataSetSecurity ds, int RoleID, SubtableNames sub) => FillWhere(ds.Roles, "[RoleID] = @p0", RoleID);

        public DataSetSecurity.RolesRow selectSingleEntry(int RoleID)
        {
            var ds = new DataSetSecurity();
            fillDataSetByID(ref ds, RoleID, SubtableNames.None);
            return ds.Roles.FindByRoleID(RoleID);
        }

        public int updateDataSet(DataSetSecurity ds) => Update(ds.Roles);

        /// <summary>The PBX user of the name with its roles (IppbxUserWithRoles).</summary>
        public void fillDataSetWithUserAndRoles(ref DataSetSecurity ds, string userName, bool unused1, bool unused2) =>
            Fill(ds.IppbxUserWithRoles, string.Format(UserRoles, "u.[Name] = @p0"), userName);

        /// <summary>The PBX users the Windows account (SID) is mapped to (UserNTAccounts), with their roles.</summary>
        public void fillDataSetWithUserAndRoles(ref DataSetSecurity ds, SecurityIdentifier sid) =>
            Fill(ds.IppbxUserWithRoles, string.Format(UserRoles, "u.[UserID] IN (SELECT [UserID] FROM [UserNTAccounts] WHERE [NTAccount] = @p0)"), sid?.Value ?? string.Empty);

        /// <summary>The admin user of a Windows account (by name or SID) and the roles of its admin profile.</summary>
        public void fillDataSetWithUserAndRoles(ref DataSetSecurity ds, string windowsName, SecurityIdentifier sid)
        {
            FillWhere(ds.AdminUsers, "[WindowsIdentitiy] = @p0 OR [SID] = @p1", windowsName, sid?.Value ?? string.Empty);
            Fill(ds.RolesOfWindowsUser, "SELECT a.[AdminUserID], e.[APIRoleName] AS [RoleName] FROM [AdminUsers] a "
                + "JOIN [AdminProfileEntry] e ON e.[AdminProfileID] = a.[AdminProfileID] WHERE a.[WindowsIdentitiy] = @p0 OR a.[SID] = @p1", windowsName, sid?.Value ?? string.Empty);
        }

        /// <summary>The PBX users (ID and name) the Windows account (SID) is mapped to.</summary>
        public void fillDataSetWithUsersBySID(ref DataSetSecurity ds, SecurityIdentifier sid) =>
            Fill(ds.IpPbxUserNames, "SELECT [UserID], [Name] FROM [Users] WHERE [UserID] IN (SELECT [UserID] FROM [UserNTAccounts] WHERE [NTAccount] = @p0)", sid?.Value ?? string.Empty);

        /// <summary>All admin profiles with their roles, and the admin user of the Windows account name.</summary>
        public void fillDataSetWithAdminProfiles(ref DataSetSecurity ds, string windowsName)
        {
            FillWhere(ds.AdminProfiles, null);
            FillWhere(ds.AdminProfileEntries, null);
            FillWhere(ds.AdminUsers, "[WindowsIdentitiy] = @p0 OR [SID] = @p0", windowsName);
        }

        /// <summary>Stores an admin profile with the API roles it grants and returns its saved row.</summary>
        public DataSetSecurity.AdminProfilesRow SetProfile(ref DataSetSecurity ds, AdminProfileClass type, string name, string description, bool hidden, bool systemProfile,
            string displayName, short requiredSecurityLevel, List<string> roles)
        {
            DataSetSecurity.AdminProfilesRow row = ds.AdminProfiles.FirstOrDefault(r => r.Name == name) ?? ds.AdminProfiles.NewAdminProfilesRow();
            row.Name = name;
            row.Type = (short)type;
            row.Description = description;
            row.Hidden = hidden;
            row.SystemProfile = systemProfile;
            row.DisplayName = displayName;
            row.RequiredSecurityLevel = requiredSecurityLevel;
            if (row.RowState == DataRowState.Detached)
                ds.AdminProfiles.AddAdminProfilesRow(row);
            foreach (DataSetSecurity.AdminProfileEntriesRow entry in row.GetAdminProfileEntriesRows().Where(e => !roles.Contains(e.APIRoleName)))
                entry.Delete();
            foreach (string role in roles.Where(r => row.GetAdminProfileEntriesRows().All(e => e.APIRoleName != r)))
            {
                DataSetSecurity.AdminProfileEntriesRow entry = ds.AdminProfileEntries.NewAdminProfileEntriesRow();
                entry.AdminProfileID = row.AdminProfileID;
                entry.APIRoleName = role;
                ds.AdminProfileEntries.AddAdminProfileEntriesRow(entry);
            }
            Update(ds, "AdminProfiles", "AdminProfileEntries");
            return row;
        }

        public int updateAdminRows(DataSetSecurity ds) => Update(ds, "AdminProfiles", "AdminProfileEntries", "AdminUsers");

        /// <summary>All admin profiles and all admin users (the Windows accounts with an admin profile).</summary>
        public void fillDataSetWithAdminUsers(ref DataSetSecurity ds)
        {
            FillWhere(ds.AdminProfiles, null);
            FillWhere(ds.AdminUsers, null);
        }

        /// <summary>The security level each admin profile requires, by AdminProfileID.</summary>
        public Dictionary<int, short> GetRequiredSecurityLevels() =>
            Query("SELECT [AdminProfileID], [RequiredSecurityLevel] FROM [AdminProfiles]").Rows.Cast<DataRow>().ToDictionary(r => (int)r[0], r => Convert.ToInt16(r[1]));
    }
}
