/*
 * Keeps a lazily built table of accepted client versions for each client type, and adds two
 * database helpers: a clock comparison between this server and the SQL database, and a lookup of
 * the maintenance connection. GetSupportedClientVersions fills the shared versions dictionary once
 * per ClientType under initVersionLock and then returns the cached list. The two string helpers
 * format that same list as an array or as one comma-separated line. CheckDBTime logs or throws
 * depending on how far the two clocks differ. GetMaintenanceConnection turns any failure into a
 * null result plus a trace warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using System.Reflection;
using System.Diagnostics;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Config;
using IpPbx.Configuration.Controller;
using SWConfigDataLib.AdminData;
using SWConfigDataLib.ChangeMgmtData;
using IpPbx.Configuration.Model.RelationEntities;
using System.Collections;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Exceptions;
using IpPbx.Configuration.Model.Partials;
using IpPbx.Utilities.DalBase;
using SWConfigDataLib;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Globalization;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Entities.CentralPhonebookCrawler;
using IpPbx.Configuration.Model.Info;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.Web.Model;
using Version = System.Version;
using IpPbx.Web.Model.Common;
using System.ServiceModel.Channels;
using SWConfigDataLib.Maintenance.MaintenanceData;
using System.Data.SqlClient;
using IpPbx.Cloud.RegistrationApi;
using IpPbx.Cloud.RegistrationApi.Exceptions;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbxCDSSharedLib.LogContext;
using IpPbxCDSSharedLib.LogContext.ActiveLogger;
using SWConfigDataLib.RelationConfigData;
using SWConfigDataSharedLib.DiagnosticProtection;
using SWConfigDataSharedLib.DiagnosticProtection.ApplicationLog;
using IpPbx.Cloud.OIDC.Model;
using SWConfigDataSharedLib.Properties;
using System.IdentityModel.Tokens.Jwt;
using IpPbx.Web.Model.Exceptions;
using SWConfigDataSharedLib.DataPort;
using System.IO.Compression;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement;
using RenviLix.ContactsAndCallHistory.DataAccess;
using SWConfigDataLib.ContactsAndCallHistoryData;

namespace RenviLix
{
    /// <summary>
    /// Holds no state; its only member is an empty parameterless constructor.
    /// </summary>
    internal class ChangedDataDataContext
    {
        public ChangedDataDataContext()
        {
        }
    }

    public class WSConfig
    {
        /// <summary>
        /// Each value is a key in the versions cache and picks one case of the switch in
        /// GetSupportedClientVersions, so a new value also needs its own case there. Without one,
        /// its list holds only the running assembly's version.
        /// </summary>
        public enum ClientType
        {
            PhoneClient,
            AdminClient,
            ServerClient,
            PhoneClientLegacyApi,
        }

        /// <summary>
        /// Trace source for this class; GetMaintenanceConnection writes its warnings and exception
        /// details through it.
        /// </summary>
        static STraceInfo ClassTrace = new STraceInfo(TraceModules.ServerLib, typeof(WSConfig));


        /// <summary>
        /// Guards every read and write of versions. Readers share the lock, and the first call for
        /// a type takes the write lock to build that type's list.
        /// </summary>
        private static ReaderWriterLockSlim initVersionLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Cache of version lists by client type. Entries are only added, never replaced or
        /// removed, so a list stays fixed once built.
        /// </summary>
        private static Dictionary<ClientType, SortedList<string, Version>> versions = new Dictionary<ClientType, SortedList<string, Version>>();
        /// <summary>
        /// Uses a check, lock, recheck pattern. A read lock tests for the entry, and only on a miss
        /// does the write lock build it. Because the read lock is released before the write lock is
        /// taken, two threads can both miss. The recheck inside the write lock stops the second
        /// thread from calling Dictionary.Add with a key that already exists, which would throw.
        /// The returned SortedList is the cached instance itself, so any change a caller makes to
        /// it is seen by every later caller.
        /// </summary>
        public static SortedList<string, Version> GetSupportedClientVersions(ClientType type)
        {
            bool exists;
            initVersionLock.EnterReadLock();
            try
            {
                exists = versions.ContainsKey(type);
            }
            finally
            {
                initVersionLock.ExitReadLock();
            }
            if (!exists)
            {
                initVersionLock.EnterWriteLock();
                try
                {
                    // Second test under the write lock: another thread may have built this entry
                    // between the read-lock miss and entering the write lock.
                    if (!versions.ContainsKey(type))
                    {
                        var list = new SortedList<string, Version>();
                        switch (type)
                        {
                            case ClientType.AdminClient:
                                var adminV = new Version(12, 17, 0, 1);
                                list.Add(adminV.ToString(), adminV);
                                adminV = new Version(12, 18, 0, 1);
                                list.Add(adminV.ToString(), adminV);
                                adminV = new Version(12, 19, 0, 1);
                                list.Add(adminV.ToString(), adminV);
                                adminV = new Version(12, 20, 0, 1);
                                list.Add(adminV.ToString(), adminV);
                                adminV = new Version(12, 21, 0, 1);
                                list.Add(adminV.ToString(), adminV);
                                adminV = new Version(12, 22, 0, 1);
                                list.Add(adminV.ToString(), adminV);
                                adminV = new Version(12, 23, 0, 1);
                                list.Add(adminV.ToString(), adminV);
                                adminV = new Version(12, 24, 0, 1);
                                list.Add(adminV.ToString(), adminV);
                                break;
                            case ClientType.ServerClient:
                                var serverV = new Version(12, 10, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 12, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 13, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 14, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 15, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 16, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 17, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 18, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 19, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 20, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 21, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 22, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 23, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                serverV = new Version(12, 24, 0, 1);
                                list.Add(serverV.ToString(), serverV);
                                break;
                            case ClientType.PhoneClient:
                                var phoneV = new Version(11, 0, 0, 25);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(11, 10, 0, 25);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(11, 15, 0, 25);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(11, 20, 0, 25);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(11, 21, 0, 25);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(11, 25, 0, 32);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(11, 30, 0, 32);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(11, 31, 0, 32);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(11, 32, 0, 32);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(11, 35, 0, 32);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(11, 38, 0, 32);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 2, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 2, 0, 2);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 3, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 4, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 6, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 7, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 8, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 9, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 10, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 12, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 13, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 14, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 15, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 16, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 17, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 18, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 19, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 20, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 21, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 22, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 23, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                phoneV = new Version(12, 24, 0, 1);
                                list.Add(phoneV.ToString(), phoneV);
                                break;
                            case ClientType.PhoneClientLegacyApi:
                                var phoneLA = new Version(12, 13, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                phoneLA = new Version(12, 14, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                phoneLA = new Version(12, 15, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                phoneLA = new Version(12, 16, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                phoneLA = new Version(12, 17, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                phoneLA = new Version(12, 18, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                phoneLA = new Version(12, 19, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                phoneLA = new Version(12, 20, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                phoneLA = new Version(12, 21, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                phoneLA = new Version(12, 22, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                phoneLA = new Version(12, 23, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                phoneLA = new Version(12, 24, 0, 1);
                                list.Add(phoneLA.ToString(), phoneLA);
                                break;
                        }

                        Version version = Assembly.GetExecutingAssembly().GetName().Version;
                        if (!list.ContainsKey(version.ToString())) list.Add(version.ToString(), version);
                        versions.Add(type, list);
                    }
                }
                finally
                {
                    initVersionLock.ExitWriteLock();
                }
            }
            // The entry is read under a fresh read lock. Once written it is never removed, so the
            // lookup cannot miss.
            initVersionLock.EnterReadLock();
            try
            {
                return versions[type];
            }
            finally
            {
                initVersionLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Copies the keys of the cached list into a new array in the list's text order. The second
        /// GetSupportedClientVersions call returns the same cached list, so the array length and
        /// the loop agree.
        /// </summary>
        public static string[] GetSupportedClientVersionsStrings(ClientType type)
        {
            string[] l = new string[GetSupportedClientVersions(type).Keys.Count];
            int i = 0;
            foreach (string key in GetSupportedClientVersions(type).Keys)
            {
                l[i++] = key;
            }
            return l;
        }

        public static string GetSupportedClientVersionsString(ClientType type)
        {
            StringBuilder all = new StringBuilder(GetSupportedClientVersions(type).Keys.Count * 16);
            foreach(string key in GetSupportedClientVersions(type).Keys)
            {
                if (all.Length > 0) all.Append(", ");
                all.Append(key);
            }
            return all.ToString();
        }

        /// <summary>
        /// Compares the database clock with the local UTC clock and acts on the size of the gap,
        /// whichever side is ahead. Above five minutes it writes an error event and throws
        /// SSystemException. Above 60 seconds it writes a warning event only. At 60 seconds or less
        /// it does nothing. The bounds are exclusive: a gap of exactly five minutes only warns.
        /// </summary>
        public static void CheckDBTime(STraceInfo traceInfo)
        {
            DMIppbxServer dm = new DMIppbxServer();

            // GetNowUTC is called here and again for the difference, so the logged database time
            // and the one compared can differ slightly.
            traceInfo.TraceInfo("CheckDBTime", "DBTime: {0}, ServerTime: {1}", dm.GetNowUTC(), DateTime.UtcNow);
            TimeSpan diff = dm.GetNowUTC().Subtract(DateTime.UtcNow);

            // convert negative to positive timespan 
            diff = TimeSpan.FromMilliseconds(Math.Abs(diff.TotalMilliseconds));

            // Example: the database is 90 seconds behind, so diff is -90 s and becomes 90 s after
            // Math.Abs. That is not over five minutes but is over 60 seconds, so only the warning
            // is logged.
            if (diff > TimeSpan.FromMinutes(5))
            {
                SEventLog.Log(SEventLog.IpPbxService.IpPbxServiceConfigDataStore, EventLogEntryType.Error, EventCategoryConfigDataStore.MessageIDs.ERROR_SYSTEM_TIME_NOT_SYNCED, diff.ToString());
                throw new SSystemException("Systemtime not synchron between VelvodexServer and SQLServer");
            }
            else if (diff > TimeSpan.FromSeconds(60))
            {
                SEventLog.Log(SEventLog.IpPbxService.IpPbxServiceConfigDataStore, EventLogEntryType.Warning, EventCategoryConfigDataStore.MessageIDs.ERROR_SYSTEM_TIME_NOT_SYNCED, diff.ToString());
            }
        }

        /// <summary>
        /// Reads the maintenance connection settings through SDBConnection.FromRegistry. Any
        /// exception becomes a null return after a trace warning, so callers must handle null
        /// instead of catching. The full exception is traced only when the trace switch is at
        /// verbose level.
        /// </summary>
        public static SDBConnection GetMaintenanceConnection()
        {
            try
            {
                return SDBConnection.FromRegistry("CDSMaintenanceAccessKey", "DBMaintenanceData");
            }
            catch (Exception ex)
            {
                ClassTrace.TraceWarning("GetMaintenanceConnection", "{0}", ex.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                    ClassTrace.TraceException(ex);

                return null;
            }
        }
    }
}
