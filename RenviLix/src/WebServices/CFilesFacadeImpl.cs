namespace RenviLix.WebServices
{
    using IpPbx.Cloud.Configuration.Controller;
    using IpPbx.Configuration.Controller.Adapter;
    using IpPbx.Configuration.Controller.FileAdapter;
    using IpPbx.Configuration.Controller.Model;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
    using IpPbxCDSSharedServiceLib.Services.WCFUtils;
    using global::SWConfigDataLib.Datamanager;
    using global::SWConfigDataLib.Datamanager.Extensions;
    using SWConfigDataLib.File;
    using SWConfigDataSharedLib.Common;
    using SWConfigDataSharedLib.Config;
    using SWConfigDataSharedLib.Exceptions;
    using RenviLix.ChangeManagement;
    using RenviLix.ChangeManagement.Detection;
    using RenviLix.Security;
    using RenviLix.Server;
    using RenviLix.Server.FileDataLocations;
    using RenviLix.Server.Monitoring;
    using RenviLix.Server.PhonebookManager;
    using RenviLix.Server.S3ObjectSorage;
    using RenviLix.Server.SyncManager;
    using RenviLix.Server.SystemPhones;
    using RenviLix.Transport.Files;
    using RenviLix.WebServices.Interfaces;
    using RenviLix.WebServices.WCFUtils;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// The service runs as one instance that handles many calls at the same time, so anything
    /// stored in fields is seen by every concurrent caller. The only mutable fields are static: the
    /// background data-location check task and its last result, which StartFileDataLocationCheck
    /// and GetFileDataLocationCheckResult read and write without a lock. Exception details are
    /// included in faults, and object graphs of any size may be serialized, which lets large file
    /// lists and byte arrays go back to the client.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        MaxItemsInObjectGraph = int.MaxValue,
        IncludeExceptionDetailInFaults = true)]
    public class CFilesFacadeImpl : IFilesFacade
    {
        /// <summary>
        /// Class tracing.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new SWConfigDataSharedLib.Tracing.STraceInfo(
            SWConfigDataSharedLib.Tracing.TraceModules.IpPbx, typeof(CFilesFacadeImpl));

        // all known roles for file access - addition user/group roles are based on IPPBX_REST_FILE_GROUP and IPPBX_REST_FILE_USER
        private static BuildInRoles[] accessRoles = new BuildInRoles[] {
            BuildInRoles.IPPBX_ADMIN, 
            BuildInRoles.IPPBX_REST_FILE, 
            BuildInRoles.IPPBX_REST_FILE_ADMIN,
            BuildInRoles.IPPBX_SYSADMIN,
            BuildInRoles.IPPBX_REST_FILE_USER,
            BuildInRoles.IPPBX_REST_FILE_GROUP
        };

        /// <summary>
        /// Holds the check started by StartFileDataLocationCheck. It is null before the first start
        /// and is set back to null by GetFileDataLocationCheckResult once a finished result has
        /// been handed out. A non-null task that has not completed means a check is running, and
        /// that state makes a second start return false and makes result queries answer Pending.
        /// </summary>
        private static Task _dataLocationCheckTask = null;

        #region IFilesFacade Members

        /// <summary>
        /// Has no role check, no diagnostics and no result, so a client can use it only to learn
        /// that the endpoint answers.
        /// </summary>
        public void Ping() { }

        /// <summary>
        /// Needs no role: it returns the supported phone client versions as strings straight from
        /// WSConfig, so clients can test compatibility before they authenticate for anything else.
        /// </summary>
        public string[] GetSupportedClientVersions()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions");
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");

            try
            {
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.PhoneClient);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", e.Message);
                // Every public operation ends with this conversion: the exception is wrapped by
                // SSoapException into a TException and thrown as a typed fault, so the WCF client
                // receives a structured error instead of a generic channel fault.
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Requires IPPBX_SYSTEM before it answers. The id is not taken from a parameter but from
        /// the IpPbx user bound to the calling principal, so the caller can only learn its own id.
        /// </summary>
        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID");
            ClassTrace.TraceInfo("GetCurrentUserID", "()");

            try
            {
                // assert rights in order to avoid sql injections
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM);

                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", e.Message);
                // Unlike most operations here, this failure path also traces the full exception
                // and not only its message.
                ClassTrace.TraceException(e, true);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the user id as result and the user name through the out parameter, both read
        /// from the same calling principal after the IPPBX_SYSTEM assertion; on failure the fault
        /// is thrown and no name reaches the caller.
        /// </summary>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName");
            ClassTrace.TraceInfo("GetCurrentUserName", "()");

            try
            {
                // assert rights in order to avoid sql injections
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM);

                var ret = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return ret;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e, true);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Accepts the call silently when the client's version is supported and fails otherwise;
        /// the client version comes from the server context of the current call, not from a
        /// parameter.
        /// </summary>
        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion");
            ClassTrace.TraceInfo("CheckVersion", "()");

            try
            {
                var clientVersions = WSConfig.GetSupportedClientVersions(WSConfig.ClientType.PhoneClient);

                // The supported versions are the keys of a dictionary, so the client version must
                // match one key exactly; there is no ordering or range check, and a version
                // between two supported ones is rejected.
                if (!clientVersions.ContainsKey(SServerContext.Current.ClientVersion))
                {
                    throw new SConfigDataException(SMessageResources.CFilesFacade_SystemVersionWrong,
                        WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient),
                        SServerContext.Current.ClientVersion);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Turns the role assertion into a boolean: a SSecurityAccessException, which is how a
        /// missing role is reported, yields false, while any other exception still becomes a fault.
        /// A missing role is therefore an answer here, not an error.
        /// </summary>
        public bool HasRole(BuildInRoles role)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "HasRole");

                // check the role
                SWSSecurityManager.AssertCallingPrincipalRole(role);

                // no exception - the user is in the specified
                // role
                return true;
            }
            catch (SSecurityAccessException)
            {
                return false;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Requires no role assertion; the list of names comes from the security manager for the
        /// current caller.
        /// </summary>
        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames");
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Requires no role; the timeout is computed by SCommon, which receives this class's trace
        /// object for its own logging.
        /// </summary>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut");

                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Restricted to IPPBX_ADMIN because it returns every file row regardless of scope, owner
        /// or privacy flags.
        /// </summary>
        public TFileListEnum GetCompleteFileList()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCompleteFileList");

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_ADMIN);

                // bad: access lib directly and not the appropriate handler
                DMFiles dm = new DMFiles();

                // get the files
                DataSetFiles ds = new DataSetFiles();
                // The isolation level depends on pending upload changes, see
                // GetReadIsolationLevel; the DataSet is passed by ref so DMFiles fills the same
                // instance.
                dm.fillDataSetWithFileList(ref ds, GetReadIsolationLevel());

                // could use one to one copy because the DataSet has the same structure
                // as the transfer object - the copy functionality is used in order
                // not to lock the system objects too long
                return new TFileListEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCompleteFileList", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns every row of the Avatar category and also reports the local site id through the
        /// out parameter, so callers can tell which site the avatars belong to. Admin or system
        /// callers only; each call also counts toward the avatar request performance counter.
        /// </summary>
        public TFileListEnum GetAvatarFileList(out int iLocalSiteID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAvatarFileList", SPerformanceCounterManager.CounterName.AvatarRequests);

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_ADMIN, BuildInRoles.IPPBX_SYSTEM);

                // The site id is read from the static field of the sync manager at call time; it
                // is assigned before the database read, but on failure the caller receives only
                // the fault.
                iLocalSiteID = RenviLix.Server.SyncManager.SyncManager.iSideID;

                DMFiles dm = new DMFiles();

                // get the files
                DataSetFiles ds = new DataSetFiles();
                dm.fillDataSetWithCategoryFileList(ref ds,
                    PreDefinedFileCategory.Avatar.ToString(), GetReadIsolationLevel());

                // could use one to one copy because the DataSet has the same structure
                // as the transfer object - the copy functionality is used in order
                // not to lock the system objects too long
                return new TFileListEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetAvatarFileList", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Requires IPPBX_SYSTEM_MAINTENANCE. After building the snapshot it also hands the same
        /// object to SystemHealth, so a client query refreshes what monitoring reports about file
        /// data locations.
        /// </summary>
        public FileDataLocationCategoryInfo GetFileDataLocationConfiguration()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetFileDataLocationConfiguration");

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_MAINTENANCE);

                FileDataLocationCategoryInfo fileDataLocationCategoryInfo = GetFileDataLocationCategoryInfoInternal();
                SystemHealth.UpdateFileDataLocationCategoryInfo(fileDataLocationCategoryInfo);

                return fileDataLocationCategoryInfo;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFileDataLocationConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Internal and static so other server code can build the same snapshot without a role
        /// check or a service instance. It reads per-category, per-location usage, merges all
        /// fax-related categories into one "Fax" entry per location, keeps voice message, trunk
        /// recording and recording entries as delivered, pads missing combinations with zeros and
        /// adds the configured location for each managed category and the state of the S3 and file
        /// system stores.
        /// </summary>
        internal static FileDataLocationCategoryInfo GetFileDataLocationCategoryInfoInternal()
        {
            PlatformDataAdatper fileDataAdapter = new PlatformDataAdatper();
            List<FileCategoryDataUsage> fileUsage = fileDataAdapter.GetFileUsage();

            //do aggregation of the usage for fax files and other categories, since the client just shows one division per category
            FileDataAdapter dataAdapter = new FileDataAdapter();
            // These four fax categories are shown to the client as a single division, so their
            // usage is summed further below; the names are compared as enum names turned into
            // strings.
            List<string> faxCategories = (new List<PreDefinedFileCategory> { PreDefinedFileCategory.Fax, PreDefinedFileCategory.FaxOutgoing, PreDefinedFileCategory.FaxOutgoingPdf, PreDefinedFileCategory.FaxOutgoingThumbnail }).Select(x => x.ToString()).ToList();
            List<string> otherCategories = (new List<PreDefinedFileCategory> { PreDefinedFileCategory.VoiceMessage, PreDefinedFileCategory.TrunkRecording, PreDefinedFileCategory.Recording }).Select(x => x.ToString()).ToList();

            // Groups the fax entries by storage location and sums them into one "Fax" entry per
            // location. Example: Fax on Database with 10 files and 500 bytes plus FaxOutgoing on
            // Database with 2 files and 100 bytes become one entry Fax/Database with 12 files and
            // 600 bytes. Null counts or sizes are treated as 0, and categories in neither list,
            // such as Avatar, are dropped from the distribution.
            List<FileCategoryDataUsage> aggregatedList = fileUsage.Where(x => faxCategories.Contains(x.Category))
                .GroupBy(x => x.FileDataLocation)
                .Select(y => new FileCategoryDataUsage
                {
                    Category = "Fax",
                    FileCount = y.Sum(z => z.FileCount.GetValueOrDefault()),
                    FileUsage = y.Sum(z => z.FileUsage.GetValueOrDefault()),
                    FileDataLocation = y.First().FileDataLocation
                }).ToList();
            // Voice message, trunk recording and recording entries are appended unchanged, so any
            // duplicates delivered for the same category and location stay separate entries.
            aggregatedList.AddRange(fileUsage.Where(x => otherCategories.Contains(x.Category)));

            //file location configuration must contain all file locations and fill up missing values
            FillEmptyCategories(aggregatedList);


            // Called for its effect only; its return value is not used, and it runs before the
            // configured locations are read below.
            FileDataLocationFactory.Get().GetWorkingConfiguration();

            // CreatedAt uses local time, unlike the UTC modification dates used by the file
            // operations. Only trunk recording, fax and voice message get a configured location;
            // recording appears in the distribution but not here. Connection state and path are
            // read from the static managers at this moment, so the snapshot reflects the
            // configuration loaded when it was built.
            FileDataLocationCategoryInfo fileDataLocationCategoryInfo = new FileDataLocationCategoryInfo
            {
                CreatedAt = DateTime.Now,
                TrunkRecordingFileDataLocation = FileDataLocationFactory.GetConfiguredFileDataLocation(PreDefinedFileCategory.TrunkRecording.ToString()),
                FaxFileDataLocation = FileDataLocationFactory.GetConfiguredFileDataLocation(PreDefinedFileCategory.Fax.ToString()),
                VoiceMessageFileDataLocation = FileDataLocationFactory.GetConfiguredFileDataLocation(PreDefinedFileCategory.VoiceMessage.ToString()),
                S3ConnectionStatus = S3FileDataManager.ConnectionStatus,
                FileSystemPath = FileDataManager.GetPath(),
                FileSystemConnected = FileDataManager.IsConnected(),
                CurrentFileDistribution = aggregatedList
            };

            return fileDataLocationCategoryInfo;
        }

        /// <summary>
        /// Guarantees that the distribution holds an entry for each of the four shown categories in
        /// each of the three locations, twelve combinations in all, so the client can draw a
        /// complete grid even when no files exist somewhere. "Fax" is the literal used by the
        /// aggregation above and must stay identical to it.
        /// </summary>
        private static void FillEmptyCategories(List<FileCategoryDataUsage> aggregatedList)
        {
            FillEmptyCategories("Fax", FileDataLocationInfo.Database, aggregatedList);
            FillEmptyCategories("Fax", FileDataLocationInfo.FileSystem, aggregatedList);
            FillEmptyCategories("Fax", FileDataLocationInfo.Cloud, aggregatedList);

            FillEmptyCategories(PreDefinedFileCategory.Recording.ToString(), FileDataLocationInfo.Database, aggregatedList);
            FillEmptyCategories(PreDefinedFileCategory.Recording.ToString(), FileDataLocationInfo.FileSystem, aggregatedList);
            FillEmptyCategories(PreDefinedFileCategory.Recording.ToString(), FileDataLocationInfo.Cloud, aggregatedList);

            FillEmptyCategories(PreDefinedFileCategory.TrunkRecording.ToString(), FileDataLocationInfo.Database, aggregatedList);
            FillEmptyCategories(PreDefinedFileCategory.TrunkRecording.ToString(), FileDataLocationInfo.FileSystem, aggregatedList);
            FillEmptyCategories(PreDefinedFileCategory.TrunkRecording.ToString(), FileDataLocationInfo.Cloud, aggregatedList);

            FillEmptyCategories(PreDefinedFileCategory.VoiceMessage.ToString(), FileDataLocationInfo.Database, aggregatedList);
            FillEmptyCategories(PreDefinedFileCategory.VoiceMessage.ToString(), FileDataLocationInfo.FileSystem, aggregatedList);
            FillEmptyCategories(PreDefinedFileCategory.VoiceMessage.ToString(), FileDataLocationInfo.Cloud, aggregatedList);
        }

        /// <summary>
        /// Adds a zero entry only when no entry with the same category and location exists;
        /// existing entries are neither changed nor merged. Example: a list holding only
        /// Recording/FileSystem gets Recording/Database and Recording/Cloud added, each with 0
        /// files and 0 bytes.
        /// </summary>
        private static void FillEmptyCategories(string category, FileDataLocationInfo fileDataLocation, List<FileCategoryDataUsage> aggregatedList)
        {
            if (!aggregatedList.Any(x => (x.Category == category) && (x.FileDataLocation == fileDataLocation)))
            {
                //there is no entry for this file location type, create a dummy
                aggregatedList.Add(new FileCategoryDataUsage
                {
                    Category = category,
                    FileDataLocation = fileDataLocation,
                    FileCount = 0,
                    FileUsage = 0
                });
            }
        }

        /// <summary>
        /// Requires IPPBX_SYSTEM_MAINTENANCE_ADMIN, a stronger role than reading the configuration;
        /// the work itself is done by the internal static variant so other server code can apply a
        /// configuration without a role check.
        /// </summary>
        public void PutFileDataLocationConfiguration(FileDataLocationCategories categories)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetFileDataLocationConfiguration");

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_MAINTENANCE_ADMIN);

                PutFileDataLocationConfigurationInternal(categories);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutFileDataLocationConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Applies the three category locations and reloads the storage managers only when at least
        /// one of them actually changed. The results are combined with the non-short-circuit |= so
        /// every SetCategory call always runs; with || a change on voice messages would skip the
        /// trunk recording and fax settings.
        /// </summary>
        internal static void PutFileDataLocationConfigurationInternal(FileDataLocationCategories categories)
        {
            bool configChanged = FileDataLocationFactory.SetCategory(categories.VoiceMessageFileDataLocation,
                PreDefinedFileCategory.VoiceMessage);
            configChanged |= FileDataLocationFactory.SetCategory(categories.TrunkRecordingFileDataLocation,
                PreDefinedFileCategory.TrunkRecording);
            configChanged |= FileDataLocationFactory.SetCategory(categories.FaxFileDataLocation,
                PreDefinedFileCategory.Fax);

            if (!configChanged)
            {
                return;
            }

            // Reload order: file system manager configuration first, then the S3 configuration is
            // reset and its connection probed, and finally the factory is reset so the next
            // FileDataLocationFactory.Get builds adapters from the reloaded configuration.
            FileDataManager.LoadFileDataManagerConfig();
            S3FileDataManager.ResetConfig();
            bool s3connectionStatus = S3FileDataManager.IsConnected();
            FileDataLocationFactory.Reset();
        }

        /// <summary>
        /// Starts CheckDataLocation.CheckAndUpdateAll on the thread pool and returns true at once;
        /// false means a previous check is still running. The outcome is fetched later with
        /// GetFileDataLocationCheckResult, and the task and result are static, so every caller of
        /// the service sees the same check.
        /// </summary>
        public bool StartFileDataLocationCheck()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "StartFileDataLocationCheck");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_MAINTENANCE_ADMIN);

                // A running check is recognised by a task that exists and has not completed; a
                // completed or faulted task, or none at all, allows a new start.
                if (_dataLocationCheckTask != null && !_dataLocationCheckTask.IsCompleted)
                {
                    ClassTrace.TraceWarning("StartFileDataLocationCheck", "Failed with exisitng task still rnnning");
                    return false;
                }

                // The task writes the shared result as its last step: Error with the report when
                // CheckAndUpdateAll returns false, Ok with the report otherwise. If
                // CheckAndUpdateAll throws, no result is written, the task ends faulted and counts
                // as completed, so the result field keeps whatever value it had before.
                _dataLocationCheckTask = Task.Run(() =>
                    {
                        CheckDataLocation check = new CheckDataLocation();
                        string result;
                        if (!check.CheckAndUpdateAll(out result))
                        {
                            _fileDataLocationCheckResult = new FileDataLocationCheckResult
                            {
                                ResultType = FileDataLocationCheckResultType.Error,
                                Report = result
                            };

                            return;
                        }

                        _fileDataLocationCheckResult = new FileDataLocationCheckResult
                        {
                            ResultType = FileDataLocationCheckResultType.Ok,
                            Report = result
                        };
                    }
                );

                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("StartFileDataLocationCheck", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Last result of a finished check; null until a check completes and again after a caller
        /// reads it with resetResult set. Written by the background task and read by
        /// GetFileDataLocationCheckResult.
        /// </summary>
        private static FileDataLocationCheckResult _fileDataLocationCheckResult = null;

        /// <summary>
        /// Answers with a fresh Pending result while the check runs (it is not stored), null when
        /// no result is known, and the stored result otherwise. Example: with resetResult false the
        /// same result can be read again on the next call; with true the next call returns null
        /// until another check finishes.
        /// </summary>
        public FileDataLocationCheckResult GetFileDataLocationCheckResult(bool resetResult)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetFileDataLocationCheckResult");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_MAINTENANCE);

                if (_dataLocationCheckTask != null && !_dataLocationCheckTask.IsCompleted)
                {
                    ClassTrace.TraceWarning("GetFileDataLocationCheckResult", "Failed with exisitng task still rnnning");
                    return new FileDataLocationCheckResult
                    {
                        ResultType = FileDataLocationCheckResultType.Pending,
                        Report = "Pending"
                    };
                }

                if (_fileDataLocationCheckResult == null)
                {
                    return null;
                }

                var result = _fileDataLocationCheckResult;
                // The task reference is dropped once a finished result has been handed out;
                // StartFileDataLocationCheck accepts both a null and a completed task, so this
                // only releases the finished task object.
                _dataLocationCheckTask = null;
                if (resetResult)
                {
                    _fileDataLocationCheckResult = null;
                }

                return result;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFileDataLocationCheckResult", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Lists files through _GetFileList with GroupID 0. The role depends on whose files are
        /// asked for. Example: a caller whose user id is 5 asking for UserID 7 needs
        /// IPPBX_SYSADMIN; asking for 5 or 0, or calling without an IpPbx user (id 0), needs
        /// IPPBX_ADMIN or IPPBX_SYSTEM instead.
        /// </summary>
        public TFileListEnum GetFileList(string Name, int Scope,
                                        string[] Categories, int UserID,
                                        bool bShowHidden, string Culture)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetFileList");

                int iCurrentPrincipalUserId = SWSSecurityManager.GetCurrentIpPbxUserID();

                // All three parts must hold: the caller has a user, asks for a positive user id,
                // and that id is not its own.
                if (iCurrentPrincipalUserId > 0 && iCurrentPrincipalUserId != UserID && UserID > 0)
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSADMIN);
                }
                else
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_ADMIN, BuildInRoles.IPPBX_SYSTEM);
                }

                return _GetFileList(Name, Scope, Categories, UserID, 0, bShowHidden, Culture);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCompleteFileList", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Same role decision as GetFileList but passes GroupID through to the query; the group id
        /// plays no part in choosing which role is required, and calls count toward the file list
        /// performance counter.
        /// </summary>
        public TFileListEnum GetFileListEx(string Name, int Scope,
                                            string[] Categories, int UserID, int GroupID,
                                            bool bShowHidden, string Culture)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetFileList", SPerformanceCounterManager.CounterName.FileListRequests);

                int iCurrentPrincipalUserId = SWSSecurityManager.GetCurrentIpPbxUserID();

                if (iCurrentPrincipalUserId > 0 && iCurrentPrincipalUserId != UserID && UserID > 0)
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSADMIN);
                }
                else
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_ADMIN, BuildInRoles.IPPBX_SYSTEM);
                }

                return _GetFileList(Name, Scope, Categories, UserID, GroupID, bShowHidden, Culture);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCompleteFileList", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Lists files for the calling user only: the user id comes from the principal, never from
        /// a parameter. Hidden files are always included and GroupID is always 0. A principal
        /// without an IpPbx user (id 0) is refused before the role assertion.
        /// </summary>
        public TFileListEnum GetUserFileList(string Name, int Scope,
                                            string[] Categories,
                                            bool bShowHidden, string Culture)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUserFileList", SPerformanceCounterManager.CounterName.FileListRequests);

                int UserID = SWSSecurityManager.GetCurrentIpPbxUserID();

                if (UserID == 0)
                {
                    throw new SSystemException("Missing valid user context");
                }

                // Asserts against the role set defined at the top of the class, the same set used
                // by DeleteFile.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                return _GetFileList(Name, Scope, Categories, UserID, 0, true, Culture);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetUserFileList", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Loads one list entry by id, requiring IPPBX_ADMIN or IPPBX_SYSTEM. A file owned by
        /// another user needs IPPBX_ADMIN as well; files without a user, or with user id 0, need no
        /// extra check, and the group is not considered.
        /// </summary>
        public TFileListEnum.TFileListEntry GetFileListByFileID(Guid FileID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUserFileList", SPerformanceCounterManager.CounterName.FileListRequests);

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_ADMIN, BuildInRoles.IPPBX_SYSTEM);

                DMFiles dm = new DMFiles();
                DataSetFiles ds = new DataSetFiles();
                // This lookup always reads uncommitted data instead of using
                // GetReadIsolationLevel.
                dm.fillDataSetWithFileList(ref ds, FileID, IsolationLevel.ReadUncommitted);

                if (ds.FileList.Count == 0)
                {
                    throw new SArgumentException(SMessageResources.CFilesFacade_FileNotFound);
                }

                // files of other users need admin rights
                if (!ds.FileList[0].IsUserIDNull() && ds.FileList[0].UserID > 0)
                {
                    int iCurrentPrincipalUserId = SWSSecurityManager.GetCurrentIpPbxUserID();
                    if (ds.FileList[0].UserID != iCurrentPrincipalUserId)
                    {
                        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_ADMIN);
                    }
                }

                return new TFileListEnum.TFileListEntry(ds.FileList[0]);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFileListByFileID", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Shared by all list operations once their role checks have passed. It joins the category
        /// names into one comma-separated filter and lets DMFiles apply name, scope, category,
        /// user, group, hidden and culture filtering. A null Categories array throws at
        /// Categories.Length in the trace call, and the caller turns that into a fault.
        /// </summary>
        private TFileListEnum _GetFileList(string name, int scope,
                                            string[] Categories, int UserID, int GroupID, bool bShowHidden,
                                            string Culture)
        {
            ClassTrace.TraceInfo("_GetFileList", "(Name:{0},Scope:{1},Cat:Count:{2},UserID:{3},{4},{5})",
                name, scope, Categories.Length, UserID, bShowHidden, Culture);

            string sCategories = "";
            DataSetFiles ds;

            // create the filter from the Category int[]
            if (Categories.Length > 0)
            {
                // user inline created StringBuilder
                StringBuilder csvBuilder = new StringBuilder("");

                // fill sBuilder with Category values
                foreach (string Category in Categories)
                {
                    // A comma is added only between entries. Example: ["Fax ", " Recording"]
                    // becomes "Fax,Recording"; an empty array leaves the filter as an empty
                    // string.
                    if (csvBuilder.Length > 0)
                    {
                        csvBuilder.Append(",");
                    }
                    // Each category is trimmed, so padding sent by a client does not become part
                    // of the filter value.
                    csvBuilder.Append(String.Format("{0}", Category.Trim()));
                }

                sCategories = csvBuilder.ToString();
            }

            // bad: access lib directly and not the appropriate handler
            DMFiles dm = new DMFiles();

            // get the files
            ds = new DataSetFiles();
            // DMFiles receives scope as an int, so a value outside the FileScope enum reaches the
            // query unchanged; the isolation level depends on pending uploads.
            dm.fillDataSetWithFileList(ref ds,
                name, scope, sCategories, UserID, GroupID,
                bShowHidden, Culture, GetReadIsolationLevel());

            // could use one to one copy because the DataSet has the same structure
            // as the transfer object - the copy functionality is used in order
            // not to lock the system objects too long
            return new TFileListEnum(ds);
        }

        /// <summary>
        /// Changes only the metadata of an existing file; the stored data, owner user and owner
        /// group stay as they are. There is no role assertion up front: all permission decisions
        /// come from checkFileAccess, run once for the file as it is and once for the attributes it
        /// will have.
        /// </summary>
        public void RenameFile(System.Guid FileID, string Name, int Scope,
                                string Category, bool bHidden, bool bPrivate,
                                string Description, bool bSystem, bool bReadOnly,
                                string Culture)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "RenameFile");

                ClassTrace.TraceInfo("RenameFile", "({0},{1})", FileID, Name);

                // LastIndexOfAny returns -1 only when none of the characters forbidden in file
                // names occurs, so any hit rejects the name; a null name throws here and becomes a
                // fault.
                if (Name.LastIndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new SArgumentException("The filename is containing invalid characters.");
                }

                // bad: access lib directly and not the appropriate handler
                DMFiles dm = new DMFiles();

                // get the files
                DataSetFiles ds = new DataSetFiles();
                dm.fillDataSetWithFile(ref ds, FileID, IsolationLevel.ReadCommitted);

                // not found
                if (ds.Files.Rows.Count != 1)
                {
                    // Anything but exactly one row is reported as a missing file.
                    throw new SArgumentException("File does not exist.");
                }

                DataSetFiles.FilesRow oFile = (DataSetFiles.FilesRow)ds.Files.Rows[0];


                // A null owner column is mapped to 0, which checkFileAccess treats as "no user";
                // for USER scope writes that mapping makes the check throw.
                int userId = 0;
                if (!oFile.IsUserIDNull())
                {
                    userId = oFile.UserID;
                }

                int groupId = 0;
                if (!oFile.IsGroupIDNull())
                {
                    groupId = oFile.GroupID;
                }

                // The first check proves the caller may change the file as stored; the second uses
                // the requested scope and flags with the original owner. Example: a caller who
                // owns a USER file and holds IPPBX_REST_FILE_USER passes the first check, but
                // moving the file to GLOBAL scope requires IPPBX_REST_FILE_ADMIN in the second,
                // and setting the system flag adds IPPBX_SYSTEM_TTS.
                checkFileAccess((FileScope)oFile.Scope, userId, groupId, FileAccess.Write, oFile.Private, oFile.SystemFile, oFile.ReadOnly, oFile.Category);
                // always check also for the new filescope
                checkFileAccess((FileScope)Scope, userId, groupId, FileAccess.Write, bPrivate, bSystem, bReadOnly, Category);

                // update the row
                oFile = (DataSetFiles.FilesRow)ds.Files.Rows[0];

                // Name, scope, category and culture are assigned without a lookup for another row
                // holding the same values, unlike the Add and Copy methods, which search by these
                // main-key fields first.
                oFile.Name          = Name;
                oFile.Scope         = Scope;
                oFile.Category      = Category;
                oFile.Hidden        = bHidden;
                oFile.Private       = bPrivate;
                oFile.Description   = Description;
                oFile.SystemFile    = bSystem;
                oFile.Culture       = Culture;
                oFile.ReadOnly      = bReadOnly;

                // Writes only the row metadata; the file data referenced by FileDataID is not
                // touched.
                dm.updateDataSetWithoutFileData(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("RenameFile", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Convenience form of AddFileEx2WithAlreadyUploadedFileData with GroupID 0; all
        /// diagnostics, checks and error handling happen in the called method.
        /// </summary>
        public void AddFileExWithAlreadyUploadedFileData(string Name, int Scope, string Category,
                                            int UserID, bool bHidden,
                                            bool bPrivate, string Description,
                                            bool bSystem, bool bReadOnly, bool bCompressed,
                                            string Culture,
                                            int OriginalFileSize, bool Overwrite,
                                            Guid FileDataID,
                                            out Guid FileID, out DateTime ModificationDate)
        {
            // user groupid = 0
            AddFileEx2WithAlreadyUploadedFileData(Name, Scope, Category,
                                            UserID, 0, bHidden,
                                            bPrivate, Description,
                                            bSystem, bReadOnly, bCompressed,
                                            Culture, OriginalFileSize, Overwrite, FileDataID,
                                            out FileID, out ModificationDate);
        }

        /// <summary>
        /// Binds upload data already stored under FileDataID to a file row. The row is found by its
        /// main key (name, scope, category, user, group, culture): an existing row is overwritten
        /// only when Overwrite is set, otherwise a new row with a new FileID is created. Afterwards
        /// the row is written, changes are reported, the upload job is committed, quotas are
        /// adjusted and Avatar or Provisioning files trigger their follow-up work.
        /// </summary>
        public void AddFileEx2WithAlreadyUploadedFileData(string Name, int Scope, string Category,
                                            int UserID, int GroupID, bool bHidden,
                                            bool bPrivate, string Description,
                                            bool bSystem, bool bReadOnly, bool bCompressed,
                                            string Culture, int OriginalFileSize, bool Overwrite,
                                            Guid FileDataID,
                                            out Guid FileID, out DateTime ModificationDate)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AddFileEx2WithAlreadyUploadedFileData");

                ClassTrace.TraceInfo("AddFileEx2WithAlreadyUploadedFileData", "({0},{1},{2},{3})", Name, Scope, Category, FileDataID);

                if (Name.LastIndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new SArgumentException("The filename is containing invalid characters.");
                }

                // bad: access on the library directly
                DMFiles dm = new DMFiles();

                DataSetFiles ds = new DataSetFiles();
                // Loads at most the row that already has this main key; an empty result means a
                // new file will be created.
                dm.fillDataSetWithByMainKey(ref ds, Name, (FileScope)Scope, Category,
                    UserID, GroupID, Culture, IsolationLevel.ReadCommitted);

                // The time is taken in UTC and then cut to whole seconds. Example: 12:34:56.789
                // becomes 12:34:56, so the value returned to the client matches the stored one.
                ModificationDate = DateTime.Now.ToUniversalTime();

                // because mysql does not support miliseconds
                ModificationDate = new DateTime(ModificationDate.Year, ModificationDate.Month,
                                    ModificationDate.Day, ModificationDate.Hour,
                                    ModificationDate.Minute, ModificationDate.Second);

                DataSetFiles.FilesRow oFile;

                int iFileSizeDifference = 0;

                FileEnumChangeDetection changeDetection;

                // Exactly one row means the key already exists; with Overwrite false the request
                // fails and the upload job is neither committed nor cancelled here.
                if (ds.Files.Rows.Count == 1)
                {
                    // file already exists
                    if (!Overwrite)
                    {
                        throw new SArgumentException("File already exists.");
                    }

                    oFile = (DataSetFiles.FilesRow)ds.Files.Rows[0];

                    // The change detector is created from the row before SetFile alters it, so it
                    // holds the old state that DetectChanges later compares with the new one.
                    changeDetection = new FileEnumChangeDetection(oFile);

                    FileID = oFile.FileID;

                    // SetFile checks write access, copies the new attributes, takes size and
                    // location from the upload job and returns the size difference against the old
                    // data for the quota update.
                    SetFile(oFile, bHidden, bPrivate, ModificationDate,
                            Description, bSystem, Culture, bCompressed, FileDataID, OriginalFileSize, out iFileSizeDifference);
                }
                else
                {
                    // new file
                    changeDetection = new FileEnumChangeDetection();
                    // New files get a fresh FileID; AddNewFile checks write access for the
                    // requested scope, adds the row and reports the full job size as the size
                    // difference.
                    FileID = Guid.NewGuid();
                    AddNewFile(dm, ds, FileID, Name, Scope, Category, UserID, GroupID, bHidden,
                        bPrivate, ModificationDate, Description, bSystem, bReadOnly, Culture, bCompressed, FileDataID, OriginalFileSize, out iFileSizeDifference);
                }


                // write data
                dm.updateDataSetWithoutFileData(ds);
                // The table holds only the row for this key, old or new, so index 0 is always the
                // file just written; changes are reported only after the row reached the database.
                changeDetection.DetectChanges(ds.Files[0]);
                // The upload job is committed only after the row was written, so a failing row
                // update leaves the job uncommitted.
                FileUploadManager.GetJob(FileDataID).Commit();

                // update file quota
                if (UserID != 0)
                {
                    // The quota grows by the size difference, not the full size. Example:
                    // overwriting a 1000 byte file with 1500 bytes adds 500 to the user's usage in
                    // that category and location; a file with both user and group counts toward
                    // both.
                    UserFileQuotas.Get().AddUserUsage(UserID, Category, (FileDataLocationInfo)ds.Files[0].FileDataLocation, iFileSizeDifference);
                }

                if (GroupID != 0)
                {
                    UserFileQuotas.Get().AddGroupUsage(GroupID, Category, (FileDataLocationInfo)ds.Files[0].FileDataLocation, iFileSizeDifference);
                }

                // Avatars are published beyond this server: the phonebook is marked dirty and the
                // stored avatar is read back and queued for the sync manager. The extension starts
                // at the last dot, so "me.png" gives ".png", "a.b.jpg" gives ".jpg" and a name
                // without a dot gives an empty extension.
                if (PreDefinedFileCategory.Avatar.ToString().Equals(Category))
                {
                    PhonebookManager.SetDirty();
                    // update the phonebook for all other sites - send message to all clients that the avatar has been changed
                    DateTime modified;
                    bool compressed1;
                    int originalSize = 0;
                    // Reads the data back through the public GetFileEx, so the read access check
                    // and download diagnostics also apply to this internal use, and a refused read
                    // ends this call with a fault even though the row is already stored.
                    byte[] data = GetFileEx(FileID, out modified, out compressed1, out originalSize);
                    string strExtension = "";

                    if (Name.LastIndexOf(".") >= 0)
                    {
                        strExtension = Name.Substring(Name.LastIndexOf("."));
                    }

                    // The avatar message carries the user id, the sync manager's gSideID, the
                    // bytes, their modification date, extension and original size; it is queued
                    // and not sent within this call.
                    SyncManager.AddAction(new SyncManager.SendAvatarUpdateMessageAction(new TAvatarBitmap(UserID, SyncManager.gSideID, data, modified,
                                                                    strExtension, originalSize)));
                }
                else if(PreDefinedFileCategory.Provisioning.ToString().Equals(Category))
                {
                    // Changing a provisioning file notifies devices so they fetch their
                    // configuration again.
                    TriggerLORVENIAReprovisioning(Name, Category);
                }

                ClassTrace.TraceInfo("AddFileExWithAlreadyUploadedFileData", "done");
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("AddFileEx", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Finds every device whose type supports custom provisioning and notifies each one; the
        /// file name and category are used only for tracing, so every such device is notified
        /// whichever provisioning file changed.
        /// </summary>
        private static void TriggerLORVENIAReprovisioning(string Name, string Category)
        {
            ClassTrace.TraceInfo("TriggerLORVENIAReprovisioning", "({0},{1} {2})", Category, Name, "Changed");

            IEnumerable<string> deviceTypeIds = Provisioning.GetCustomProvisioningSupportingDeviceTypeIds();
            IEnumerable<LorveniaDeviceInfo> lorveniaDevicesOfInterest = new LorveniaDataAdapter().GetLorveniaDevicesByDeviceTypeIds(deviceTypeIds);
            ClassTrace.TraceInfo("TriggerLORVENIAReprovisioning", "Found devices to notify: " + lorveniaDevicesOfInterest.Count().ToString());

            foreach (LorveniaDeviceInfo device in lorveniaDevicesOfInterest)
            {
                ClassTrace.TraceVerbose("TriggerLORVENIAReprovisioning", "Notified Device: " + device.DeviceName + ", User: " + device.SipUserId);
                Provisioning.NotifyDevice(device);
            }
        }

        /// <summary>
        /// Convenience form of CopyFileEx with DestGroupID 0.
        /// </summary>
        public void CopyFile(System.Guid SourceFileID, string DestName, int DestScope,
                                string DestCategory, int DestUserID,
                                bool bDestHidden, bool bDestPrivate,
                                string DestDescription, bool bDestSystem, bool bDestReadOnly,
                                string DestCulture,
                                bool Overwrite,
                                out System.Guid FileID, out DateTime ModificationDate)
        {
            CopyFileEx(SourceFileID, DestName, DestScope, DestCategory, DestUserID,
                0, bDestHidden, bDestPrivate, DestDescription, bDestSystem, bDestReadOnly,
                DestCulture, Overwrite, out FileID, out ModificationDate);
        }

        /// <summary>
        /// Copies a file: read access on the source, a new upload job holding a copy of the source
        /// data in the same storage location, then a main-key lookup for the destination that
        /// either overwrites (only with Overwrite) or creates a row. Unlike the Add methods, the
        /// job is committed before the row is written, quotas are not adjusted and no Avatar or
        /// Provisioning follow-up runs.
        /// </summary>
        public void CopyFileEx(System.Guid SourceFileID, string DestName, int DestScope,
                                string DestCategory, int DestUserID, int DestGroupID,
                                bool bDestHidden, bool bDestPrivate,
                                string DestDescription, bool bDestSystem, bool bDestReadOnly,
                                string DestCulture,
                                bool Overwrite,
                                out System.Guid FileID, out DateTime ModificationDate)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "CopyFileEx");

                ClassTrace.TraceInfo("CopyFileEx", "({0},{1},{2},{3})", SourceFileID, DestName, DestScope, DestCategory);

                if (DestName.LastIndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new SArgumentException("The filename is containing invalid characters.");
                }

                // bad: access on library directly
                DMFiles dm = new DMFiles();

                DataSetFiles ds = new DataSetFiles();
                dm.fillDataSetWithFile(ref ds, SourceFileID, IsolationLevel.ReadCommitted);
                if (ds.Files.Rows.Count != 1)
                {
                    throw new SArgumentException("SourceFileID is unknown");
                }

                // check acccess for source file
                DataSetFiles.FilesRow oSourceFile = (DataSetFiles.FilesRow)ds.Files.Rows[0];

                int iSourceFileUserId = 0;
                if (!oSourceFile.IsUserIDNull())
                {
                    iSourceFileUserId = oSourceFile.UserID;
                }

                int iSourceFileGroupId = 0;
                if (!oSourceFile.IsGroupIDNull())
                {
                    iSourceFileGroupId = oSourceFile.GroupID;
                }

                checkFileAccess((FileScope)oSourceFile.Scope, iSourceFileUserId, iSourceFileGroupId, FileAccess.Read, oSourceFile.Private, oSourceFile.SystemFile, oSourceFile.ReadOnly, oSourceFile.Category);


                // copy file date to new upload
                Guid destFileDataId = Guid.NewGuid();
                // The new job uses the source's storage location, so the copy ends up in the same
                // kind of store as the original.
                FileUploadManager.CreateJob(destFileDataId, (FileDataLocation)oSourceFile.FileDataLocation);
                FileUploadManager.GetJob(destFileDataId).CopyFile(oSourceFile.FileDataID);

                //keep always compress afair as loaded for faster copy
                bool bCompressed = oSourceFile.Compressed;
                // Compression flag and original size are carried over unchanged because the bytes
                // are copied as stored, without decompressing.
                int iOriginalFileSize = oSourceFile.OriginalFileSize;

                // Clearing removes the source row, so the destination lookup starts from an empty
                // table and ds.Files[0] below refers to the destination row; without it the source
                // row would remain in the table.
                ds.Clear();

                dm.fillDataSetWithByMainKey(ref ds,
                    DestName, (FileScope)DestScope, DestCategory, DestUserID,
                    DestGroupID, DestCulture, IsolationLevel.ReadCommitted);

                // The copy's modification time keeps its fractional seconds, unlike the values
                // produced by the Add methods.
                ModificationDate = DateTime.Now.ToUniversalTime();

                int iFileSizeDifference = 0;

                FileEnumChangeDetection changeDetection;

                DataSetFiles.FilesRow oDestFile;
                if (ds.Files.Rows.Count == 1)
                {
                    // file already exists
                    if (!Overwrite)
                    {
                        // The message names every main-key part, so the client can see which
                        // existing file blocked the copy.
                        throw new SArgumentException($"File already exists: {DestName}, UserId: {DestUserID}, GroupId: {DestGroupID}, Scope: {((FileScope)DestScope)}, Category: {DestCategory}");
                    }

                    // if file exists, merge with existing file
                    oDestFile = (DataSetFiles.FilesRow) ds.Files.Rows[0];
                    changeDetection = new FileEnumChangeDetection(oDestFile);

                    // execute a set to the existing file
                    FileID = oDestFile.FileID;

                    // Overwriting checks write access against the existing destination row and its
                    // owner, not against the requested destination user and group.
                    SetFile(oDestFile, bDestHidden, bDestPrivate, ModificationDate,
                            DestDescription, bDestSystem, DestCulture, bCompressed, destFileDataId, iOriginalFileSize, out iFileSizeDifference);
                }
                else
                {
                    // copy the file data to a new data source
                    changeDetection = new FileEnumChangeDetection();
                    FileID = Guid.NewGuid();
                    AddNewFile(dm, ds, FileID, DestName, DestScope, DestCategory, DestUserID, DestGroupID, bDestHidden,
                         bDestPrivate, ModificationDate, DestDescription, bDestSystem,
                         bDestReadOnly, DestCulture, bCompressed, destFileDataId, iOriginalFileSize, out iFileSizeDifference);
                }

                // Committed before the row is written, in contrast to the Add methods; a failing
                // row update leaves the copied data committed.
                FileUploadManager.GetJob(destFileDataId).Commit();

                // write table data
                dm.updateDataSetWithoutFileData(ds);
                // The destination row is the only one left in the table after the Clear above.
                changeDetection.DetectChanges(ds.Files[0]);

                ClassTrace.TraceInfo("CopyFile", "done");
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CopyFile", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Same flow as AddFileEx2WithAlreadyUploadedFileData but for the calling user only: the
        /// user id comes from the principal and is returned to the client, the group is always 0
        /// and new files are never read-only. Avatars are published as usual, but there is no
        /// Provisioning branch, and failures are also traced with the full exception.
        /// </summary>
        public void AddUserFileExWithAlreadyUploadedFileData(string Name, int Scope, string Category,
                                            bool bHidden, bool bPrivate, string Description,
                                            bool bSystem, bool bCompressed, Guid FileDataID,
                                            string Culture, int OriginalFileSize, bool Overwrite,
                                            out Guid FileID, out DateTime ModificationDate,
                                            out int UserID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AddUserFileExWithAlreadyUploadedFileData");

                UserID = SWSSecurityManager.GetCurrentIpPbxUserID();

                // Id 0 means the principal has no IpPbx user, and a user-scoped file cannot be
                // keyed without one.
                if (UserID == 0)
                {
                    throw new SSystemException("Missing valid user context");
                }

                if (Name.LastIndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new SArgumentException("The filename is containing invalid characters.");
                }

                // bad: access on the library directly
                DMFiles dm = new DMFiles();

                DataSetFiles ds = new DataSetFiles();
                dm.fillDataSetWithByMainKey(ref ds, Name, (FileScope)Scope, Category,
                    UserID, 0, Culture, IsolationLevel.ReadCommitted);

                ModificationDate = DateTime.Now.ToUniversalTime();

                // because mysql does not support miliseconds
                ModificationDate = new DateTime(ModificationDate.Year, ModificationDate.Month,
                                    ModificationDate.Day, ModificationDate.Hour,
                                    ModificationDate.Minute, ModificationDate.Second);

                DataSetFiles.FilesRow oFile;

                int iFileSizeDifference = 0;

                FileEnumChangeDetection changeDetection;

                if (ds.Files.Rows.Count == 1)
                {
                    // file already exists
                    if (!Overwrite)
                    {
                        throw new SArgumentException("File already exists.");
                    }

                    oFile = (DataSetFiles.FilesRow)ds.Files.Rows[0];
                    changeDetection = new FileEnumChangeDetection(oFile);
                    FileID = oFile.FileID;
                    SetFile(oFile, bHidden, bPrivate, ModificationDate,
                            Description, bSystem, Culture, bCompressed, FileDataID, OriginalFileSize, out iFileSizeDifference);
                }
                else
                {
                    // new file
                    FileID = Guid.NewGuid();
                    changeDetection = new FileEnumChangeDetection();
                    // Passes GroupID 0 and bReadOnly false, so a file created here never belongs
                    // to a group and is never read-only.
                    AddNewFile(dm, ds, FileID, Name, Scope, Category, UserID, 0, bHidden,
                        bPrivate, ModificationDate, Description, bSystem, false, Culture, bCompressed, FileDataID, OriginalFileSize, out iFileSizeDifference);
                }

                // write data
                dm.updateDataSetWithoutFileData(ds);
                changeDetection.DetectChanges(ds.Files[0]);
                // As in the other Add method, the job is committed only after the row was written.
                FileUploadManager.GetJob(FileDataID).Commit();
                // update file quota
                if (UserID != 0)
                {
                    // The guard above already rules out id 0, so this update always runs.
                    UserFileQuotas.Get().AddUserUsage(UserID, Category, (FileDataLocationInfo)ds.Files[0].FileDataLocation, iFileSizeDifference);
                }

                if (PreDefinedFileCategory.Avatar.ToString().Equals(Category))
                {
                    PhonebookManager.SetDirty();
                    // update the phonebook for all other sites - send message to all clients that the avatar has been changed
                    DateTime modified;
                    bool compressed1;
                    int originalSize = 0;
                    byte[] data = GetFileEx(FileID, out modified, out compressed1, out originalSize);
                    string strExtension = "";

                    if (Name.LastIndexOf(".") >= 0)
                    {
                        strExtension = Name.Substring(Name.LastIndexOf("."));
                    }

                    SyncManager.AddAction(new SyncManager.SendAvatarUpdateMessageAction(new TAvatarBitmap(UserID, SyncManager.gSideID, data, modified,
                                                                    strExtension, originalSize)));

                }

                ClassTrace.TraceInfo("AddUserFileExWithAlreadyUploadedFileData", "done");
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("AddUserFileExWithAlreadyUploadedFileData", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Cancels an upload job by its data id, for system or maintenance callers; what happens to
        /// data already received is up to FileUploadManager.
        /// </summary>
        public void CancelUploadJob(Guid FileDataID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "CancelUploadJob");
                SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_SYSTEM,
                                        BuildInRoles.IPPBX_SYSTEM_MAINTENANCE);

                FileUploadManager.GetJob(FileDataID).Cancel();

                ClassTrace.TraceInfo("CancelUploadJob", "({0})", FileDataID);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("AddUserFileExWithAlreadyUploadedFileData", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Receives one chunk of a chunked upload. The first call passes Guid.Empty; a new id is
        /// created, a job without category is opened and the id goes back to the client through
        /// ref, and later chunks reuse it with their Offset, the last one with UploadCompleted set.
        /// The id is then passed to an Add method that binds the data to a file row.
        /// </summary>
        public void UploadFileData(ref Guid FileDataID, int Offset, byte[] data, bool UploadCompleted)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "UploadFileData");
                if (FileDataID == Guid.Empty)
                {
                    FileDataID = Guid.NewGuid();
                    // create new Job
                    FileUploadManager.CreateJob(FileDataID, "");
                }
                SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_SYSTEM,
                                        BuildInRoles.IPPBX_SYSTEM_MAINTENANCE);
                // A null chunk is only logged and the call ends normally; combined with an empty
                // id such a call still opens a new job and returns its id.
                if (data != null)
                {
                    ClassTrace.TraceInfo("UploadFileData", "({0},Length:{1},{2})", FileDataID, data.Length, UploadCompleted);
                    FileUploadManager.GetJob(FileDataID).AddChunk(Offset, data, UploadCompleted);
                }
                else
                {
                    ClassTrace.TraceWarning("UploadFileDirect", "parameter data is null");
                }
                ClassTrace.TraceInfo("UploadFileDirect", "done");
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("UploadFileData", "Failed with {0}", e.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ClassTrace.TraceSwitch.Level, e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Like UploadFileData, but a new job is opened with the given category; on later calls
        /// with an existing id the category is not used.
        /// </summary>
        public void UploadFileDataWithCategory(ref Guid FileDataID, string Category, int Offset, byte[] data, bool UploadCompleted)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "UploadFileDataWithCategory");
                if (FileDataID == Guid.Empty)
                {
                    FileDataID = Guid.NewGuid();
                    // create new Job
                    FileUploadManager.CreateJob(FileDataID, Category);
                }
                SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_SYSTEM,
                                        BuildInRoles.IPPBX_SYSTEM_MAINTENANCE);

                ClassTrace.TraceInfo("UploadFileDataWithCategory", "({0},Length:{1},{2})", FileDataID, data.Length, UploadCompleted);
                FileUploadManager.GetJob(FileDataID).AddChunk(Offset, data, UploadCompleted);

                ClassTrace.TraceInfo("UploadFileDirect", "done");
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("UploadFileDataWithCategory", "Failed with {0}", e.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ClassTrace.TraceSwitch.Level, e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Deletes one file row after a write access check and undoes its quota usage. Only data
        /// held in the cloud store is removed explicitly, and only after the row deletion was
        /// saved; the change detector is then told the file no longer exists.
        /// </summary>
        public void DeleteFile(Guid FileID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteFile");
                ClassTrace.TraceInfo("DeleteFile", "{0}", FileID as Object);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // bad: access on library directly
                DMFiles dm = new DMFiles();

                // get the file
                DataSetFiles ds = new DataSetFiles();
                Guid? fileDataToDelete = null;
                FileEnumChangeDetection changeDetection = null;
                dm.fillDataSetWithFile(ref ds, FileID, IsolationLevel.ReadCommitted);
                if (ds.Files.Rows.Count == 1)
                {
                    DataSetFiles.FilesRow oFile = (DataSetFiles.FilesRow)ds.Files.Rows[0];
                    changeDetection = new FileEnumChangeDetection(oFile);
                    ClassTrace.TraceInfo("DeleteFile", "{0}", FileID as Object);

                    // The data id is remembered only for cloud files; for database and file system
                    // locations nothing beyond the row is removed in this method.
                    if (oFile.FileDataLocation == (byte)FileDataLocation.Cloud)
                    {
                        fileDataToDelete = oFile.FileDataID;
                    }

                    int iFileUserId = 0;
                    if (!oFile.IsUserIDNull())
                    {
                        iFileUserId = oFile.UserID;
                    }

                    int iFileGroupId = 0;
                    if (!oFile.IsGroupIDNull())
                    {
                        iFileGroupId = oFile.GroupID;
                    }

                    // The values are copied out before Delete because a deleted DataRow throws
                    // when its fields are read, and the quota update and provisioning check below
                    // still need them.
                    string sFileCategory = oFile.Category;
                    byte bFileDataLocation = oFile.FileDataLocation;
                    int iFileSize = oFile.FileSize;
                    string name = oFile.Name;
                    // Access is checked before the row is marked deleted, so a refused caller
                    // leaves the DataSet unchanged.
                    checkFileAccess((FileScope)oFile.Scope, iFileUserId, iFileGroupId, FileAccess.Write, oFile.Private, oFile.SystemFile, oFile.ReadOnly, oFile.Category);

                    // detele the row
                    oFile.Delete();

                    // update file quota
                    if (iFileUserId != 0)
                        UserFileQuotas.Get().AddUserUsage(iFileUserId, sFileCategory, (FileDataLocationInfo)bFileDataLocation, -1 * iFileSize);

                    // The stored size is subtracted. Example: deleting a 2048 byte file owned by
                    // user 5 calls AddUserUsage with -2048 for that category and location, and the
                    // same for its group if it has one.
                    if (iFileGroupId != 0)
                        UserFileQuotas.Get().AddGroupUsage(iFileGroupId, sFileCategory, (FileDataLocationInfo)bFileDataLocation, -1 * iFileSize);

                    if (PreDefinedFileCategory.Provisioning.ToString().Equals(sFileCategory))
                    {
                        TriggerLORVENIAReprovisioning(name, sFileCategory);
                    }
                }
                else
                {                   
                    throw new SArgumentException("File not found.");
                }

                // The row removal is written first; if that write fails, the cloud data is left in
                // place and the file still resolves.
                dm.updateDataSetWithoutFileData(ds);
                if (fileDataToDelete.HasValue)
                {
                    S3FileDataManager.Delete(fileDataToDelete.Value);
                }

                if (changeDetection != null)
                {
                    // Passing null tells the detector that the file was removed.
                    changeDetection.DetectChanges(null);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteFile", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Removes system files in bulk for IPPBX_SYSTEM_TTS callers; user and group 0 are passed,
        /// whose meaning is decided inside DMFiles. Quotas are not adjusted here, but script file
        /// subscribers are notified.
        /// </summary>
        public void DeleteAllSystemFiles()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteAllSystemFiles");

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_TTS);

                DMFiles dm = new DMFiles();

                dm.DeleteAllSystemFiles(0, 0);
                ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteAllSystemFiles", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Same as DeleteAllSystemFiles but limited by user id; group 0 is passed.
        /// </summary>
        public void DeleteAllSystemFilesForUser(int UserID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteAllSystemFilesForUser");

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_TTS);

                DMFiles dm = new DMFiles();

                dm.DeleteAllSystemFiles(UserID, 0);
                ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteAllSystemFilesForUser", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Same as DeleteAllSystemFiles but limited by group id; user 0 is passed.
        /// </summary>
        public void DeleteAllSystemFilesForGroup(int GroupID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteAllSystemFilesForUser");

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_TTS);

                DMFiles dm = new DMFiles();

                dm.DeleteAllSystemFiles(0, GroupID);
                ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteAllSystemFilesForGroup", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the total stored size over all files for admins, read without waiting for
        /// uncommitted changes.
        /// </summary>
        public long GetTotalFileSize()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetTotalFileSize");
                ClassTrace.TraceInfo("GetTotalFileSize", "()");

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_ADMIN);

                DMFiles dm = new DMFiles();

                return dm.GetFileSize(IsolationLevel.ReadUncommitted);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTotalFileSize", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the total stored size and, through the out parameter, the total of original
        /// sizes. The two totals come from separate uncommitted reads, so concurrent uploads can
        /// make them describe slightly different states.
        /// </summary>
        public long GetTotalFileSizeEx(out long TotalOriginalFileSize)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetTotalFileSizeEx");

                ClassTrace.TraceInfo("GetTotalFileSizeEx", "()");

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_ADMIN);

                DMFiles dm = new DMFiles();

                TotalOriginalFileSize = dm.GetFileSize(DMFiles.FileSizeSources.TotalFileSizes,
                    string.Empty, IsolationLevel.ReadUncommitted);

                return dm.GetFileSize(IsolationLevel.ReadUncommitted);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTotalFileSizeEx", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Sums stored and original sizes over the given categories with one query each per
        /// category. Example: ["Fax","Recording"] adds both categories' sizes; an empty array
        /// returns 0 for both; a category listed twice is counted twice.
        /// </summary>
        public long GetCategoryFileSize(string[] Categories, out long TotalOriginalFileSize)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCategoryFileSize");

                ClassTrace.TraceInfo("GetCategoryFileSize", "(....)");

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_ADMIN);

                DMFiles dm = new DMFiles();

                TotalOriginalFileSize = 0;
                long TotalFileSize = 0;
                foreach (string category in Categories)
                {
                    TotalFileSize += dm.GetFileSize(DMFiles.FileSizeSources.CurrentFileSizeOfCategory,
                                                                        category, IsolationLevel.ReadUncommitted);
                    TotalOriginalFileSize += dm.GetFileSize(DMFiles.FileSizeSources.OriginalFileSizeOfCategory,
                                                                            category, IsolationLevel.ReadUncommitted);
                }
                return TotalFileSize;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCategoryFileSize", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Extends GetCategoryFileSize with storage information: how many of the given categories
        /// the file system store is responsible for, the space available and the drive type.
        /// Available space comes from the file system when at least one category is stored there,
        /// otherwise from the database size report.
        /// </summary>
        public long GetCategoryFileSizeEx(string[] Categories, out long TotalOriginalFileSize,
                                        out int numCategoriesInFS, out long lAvailableSpaceInBytes, out int iDriveType)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCategoryFileSizeEx");

                ClassTrace.TraceInfo("GetCategoryFileSize", "(....)");

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_ADMIN);

                DMFiles dm = new DMFiles();

                TotalOriginalFileSize = 0;
                long TotalFileSize = 0;
                numCategoriesInFS = 0;
                lAvailableSpaceInBytes = 0;
                iDriveType = 0;
                foreach (string category in Categories)
                {
                    if (FileDataManager.IsResponsibleForCategory(category))
                        numCategoriesInFS++;
                    TotalFileSize += dm.GetFileSize(DMFiles.FileSizeSources.CurrentFileSizeOfCategory,
                                                                        category, IsolationLevel.ReadUncommitted);
                    TotalOriginalFileSize += dm.GetFileSize(DMFiles.FileSizeSources.OriginalFileSizeOfCategory,
                                                                            category, IsolationLevel.ReadUncommitted);
                }
                // Any category on the file system switches the whole answer to file system space,
                // even when the other categories are stored in the database.
                if (numCategoriesInFS > 0)
                    lAvailableSpaceInBytes = FileDataManager.GetAvailableSpace();
                else
                {
                    long traceSize, TotalSize;
                    string sMSSQLDBName;
                    DBMaintenanceManager.GetCurrentDBSize(out traceSize, out TotalSize, out sMSSQLDBName);
                    // The database branch reports TotalSize from the size query multiplied by
                    // 1024, not a measurement of free space.
                    lAvailableSpaceInBytes = TotalSize * 1024;
                }
                iDriveType = FileDataManager.GetDriveType();
                return TotalFileSize;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCategoryFileSizeEx", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Deletes all files of a user and returns their ids. IPPBX_REST_FILE_USER is always
        /// required and IPPBX_REST_FILE_ADMIN as well when the user is not the caller. The quota is
        /// reloaded from storage instead of being adjusted per file, and script file subscribers
        /// are notified.
        /// </summary>
        public Guid[] DeleteFileOfUser(int UserID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteFileOfUser", SPerformanceCounterManager.CounterName.FileRequests);

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_USER);

                if (SWSSecurityManager.GetCurrentIpPbxUserID() != UserID)
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_ADMIN);
                }

                DMFiles dm = new DMFiles();

                var filesToDelete = dm.DeleteFilesByUser(UserID);
                UserFileQuotas.Get().LoadUserFileQuotaInfo(UserID);
                ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles);
                return filesToDelete.ToArray();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteFileOfUser", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Stores uncompressed data, so the original size equals the array length; a null array
        /// throws here, outside any fault conversion.
        /// </summary>
        public void SetFile(System.Guid FileID, byte[] FileData, out DateTime ModificationDate)
        {
            SetFileEx(FileID, false, FileData, FileData.Length, out ModificationDate);
        }

        /// <summary>
        /// Replaces the data of an existing file directly from the given bytes, without an upload
        /// job. The bytes are written to the database store under a new data id that
        /// FileUploadManager registers; the finally block releases the id whether the call succeeds
        /// or fails. Only data and compression change; hidden, private, description, system and
        /// culture are taken from the row, and quotas are not adjusted.
        /// </summary>
        public void SetFileEx(System.Guid FileID, bool bCompressed, byte[] FileData, int OriginalFileSize, out DateTime ModificationDate)
        {
            Guid fileDataId = Guid.Empty;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetFileEx", SPerformanceCounterManager.CounterName.FileRequests);

                ClassTrace.Trace("SetFileEx", $"(FileId:{FileID}, Length: {FileData.Length})");

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_ADMIN, BuildInRoles.IPPBX_REST_FILE);

                DMFiles dm = new DMFiles();
                DataSetFiles ds = new DataSetFiles();

                dm.fillDataSetWithFile(ref ds, FileID, IsolationLevel.ReadCommitted);

                // The modification time keeps fractional seconds here.
                ModificationDate = DateTime.Now.ToUniversalTime();

                if (ds.Files.Count == 1)
                {
                    DataSetFiles.FilesRow oFile = (DataSetFiles.FilesRow)ds.Files.Rows[0];
                    FileEnumChangeDetection changeDetection = new FileEnumChangeDetection(oFile);

                    int iFileUserId = 0;
                    if (!oFile.IsUserIDNull())
                    {
                        iFileUserId = oFile.UserID;
                    }

                    int iFileGroupId = 0;
                    if (!oFile.IsGroupIDNull())
                    {
                        iFileGroupId = oFile.GroupID;
                    }

                    checkFileAccess((FileScope)oFile.Scope, iFileUserId, iFileGroupId, FileAccess.Write, oFile.Private, oFile.SystemFile, oFile.ReadOnly, oFile.Category);

                    // The byte overload of SetFile writes the data immediately and sets the new
                    // data id on the row, which is read back right after for the release in
                    // finally.
                    SetFile(ds, oFile, oFile.Hidden, oFile.Private, ModificationDate,
                            oFile.Description, oFile.SystemFile, oFile.Culture, bCompressed, FileData, OriginalFileSize);

                    fileDataId = oFile.FileDataID;

                    dm.updateDataSetWithoutFileData(ds);

                    changeDetection.DetectChanges(ds.Files[0]);
                }
                else
                {
                    throw new SArgumentException("File not found.");
                }

                return;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetFileEx", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
            finally
            {
                // Runs on every exit; when the call failed before the row was updated, the id
                // still holds Guid.Empty and that value is released.
                FileUploadManager.ReleaseFileDataId(fileDataId);
            }
        }

        /// <summary>
        /// Older clients that cannot decompress use this form; compressed files are refused. Only
        /// SSystemCodeException is converted here, because failures inside GetFileEx already arrive
        /// as FaultException and pass through unchanged.
        /// </summary>
        public System.Byte[] GetFile(Guid FileID, out System.DateTime modificationDate)
        {
            try
            {
                ClassTrace.TraceInfo("GetFile", "({0})", FileID);
                bool bCompressed;
                int iOriginalFileSize;
                byte[] FileData = GetFileEx(FileID, out modificationDate, out bCompressed, out iOriginalFileSize);
                if (bCompressed)
                {
                    throw new SSystemCodeException("Compressed FileData is not supported by this action. Check your Client API version");
                }
                ClassTrace.TraceInfo("GetFile", "done");
                return FileData;
            }
            catch (SSystemCodeException e)
            {
                ClassTrace.TraceError("GetFile", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the whole file data. There is no upfront role assertion: permission comes from
        /// the read rules in checkFileAccess applied to the row. The data is then located through
        /// DbFileDataAdapter by FileID and read completely by the adapter for its storage location.
        /// </summary>
        public System.Byte[] GetFileEx(Guid FileID, out System.DateTime modificationDate, out bool bCompressed, out int iOriginalFileSize)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetFileEx", SPerformanceCounterManager.CounterName.FileRequests);

                ClassTrace.TraceInfo("GetFileEx", "({0})", FileID);

                DMFiles dm = new DMFiles();
                DataSetFiles ds = new DataSetFiles();

                dm.fillDataSetWithFile(ref ds, FileID, GetReadIsolationLevel());

                if (ds.Files.Rows.Count == 1)
                {
                    DataSetFiles.FilesRow oFile = (DataSetFiles.FilesRow)ds.Files.Rows[0];

                    int iFileUserId = 0;
                    if (!oFile.IsUserIDNull())
                    {
                        iFileUserId = oFile.UserID;
                    }

                    int iFileGroupId = 0;
                    if (!oFile.IsGroupIDNull())
                    {
                        iFileGroupId = oFile.GroupID;
                    }

                    checkFileAccess((FileScope)oFile.Scope, iFileUserId, iFileGroupId, FileAccess.Read, oFile.Private, oFile.SystemFile, oFile.ReadOnly, oFile.Category);

                    modificationDate = oFile.LastModification;
                    bCompressed = oFile.Compressed;
                    iOriginalFileSize = oFile.OriginalFileSize;
                    ClassTrace.TraceInfo("GetFileEx", "done");
                    // The location, data id and modification time come from a second lookup by
                    // FileID rather than from the row loaded above.
                    FileDataInfo fileInfo = new DbFileDataAdapter().GetFileDataInformation(FileID);
                    IFileDataLocationAdapter adapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter(fileInfo.FileDataLocation, fileInfo.FileDataId, fileInfo.LastModification);
                    byte[] data = adapter.GetFileData();

                    // Every download is recorded with the caller's name, category, file name and
                    // the number of bytes returned.
                    SDiagnostics.OnDownloadFileData(ClassTrace, FileID, SWSSecurityManager.GetCurrentPrincipalName(),
                                                    fileInfo.Category, fileInfo.Name, data.Length, true);

                    return data;
                }
                else
                {
                    throw new SArgumentException("File not found.");
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFileEx", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Starts a chunked download: returns modification date, compression flag and original size
        /// through out parameters plus the first chunk at Offset. Only this call writes the trunk
        /// recording download log, so a download made of many chunks is logged once.
        /// </summary>
        public System.Byte[] GetFirstFileChunk(System.Guid FileID, int Offset, int ChunkSize, out System.DateTime modificationDate, out bool bCompressed, out int iOriginalFileSize)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetFirstFileChunk", SPerformanceCounterManager.CounterName.FileRequests);

                ClassTrace.TraceInfo("GetFirstFileChunk", "({0},{1},{2})", FileID, Offset, ChunkSize);

                DMFiles dm = new DMFiles();
                DataSetFiles ds = new DataSetFiles();

                dm.fillDataSetWithFileList(ref ds, FileID, GetReadIsolationLevel());

                if (ds.FileList.Rows.Count == 1)
                {
                    DataSetFiles.FileListRow oFile = (DataSetFiles.FileListRow)ds.FileList.Rows[0];

                    int iFileUserId = 0;
                    if (!oFile.IsUserIDNull())
                    {
                        iFileUserId = oFile.UserID;
                    }

                    int iFileGroupId = 0;
                    if (!oFile.IsGroupIDNull())
                    {
                        iFileGroupId = oFile.GroupID;
                    }

                    checkFileAccess((FileScope)oFile.Scope, iFileUserId, iFileGroupId, FileAccess.Read, oFile.Private, oFile.SystemFile, oFile.ReadOnly, oFile.Category);

                    modificationDate = oFile.LastModification;
                    bCompressed = oFile.Compressed;
                    iOriginalFileSize = oFile.OriginalFileSize;
                }
                else
                {
                    throw new SArgumentException("File not found.");
                }
                FileDataInfo fileInfo = new DbFileDataAdapter().GetFileDataInformation(FileID);
                // Clamps the chunk to the bytes left after Offset. Example: FileSize 1000, Offset
                // 900, ChunkSize 256 gives 100 bytes; an Offset of 1000 or more gives 0 or less
                // and an empty array is returned.
                ChunkSize = Math.Min(ChunkSize, fileInfo.FileSize - Offset);
                if (ChunkSize <= 0)
                {
                    return new byte[0];
                }
                IFileDataLocationAdapter adapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter(fileInfo.FileDataLocation, fileInfo.FileDataId, fileInfo.LastModification);
                byte[] data = adapter.GetFileData(Offset, ChunkSize);
                SDiagnostics.OnDownloadFileData(ClassTrace, FileID, SWSSecurityManager.GetCurrentPrincipalName(), 
                                                fileInfo.Category, fileInfo.Name, data.Length, true);
                // Logs only when the file's category parses as TrunkRecording; other categories
                // are ignored by writeDownloadLog.
                writeDownloadLog(FileID, ds.FileList[0].Category);
                ClassTrace.TraceInfo("GetFirstFileChunk", "done");

                return data;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFirstFileChunk", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns a later chunk after the same read access check. The modificationDate parameter
        /// is only traced and not compared with the stored date, so a chunk is served even if the
        /// file changed since the first chunk.
        /// </summary>
        public System.Byte[] GetFileChunk(System.Guid FileID, int Offset, int ChunkSize, System.DateTime modificationDate)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetFileChunk");

                ClassTrace.TraceInfo("GetFileChunk", "({0},{1},{2},{3})", FileID, Offset, ChunkSize, modificationDate);

                DMFiles dm = new DMFiles();
                DataSetFiles ds = new DataSetFiles();

                dm.fillDataSetWithFileList(ref ds, FileID, GetReadIsolationLevel());

                if (ds.FileList.Rows.Count == 1)
                {
                    DataSetFiles.FileListRow oFile = (DataSetFiles.FileListRow)ds.FileList.Rows[0];

                    int iFileUserId = 0;
                    if (!oFile.IsUserIDNull())
                    {
                        iFileUserId = oFile.UserID;
                    }

                    int iFileGroupId = 0;
                    if (!oFile.IsGroupIDNull())
                    {
                        iFileGroupId = oFile.GroupID;
                    }

                    checkFileAccess((FileScope)oFile.Scope, iFileUserId, iFileGroupId, FileAccess.Read, oFile.Private, oFile.SystemFile, oFile.ReadOnly, oFile.Category);
                }
                else
                {
                    throw new SArgumentException("File not found.");
                }

                FileDataInfo fileInfo = new DbFileDataAdapter().GetFileDataInformation(FileID);
                IFileDataLocationAdapter adapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter(fileInfo.FileDataLocation, fileInfo.FileDataId, fileInfo.LastModification);
                // Same clamp as in GetFirstFileChunk, computed from the stored size; offsets past
                // the end return an empty array.
                ChunkSize = Math.Min(ChunkSize, fileInfo.FileSize - Offset);
                if (ChunkSize <= 0)
                {
                    return new byte[0];
                }
                byte[] data = adapter.GetFileData(Offset, ChunkSize);
                SDiagnostics.OnDownloadFileData(ClassTrace, FileID, SWSSecurityManager.GetCurrentPrincipalName(), 
                                                fileInfo.Category, fileInfo.Name, data.Length, true);

                ClassTrace.TraceInfo("GetFileChunk", "done");

                return data;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFileChunk", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Lists script files for IPPBX_GLM_READ callers; the names of included files that could
        /// not be found come back through IncludesNotFound. The query time is measured only for
        /// tracing.
        /// </summary>
        public TFileListEnum GetScriptFileList(string Name, int UserID, int GroupID, bool bShowHidden, string Culture, out string[] IncludesNotFound)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetScriptFileList", SPerformanceCounterManager.CounterName.FileListRequests);

                // bad: access on library directly
                DMFiles dm = new DMFiles();
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_GLM_READ);

                DataSetFiles ds = new DataSetFiles();
                DateTime dt = DateTime.Now;

                // could use one to one copy because the DataSet has the same structure
                // as the transfer object - the copy functionality is used in order
                // not to lock the system objects too long
                IncludesNotFound = dm.fillDataSetWithScriptFileList(ref ds, Name, UserID, GroupID, bShowHidden, Culture, GetReadIsolationLevel());
                // The duration is computed and traced only when info tracing is switched on, so
                // normal calls skip the formatting.
                if (ClassTrace.TraceSwitch.TraceInfo)
                {
                    TimeSpan oDuration = DateTime.Now - dt;
                    ClassTrace.TraceInfo("GetScriptFileList", "Database query finsihed cost: {0} ms", oDuration.TotalMilliseconds);
                }

                return new TFileListEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetScriptFileList", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Re-parses include statements of all CallRouting files and then all Auth files whose
        /// names end in .vbs or .lua, reading each file's data from its storage location.
        /// Subscribers are notified once per parsed file, before the updated rows are written;
        /// IPPBX_REST_FILE_ADMIN is required.
        /// </summary>
        public void ParseAllIncludeStatements()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "ParseAllIncludeStatements");

                // bad: access on library directly
                DMFiles dm = new DMFiles();

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_ADMIN);

                // get the files
                DataSetFiles ds = new DataSetFiles();
                // get all voice mail scripts
                dm.fillDataSetWithFileByCategory(ref ds, PreDefinedFileCategory.CallRouting.ToString(), IsolationLevel.ReadCommitted);
                foreach (DataSetFiles.FilesRow file in ds.Files.Rows)
                {
                    // The name is lowercased first, so "Main.LUA" and "main.lua" are both treated
                    // as scripts; any other extension is skipped.
                    if (file.Name.ToLower().EndsWith(".vbs") || file.Name.ToLower().EndsWith(".lua"))
                    {
                        IFileDataLocationAdapter adapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter((FileDataLocation)file.FileDataLocation, file.FileDataID, file.LastModification);
                        byte[] fileData = adapter.GetFileData();
                        DMFiles.ParseIncludes(file, fileData);
                        // The notification fires once per parsed file and before the database
                        // write below.
                        ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles);
                    }
                }
                // write data
                dm.updateDataSetWithoutFileData(ds);

                // directory + permission files
                dm.fillDataSetWithFileByCategory(ref ds, PreDefinedFileCategory.Auth.ToString(), IsolationLevel.ReadCommitted);
                foreach (DataSetFiles.FilesRow file in ds.Files.Rows)
                {
                    if (file.Name.ToLower().EndsWith(".vbs") || file.Name.ToLower().EndsWith(".lua"))
                    {
                        IFileDataLocationAdapter adapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter((FileDataLocation)file.FileDataLocation, file.FileDataID, file.LastModification);

                        byte[] fileData = adapter.GetFileData();
                        DMFiles.ParseIncludes(file, fileData);
                        ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles);
                    }
                }
                // write data
                dm.updateDataSetWithoutFileData(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("ParseAllIncludeStatements", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Re-parses the include statements of a single file, under the same role and extension
        /// rules as ParseAllIncludeStatements. An unknown id or a file without a .vbs or .lua name
        /// leaves nothing to parse and ends without an error.
        /// </summary>
        public void ParseIncludeStatements(Guid FileID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "ParseIncludeStatements");

                // bad: access on library directly
                DMFiles dm = new DMFiles();

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_ADMIN);

                // get the files
                DataSetFiles ds = new DataSetFiles();
                dm.fillDataSetWithFile(ref ds, FileID, IsolationLevel.ReadCommitted);
                foreach (DataSetFiles.FilesRow file in ds.Files.Rows)
                {
                    if (file.Name.ToLower().EndsWith(".vbs") || file.Name.ToLower().EndsWith(".lua"))
                    {
                        IFileDataLocationAdapter adapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter((FileDataLocation)file.FileDataLocation, file.FileDataID, file.LastModification);
                        byte[] fileData = adapter.GetFileData();
                        DMFiles.ParseIncludes(file, fileData);
                        ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles);
                    }
                }
                // write data
                dm.updateDataSetWithoutFileData(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("ParseAllIncludeStatements", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        /// <summary>
        /// Creates the row for a new file from the caller's attributes plus the size and storage
        /// location of the upload job. For call routing scripts it also persists the row right
        /// away, reads the uploaded data back, applies the upload check for scripts and parses or
        /// clears includes. Returns the job size as the size change for the quota.
        /// </summary>
        private void AddNewFile(DMFiles dm, DataSetFiles ds, System.Guid FileID,
                                string name, int scope, string Category, int UserID,
                                int GroupID, bool bHidden, bool bPrivate,
                                DateTime modificationTime, string Description,
                                bool bSystem, bool bReadOnly, string Culture,
                                bool bCompressed,
                                Guid FileDataID, int iOriginalFileSize, out int fileSize)
        {
            // just logging
            ClassTrace.TraceInfo("AddNewFileB", "()");

            // the only configuration you cannot create is all
            if (scope == int.MaxValue)
            {
                // int.MaxValue is the scope value rejected here as FileScope.ALL, since a new row
                // needs one concrete scope.
                throw new SArgumentException("Value FileScope.ALL not allowed for creating new file entry.");
            }

            // check permission
            checkFileAccess(((FileScope)scope), UserID, GroupID, FileAccess.Write, bPrivate, bSystem, bReadOnly, Category);

            FileUploadManager.UploadJob newJob = FileUploadManager.GetJob(FileDataID);

            DataSetFiles.FilesRow oFile = ds.Files.NewFilesRow();

            oFile.FileID = FileID;
            oFile.Name = name;
            oFile.Scope = scope;
            oFile.Category = Category;
            // Only positive ids are stored; otherwise the column stays null, which the access
            // checks later read back as 0.
            if (UserID > 0)
            {
                oFile.UserID = UserID;
            }
            if (GroupID > 0)
            {
                oFile.GroupID = GroupID;
            }
            oFile.Hidden = bHidden;
            oFile.Private = bPrivate;
            oFile.LastModification = modificationTime;
            oFile.Description = Description;
            oFile.SystemFile = bSystem;
            oFile.ReadOnly = bReadOnly;
            oFile.Culture = Culture;
            oFile.Compressed = bCompressed;
            oFile.FileDataID = FileDataID;
            oFile.OriginalFileSize = iOriginalFileSize;
            // Stored size and location come from the upload job, while the original size is taken
            // from the caller as sent.
            oFile.FileSize = newJob.FileSize;
            oFile.FileDataLocation = (byte)newJob.FileDataLocation;
            fileSize = newJob.FileSize;

            // The row is added to the table only after every field is set.
            ds.Files.AddFilesRow(oFile);

            if (DMFilesExtensions.IsCallRoutingScriptFile(Category))
            {
                // Call routing script rows are saved here already, before the checks below and
                // before the caller's own update, which writes the row again with the include data
                // set below.
                dm.updateDataSetWithoutFileData(ds);

                IFileDataLocationAdapter fileLocationAdapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter(newJob.FileDataLocation, FileDataID, modificationTime);
                byte[] uploadedFileData = fileLocationAdapter.GetFileData();
                
                // check whether new file is not an empty dummy file
                if (!SWSSecurityManager.GetCurrentPrincipal().IsInRole(BuildInRoles.IPPBX_REST_SCRIPT_FILE_UPLOAD.ToString())
                        && !DMFiles.IsUploadableScript(name.ToLower(), bCompressed, iOriginalFileSize, uploadedFileData))
                {
                    // Reached only when the caller lacks IPPBX_REST_SCRIPT_FILE_UPLOAD and
                    // IsUploadableScript rejects the data, so the refusal is raised through the
                    // security manager's assertion for that role.
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_SCRIPT_FILE_UPLOAD);
                }

                // Script names ending in .vbs or .lua get their includes parsed and subscribers
                // notified; any other call routing file has its include information cleared.
                if (oFile.Name.ToLower().EndsWith(".vbs") || oFile.Name.ToLower().EndsWith(".lua"))
                {
                    DMFiles.ParseIncludes(oFile, uploadedFileData);
                    ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles);
                }
                else
                {
                    DMFiles.ClearIncludes(oFile);
                }
            }

            // Uploads are recorded with the caller's name, category, file name and stored size.
            SDiagnostics.OnUploadFileData(ClassTrace, SWSSecurityManager.GetCurrentPrincipalName(),
                                          oFile.Category, oFile.Name, oFile.FileSize, true);
        }

        /// <summary>
        /// Variant of SetFile for data given as bytes, used by SetFileEx. After the write access
        /// check it sets the attributes, writes the bytes to the database store under a new data id
        /// registered with FileUploadManager, and parses includes only for .vbs or .lua files in
        /// the call routing category; every other file has its includes cleared. Unlike the upload
        /// path, there is no IsUploadableScript check here.
        /// </summary>
        private void SetFile(DataSetFiles ds, DataSetFiles.FilesRow fileRow, bool bHidden,
                                bool bPrivate, DateTime modificationTime, string Description,
                                bool bSystem, string Culture,
                                bool bCompressed, byte[] FileData, int iOriginalFileSize)
        {
            // just logging
            ClassTrace.TraceInfo("SetFileA", "()");

            int iFileUserId = 0;
            if (!fileRow.IsUserIDNull())
            {
                iFileUserId = fileRow.UserID;
            }

            int iFileGroupId = 0;
            if (!fileRow.IsGroupIDNull())
            {
                iFileGroupId = fileRow.GroupID;
            }

            // check permission
            checkFileAccess((FileScope)fileRow.Scope, iFileUserId, iFileGroupId, FileAccess.Write, fileRow.Private, fileRow.SystemFile || bSystem, fileRow.ReadOnly, fileRow.Category);

            fileRow.Hidden = bHidden;
            fileRow.Private = bPrivate;
            fileRow.LastModification = modificationTime;
            fileRow.Description = Description;
            fileRow.SystemFile = bSystem;
            fileRow.Culture = Culture;
            fileRow.FileDataID = Guid.NewGuid(); //change identifier since it is a new file chunk, server side used per file system configuration
            fileRow.Compressed = bCompressed;
            fileRow.OriginalFileSize = iOriginalFileSize;
            fileRow.FileSize = FileData.Length;
            // Data given directly is always stored in the database, whatever location the file
            // used before.
            fileRow.FileDataLocation = (byte)FileDataLocation.Database;
            // Registration is paired with ReleaseFileDataId in the finally block of SetFileEx.
            FileUploadManager.RegisterFileDataId(fileRow.FileDataID);

            IFileDataLocationAdapter fileLocationAdapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter((FileDataLocation)fileRow.FileDataLocation, fileRow.FileDataID, modificationTime);
            // The data is written before the caller saves the row, so a failing row update leaves
            // data stored under a new id that no row references.
            fileLocationAdapter.WriteFileData(FileData);


            // Both conditions are needed: a .lua file outside call routing and a call routing file
            // with another extension both end in ClearIncludes.
            if (fileRow.IsCallRoutingScriptFile()
                && (fileRow.Name.ToLower().EndsWith(".vbs") || fileRow.Name.ToLower().EndsWith(".lua")))
            {
                DMFiles.ParseIncludes(fileRow, FileData);
                ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles);
            }
            else
            {
                DMFiles.ClearIncludes(fileRow);
            }

            SDiagnostics.OnUploadFileData(ClassTrace, SWSSecurityManager.GetCurrentPrincipalName(),
                                            fileRow.Category, fileRow.Name, fileRow.FileSize, true);
        }

        /// <summary>
        /// Variant of SetFile for data held by an upload job, used by the Add and Copy methods. It
        /// checks write access, copies the new attributes, takes data id, size and location from
        /// the job and reports the size change through sizeDifference. Includes are handled only
        /// for call routing files, so other files keep their include information unchanged, unlike
        /// the byte variant.
        /// </summary>
        private void SetFile(DataSetFiles.FilesRow fileRow, bool bHidden,
                                 bool bPrivate, DateTime modificationTime, string Description,
                                bool bSystem, string Culture,
                                bool bCompressed, Guid FileDataID, int iOriginalFileSize, out int sizeDifference)
        {
            // just logging
            ClassTrace.TraceInfo("SetFileB", "()");

            int iFileUserId = 0;
            if (!fileRow.IsUserIDNull())
            {
                iFileUserId = fileRow.UserID;
            }

            int iFileGroupId = 0;
            if (!fileRow.IsGroupIDNull())
            {
                iFileGroupId = fileRow.GroupID;
            }

            // check permission
            checkFileAccess((FileScope)fileRow.Scope, iFileUserId, iFileGroupId, FileAccess.Write, fileRow.Private, fileRow.SystemFile || bSystem, fileRow.ReadOnly, fileRow.Category);

            FileUploadManager.UploadJob newJob = FileUploadManager.GetJob(FileDataID);

            // bad: acces on library directly
            DMFiles dm = new DMFiles();

            // The old size must be read before FileSize is overwritten below, otherwise the
            // difference would always be 0.
            int iOldFileSize = fileRow.FileSize;

            fileRow.Hidden = bHidden;
            fileRow.Private = bPrivate;
            fileRow.LastModification = modificationTime;
            fileRow.Description = Description;
            fileRow.SystemFile = bSystem;
            fileRow.Culture = Culture;
            fileRow.FileDataID = FileDataID;
            fileRow.Compressed = bCompressed;
            fileRow.OriginalFileSize = iOriginalFileSize;
            fileRow.FileSize = newJob.FileSize;
            fileRow.FileDataLocation = (byte)newJob.FileDataLocation;

            if (fileRow.IsCallRoutingScriptFile())
            {
                IFileDataLocationAdapter fileLocationAdapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter(newJob.FileDataLocation, FileDataID, modificationTime);
                byte[] uploadedFileData = fileLocationAdapter.GetFileData();
               
                // Callers holding IPPBX_REST_SCRIPT_FILE_UPLOAD may store any script; others only
                // data that IsUploadableScript accepts, judged on the lowercased name, the
                // compression flag, the original size and the uploaded bytes.
                if (!SWSSecurityManager.GetCurrentPrincipal().IsInRole(BuildInRoles.IPPBX_REST_SCRIPT_FILE_UPLOAD.ToString())
                    && !DMFiles.IsUploadableScript(fileRow.Name.ToLower(), bCompressed, iOriginalFileSize, uploadedFileData))
                    {
                        // Reached only when the role is missing and the data is rejected, so the
                        // assertion carries the refusal.
                        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_SCRIPT_FILE_UPLOAD);
                    }

                if (fileRow.Name.ToLower().EndsWith(".vbs") || fileRow.Name.ToLower().EndsWith(".lua"))
                {
                    DMFiles.ParseIncludes(fileRow, uploadedFileData);
                    ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles);
                }
                else
                {
                    DMFiles.ClearIncludes(fileRow);
                }
            }
            // Example: replacing 1000 stored bytes with a 400 byte upload gives -600, which the
            // caller adds to the quota.
            sizeDifference = newJob.FileSize - iOldFileSize;
            SDiagnostics.OnUploadFileData(ClassTrace, SWSSecurityManager.GetCurrentPrincipalName(), 
                                            fileRow.Category, fileRow.Name, fileRow.FileSize, true);
        }

        /// <summary>
        /// Inside this class the nested enum hides System.IO.FileAccess, which the using directives
        /// also import, so FileAccess here always means this two-value enum.
        /// </summary>
        internal enum FileAccess { Read, Write };

        /// <summary>
        /// Decides whether the calling principal may read or write a file with the given
        /// attributes; each AssertCallingPrincipalRole throws when the role is missing, so
        /// returning normally means access is granted. Checks add up: a system flag and then
        /// exactly one branch of the ownership chain must pass for writes. Scope values without a
        /// case below return without any assertion.
        /// </summary>
        private void checkFileAccess(FileScope scope, int fileUserId, int fileGroupId, FileAccess access, bool filePrivate, bool fileSystem, bool fileReadOnly, string sFileCategory)
        {
            SPrincipal currReqPrincipal = SWSSecurityManager.GetCurrentPrincipal();

            switch (scope)
            {
                // USER scope: the decision depends on whether the file belongs to the caller's own
                // IpPbx user and whether it is private.
                case (FileScope.USER):
                    if (access == FileAccess.Read)
                    {
                        // A file of the caller's own user is readable with the user or group file
                        // role.
                        if (fileUserId == currReqPrincipal.GetIpPbxUserID())
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_GROUP,
                                        BuildInRoles.IPPBX_REST_FILE_USER);
                        }
                        else if (!filePrivate)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }
                        else if (!sFileCategory.Equals(PreDefinedFileCategory.Avatar.ToString()))
                        {
                            // Reached only for another user's private file outside the Avatar
                            // category; private avatars of other users fall through with no
                            // assertion and stay readable for everyone.
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_PERSONAL);
                        }
                    }

                    if (access == FileAccess.Write)
                    {
                        // USER scope writes need an owner; this also rejects creating or changing
                        // user files without a user id.
                        if (fileUserId == 0)
                        {
                            throw new SArgumentException("Cannot add file to user scope with userId = 0");
                        }

                        // The system role is required in addition to the checks below, not instead
                        // of them.
                        if (fileSystem)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_TTS);
                        }

                        // Exactly one branch applies, in this order: read-only files need the file
                        // admin role; the caller's own files need the user or admin role; public
                        // files of others need admin or the global member list role; private files
                        // of others need the personal, admin or global member list role.
                        if (fileReadOnly)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_ADMIN);
                        }
                        else if (fileUserId == currReqPrincipal.GetIpPbxUserID())
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_USER,
                                        BuildInRoles.IPPBX_REST_FILE_ADMIN);
                        }
                        else if (!filePrivate)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_ADMIN,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }
                        else
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_PERSONAL,
                                        BuildInRoles.IPPBX_REST_FILE_ADMIN,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }
                    }
                    return;
                // GROUP scope mirrors USER scope, with group membership of the caller taking the
                // place of ownership.
                case (FileScope.GROUP):
                    if (access == FileAccess.Read)
                    {
                        // Membership is tested on the principal, so members read group files with
                        // the user or group file role.
                        if (currReqPrincipal.IsGroupMember(fileGroupId))
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_GROUP,
                                        BuildInRoles.IPPBX_REST_FILE_USER);
                        }
                        else if (!filePrivate)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }
                        else if (!sFileCategory.Equals(PreDefinedFileCategory.Avatar.ToString()))
                        {
                            // Non-members reading a private group file outside the Avatar category
                            // need the personal role.
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_PERSONAL);
                        }
                    }

                    if (access == FileAccess.Write)
                    {
                        // GROUP scope writes need a group id, just as USER scope writes need a
                        // user id.
                        if (fileGroupId == 0)
                        {
                            throw new SArgumentException("Cannot add file to group scope with groupId = 0");
                        }

                        if (fileSystem)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_TTS);
                        }

                        // Same order as for user files: read-only, then membership, then public,
                        // then private.
                        if (fileReadOnly)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_ADMIN);
                        }
                        else if (currReqPrincipal.IsGroupMember(fileGroupId))
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                            BuildInRoles.IPPBX_REST_FILE_USER,
                                            BuildInRoles.IPPBX_REST_FILE_ADMIN);
                        }
                        else if (!filePrivate)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                            BuildInRoles.IPPBX_REST_FILE_ADMIN,
                                            BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }
                        else
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                            BuildInRoles.IPPBX_REST_FILE_PERSONAL,
                                            BuildInRoles.IPPBX_REST_FILE_ADMIN,
                                            BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }
                    }
                    return;
                // GLOBAL, SITE and PUBLIC share one rule set.
                case (FileScope.GLOBAL):
                case (FileScope.SITE):
                case (FileScope.PUBLIC):
                    if (access == FileAccess.Read)
                    {
                        // The owner branch requires a non-zero user, since a file without owner
                        // would otherwise match any principal whose user id is 0.
                        if (fileUserId == currReqPrincipal.GetIpPbxUserID() && fileUserId != 0)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_GROUP,
                                        BuildInRoles.IPPBX_REST_FILE_USER);
                        }
                        else
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE);
                        }

                        // Trunk recordings need their own read role on top of the ordinary one,
                        // compared without regard to case. Example: a user reading a GLOBAL trunk
                        // recording without owner needs both IPPBX_REST_FILE and
                        // IPPBX_REST_TRUNK_RECORDING_FILE.
                        if (PreDefinedFileCategory.TrunkRecording.ToString().Equals(sFileCategory, StringComparison.OrdinalIgnoreCase))
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_TRUNK_RECORDING_FILE);
                        }
                    }

                    if (access == FileAccess.Write)
                    {
                        // Writing shared files needs the file admin role, or the system role for
                        // system files.
                        if (!fileSystem)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_ADMIN);
                        }
                        else
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_TTS);
                        }

                        // Trunk recordings and voice mail files each add their own admin role on
                        // top of the general write role.
                        if (PreDefinedFileCategory.TrunkRecording.ToString().Equals(sFileCategory, StringComparison.OrdinalIgnoreCase))
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_TRUNK_RECORDING_FILE_ADMIN);
                        }

                        if (PreDefinedFileCategory.VoiceMail.ToString().Equals(sFileCategory, StringComparison.OrdinalIgnoreCase))
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_VOICE_MESSAGE_FILE_ADMIN);
                        }
                    }
                    return;
                // SYSTEM scope files are readable without any check; writing needs the system
                // role.
                case (FileScope.SYSTEM):
                    if (access == FileAccess.Write)
                    {
                        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_TTS);
                    }
                    return;
            }
        }

        /// <summary>
        /// Static variant for code that has a principal at hand but no service instance. Identity
        /// decisions (own user, group membership) use the given principal, while every role
        /// assertion still goes to the calling principal through SWSSecurityManager. Compared with
        /// the instance variant, USER writes accept owner 0, GROUP writes also check voice mail,
        /// shared-scope reads also honour group membership, and no trunk recording or voice mail
        /// extras apply to shared scopes.
        /// </summary>
        internal static void checkFileAccess(SPrincipal principal, FileScope scope, int fileUserId, int fileGroupId, FileAccess access, bool filePrivate, bool fileSystem, bool fileReadOnly, string sFileCategory)
        {
            int iPrincipalUserId = principal.GetIpPbxUserID();

            switch (scope)
            {
                case (FileScope.USER):
                    if (access == FileAccess.Read)
                    {
                        if (fileUserId == iPrincipalUserId)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_GROUP,
                                        BuildInRoles.IPPBX_REST_FILE_USER);
                        }
                        else if (!filePrivate)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }
                        else if (!sFileCategory.Equals(PreDefinedFileCategory.Avatar.ToString()))
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_PERSONAL);
                        }
                    }

                    if (access == FileAccess.Write)
                    {
                        if (fileSystem)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_TTS);
                        }

                        if (fileReadOnly)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_ADMIN);
                        }
                        else if (fileUserId == iPrincipalUserId)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_USER,
                                        BuildInRoles.IPPBX_REST_FILE_ADMIN);
                        }
                        else if (!filePrivate)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_ADMIN,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }
                        else
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_PERSONAL,
                                        BuildInRoles.IPPBX_REST_FILE_ADMIN,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }
                    }
                    return;
                case (FileScope.GROUP):
                    if (access == FileAccess.Read)
                    {
                        if (principal.IsGroupMember(fileGroupId))
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_GROUP,
                                        BuildInRoles.IPPBX_REST_FILE_USER);
                        }
                        else if (!filePrivate)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL,
                                        BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }
                        else if (!sFileCategory.Equals(PreDefinedFileCategory.Avatar.ToString()))
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_PERSONAL);
                        }
                    }

                    if (access == FileAccess.Write)
                    {
                        if (fileGroupId == 0)
                        {
                            throw new SArgumentException("Cannot add file to group scope with groupId = 0");
                        }

                        if (fileSystem)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_TTS);
                        }

                        if (fileReadOnly)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_ADMIN);
                        }
                        else if (principal.IsGroupMember(fileGroupId))
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                            BuildInRoles.IPPBX_REST_FILE_USER,
                                            BuildInRoles.IPPBX_REST_FILE_ADMIN);
                        }
                        else if (!filePrivate)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                            BuildInRoles.IPPBX_REST_FILE_ADMIN,
                                            BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }
                        else
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                            BuildInRoles.IPPBX_REST_FILE_PERSONAL,
                                            BuildInRoles.IPPBX_REST_FILE_ADMIN,
                                            BuildInRoles.IPPBX_REST_FILE_GLOBAL_MEMBER_LIST);
                        }

                        // Voice mail files in a group need the voice message admin role on top of
                        // the ownership chain.
                        if (PreDefinedFileCategory.VoiceMail.ToString().Equals(sFileCategory, StringComparison.OrdinalIgnoreCase))
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_VOICE_MESSAGE_FILE_ADMIN);
                        }
                    }
                    return;
                case (FileScope.GLOBAL):
                case (FileScope.SITE):
                case (FileScope.PUBLIC):
                    // Shared-scope reads try ownership first, then group membership, and fall back
                    // to the plain file role.
                    if (access == FileAccess.Read)
                    {
                        if (fileUserId == iPrincipalUserId && fileUserId != 0)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_GROUP,
                                        BuildInRoles.IPPBX_REST_FILE_USER);
                        }
                        else if (principal.IsGroupMember(fileGroupId))
                        {
                            // Members of the file's group read shared-scope files with the user or
                            // group file role.
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE_GROUP,
                                        BuildInRoles.IPPBX_REST_FILE_USER);
                        }
                        else
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(
                                        BuildInRoles.IPPBX_REST_FILE);
                        }
                    }

                    // Writes need the file admin role, or the system role for system files; no
                    // category-specific roles are added in this variant.
                    if (access == FileAccess.Write)
                    {
                        if (!fileSystem)
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_REST_FILE_ADMIN);
                        }
                        else
                        {
                            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_TTS);
                        }
                    }
                    return;
                case (FileScope.SYSTEM):
                    // As in the instance variant, SYSTEM scope reads pass without any assertion.
                    if (access == FileAccess.Write)
                    {
                        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IPPBX_SYSTEM_TTS);
                    }
                    return;
            }
        }

        /// <summary>
        /// Writes a download log entry only for trunk recordings, under the calling user's name. An
        /// empty category, or one that does not parse as a PreDefinedFileCategory name, leaves
        /// nothing logged; the parse is case-sensitive.
        /// </summary>
        private void writeDownloadLog(Guid fileId, string fileCategory)
        {
            if (string.IsNullOrEmpty(fileCategory))
            {
                return;
            }

            PreDefinedFileCategory category;
            if (!Enum.TryParse<PreDefinedFileCategory>(fileCategory, out category))
            {
                return;
            }

            if (category == PreDefinedFileCategory.TrunkRecording)
            {
                new TrunkRecordingDataAdapter().AddDownloadLogEntry(fileId, SWSSecurityManager.GetCurrentIpPbxUserName());
            }
        }

        /// <summary>
        /// Chooses the isolation level for reads that use it: while FileUploadManager reports
        /// pending changes, reads do not wait on uncommitted data and may see it; otherwise only
        /// committed rows are read. Methods that pass a fixed level do not consult this.
        /// </summary>
        private IsolationLevel GetReadIsolationLevel()
        {
            if (FileUploadManager.HasPendingChanges())
            {
                return IsolationLevel.ReadUncommitted;
            }

            return IsolationLevel.ReadCommitted;
        }

    }
}
