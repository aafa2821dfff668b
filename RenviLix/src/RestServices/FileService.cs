/*
 * Exposes a caller's stored files over a REST service for listing, downloading, renaming,
 * uploading, replacing and deleting them, plus admin reads and writes of the file data location
 * settings. An upload takes two calls. UploadFileData buffers the body into an upload job and
 * returns the job's Guid. AddFileInformation or OverwriteFile then ties that job to a file row,
 * stores the row, runs change detection and commits the job. Apart from UploadFileData, the file
 * methods load rows into a fresh DataSetFiles through DMFiles and check the caller's role,
 * per-file access or both. The service is one shared instance serving concurrent calls, so
 * per-request state lives only in locals. Some rejections set an HTTP status and return false or
 * Guid.Empty, while exceptions are traced and rethrown as WebFaultException<WebApiFault>.
 */
namespace RenviLix.RestServices
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.IO;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using System.Web;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataLib.Server.SysConfig;
    using SWConfigDataSharedLib;
    using SWConfigDataSharedLib.CommandLineOptions;
    using SWConfigDataSharedLib.Tracing;
    using RenviLix.ChangeManagement.Detection;
    using RenviLix.ChangeManagement.Logging;
    using RenviLix.RestServices.Interfaces;
    using RenviLix.WebServices.WCFUtils;
    using RenviLix.Security;
    using RenviLix.Server;
    using RenviLix.Server.CallDiagnosticLogging;
    using RenviLix.Server.FileDataLocations;
    using RenviLix.Server.Monitoring;
    using RenviLix.Server.PbxInstance;
    using RenviLix.Server.RunTimeStateCache;
    using RenviLix.ServerConfig;
    using RenviLix.WebServices;
    using RenviLix.WebServices.WCFUtils;

    using IpPbx.Configuration.Controller.Model;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.Web.Model;
    using FileCategory = IpPbx.Web.Model.FileCategory;

    /// <summary>
    /// This Service manages the files of the calling user.
    /// </summary>
    [ServiceBehavior(
        IncludeExceptionDetailInFaults = true,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single,
        MaxItemsInObjectGraph = int.MaxValue)]
    [SwaggerWcf.Attributes.SwaggerWcfAttribute("/ippbx/client/v1.0/files")]
    public class FileService : IFileService
    {
        /// <summary>
        /// Trace source shared by every request under the WCF HTTP REST module; each method reports
        /// its invocation to SDiagnostics through it and logs its failure message here.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new SWConfigDataSharedLib.Tracing.STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.TraceWCFHttpRest, typeof(FileService));

        /// <summary>
        /// Lists the caller's files in one category whose names match a pattern. Both arguments
        /// must be non-blank. Any failure, including a missing argument or a denied role, is
        /// reported as HTTP 404 with the exception message.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Files")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public ICollection<FileInformation> GetFiles(string name, string category)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetFiles");

                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ArgumentException("Missing or empty parameter 'name'");
                }

                if (string.IsNullOrWhiteSpace(category))
                {
                    throw new ArgumentException("Missing or empty parameter 'category'");
                }

                // The user ID is read before the role is asserted; it limits the query to the
                // caller's own files.
                int userId = SWSSecurityManager.GetCurrentIpPbxUserID();

                name = name.Trim();

                // Only a trailing asterisk is turned into a percent sign before the query. For
                // example ' rec* ' is trimmed to 'rec*' and sent as 'rec%', while an asterisk
                // anywhere else passes through unchanged.
                if (name.EndsWith("*"))
                {
                    name = name.Substring(0, name.Length - 1) + "%";
                }

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxClient);

                var dmFiles = new DMFiles();
                var dataSetFiles = new DataSetFiles();
                // Reads with ReadUncommitted, so the list can include rows from transactions not
                // yet committed.
                dmFiles.fillDataSetWithFileList(ref dataSetFiles, name, int.MaxValue, category, userId, 0, true, string.Empty, IsolationLevel.ReadUncommitted);

                string lastName = string.Empty;
                var fileInformationList = new List<FileInformation>(dataSetFiles.FileList.Count);
                foreach (DataSetFiles.FileListRow fileListRow in dataSetFiles.FileList)
                {
                    // Each row is compared only with the previous row's name, so a row is dropped
                    // only when its name matches the one just before it. Rows named A, A, B, A
                    // yield A, B, A, keeping the first row of each run.
                    if (!fileListRow.Name.Equals(lastName))
                    {
                        lastName = fileListRow.Name;
                        // Scope is cast straight from the stored integer. Category text is matched
                        // against FileCategory names, and text that matches none becomes Unknown.
                        FileInformation fileInformation = new FileInformation
                        {
                            FileInformationId = fileListRow.FileID,
                            Name = fileListRow.Name,
                            Compressed = fileListRow.Compressed,
                            OriginalFileSize = fileListRow.OriginalFileSize,
                            Scope = (Scope)fileListRow.Scope,
                            Category = ParseFileCategory(fileListRow.Category)
                        };
                        fileInformationList.Add(fileInformation);
                    }
                }

                return fileInformationList;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetFiles", "Failed with {0}", ex.Message);
                // Every failure here is built with CreateWebApiFault and NotFound, whereas the
                // other methods let HandleException choose the status.
                WebApiFault fault = SDiagnostics.CreateWebApiFault(HttpStatusCode.NotFound, ex.Message);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Returns one file's data by ID after a read access check. If no row exists for the ID,
        /// the response is 404 with a null body rather than an exception.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Files")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public Stream GetFile(string fileIdString)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetFile");

                // A malformed ID makes Guid.Parse throw a FormatException, which the catch block
                // turns into a fault.
                var fileId = System.Guid.Parse(fileIdString);

                WebOperationContext context = WebOperationContext.Current;

                var dm = new DMFiles();
                var dsFile = new DataSetFiles();

                // ReadUncommitted lookup by file ID; only the first row returned is used.
                dm.fillDataSetWithFileList(ref dsFile, fileId, IsolationLevel.ReadUncommitted);

                if (dsFile.FileList.Count > 0)
                {
                    // check access
                    var file = dsFile.FileList[0];
                    // Null user and group IDs are passed as 0. Read access is checked against the
                    // stored scope, flags and category, and any exception raised here is handled
                    // by the catch block.
                    CFilesFacadeImpl.checkFileAccess(SWSSecurityManager.GetCurrentPrincipal(),
                        (FileScope)file.Scope, file.IsUserIDNull() ? 0 : file.UserID, file.IsGroupIDNull() ? 0 : file.GroupID, CFilesFacadeImpl.FileAccess.Read,
                        file.Private, file.SystemFile, file.ReadOnly, file.Category);

                    MemoryStream filestream;
                    FileDataInfo fileInfo;
                    // The whole file is loaded into memory from the data location adapter the
                    // factory returns for this file ID. Position is set to 0 so the response
                    // starts at the first byte.
                    filestream = new MemoryStream(FileDataLocationFactory.Get().GetFileDataLocationAdapter(file.FileID, out fileInfo).GetFileData());
                    filestream.Position = 0;

                    // The download is logged before the stream is returned, so it is recorded even
                    // if sending the body fails afterwards.
                    SDiagnostics.OnDownloadFileData(ClassTrace, dsFile.FileList[0].FileID, SWSSecurityManager.GetCurrentPrincipalName(), file.Category, file.Name, file.FileSize, true);

                    // A file stored compressed is returned wrapped in Xceed's CompressedStream
                    // instead of as the plain memory stream.
                    if (dsFile.FileList[0].Compressed)
                    {
                        return new Xceed.Compression.CompressedStream(filestream);
                    }
                    else
                    {
                        return filestream;
                    }
                }

                // No row for the ID: the status is set to 404 and a null body is returned, not a
                // fault.
                context.OutgoingResponse.SetStatusAsNotFound();
                return null;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetFile", "Failed with {0}", ex.Message);
                WebApiFault fault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Renames and recategorises an existing file of the caller. Anything other than exactly
        /// one stored row gives 404, and a request scope other than user gives 403. A stored row
        /// outside scope 1, or one owned by another user, throws and goes through HandleException.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Files")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public bool PutFileInformation(FileInformation fileInformation, string fileIdString)
        {
            // Runs before the try block, so an exception raised here is not turned into a
            // WebApiFault.
            SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutFileInformation");

            try
            {
                var userId = SWSSecurityManager.GetCurrentIpPbxUserID();

                var fileId = System.Guid.Parse(fileIdString);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxClient);

                DMFiles dmFiles = new DMFiles();
                DataSetFiles dsFiles = new DataSetFiles();
                // ReadCommitted read of the single file row by ID.
                dmFiles.fillDataSetWithFile(ref dsFiles, fileId, IsolationLevel.ReadCommitted);

                if (dsFiles.Files.Rows.Count != 1)
                {
                    WebOperationContext.Current.OutgoingResponse.SetStatusAsNotFound();
                    return false;
                }

                // The request scope is checked before the stored row, so a non-user request scope
                // gets 403 even when the row would also fail the checks below.
                if (fileInformation.Scope != Scope.User)
                {
                    var ctx = System.ServiceModel.Web.WebOperationContext.Current;
                    ctx.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Forbidden;
                    ctx.OutgoingResponse.StatusDescription = "Files can only be added to user scope";
                    return false;
                }

                var rowFile = (DataSetFiles.FilesRow)dsFiles.Files.Rows[0];
                if (rowFile.Scope != 1)
                {
                    throw new ArgumentException("Only information of files in user scope can ge set.");
                }

                if (rowFile.UserID != userId)
                {
                    throw new ArgumentException("Only information of files assigned to this user can be set.");
                }

                // Only name, scope and category change. The category is stored as the enum's
                // ToString text, which ParseFileCategory maps back to the enum when files are
                // listed.
                rowFile.Name = fileInformation.Name;
                rowFile.Scope = (int)fileInformation.Scope;
                rowFile.Category = fileInformation.Category.ToString();

                // Persists the edited row without touching stored file data. No change detection
                // runs here, unlike add, overwrite and delete.
                dmFiles.updateDataSetWithoutFileData(dsFiles);

                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("PutFileInformation", "Failed with {0}", ex.Message);
                WebApiFault fault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// First step of an upload. It buffers the request body into a new upload job created under
        /// a fresh Guid with the given category. It returns that Guid, which AddFileInformation or
        /// OverwriteFile then takes as fileUploadIdString.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Files")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public Guid UploadFileData(Stream fileData, string category)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "UploadFileData");
                
                var userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                var userName = SWSSecurityManager.GetCurrentIpPbxUserName();
                Guid fileUploadJob = Guid.NewGuid();
                long length = 0;

                // Create file upload job
                FileUploadManager.CreateJob(fileUploadJob, category);

                // The whole body is copied into memory before the job receives it, so request size
                // is bounded by available memory. The input stream is closed once copied, and the
                // length is kept for the trace below.
                using (var tempStream = new MemoryStream())
                {
                    fileData.CopyTo(tempStream);
                    fileData.Close();
                    tempStream.Position = 0;
                    length = tempStream.Length;

                    // Upload the filedata
                    FileUploadManager.GetJob(fileUploadJob).AddChunk(0, tempStream.ToArray(), true);
                }

                // The returned Guid is a job ID, not a file ID; no file row refers to it until
                // AddFileInformation or OverwriteFile commits the job.
                ClassTrace.TraceInfo("UploadFileData", "UploadJob: {0} Length: {1}", fileUploadJob, length);
                return fileUploadJob;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("UploadFileData", "Failed with {0}", ex.Message);
                WebApiFault fault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }


        /// <summary>
        /// Second step of a new upload: creates a user-scope file row that points at an upload
        /// job's data and returns the new file ID. Rejections set a status and return Guid.Empty,
        /// checked in this order: empty upload 403, non-user scope 403, compressed flag 403, same
        /// name and category already held by this user 409.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Files")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public Guid AddFileInformation(FileInformation fileInformation, string fileUploadIdString)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "AddFileInformation");
                
                var userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                var userName = SWSSecurityManager.GetCurrentIpPbxUserName();

                var fileUploadJob = System.Guid.Parse(fileUploadIdString);
                ClassTrace.TraceInfo("AddFileInformation", "UploadJob: {0}", fileUploadJob);

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxClient);

                // FileSize comes from the upload job, so a zero-length body sent to UploadFileData
                // is refused here rather than at upload time.
                if (FileUploadManager.GetJob(fileUploadJob).FileSize == 0)
                {
                    var ctx = System.ServiceModel.Web.WebOperationContext.Current;
                    ctx.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Forbidden;
                    ctx.OutgoingResponse.StatusDescription = "It is not allowed to add empty files";
                    return System.Guid.Empty;
                }

                if (fileInformation.Scope != Scope.User)
                {
                    var ctx = System.ServiceModel.Web.WebOperationContext.Current;
                    ctx.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Forbidden;
                    ctx.OutgoingResponse.StatusDescription = "Files can only be added to user scope";
                    return System.Guid.Empty;
                }

                if (fileInformation.Compressed)
                {
                    var ctx = System.ServiceModel.Web.WebOperationContext.Current;
                    ctx.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Forbidden;
                    ctx.OutgoingResponse.StatusDescription = "Writing compressed files is not allowed via this API.";
                    return System.Guid.Empty;
                }

                DMFiles dmFiles = new DMFiles();
                DataSetFiles dsFiles = new DataSetFiles();
                // Looks up by name, user scope, category and caller, so the same name may still
                // exist in another category or for another user.
                dmFiles.fillDataSetWithByMainKey(ref dsFiles, fileInformation.Name, FileScope.User, fileInformation.Category.ToString(), userId, 0, string.Empty, IsolationLevel.ReadCommitted);

                DataSetFiles.FilesRow fr = null;

                DateTime ct = DateTime.UtcNow;
                // Drops sub-second precision, so 12:30:45.678 becomes 12:30:45. The rebuilt
                // DateTime has Kind Unspecified even though its value is UTC.
                ct = new DateTime(ct.Year, ct.Month, ct.Day, ct.Hour, ct.Minute, ct.Second);

                // A duplicate is reported only when the lookup returns exactly one row.
                if (dsFiles.Files.Rows.Count == 1)
                {
                    var ctx = System.ServiceModel.Web.WebOperationContext.Current;
                    ctx.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Conflict;
                    ctx.OutgoingResponse.StatusDescription = "File already exists";
                    return System.Guid.Empty;
                }

                var fileChangeDetection = new FileEnumChangeDetection(new FileChangeLog(userName));
                // The new row gets a fresh Guid as its file ID, so the ID returned differs from
                // the job ID. The upload job's size and data location are copied in, and the job's
                // Guid is passed as the last column.
                fr = dsFiles.Files.AddFilesRow(
                    Guid.NewGuid(), fileInformation.Name, (int)FileScope.User, fileInformation.Category.ToString(), userId, 0, false, false,
                    ct, false, string.Empty, string.Empty, false, fileInformation.Compressed, fileInformation.OriginalFileSize,
                    FileUploadManager.GetJob(fileUploadJob).FileSize, (byte)FileUploadManager.GetJob(fileUploadJob).FileDataLocation, fileUploadJob);

                // The row is stored and change detection runs before the job is committed. If
                // either step throws, Commit is never reached and the error goes to the catch
                // blocks.
                dmFiles.updateDataSetWithoutFileData(dsFiles);
                fileChangeDetection.DetectChanges(dsFiles.Files[0]);

                FileUploadManager.GetJob(fileUploadJob).Commit();

                SDiagnostics.OnUploadFileData(ClassTrace, SWSSecurityManager.GetCurrentPrincipalName(), fr.Category, fr.Name, fr.FileSize, true);
                return fr.FileID;
            }
            catch (System.ServiceModel.Web.WebFaultException<WebApiFault>)
            {
                // A WebApiFault fault raised inside the try passes through unchanged instead of
                // being wrapped a second time by the general handler below.
                throw;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("AddFileInformation", "Failed with {0}", ex.Message);
                WebApiFault fault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Replaces an existing file's data with an upload job and updates its metadata, returning
        /// true on success. Rejections set a status and return false: empty upload 403, non-user
        /// scope 403, unknown file ID 404. A failed write-access check goes to the catch block.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Files")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public bool OverwriteFile(FileInformation fileInformation, string fileIdString, string fileUploadIdString)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "OverwriteFile");
                
                var userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                var userName = SWSSecurityManager.GetCurrentIpPbxUserName();

                var fileUploadJob = System.Guid.Parse(fileUploadIdString);

                var fileId = System.Guid.Parse(fileIdString);

                if (FileUploadManager.GetJob(fileUploadJob).FileSize == 0)
                {
                    var ctx = System.ServiceModel.Web.WebOperationContext.Current;
                    ctx.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Forbidden;
                    ctx.OutgoingResponse.StatusDescription = "It is not allowed to add empty files";
                    return false;
                }

                if (fileInformation.Scope != Scope.User)
                {
                    var ctx = System.ServiceModel.Web.WebOperationContext.Current;
                    ctx.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Forbidden;
                    ctx.OutgoingResponse.StatusDescription = "Files can only be stored in user scope";
                    return false;
                }

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxClient);

                DMFiles dmFiles = new DMFiles();
                DataSetFiles dsFiles = new DataSetFiles();
                var category = fileInformation.Category.ToString();
                // The job entry is fetched once for size and data location; GetJob is called again
                // later for Commit.
                var fileUploadJobEntry = FileUploadManager.GetJob(fileUploadJob);

                dmFiles.fillDataSetWithFile(ref dsFiles, fileId, System.Data.IsolationLevel.ReadCommitted);

                DataSetFiles.FilesRow fr = null;

                DateTime ct = DateTime.UtcNow;
                ct = new DateTime(ct.Year, ct.Month, ct.Day, ct.Hour, ct.Minute, ct.Second);

                // Checked after the upload size and scope, so an empty upload aimed at an unknown
                // file ID is answered with 403, not 404.
                if (dsFiles.Files.Rows.Count == 0)
                {
                    var ctx = System.ServiceModel.Web.WebOperationContext.Current;
                    ctx.OutgoingResponse.SetStatusAsNotFound();
                    ctx.OutgoingResponse.StatusDescription = "File not found";
                    return false;
                }

                var fileChangeDetection = new FileEnumChangeDetection(new FileChangeLog(userName));
                fr = dsFiles.Files[0];
                // Write access is checked against the row as stored, before any field changes. The
                // scope and category checked are therefore the old ones, not those in the request.
                CFilesFacadeImpl.checkFileAccess(SWSSecurityManager.GetCurrentPrincipal(),
                    (FileScope)fr.Scope, fr.IsUserIDNull() ? 0 : fr.UserID, fr.IsGroupIDNull() ? 0 : fr.GroupID, CFilesFacadeImpl.FileAccess.Write,
                    fr.Private, fr.SystemFile, fr.ReadOnly, fr.Category);

                // Scope is forced to user, and FileDataID is pointed at the new upload job, with
                // size and location taken from the job. Compressed and OriginalFileSize come from
                // the request, and unlike AddFileInformation a compressed flag is accepted here.
                fr.Name = fileInformation.Name;
                fr.Scope = (int)FileScope.User;
                fr.Category = fileInformation.Category.ToString();
                fr.OriginalFileSize = fileInformation.OriginalFileSize;
                fr.Compressed = fileInformation.Compressed;
                fr.FileDataID = fileUploadJob;
                fr.FileSize = fileUploadJobEntry.FileSize;
                fr.FileDataLocation = (byte)fileUploadJobEntry.FileDataLocation;

                // Same order as AddFileInformation: store the row, run change detection, then
                // commit the job.
                dmFiles.updateDataSetWithoutFileData(dsFiles);
                fileChangeDetection.DetectChanges(dsFiles.Files[0]);

                FileUploadManager.GetJob(fileUploadJob).Commit();

                SDiagnostics.OnUploadFileData(ClassTrace, SWSSecurityManager.GetCurrentPrincipalName(), fr.Category, fr.Name, fr.FileSize, true);
                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("OverwriteFile", "Failed with {0}", ex.Message);
                WebApiFault fault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Deletes one file row after a write-access check; if the ID has no row, the response is
        /// 404 and false.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Files")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public bool DeleteFile(string fileIdString)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteFile");
                
                var userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                var userName = SWSSecurityManager.GetCurrentIpPbxUserName();

                var fileId = System.Guid.Parse(fileIdString);
                
                // This change log is named after the principal's identity name, while add and
                // overwrite use the IpPbx user name.
                var fileChangeLog = new FileChangeLog(SWSSecurityManager.GetCurrentPrincipal().Identity.Name);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxClient);

                DMFiles dmFiles = new DMFiles();
                DataSetFiles dsFiles = new DataSetFiles();
                dmFiles.fillDataSetWithFile(ref dsFiles, fileId, IsolationLevel.ReadUncommitted);

                if (dsFiles.Files.Count == 0)
                {
                    WebOperationContext.Current.OutgoingResponse.SetStatusAsNotFound();
                    return false;
                }

                // The row as it was before deletion goes to the constructor and null goes to
                // DetectChanges below. Add and overwrite do the reverse, passing the stored row to
                // DetectChanges.
                FileEnumChangeDetection changeDetection = new FileEnumChangeDetection(fileChangeLog, dsFiles.Files[0]);

                DataSetFiles.FilesRow fr = dsFiles.Files[0];
                CFilesFacadeImpl.checkFileAccess(SWSSecurityManager.GetCurrentPrincipal(),
                    (FileScope)fr.Scope, fr.IsUserIDNull() ? 0 : fr.UserID, fr.IsGroupIDNull() ? 0 : fr.GroupID, CFilesFacadeImpl.FileAccess.Write,
                    fr.Private, fr.SystemFile, fr.ReadOnly, fr.Category);

                // DataRow.Delete only marks the row as deleted in the DataSet; the update call
                // below applies the removal to the store.
                fr.Delete();

                dmFiles.updateDataSetWithoutFileData(dsFiles);

                if (changeDetection != null)
                {
                    changeDetection.DetectChanges (null);
                }

                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("DeleteFile", "Failed with {0}", ex.Message);
                WebApiFault fault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Admin read of the file data location settings under the read-access admin role; each
        /// call also pushes the result into SystemHealth before returning it.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Files")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public FileDataLocationCategoryInfo GetFileDataLocationConfiguration()
        {
            string method = "GetFileDataLocationConfiguration";
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, method);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxAdminScopeReadAccess);

                FileDataLocationCategoryInfo info = CFilesFacadeImpl.GetFileDataLocationCategoryInfoInternal();

                SystemHealth.UpdateFileDataLocationCategoryInfo(info);

                return info;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(method, "Failed with {0}", ex.Message);
                WebApiFault fault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Admin write of the file data location settings, requiring the write-access admin role
        /// rather than the read role used by the getter.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Files")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public void PutFileDataLocationConfiguration(FileDataLocationCategories categories)
        {
            string method = "PutFileDataLocationConfiguration";
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, method);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxAdminScopeWriteAccess);

                CFilesFacadeImpl.PutFileDataLocationConfigurationInternal(categories);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(method, "Failed with {0}", ex.Message);
                WebApiFault fault = SDiagnostics.HandleException(ex);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Compares the text with each PreDefinedFileCategory name by exact, case-sensitive
        /// equality and returns the first match. Null, a different casing or an unknown name gives
        /// Unknown.
        /// </summary>
        private static PreDefinedFileCategory ParsePreDefinedFileCategory(string preDefineFileCategory)
        {
            foreach (PreDefinedFileCategory value in Enum.GetValues(typeof(PreDefinedFileCategory)))
            {
                if (value.ToString().Equals(preDefineFileCategory))
                {
                    return value;
                }
            }

            return PreDefinedFileCategory.Unknown;
        }

        /// <summary>
        /// Same matching for FileCategory. GetFiles uses it to turn stored category text, written
        /// by put, add and overwrite with ToString, back into the enum. Text that differs only in
        /// letter case maps to Unknown.
        /// </summary>
        private static FileCategory ParseFileCategory(string fileCategory)
        {
            foreach (FileCategory value in Enum.GetValues(typeof(FileCategory)))
            {
                if (value.ToString().Equals(fileCategory))
                {
                    return value;
                }
            }

            return FileCategory.Unknown;
        }
    }
}
