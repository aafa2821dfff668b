/*
 * Serves the read-only admin views of users, groups, trunks, trunk groups, number ranges, number
 * mappings and routing tables, plus the provisioning of public numbers, as service operations on
 * this facade. Every public operation runs SDiagnostics.OnCallReceived first, then asserts the
 * caller's role: view roles for reads, write roles for changes. Only then does it work. Reads fill
 * typed data sets through the DM data managers or data adapters, and project each row into a view
 * entry, mostly through Col. Col turns missing columns and null values into defaults. Any
 * exception, including a refused role, is traced and rethrown as FaultException<TException>, so
 * callers only ever see that one fault type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server.Devices;
using RenviLix.Server.ProvisioningTasks;
using RenviLix.Transport.Admin;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's views: users, groups, trunks and trunk groups, number ranges and mappings,
    /// routing tables, public number provisioning and the devices logged on.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        #region users and groups

        /// <summary>
        /// Returns the user view filtered by user and group, with no location filter. It passes 0
        /// as the location to BuildUserAdminView, which treats 0 as no filter.
        /// </summary>
        public TUserAdminView1Enum GetUserAdminView1(int UserID, int GroupID, bool ShowUserFileSize, out TUserDeviceSmall[] aSmallUserDevices)
        {
            try
            {
                // The diagnostics call comes before the role check, so it runs even for calls that
                // the check then refuses.
                SDiagnostics.OnCallReceived(ClassTrace, "GetUserAdminView1");
                // If this throws, the exception is caught below like any other and reaches the
                // caller as a fault.
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                return BuildUserAdminView(UserID, GroupID, 0, ShowUserFileSize, out aSmallUserDevices);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetUserAdminView1", "Failed with {0}", ex.Message);
                // Every exception is wrapped the same way. The trace keeps only the message, not
                // the stack.
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Same as GetUserAdminView1, with the location filter passed through as well.
        /// </summary>
        public TUserAdminView1Enum GetUserAdminView2(int UserID, int GroupID, int LocationID, bool ShowUserFileSize, out TUserDeviceSmall[] aSmallUserDevices)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUserAdminView2");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                return BuildUserAdminView(UserID, GroupID, LocationID, ShowUserFileSize, out aSmallUserDevices);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetUserAdminView2", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The users of the filters (0: no filter) with their numbers and last login; the devices of
        /// all listed users go into the out list. File sizes are summed only when asked for.
        /// </summary>
        private static TUserAdminView1Enum BuildUserAdminView(int userId, int groupId, int locationId, bool showUserFileSize, out TUserDeviceSmall[] devices)
        {
            // The data set is passed by ref, and the data manager fills its UserAdminView1 table.
            var ds = new DataSetAdmin();
            // The fill takes location before group, an order that differs from this method's own
            // parameters.
            new DMAdmin().fillDataSetWithUserView1(ref ds, userId, locationId, groupId);

            // Stays empty when sizes are not requested, so every entry then gets a file size of 0.
            Dictionary<int, long> fileSizes = new Dictionary<int, long>();
            if (showUserFileSize)
            {
                var files = new DataSetFiles();
                // The whole file list is loaded, for all users, at ReadCommitted isolation.
                new DMFiles().fillDataSetWithFileList(ref files, IsolationLevel.ReadCommitted);
                // Files with a null UserID are skipped, and the rest are summed per user as long.
                // For example, user 5 with files of 100 and 250 bytes maps 5 to 350.
                fileSizes = files.FileList.Where(f => !f.IsNull("UserID")).GroupBy(f => (int)f["UserID"]).ToDictionary(g => g.Key, g => g.Sum(f => (long)f.FileSize));
            }

            // The devices of all listed users are collected into one flat list, not per entry.
            var allDevices = new List<TUserDeviceSmall>();
            var entries = new List<TUserAdminView1Enum.TUserAdminView1Entry>();
            foreach (DataSetAdmin.UserAdminView1Row row in ds.UserAdminView1)
            {
                // This makes one device-list lookup per user row. It yields the latest login time
                // and, through the out list, that user's devices; both feed the entry and the
                // combined device array.
                var loginTime = DeviceListManager.GetLatestUserLoginTime(row.UserID, out List<TUserDeviceSmall> userDevices);
                allDevices.AddRange(userDevices);
                // Nullable columns go through Col, so a null name or address becomes null. A null
                // login time becomes a null m_LastLoginTime, and a user with no files gets size 0.
                entries.Add(new TUserAdminView1Enum.TUserAdminView1Entry
                {
                    m_UserID = row.UserID,
                    m_Name = Col<string>(row, "Name"),
                    m_Login = Col<string>(row, "Login"),
                    m_Location = Col<string>(row, "Location"),
                    m_UserEmailAddress = Col<string>(row, "UserEmailAddress"),
                    m_InternalNumbers = row.InternalNumbers,
                    m_PublicNumbers = row.PublicNumbers,
                    m_InternalFaxNumbers = row.InternalFaxNumbers,
                    m_PublicFaxNumbers = row.PublicFaxNumbers,
                    m_LastLoginTime = loginTime.IsNull ? (DateTime?)null : loginTime.Value,
                    m_UserFileSize = fileSizes.TryGetValue(row.UserID, out long size) ? size : 0
                });
            }
            // Assigned only after the loop, so an exception before this point leaves the out value
            // unused, because the caller's catch rethrows.
            devices = allDevices.ToArray();
            return new TUserAdminView1Enum { UserAdminView1Entries = entries.ToArray() };
        }

        /// <summary>
        /// Passes the user ID straight to the device list and returns its current devices.
        /// </summary>
        public TUserDevice[] GetCurrentUserDevices(int iUserID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserDevices");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                return DeviceListManager.GetUserDevices(iUserID);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserDevices", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public int GetUserIdByLogin(string login)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUserIdByLogin");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // The adapter resolves the login; this method adds no handling of its own for a
                // login that is not found.
                return new UserDataAdapter().GetUserIdByLogin(login);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetUserIdByLogin", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The groups (all for GroupID 0) with their internal numbers and member count.</summary>
        public TGroupAdminView1Enum GetGroupAdminView1(int GroupID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetGroupAdminView1");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Only the Members and InternalNumbers subtables are requested, the two that the
                // projection below reads. The other filters are passed as null or
                // SBoolean.NullBoolean.
                var ds = new DataSetGroups();
                new DMGroup().fillDataSet(ref ds, null, GroupID, null, null, SWConfigDataLib.Factories.SBoolean.NullBoolean,
                    DMGroup.SubtableNames.Members | DMGroup.SubtableNames.InternalNumbers);
                // For each group, the method scans the number and membership tables for rows with
                // that GroupID. Numbers are joined with semicolons, so 200 and 201 give "200;201"
                // and a group without numbers gives an empty string.
                return new TGroupAdminView1Enum
                {
                    GroupAdminView1Entries = ds.Groups.Select(g => new TGroupAdminView1Enum.TGroupAdminView1Entry
                    {
                        m_GroupID = g.GroupID,
                        m_Name = g.Name,
                        m_Comment = Col<string>(g, "Comment"),
                        m_EMailAddr = Col<string>(g, "EMailAddr"),
                        m_LocationID = Col<int>(g, "LocationID"),
                        m_ProfileID = Col<int>(g, "ProfileID"),
                        m_InternalNumbers = string.Join(";", ds.InternalNumbers.Where(n => Col<int>(n, "GroupID") == g.GroupID).Select(n => Col<string>(n, "Number"))),
                        m_MemberCount = ds.Membership.Count(m => Col<int>(m, "GroupID") == g.GroupID)
                    }).ToArray()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetGroupAdminView1", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The user IDs of the group's members.</summary>
        public ICollection<int> GetGroupMembers(int groupId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetGroupMembers");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Each membership row yields its user ID, with no Distinct. Any duplicate
                // memberships therefore appear twice in the result.
                return new GroupDataAdapter().GetMemberships(groupId).Select(m => m.UserID).ToList();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetGroupMembers", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion

        #region trunks and trunk groups

        /// <summary>The trunk groups (all for PortBundleID 0) with the number of their trunks.</summary>
        public TTrunkGroupAdminView1Enum GetTrunkGroupAdminView1(int PortBundleID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetTrunkGroupAdminView1");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var ds = new DataSetPortBundle();
                var dm = new DMPortBundle();
                // An ID above 0 loads one bundle; 0 or a negative ID loads all of them. In both
                // cases the port subtable is loaded, because m_PortCount counts its child rows.
                if (PortBundleID > 0)
                    dm.fillDataSetByID(ref ds, null, PortBundleID, DMPortBundle.SubtableNames.port);
                else
                    dm.fillDataSetAll(ref ds, null, DMPortBundle.SubtableNames.port);

                // m_PortCount is the number of port rows related to the bundle in the loaded data
                // set.
                return new TTrunkGroupAdminView1Enum
                {
                    TrunkGroupAdminView1Entries = ds.PortBundle.Select(b => new TTrunkGroupAdminView1Enum.TTrunkGroupAdminView1Entry
                    {
                        m_PortBundleID = b.PortBundleID,
                        m_Name = b.Name,
                        m_PortBundleType = b.PortBundleType,
                        m_LocationID = Col<int>(b, "LocationID"),
                        m_ProfileID = Col<int>(b, "ProfileID"),
                        m_AccessPrefix = Col<string>(b, "AccessPrefix"),
                        m_ProviderID = Col<string>(b, "ProviderID"),
                        m_Description = Col<string>(b, "Description"),
                        m_PortCount = b.GetPortRows().Length
                    }).ToArray()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetTrunkGroupAdminView1", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The trunks (all for PortID 0) with their trunk group and the login time of their devices.</summary>
        public TTrunkAdminView1Enum GetTrunkAdminView1(int PortID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetTrunkAdminView1");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var ds = new DataSetIppbxServer();
                var dm = new DMIppbxServer();
                // A PortID above 0 loads that single port; 0 or a negative ID loads every port.
                // Both branches feed the same projection.
                if (PortID > 0)
                    dm.fillDataSetWithPortsByPortID(ref ds, PortID);
                else
                    dm.fillDataSetWithPorts(ref ds);
                return BuildTrunkAdminView(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetTrunkAdminView1", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The trunks whose number ranges cover the public number.</summary>
        public TTrunkAdminView1Enum GetTrunkAdminView1ByMatchingPublicNumber(string PublicNumber)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetTrunkAdminView1ByMatchingPublicNumber");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var ds = new DataSetIppbxServer();
                // Which ports match the public number is decided by the data manager's fill. This
                // method only projects the rows it gets back.
                new DMIppbxServer().fillDataSetWithPortsByMatchingPublicNumber(ref ds, PublicNumber);
                return BuildTrunkAdminView(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetTrunkAdminView1ByMatchingPublicNumber", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Projects each port row into an entry through Col, so columns missing from a given fill
        /// yield defaults. For example, a missing LocationID gives 0.
        /// </summary>
        private static TTrunkAdminView1Enum BuildTrunkAdminView(DataSetIppbxServer ds)
        {
            return new TTrunkAdminView1Enum
            {
                TrunkAdminView1Entries = ds.Ports.Rows.Cast<DataRow>().Select(p =>
                {
                    // One login-time lookup is made per port. A null result means the trunk has no
                    // login time, and m_LoginTime is then null.
                    var loginTime = DeviceListManager.GetTrunkLoginTime(Col<int>(p, "PortID"));
                    return new TTrunkAdminView1Enum.TTrunkAdminView1Entry
                    {
                        m_PortID = Col<int>(p, "PortID"),
                        m_PortBundleID = Col<int>(p, "PortBundleID"),
                        m_Name = Col<string>(p, "Name"),
                        m_Host = Col<string>(p, "Host"),
                        m_Enabled = Col<bool>(p, "Enabled"),
                        m_MaxCalls = Col<int>(p, "MaxCalls"),
                        m_MaxIncommingCalls = Col<int>(p, "MaxIncommingCalls"),
                        m_MaxOutgoingCalls = Col<int>(p, "MaxOutgoingCalls"),
                        m_PortBundleName = Col<string>(p, "PortBundleName"),
                        m_PortBundleType = Col<short>(p, "PortBundleType"),
                        m_LocationID = Col<int>(p, "LocationID"),
                        m_AccessPrefix = Col<string>(p, "AccessPrefix"),
                        m_Description = Col<string>(p, "Description"),
                        m_LoginTime = loginTime.IsNull ? (DateTime?)null : loginTime.Value
                    };
                }).ToArray()
            };
        }

        public ICollection<UserDeviceInfo> GetActiveUserDevices(int? userId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetActiveUserDevices");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // A null userId is passed through unchanged; what it selects is decided by
                // GetUserDeviceInfoList.
                return DeviceListManager.GetUserDeviceInfoList(userId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetActiveUserDevices", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public ICollection<TrunkDeviceInfo> GetActiveTrunkDevices()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetActiveTrunkDevices");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Returns the device list's trunk device info as it stands at the time of the
                // call.
                return DeviceListManager.GetTrunkDeviceInfoList();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetActiveTrunkDevices", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion

        #region number ranges, mappings and routing

        /// <summary>The number ranges of the trunk (of all trunks for PortID 0).</summary>
        public TNumberRangeAdminViewEnum GetPortNumberRangesAdminView1(int PortID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPortNumberRangesAdminView1");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // All ranges are loaded and then filtered in memory. A PortID of 0 or below keeps
                // every range.
                return new TNumberRangeAdminViewEnum
                {
                    NumberRangeAdminViewEntries = LoadPortNumberRanges().Where(r => PortID <= 0 || r.m_PortID == PortID).ToArray()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPortNumberRangesAdminView1", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>Every number range of every trunk.</summary>
        private static List<TNumberRangeAdminViewEnum.TNumberRangeAdminViewEntry> LoadPortNumberRanges()
        {
            var ds = new DataSetPortBundle();
            // Only the portnumberrange subtable is requested. The result is a list, so
            // GetRoutingTableAdminView2 can filter it further.
            new DMPortBundle().fillDataSetAll(ref ds, null, DMPortBundle.SubtableNames.portnumberrange);
            return ds.PortNumberRanges.Rows.Cast<DataRow>().Select(r => new TNumberRangeAdminViewEnum.TNumberRangeAdminViewEntry
            {
                m_PortNumberRangeID = Col<int>(r, "PortNumberRangeID"),
                m_PortID = Col<int>(r, "PortID"),
                m_NumberType = Col<int>(r, "NumberType"),
                m_CountryCode = Col<string>(r, "CountryCode"),
                m_AreaCode = Col<string>(r, "AreaCode"),
                m_HeadNumber = Col<string>(r, "HeadNumber"),
                m_TailNumberStart = Col<string>(r, "TailNumberStart"),
                m_TailNumberEnd = Col<string>(r, "TailNumberEnd"),
                m_Realm = Col<string>(r, "Realm")
            }).ToList();
        }

        /// <summary>Every user's internal numbers with the public numbers that route to them.</summary>
        public TNumberMappingAdminViewEnum GetNumberMappingsAdminView1()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetNumberMappingsAdminView1");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var ds = new DataSetIppbxServer();
                // Unlike the other fills, this one takes the data set by value, not by ref.
                new DMIppbxServer().FillDataSetWithUserPublicNumbers(ds);
                return new TNumberMappingAdminViewEnum
                {
                    NumberMappingAdminViewEntries = ds.UserPublicNumbers.Rows.Cast<DataRow>().Select(r => new TNumberMappingAdminViewEnum.TNumberMappingAdminViewEntry
                    {
                        m_UserID = Col<int>(r, "UserID"),
                        m_InternalNumber = Col<string>(r, "InternalNumber"),
                        m_PublicNumber = Col<string>(r, "PublicNumber")
                    }).ToArray()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetNumberMappingsAdminView1", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The routing table entered by the administrator: the numbers routed to each trunk group.</summary>
        public TRoutingTableAdminView1Enum GetRoutingTableAdminView1()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetRoutingTableAdminView1");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Builds the same entered table that GetRoutingTableAdminView2 returns, without
                // the automatic one.
                return BuildRoutingTable();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetRoutingTableAdminView1", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The entered routing table, and the automatic one: the number ranges of the trunks, each a
        /// route to its trunk.
        /// </summary>
        public TRoutingTableAdminView1Enum GetRoutingTableAdminView2(out TAutomaticRoutingTableAdminViewEnum tAutomaticRoutingTableEnum)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetRoutingTableAdminView2");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var ports = new DataSetIppbxServer();
                new DMIppbxServer().fillDataSetWithPorts(ref ports);
                // Indexes the port rows by PortID so each range can find its port. ToDictionary
                // throws on a duplicate PortID, and that surfaces as a fault.
                var portRows = ports.Ports.Rows.Cast<DataRow>().ToDictionary(p => Col<int>(p, "PortID"));
                // Ranges whose port is missing from the port list are dropped. The number is the
                // concatenation of country, area and head number: "49", "30" and "1234" give
                // "49301234", and a null part adds nothing.
                tAutomaticRoutingTableEnum = new TAutomaticRoutingTableAdminViewEnum
                {
                    AutomaticRoutingTableAdminViewEntries = LoadPortNumberRanges().Where(r => portRows.ContainsKey(r.m_PortID)).Select(r => new TAutomaticRoutingTableAdminViewEnum.TAutomaticRoutingTableAdminViewEntry
                    {
                        m_PortID = r.m_PortID,
                        m_PortName = Col<string>(portRows[r.m_PortID], "Name"),
                        m_PortBundleID = Col<int>(portRows[r.m_PortID], "PortBundleID"),
                        m_PortBundleName = Col<string>(portRows[r.m_PortID], "PortBundleName"),
                        m_Number = r.m_CountryCode + r.m_AreaCode + r.m_HeadNumber,
                        m_TailNumberStart = r.m_TailNumberStart,
                        m_TailNumberEnd = r.m_TailNumberEnd,
                        m_Realm = r.m_Realm
                    }).ToArray()
                };
                // The out table is assigned before this call. If the call throws, the catch turns
                // that into a fault for the caller.
                return BuildRoutingTable();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetRoutingTableAdminView2", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        private static TRoutingTableAdminView1Enum BuildRoutingTable()
        {
            var ds = new DataSetPortBundle();
            // Only the routednumber subtable is requested. SelectMany then flattens each bundle's
            // routed numbers into one list that carries the bundle's ID and name.
            new DMPortBundle().fillDataSetAll(ref ds, null, DMPortBundle.SubtableNames.routednumber);
            return new TRoutingTableAdminView1Enum
            {
                RoutingTableAdminView1Entries = ds.PortBundle.SelectMany(b => b.GetRoutedNumbersRows().Select(r => new TRoutingTableAdminView1Enum.TRoutingTableAdminView1Entry
                {
                    m_RoutedNumberID = Col<int>(r, "RoutedNumberID"),
                    m_PortBundleID = b.PortBundleID,
                    m_PortBundleName = b.Name,
                    m_Number = Col<string>(r, "Number"),
                    m_Description = Col<string>(r, "Description")
                })).ToArray()
            };
        }

        #endregion

        #region public number provisioning

        public List<PublicNumberProvisioningViewEntry> GetPublicNumberProvisioningList()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPublicNumberProvisioningList");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Returns the adapter's complete provisioning view as it stands, with no filtering
                // here.
                return new ProvisioningTasksDataAdapter().GetPublicNumbersProvisioningCompleteView();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPublicNumberProvisioningList", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Marks the public number as the user's Teams number or not, logs the change, and lets the
        /// provisioning assign or remove the number.
        /// </summary>
        public PublicNumberProvisioningViewEntry PutPublicNumberProvisioningStatus(PublicNumberProvisioningStatus status)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "PutPublicNumberProvisioningStatus");
                // A change requires the write roles, not the view roles used by the reads.
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                var changeLog = new ChangeLog();
                // The adapter reports each change through the callback, which only collects it in
                // the change log. Nothing is written during the update itself.
                var result = new ProvisioningTasksDataAdapter().PutPublicNumberProvisioningStatus(status, info => changeLog.Add(info));
                // The collected changes are written only after the update returns. If the update
                // throws, nothing is logged.
                changeLog.WriteChangeLog();
                // Runs after the status and the log are stored, so any task it adds follows from
                // the new status. If it throws, the caller gets a fault even though the status is
                // already saved.
                PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
                return result;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("PutPublicNumberProvisioningStatus", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public ProvisioningTaskDto GetProvisioningTask(int id)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetProvisioningTask");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Looks up the task by its ID through the adapter.
                return new ProvisioningTasksDataAdapter().GetProvisioningTaskInfo(id);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetProvisioningTask", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public void RemoveProvisioningTask(int id)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "RemoveProvisioningTask");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);
                // Removing a task, like changing a status, asks for the write roles.
                new ProvisioningTasksDataAdapter().RemoveProvisioningTask(id);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("RemoveProvisioningTask", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion

        /// <summary>A column's value converted to T; the default where the table lacks the column or the value is null.</summary>
        private static T Col<T>(DataRow row, string column)
        {
            // A column missing from this table and a null value both yield default(T): 0 for int,
            // false for bool, and null for string or DateTime?.
            if (!row.Table.Columns.Contains(column) || row.IsNull(column))
            {
                return default(T);
            }
            object value = row[column];
            // For a nullable T the underlying type is used, so Col<int?> converts to int before
            // the implicit wrap.
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // A value already of the right type is returned as it is. Otherwise Convert.ChangeType
            // converts it, for example a short 5 read as int gives 5. A value that cannot convert
            // throws, and the caller's catch turns that into a fault.
            return (T)(type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type));
        }
    }
}
