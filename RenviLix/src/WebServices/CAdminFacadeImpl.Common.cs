/*
 * Answers the admin client's common queries over WCF and reports facts about the server, its
 * database, its files and the Windows accounts mapped to users. Nearly every public method runs
 * the same steps: record the call with SDiagnostics, assert the caller's role through
 * SWSSecurityManager, do the work, and on any exception trace the message and rethrow it as
 * FaultException<TException> built by SSoapException. As a result, clients only ever see that one
 * fault type. Read calls demand AdminViewRoles and calls that change or probe the server demand
 * AdminWriteRoles, while Ping, GetSupportedClientVersions, CheckVersion,
 * GetPossibleIpPbxUserNames, GetServerRequestTimeOut and GetServerDateTimeNow assert no role at
 * all. The three account methods share TranslateAccount, which leaves an entry it cannot translate
 * unchanged instead of failing the whole request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Model.Info;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using IpPbxSrvRCW;
using RenviLix.ChangeManagement;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Server.SyncManager;
using RenviLix.Transport.Admin;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's common calls (version, identity, roles) and the information about the server,
    /// its database and its accounts.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>Roles that read the configuration through the admin views.</summary>
        private static readonly BuildInRoles[] AdminViewRoles = { BuildInRoles.Administrators, BuildInRoles.ConfigRead };

        /// <summary>Roles that change the configuration through the admin facade.</summary>
        private static readonly BuildInRoles[] AdminWriteRoles = { BuildInRoles.Administrators };

        #region common

        /// <summary>
        /// Does nothing and asserts no role, so a call that returns shows only that the service
        /// answers.
        /// </summary>
        public void Ping()
        {
        }

        /// <summary>
        /// Asserts no role, so a client can learn which versions are accepted before CheckVersion
        /// has passed it.
        /// </summary>
        public string[] GetSupportedClientVersions()
        {
            // The methods down to GetServerRequestTimeOut pass the Call counter name; the later
            // ones pass no counter name.
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions", SPerformanceCounterManager.CounterName.Call);
            try
            {
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", ex.Message);
                // The message is traced before wrapping, and whatever the exception type, the
                // client receives FaultException<TException>.
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID", SPerformanceCounterManager.CounterName.Call);
            try
            {
                // Only the Users role is required, not an admin role; a caller without it fails
                // the assertion, and the catch turns that into a fault.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Users);
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the same ID as GetCurrentUserID and hands the name back through UserName. The ID
        /// is read before the name, and if either read throws, the call ends in a fault with no
        /// result.
        /// </summary>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName", SPerformanceCounterManager.CounterName.Call);
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Users);
                int userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return userId;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns nothing on success, so the client learns it is accepted only because the call
        /// completes without a fault.
        /// </summary>
        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion", SPerformanceCounterManager.CounterName.Call);
            try
            {
                // Only the admin client versions may use this facade.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.AdminClient).ContainsKey(SServerContext.Current.ClientVersion))
                {
                    // The error carries both the supported versions string and the version the
                    // client sent, so the client can show what it would need.
                    throw new SConfigDataException(SMessageResources.E_PHONE_CLIENT_VERSION, WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.AdminClient), SServerContext.Current.ClientVersion);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>A failed role assertion answers false; any other error is a fault.</summary>
        public bool HasRole(BuildInRoles role)
        {
            // Here the diagnostics call sits inside the try, unlike in the methods above, so a
            // failure to record the call also ends as a fault.
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "HasRole", SPerformanceCounterManager.CounterName.Call);
                SWSSecurityManager.AssertCallingPrincipalRole(role);
                return true;
            }
            catch (SSecurityAccessException)
            {
                // SSecurityAccessException is caught before the general handler, so a missing role
                // gives false without an error trace or a fault.
                return false;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Asserts no role and returns whatever SWSSecurityManager finds for the current caller,
        /// unchanged.
        /// </summary>
        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames", SPerformanceCounterManager.CounterName.Call);
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Hands this class's trace to SCommon, so messages written while reading the timeout
        /// appear under this facade.
        /// </summary>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut", SPerformanceCounterManager.CounterName.Call);
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Reads the clock without asserting any role.
        /// </summary>
        public DateTime GetServerDateTimeNow()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerDateTimeNow");
                // Local time on the server, not UTC, so a client in another time zone gets the
                // server's wall clock.
                return DateTime.Now;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetServerDateTimeNow", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The global ID of this site, the one the other sites know it by.</summary>
        public Guid GetUniqueServerID()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUniqueServerID");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Read straight from a static field of SyncManager, with no lookup in the
                // database.
                return SyncManager.gSideID;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetUniqueServerID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The API roles the user holds: those of his admin profile and always IpPbxUser.</summary>
        public UserApiRoles GetRoles(int userId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetRoles");
                // Requires the narrower Admin_Users_Role_Read role rather than AdminViewRoles.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Admin_Users_Role_Read);

                // The security data manager is filled by user name, so the ID is first turned into
                // the name.
                string userName = new UserDataAdapter().GetUserName(userId);
                var ds = new DataSetSecurity();
                new DMSecurity().fillDataSetWithUserAndRoles(ref ds, userName, false, false);
                // The filled set may hold rows for other users, so the rows are filtered back to
                // userId, and Distinct drops a role reached through more than one row. For
                // example, rows (5, A), (5, A) and (7, B) asked for user 5 give [A].
                return new UserApiRoles
                {
                    UserId = userId,
                    Roles = ds.IppbxUserWithRoles.Where(r => r.UserID == userId).Select(r => r.RoleName).Distinct().ToList()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetRoles", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion

        #region server and database information

        /// <summary>
        /// Reports the operating system of the machine this service runs on.
        /// </summary>
        public TOperatingSystem GetOperatingSystem()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetOperatingSystem");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Is64BitOperatingSystem reports the bitness of Windows itself, not of this
                // process.
                OperatingSystem os = Environment.OSVersion;
                return new TOperatingSystem
                {
                    m_Platform = os.Platform.ToString(),
                    m_Version = os.Version.ToString(),
                    m_ServicePack = os.ServicePack,
                    m_VersionString = os.VersionString,
                    m_Is64Bit = Environment.Is64BitOperatingSystem,
                    m_MachineName = Environment.MachineName
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetOperatingSystem", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Size and limit of the database (as the maintenance manager reads them) and the sizes of the
        /// stored user and system files, stored and uncompressed, all in kilobytes.
        /// </summary>
        public void GetDatabaseUsageInformations(out long UsedSpaceKB, out long MaxSizeKB, out long TotalUserFileSizeKB, out long TotalSystemFileSizeKB,
            out long TotalUserFileUncompressedSizeKB, out long TotalSystemUncompressedFileSizeKB, out string Product)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetDatabaseUsageInformations");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Size, limit and Product come straight from the maintenance manager; only the
                // file totals below are computed here.
                DBMaintenanceManager.GetCurrentDBSize(out UsedSpaceKB, out MaxSizeKB, out Product);

                var ds = new DataSetFiles();
                // The file list is read at ReadCommitted, so uncommitted rows from other
                // transactions are not counted.
                new DMFiles().fillDataSetWithFileList(ref ds, IsolationLevel.ReadCommitted);
                // The SystemFile flag splits the list, so every file lands in exactly one of the
                // two groups.
                var userFiles = ds.FileList.Where(f => !f.SystemFile).ToList();
                var systemFiles = ds.FileList.Where(f => f.SystemFile).ToList();
                // Each size is cast to long before summing, and integer division by 1024 truncates
                // to whole kilobytes. For example, files of 1000 and 1500 bytes sum to 2500 and
                // give 2 KB. An empty group gives 0.
                TotalUserFileSizeKB = userFiles.Sum(f => (long)f.FileSize) / 1024;
                TotalSystemFileSizeKB = systemFiles.Sum(f => (long)f.FileSize) / 1024;
                // The same sums over OriginalFileSize give the uncompressed totals next to the
                // stored ones.
                TotalUserFileUncompressedSizeKB = userFiles.Sum(f => (long)f.OriginalFileSize) / 1024;
                TotalSystemUncompressedFileSizeKB = systemFiles.Sum(f => (long)f.OriginalFileSize) / 1024;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetDatabaseUsageInformations", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The conference rooms that have a number, as the cloud licence counts them.</summary>
        public int GetNumberOfConferenceRooms()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetNumberOfConferenceRooms");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Rooms with a null or empty Number are left out: rooms numbered "100", null and
                // "" count as 1.
                return new UserDataAdapter().GetConferenceRooms().Count(x => !string.IsNullOrEmpty(x.Number));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetNumberOfConferenceRooms", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public string MakeNumberCanonical(string Number, int LocationID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "MakeNumberCanonical");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // The number and location ID are passed unchanged to DMIppbxServer, which produces
                // the canonical form.
                return new DMIppbxServer().MakeNumberCanonical(Number, LocationID);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("MakeNumberCanonical", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public RecordingCodecType[] GetRecordingCodecs()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetRecordingCodecs");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // The codec list is copied into an array for the service contract.
                return RecordingCodecManager.GetRecordingCodecList().ToArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetRecordingCodecs", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The address the services reach the PBX server at.</summary>
        public string GetPbxServiceIpAddress()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPbxServiceIpAddress");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Read from configuration only; unlike GetProductInfo, the PBX server is not
                // contacted.
                return SWConfigDataSharedLib.Config.Config.IpPbxServerAddress;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPbxServiceIpAddress", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The server's product information, as the PBX server reports it.</summary>
        public int GetProductInfo(out TIpPbxProductInformation3 ProductInformation)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetProductInfo");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // The out parameter must be assigned before it can be passed by ref to
                // GetProductInformation.
                ProductInformation = null;
                // The using block disposes the PBX connection whether the call returns or throws.
                using (var pbx = new SClPbx(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress))
                {
                    // The PBX's own result code is returned unchanged; only an exception becomes a
                    // fault.
                    return pbx.GetProductInformation(ref ProductInformation);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetProductInfo", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>Asks every service subscribed for reloads to reload its cached configuration.</summary>
        public void SendReloadNotifyToServices()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SendReloadNotifyToServices");
                // Triggers an action rather than reading data, so it requires AdminWriteRoles,
                // which holds only Administrators.
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);
                ChangeManager.NotifyServerCacheReload();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("SendReloadNotifyToServices", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>0 where the connection string opens a connection; else 1 with the error.</summary>
        public int TestCDRDBConnection(string ConnectionString, out string ErrorMessage)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "TestCDRDBConnection");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                SDBConnection connection;
                try
                {
                    // Only the constructor is guarded here: an ArgumentException over the
                    // connection string's format returns 1 with its message instead of a fault.
                    connection = new SDBConnection(ConnectionString);
                }
                catch (ArgumentException e)
                {
                    ErrorMessage = e.Message;
                    return 1;
                }
                // Any failure that TestConnection reports also gives 1, with its message; only
                // other exceptions reach the fault handler.
                return connection.TestConnection(false, out ErrorMessage) ? 0 : 1;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("TestCDRDBConnection", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>0 where the folder for the call detail record files exists and a file can be written in it; 1 where it does not exist, 2 where it cannot be written.</summary>
        public int CheckCDRFilePath(string sPath)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "CheckCDRFilePath");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // A null, empty or absent folder gives 1 before any write is tried.
                if (string.IsNullOrEmpty(sPath) || !Directory.Exists(sPath))
                {
                    return 1;
                }
                // A new GUID in N format, 32 hex digits without hyphens, names the probe file, so
                // it does not clash with an existing file.
                string probe = Path.Combine(sPath, Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // The folder counts as writable only if both writing and deleting the empty
                    // probe succeed. An IOException or UnauthorizedAccessException from either
                    // step gives 2; any other exception becomes a fault.
                    File.WriteAllText(probe, string.Empty);
                    File.Delete(probe);
                    return 0;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    ClassTrace.TraceWarning("CheckCDRFilePath", "{0} cannot be written: {1}", sPath, e.Message);
                    return 2;
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CheckCDRFilePath", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion

        #region Windows accounts

        /// <summary>Replaces each SID by its account name; an entry that cannot be translated stays as it is.</summary>
        public void SID2AccountName(ref string[] names)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SID2AccountName");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // A null array stays null; otherwise each entry maps to one output in the same
                // order, translated or left as it was.
                names = names?.Select(n => TranslateAccount(n, true)).ToArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("SID2AccountName", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>Replaces each account name by its SID; an entry that cannot be translated stays as it is.</summary>
        public void AccountName2SID(ref string[] names)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AccountName2SID");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Same mapping in the other direction, with the same handling of null and of
                // untranslatable entries.
                names = names?.Select(n => TranslateAccount(n, false)).ToArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("AccountName2SID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The Windows accounts (SIDs) mapped to users, with the account names they stand for.</summary>
        public TSIDNTAccountEnum getNTAllAccountNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getNTAllAccountNames");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var ds = new DataSetIppbxServer();
                // Loads every stored user-to-Windows-account mapping in one read.
                new DMIppbxServer().fillDataSetWithAlluserNTAccounts(ref ds);
                // UserID, UserName and NTAccount are read by column name and cast, while EntryID
                // uses the typed accessor. m_SID keeps the stored value and m_AccountName its
                // translation, which equals the SID where the lookup fails.
                return new TSIDNTAccountEnum
                {
                    SIDNTAccountEntries = ds.UserNTAccounts.Select(r => new TSIDNTAccountEnum.TSIDNTAccountEntry
                    {
                        m_EntryID = r.EntryID,
                        m_UserID = (int)r["UserID"],
                        m_UserName = (string)r["UserName"],
                        m_SID = (string)r["NTAccount"],
                        m_AccountName = TranslateAccount((string)r["NTAccount"], true)
                    }).ToArray()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getNTAllAccountNames", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// With sidToAccount true, the input is parsed as a SID and its account name is returned;
        /// with false, the account name is looked up and its SID string returned. Catching
        /// SystemException covers both a malformed input and a failed lookup.
        /// </summary>
        private static string TranslateAccount(string name, bool sidToAccount)
        {
            try
            {
                return sidToAccount
                    ? new SecurityIdentifier(name).Translate(typeof(NTAccount)).Value
                    : new NTAccount(name).Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (SystemException e)
            {
                ClassTrace.TraceWarning("TranslateAccount", "{0} not translated: {1}", name, e.Message);
                // The input is returned as it came, so callers keep one result per entry even when
                // lookup fails.
                return name;
            }
        }

        #endregion
    }
}
