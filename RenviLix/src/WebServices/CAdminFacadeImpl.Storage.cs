/*
 * The admin methods for storage share one shape: trace the call before the try, check the caller's
 * role, delegate to a data manager, adapter or storage class, and turn any exception into a
 * FaultException<TException>. Changing or deleting the S3 configuration, or changing the file
 * system folder, writes its changes to a ChangeLog and then calls OnFileDataLocationChanged, so
 * the cached storage settings and the category mapping are reloaded. Deleting trunk recordings
 * runs in two steps: the adapter removes the recordings and reports their file ids, then
 * DeleteTrunkRecordingFiles removes the file rows, deletes S3 data, and sends the recomputed
 * tenant quota to the change manager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using IpPbx.Cloud.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server.FileDataLocations;
using RenviLix.Server.LdapPhonebookSync;
using RenviLix.Server.S3ObjectSorage;
using RenviLix.Server.TrunkRecordings;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.File;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's storage: the LDAP directory of the global phonebook, the S3 object storage
    /// and the file system folder the files can be kept in, the trunk recordings and the tenant's
    /// storage quota for them.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>
        /// The roles the trunk recording methods pass to the role check, in place of the view and
        /// write roles used by the rest of this file.
        /// </summary>
        private static readonly BuildInRoles[] TrunkRecordingRoles = { BuildInRoles.IPPBX_REST_TRUNK_RECORDING_FILE_ADMIN, BuildInRoles.Administrators };

        #region LDAP

        /// <summary>The directory the global phonebook is kept in, with the credentials of its administrator.</summary>
        public LdapConfigurationInfo GetLdapConfigurationInfo()
        {
            // Tracing runs before the try, so only failures after it are turned into faults.
            SDiagnostics.OnCallReceived(ClassTrace, "GetLdapConfigurationInfo");
            try
            {
                // Even this read asks for a write role, because the result carries the decrypted
                // administrator password.
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);
                return ReadLdapConfigurationInfo();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetLdapConfigurationInfo", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>The stored LDAP settings, with the items and defaults the phonebook synchronisation uses (also read for the phones' files).</summary>
        internal static LdapConfigurationInfo ReadLdapConfigurationInfo()
        {
            var globalConfig = new DMGlobalConfig();
            // The password is stored encrypted as bytes; nothing stored yields an empty array.
            byte[] encryptedPassword = (byte[])globalConfig.ReadGlobalConfigItem("Server", "Ldap", "LdapAdminPassword", new byte[0], false);
            string baseDn = (string)globalConfig.ReadGlobalConfigItem("Server", "Ldap", "LdapDn", "O=velvodex", false);
            return new LdapConfigurationInfo
            {
                Host = LdapSynchronizer.GetLdapHostname(),
                Port = (int)globalConfig.ReadGlobalConfigItem("Server", "Ldap", "LdapPort", 636, false),
                BaseDn = baseDn,
                PhonebookDn = "CN=GlobalPhonebook," + baseDn,
                AdministratorDn = (string)globalConfig.ReadGlobalConfigItem("Server", "Ldap", "LdapAdminDn", "CN=Administrator,O=velvodex", false),
                AdministratorPassword = encryptedPassword.Length > 0 ? new SCrypt().DecryptDES(encryptedPassword) : string.Empty
            };
        }

        #endregion

        #region S3

        public S3ConfigurationInfo GetS3Configuration()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetS3Configuration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // The adapter's result goes through WithS3ConnectionStatus, which leaves null as
                // null.
                return WithS3ConnectionStatus(new PlatformDataAdatper().GetS3Configuration());
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetS3Configuration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public S3ConfigurationInfo PutS3Configuration(S3Configuration configuration)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutS3Configuration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);
                // Only the service URL and whether credentials were given are traced, never the
                // credentials themselves.
                ClassTrace.TraceInfo("PutS3Configuration", $"{configuration.ServiceUrl} (credentials: {configuration.Credentials != null})");

                var changeLog = new ChangeLog();
                // Each change the adapter reports is collected through the callback and written
                // once afterwards; if the adapter throws, no change log entry is written and the
                // cached settings are not reset.
                S3ConfigurationInfo info = new PlatformDataAdatper().PutS3Configuration(EncryptionCertificateProvider.GetDefault(), configuration, true, change => changeLog.Add(change));
                changeLog.WriteChangeLog();
                // The cached storage settings are reset only after the change log is written, so
                // the next use reads the new configuration.
                OnFileDataLocationChanged();
                return WithS3ConnectionStatus(info);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutS3Configuration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void DeleteS3Configuration()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteS3Configuration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                var changeLog = new ChangeLog();
                // As in PutS3Configuration, the changes are logged first and the caches reset
                // afterwards.
                new PlatformDataAdatper().DeleteS3Configuration(change => changeLog.Add(change));
                changeLog.WriteChangeLog();
                OnFileDataLocationChanged();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteS3Configuration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>The stored configuration with the state of the connection to the storage, probed now.</summary>
        private static S3ConfigurationInfo WithS3ConnectionStatus(S3ConfigurationInfo info)
        {
            if (info != null)
            {
                // An empty URL gives NotConfigured without probing; otherwise a successful
                // IsConnected gives Connected, and a failed one gives whatever status
                // S3FileDataManager reports.
                info.S3ConnectionStatus = string.IsNullOrEmpty(info.ServiceUrl)
                    ? S3ConnectionStatus.NotConfigured
                    : S3FileDataManager.IsConnected() ? S3ConnectionStatus.Connected : S3FileDataManager.ConnectionStatus;
            }
            return info;
        }

        /// <summary>The storages and the mapping of the categories to them are read again on next use.</summary>
        private static void OnFileDataLocationChanged()
        {
            // The S3 settings are reset and the file system settings reloaded before the location
            // factory is reset, so the factory rebuilds its mapping after both storages.
            S3FileDataManager.ResetConfig();
            FileDataManager.LoadFileDataManagerConfig();
            FileDataLocationFactory.Reset();
        }

        #endregion

        #region file system

        public FileSystemConfigurationInfo GetFileSystemConfiguration()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetFileSystemConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // The configuration is loaded again first, so the path and connection state come
                // from the stored configuration at call time.
                FileDataManager.LoadFileDataManagerConfig();
                return new FileSystemConfigurationInfo { Path = FileDataManager.GetPath(), Connected = FileDataManager.IsConnected() };
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFileSystemConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>The folder the files of the file system categories are kept in; an empty path turns the file system storage off.</summary>
        public FileSystemConfigurationInfo PutFileSystemConfiguration(FileSystemConfiguration configuration)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutFileSystemConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                var globalConfig = new DMGlobalConfig();
                // The path is compared ordinally, so a change of case alone counts as a change.
                string oldPath = (string)globalConfig.ReadGlobalConfigItem("CDS", "FileDataManager", "Path", string.Empty);
                // A null configuration or path becomes an empty string, and surrounding spaces are
                // trimmed, so " D:\Rec " is stored as "D:\Rec".
                string newPath = configuration?.Path?.Trim() ?? string.Empty;
                // With an unchanged path nothing is written, logged or reset; the current state is
                // still returned.
                if (!string.Equals(oldPath, newPath, StringComparison.Ordinal))
                {
                    globalConfig.WriteGlobalConfigItem("CDS", "FileDataManager", "Path", newPath);
                    var changeLog = new ChangeLog();
                    // One change log entry records the old and the new path.
                    changeLog.Add(new ChangeInfo { Type = KindOfChange.Change, ItemName = "FileSystemConfiguration", ItemAttributeName = "Path", ParentName = string.Empty, OldValue = oldPath, NewValue = newPath });
                    changeLog.WriteChangeLog();
                    OnFileDataLocationChanged();
                }

                // Loaded again here so the answer reflects the path just written, including when
                // nothing changed.
                FileDataManager.LoadFileDataManagerConfig();
                return new FileSystemConfigurationInfo { Path = FileDataManager.GetPath(), Connected = FileDataManager.IsConnected() };
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutFileSystemConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region trunk recordings

        public bool DeleteTrunkRecording(int trunkRecordingId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteTrunkRecording");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(TrunkRecordingRoles);

                // The adapter deletes the recording on behalf of the calling principal and reports
                // its file id; a null id means there is no file to remove.
                bool deleted = new TrunkRecordingDataAdapter().DeleteTrunkRecording(trunkRecordingId, SWSSecurityManager.GetCurrentPrincipalName(), out Guid? fileId);
                if (fileId.HasValue)
                {
                    // The file is removed only after the adapter has deleted the recording.
                    DeleteTrunkRecordingFiles(new[] { fileId.Value });
                }
                return deleted;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteTrunkRecording", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public bool DeleteTrunkRecordings(List<int> trunkRecordingIds)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteTrunkRecordings");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(TrunkRecordingRoles);

                // A null list is treated as empty; the reported file ids are then removed in one
                // pass.
                bool deleted = new TrunkRecordingDataAdapter().DeleteTrunkRecordings(trunkRecordingIds ?? new List<int>(), SWSSecurityManager.GetCurrentPrincipalName(), out List<Guid> fileIds);
                DeleteTrunkRecordingFiles(fileIds);
                return deleted;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteTrunkRecordings", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public TrunkRecordingViewEntry GetTrunkRecording(int trunkRecordingId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetTrunkRecording");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(TrunkRecordingRoles);

                return new TrunkRecordingDataAdapter().GetTrunkRecordingViewEntry(trunkRecordingId);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTrunkRecording", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public ICollection<TrunkRecordingLogEntry> GetTrunkRecordingLog(TrunkRecordingLogQueryParameters parameters, out int totalCount)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetTrunkRecordingLog");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(TrunkRecordingRoles);

                // totalCount is whatever the adapter reports with the returned entries.
                return new TrunkRecordingDataAdapter().GetTrunkRecordingLog(parameters, out totalCount);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTrunkRecordingLog", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public ICollection<TrunkRecordingViewEntry> GetTrunkRecordingView(TrunkRecordingQueryParameters parameters, out int totalCount)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetTrunkRecordingView");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(TrunkRecordingRoles);

                return new TrunkRecordingDataAdapter().GetTrunkRecordingView(parameters, out totalCount);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTrunkRecordingView", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Removes the files of deleted recordings (their data in S3 at once, elsewhere by the
        /// housekeeping of abandoned file data) and tells the quota subscribers.
        /// </summary>
        private static void DeleteTrunkRecordingFiles(IEnumerable<Guid> fileIds)
        {
            // One DMFiles serves all ids, with a fresh dataset for each file.
            var dm = new DMFiles();
            foreach (Guid fileId in fileIds)
            {
                var ds = new DataSetFiles();
                dm.fillDataSetWithFile(ref ds, fileId, IsolationLevel.ReadCommitted);
                // An id that yields no row, or more than one, is skipped without error.
                if (ds.Files.Rows.Count != 1)
                {
                    continue;
                }
                DataSetFiles.FilesRow file = ds.Files[0];
                // The S3 data id is taken before Delete, because the values of a deleted DataRow
                // can no longer be read; only files kept in the cloud get one.
                Guid? s3Data = file.FileDataLocation == (byte)FileDataLocation.Cloud ? file.FileDataID : (Guid?)null;
                file.Delete();
                // The row is removed without touching the file data; the S3 object is deleted only
                // after this update succeeds, so a failing update leaves the S3 data in place.
                dm.updateDataSetWithoutFileData(ds);
                if (s3Data.HasValue)
                {
                    S3FileDataManager.Delete(s3Data.Value);
                }
            }
            // The quota is recomputed and sent once after the loop, also when no file was removed.
            ChangeManager.NotifyTenantQuotaInfoChanged(TrunkRecordings.Get().GetTenantFileQuotaInfo());
        }

        #endregion

        #region tenant

        public TenantFileQuotaInfo GetTenantFileQuotaInfo()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetTenantFileQuotaInfo");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Reading the quota needs only a view role, while the trunk recording methods ask
                // for their own roles.
                return TrunkRecordings.Get().GetTenantFileQuotaInfo();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTenantFileQuotaInfo", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion
    }
}
