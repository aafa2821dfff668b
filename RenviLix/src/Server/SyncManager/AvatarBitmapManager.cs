/*
 * Moves avatar bitmaps between the local file store and site synchronization. GetAvatarBitmaps
 * collects every AvatarBitmap file whose Scope is 1. It fetches each file's bytes through a file
 * cache or the storage location adapter and wraps them as SyncAvatarBitmap items. The site-based
 * UpdateAvatarBitmaps and DeleteAvatarBitmaps find a remote site's copies by LocalServer-scoped
 * names of the form AS{siteID}E{userID}{extension} and parse the user ID back out of each name.
 * They then either rewrite changed or new files and delete the rest, or delete them all. The
 * TAvatarBitmap overload maps each sender's site GUID to a local site ID and replaces or adds
 * files one at a time. Every public method catches and traces its own exceptions instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using SWConfigDataLib.Datamanager.Sync;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;

namespace RenviLix.Server.SyncManager
{
    internal class AvatarBitmapManager
    {
        /// <summary>
        /// Trace source shared by all methods of the class, tagged with the SyncManager module.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new SWConfigDataSharedLib.Tracing.STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.SyncManager, typeof(AvatarBitmapManager));
     
        /// <summary>
        /// Get all bitmaps from the database
        /// </summary>
        /// <returns></returns>
        public static List<SyncAvatarBitmap> GetAvatarBitmaps()
        {
            // Starts empty so that a failure before the row count is known still returns an empty
            // list, never null.
            List<SyncAvatarBitmap> aBitmaps = new List<SyncAvatarBitmap>(0);

            // Sum of the raw byte lengths of all added bitmaps, reported in kb by integer division
            // at the end, e.g. 3000 bytes gives 2 kb.
            long iTotalPayload = 0;

            try
            {
                ClassTrace.TraceInfo("GetAvatarFileList", "()");
                SWConfigDataLib.Datamanager.DMFiles dm = new SWConfigDataLib.Datamanager.DMFiles();
                SWConfigDataLib.Datamanager.DataSetFiles ds = new SWConfigDataLib.Datamanager.DataSetFiles();
                // Only the file list for the AvatarBitmap category is loaded here; each file's
                // content is fetched per row in the loop.
                dm.fillDataSetWithCategoryFileList(ref ds, SWConfigDataLib.Datamanager.PreDefinedFileCategory.AvatarBitmap.ToString(), System.Data.IsolationLevel.ReadCommitted);

                // Capacity is the full row count, even though rows with another Scope are skipped
                // below.
                aBitmaps = new List<SyncAvatarBitmap>(ds.FileList.Rows.Count);
                IpPbx.Configuration.Controller.FileAdapter.DbFileDataAdapter dbfileAdapter = new IpPbx.Configuration.Controller.FileAdapter.DbFileDataAdapter();
                foreach (SWConfigDataLib.Datamanager.DataSetFiles.FileListRow row in ds.FileList)
                {
                    // Rows whose Scope is not 1 are skipped without any trace.
                    if (row.Scope == 1)
                    {
                        IpPbx.Configuration.Controller.Model.FileDataInfo fileinfo = dbfileAdapter.GetFileDataInformation(row.FileID);

                        byte[] aBitmap;
                        // The cache is keyed by data ID and last modification time, so a modified
                        // file misses the cache. On a miss the bytes come from the location
                        // adapter, and whatever GetFileData returns is added to the cache.
                        if (!FileDataLocations.FileCache.Instance.TryGet(fileinfo.FileDataId, fileinfo.LastModification, out aBitmap))
                        {
                            aBitmap = FileDataLocations.FileDataLocationFactory.Get().GetFileDataLocationAdapter(fileinfo.FileDataLocation, fileinfo.FileDataId, fileinfo.LastModification).GetFileData();
                            FileDataLocations.FileCache.Instance.Add(fileinfo.FileDataId, aBitmap, fileinfo.LastModification);
                        }
                        // With no bytes the row is only traced as an error; the list and the
                        // payload total stay unchanged.
                        if (aBitmap != null)
                        {
                            long iPayLoadSize = aBitmap.Length;
                            string sExtension = string.Empty;
                            // Any exception from GetExtension is swallowed and the extension stays
                            // empty, so an odd name does not drop the bitmap.
                            try
                            {
                                sExtension = System.IO.Path.GetExtension(row.Name);
                            }
                            catch { }

                            // The receiver rebuilds the file name from this user ID and extension
                            // and compares this timestamp to decide whether to rewrite.
                            aBitmaps.Add(new SyncAvatarBitmap(row.UserID, aBitmap, row.LastModification, sExtension, row.OriginalFileSize));
                            iTotalPayload += iPayLoadSize;
                            ClassTrace.TraceVerbose("GetAvatarFileList",
                                "Adding Bitmap {0} from user {1}. Size uncompressed: {2} kb",
                                row.Name, row.UserID, iPayLoadSize / 1024);
                        }
                        else
                        {
                            ClassTrace.TraceError("GetAvatarFileList",
                                "Bitmap data of file {0} from user {1} cannot be found in file data repository, FileData Location FileSystem is not supported for category AvatarBitmap",
                                row.Name, row.UserID);
                        }
                    }
                }

            }
            catch (Exception exc)
            {

                // An exception in the middle of the loop still returns the bitmaps added before
                // it, so callers can get a partial list.
                ClassTrace.TraceError("GetAvatarBitmaps", "Failed with {0}", exc.Message);
                ClassTrace.TraceException(exc);
            }
            ClassTrace.TraceInfo("GetAvatarFileList", "Done: {0} entries with {1} kb uncompressed data payload", aBitmaps.Count, iTotalPayload / 1024);
            return aBitmaps;
        }

        /// <summary>
        /// Reconciles the stored copy of one site's avatars with a full list received from that
        /// site. Existing files are indexed by user ID. Each received bitmap is added if new or
        /// rewritten if its timestamp differs, and files of users missing from the list are
        /// deleted. The list must therefore be the site's complete set. A null array fails in the
        /// loop before any deletion and is only traced.
        /// </summary>
        public static void UpdateAvatarBitmaps(int iSiteID, SyncAvatarBitmap[] aBitmaps)
        {
            try
            {
                ClassTrace.TraceInfo("UpdateAvatarBitmaps", "()");
                SWConfigDataLib.Datamanager.DMFiles dm = new SWConfigDataLib.Datamanager.DMFiles();
                SWConfigDataLib.Datamanager.DataSetFiles ds = new SWConfigDataLib.Datamanager.DataSetFiles();
                // Unlike GetAvatarBitmaps, this loads Files rows, whose Name, Scope and
                // LastModification are used for matching and deletion.
                dm.fillDataSetWithFileByCategory(ref ds, SWConfigDataLib.Datamanager.PreDefinedFileCategory.AvatarBitmap.ToString(), System.Data.IsolationLevel.ReadCommitted);

                // The trailing E ends the site ID, e.g. site 1 gives "AS1E", which does not match
                // "AS12E345.png" from site 12.
                string sFileNamePrefix = string.Format("AS{0}E", iSiteID);
                // this is VERY important for the remove step to avoid sub string problems
                Dictionary<int, SWConfigDataLib.Datamanager.DataSetFiles.FilesRow> hashExistingFiles = new Dictionary<int, SWConfigDataLib.Datamanager.DataSetFiles.FilesRow>(200);
                foreach (SWConfigDataLib.Datamanager.DataSetFiles.FilesRow row in ds.Files)
                {
                    if (row.Scope == (short)SWConfigDataLib.Datamanager.FileScope.LocalServer && row.Name.StartsWith(sFileNamePrefix))
                    {
                        try
                        {
                            // get userID
                            string sID = row.Name.Substring(row.Name.LastIndexOf('E') + 1);
                            // remove extension, because that is what we do not want to have.
                            if (sID.LastIndexOf('.') > 0)
                                sID = sID.Substring(0, sID.LastIndexOf('.'));
                            // Example: "AS12E345.png" becomes "345.png" after the last 'E', then
                            // "345" after cutting at the last '.', parsed as 345.
                            int iUserID = int.Parse(sID);
                            // A second file for the same user ID makes Add throw; the catch traces
                            // it, and that row is then neither updated nor deleted here.
                            hashExistingFiles.Add(iUserID, row);
                        }
                        catch (Exception exc)
                        {
                            // should never happen
                            ClassTrace.TraceError("UpdateAvatarBitmaps", "Cannot get userID from filename {0}", row.Name);
                            ClassTrace.TraceException(exc);
                        }
                    }
                }
                ClassTrace.TraceInfo("UpdateAvatarBitmaps", "Found {0} existing avatar bitmaps from site {1}", hashExistingFiles.Count, iSiteID);

                // Counts the files written by AddFile in this call.
                int iTmpCount = 0;
                RenviLix.Server.FileDataLocations.GenericFileOperationAdapter fileOperation = new FileDataLocations.GenericFileOperationAdapter();
                foreach (SyncAvatarBitmap bitmap in aBitmaps)
                {
                    // A user with an existing file takes the update branch, otherwise a new file
                    // is added.
                    if (hashExistingFiles.ContainsKey(bitmap.m_iUserID))
                    {
                        // remove, because we now have updated it, or because the data is identical 
                        if (!hashExistingFiles[bitmap.m_iUserID].LastModification.Equals(bitmap.m_dLastModification))
                        {
                            ClassTrace.TraceVerbose("UpdateAvatarBitmaps", "Bitmap of user {0} has been modified", bitmap.m_iUserID);
                            // Example: site 12, user 345 and extension ".png" give "AS12E345.png".
                            string sNewFileName = string.Format("AS{0}E{1}{2}", iSiteID, bitmap.m_iUserID, bitmap.m_sExtension);
                            // update the name, so the old one is not too get DeleteFileSystemFiles
                            hashExistingFiles[bitmap.m_iUserID].Name = sNewFileName;
                            // Writes the received bytes, original size and sender timestamp under
                            // the new name at once, separately from the data set ds.
                            fileOperation.AddFile(sNewFileName,
                                SWConfigDataLib.Datamanager.FileScope.LocalServer,
                                SWConfigDataLib.Datamanager.PreDefinedFileCategory.AvatarBitmap.ToString(),
                                0,
                                0,
                                false,
                                false,
                                "", true,
                                false,
                                true,
                                "",
                                bitmap.m_aBitmap,
                                true,
                                60,
                                true,
                                bitmap.m_iOrigSize,
                                bitmap.m_dLastModification);
                            iTmpCount++;
                        }
                        else
                            ClassTrace.TraceVerbose("UpdateAvatarBitmaps", "Bitmap of user {0}: No Change detected.", bitmap.m_iUserID);
                        // Dropping the entry, whether changed or not, is what keeps this user's
                        // file out of the deletion pass below.
                        hashExistingFiles.Remove(bitmap.m_iUserID);
                    }
                    else
                    {
                        // add new bitmap
                        Guid newFileGUID = Guid.NewGuid();
                        // New users get the same name pattern as rewritten ones, so the next sync
                        // finds them by prefix and user ID.
                        string sNewFileName = string.Format("AS{0}E{1}{2}", iSiteID, bitmap.m_iUserID, bitmap.m_sExtension);
                        fileOperation.AddFile(sNewFileName,
                                SWConfigDataLib.Datamanager.FileScope.LocalServer,
                                SWConfigDataLib.Datamanager.PreDefinedFileCategory.AvatarBitmap.ToString(),
                                0,
                                0,
                                false,
                                false,
                                "", true,
                                false,
                                true,
                                "",
                                bitmap.m_aBitmap,
                                true,
                                60,
                                true,
                                bitmap.m_iOrigSize,
                                bitmap.m_dLastModification);
                        ClassTrace.TraceVerbose("UpdateAvatarBitmaps", "New Bitmap of user {0}", bitmap.m_iUserID);
                        iTmpCount++;
                    }

                }
                // The remaining entries are files of this site whose user was absent from the
                // received list.
                foreach (SWConfigDataLib.Datamanager.DataSetFiles.FilesRow row in hashExistingFiles.Values)
                {
                    ClassTrace.TraceVerbose("UpdateAvatarBitmaps", "File {0} will be removed", row.Name);
                    row.Delete();
                }
                // Only the deletions are written; AddFile has already stored the changed bitmaps,
                // and their rows here still hold the old values.
                SWConfigDataLib.Datamanager.DataSetFiles dsDeleted = (SWConfigDataLib.Datamanager.DataSetFiles)ds.GetChanges(System.Data.DataRowState.Deleted);
                // GetChanges returns null when no row is deleted, e.g. when every existing user
                // was in the list, so the update is skipped.
                if (dsDeleted != null)
                    dm.updateDataSetWithoutFileData(dsDeleted);

                ClassTrace.TraceInfo("UpdateAvatarBitmaps", "Done");
            }
            catch (Exception exc)
            {
                // Files written before a failure stay written, but no deletions are stored if the
                // failure comes before the update call.
                ClassTrace.TraceError("UpdateAvatarBitmaps", "Failed with {0}", exc.Message);
                ClassTrace.TraceException(exc);
            }
        }

        /// <summary>
        /// Handles single bitmap messages that may come from several sites. Bitmaps from unknown
        /// site GUIDs are skipped without a trace. This overload never deletes files and looks each
        /// user's file up by name instead of loading the whole category.
        /// </summary>
        public static void UpdateAvatarBitmaps(TAvatarBitmap[] aBitmaps)
        {
            try
            {
                ClassTrace.TraceInfo("UpdateAvatarBitmaps", "()");
                IpPbx.Configuration.Controller.Adapter.FileDataAdapter fileDataAdapter = new IpPbx.Configuration.Controller.Adapter.FileDataAdapter();
                RenviLix.Server.FileDataLocations.GenericFileOperationAdapter fileOperation = new FileDataLocations.GenericFileOperationAdapter();
                foreach (TAvatarBitmap bitmap in aBitmaps)
                {
                    if (SyncManager.IsKnownSiteID(bitmap.m_gSiteID))
                    {
                        int iLocalSiteID = SyncManager.GetLocalSiteID(bitmap.m_gSiteID);
                        string sNewFileName = string.Format("AS{0}E{1}{2}", iLocalSiteID, bitmap.m_iUserID, bitmap.m_sExtension);
                        // Example: local site 12, user 345 gives "AS12E345.", the name up to the
                        // extension dot; GetFileName is queried with it.
                        string sFileNameUniqueDescription = string.Format("AS{0}E{1}.", iLocalSiteID, bitmap.m_iUserID);

                        string existingFileName = fileDataAdapter.GetFileName(SWConfigDataLib.Datamanager.PreDefinedFileCategory.AvatarBitmap.ToString(), sFileNameUniqueDescription);
                        // When a file is found, its content is replaced under its current name.
                        // The returned file ID is used to rename it if the extension changed, e.g.
                        // "AS12E345.jpg" to "AS12E345.png".
                        if (!string.IsNullOrEmpty(existingFileName))
                        {
                            // Unlike the site-level overload, no last modification time is passed
                            // here.
                            Guid fileID = fileOperation.AddFile(existingFileName,
                                SWConfigDataLib.Datamanager.FileScope.LocalServer,
                                SWConfigDataLib.Datamanager.PreDefinedFileCategory.AvatarBitmap.ToString(),
                                0,
                                0,
                                true,
                                false,
                                "Updated by BitmapMessage", false,
                                false,
                                true,
                                "",
                                bitmap.m_aBitmap,
                                true,
                                60,
                                true,
                                bitmap.m_iOrigSize);
                            ClassTrace.Trace("UpdateAvatarBitmaps", "Avatar replaced for user {0}/{1}", iLocalSiteID, bitmap.m_iUserID);
                            // The comparison ignores case, so "AS12E345.PNG" and "AS12E345.png"
                            // need no rename.
                            if (!existingFileName.Equals(sNewFileName, StringComparison.OrdinalIgnoreCase))
                            {
                                //rename to new file name with ext
                                fileDataAdapter.SetFileName(fileID, sNewFileName);
                                ClassTrace.Trace("UpdateAvatarBitmaps", string.Format("Avatar file renamed for user {0}/{1} => {2}", iLocalSiteID, bitmap.m_iUserID, sNewFileName));
                            }
                        }
                        else
                        {
                            //add with new filename
                            fileOperation.AddFile(sNewFileName,
                                SWConfigDataLib.Datamanager.FileScope.LocalServer,
                                SWConfigDataLib.Datamanager.PreDefinedFileCategory.AvatarBitmap.ToString(),
                                0,
                                0,
                                true,
                                false,
                                "Updated by BitmapMessage", false,
                                false,
                                true,
                                "",
                                bitmap.m_aBitmap,
                                true,
                                60,
                                true,
                                bitmap.m_iOrigSize);
                            // The added file already carries the full name with extension, so no
                            // rename step follows.
                            ClassTrace.Trace("UpdateAvatarBitmaps", "Avatar added for user {0}/{1}", iLocalSiteID, bitmap.m_iUserID);
                        }
                    }

                }
                ClassTrace.TraceInfo("UpdateAvatarBitmaps", "Done");
            }
            catch (Exception exc)
            {
                // An exception stops the remaining bitmaps; those handled before it stay written.
                ClassTrace.TraceError("UpdateAvatarBitmaps", "Failed with {0}", exc.Message);
                ClassTrace.TraceException(exc);
            }
        }

        /// <summary>
        /// Deletes every LocalServer-scoped avatar file of one site, found with the same prefix and
        /// user ID parsing as the site-level update.
        /// </summary>
        public static void DeleteAvatarBitmaps(int iSiteID)
        {
            try
            {
                ClassTrace.TraceInfo("DeleteAvatarBitmaps", "()");
                SWConfigDataLib.Datamanager.DMFiles dm = new SWConfigDataLib.Datamanager.DMFiles();
                SWConfigDataLib.Datamanager.DataSetFiles ds = new SWConfigDataLib.Datamanager.DataSetFiles();
                dm.fillDataSetWithFileByCategory(ref ds, SWConfigDataLib.Datamanager.PreDefinedFileCategory.AvatarBitmap.ToString(), System.Data.IsolationLevel.ReadCommitted);

                string sFileNamePrefix = string.Format("AS{0}E", iSiteID);
                // this is VERY important for the remove step to avoid sub string problems
                Dictionary<int, SWConfigDataLib.Datamanager.DataSetFiles.FilesRow> hashExistingFiles = new Dictionary<int, SWConfigDataLib.Datamanager.DataSetFiles.FilesRow>(200);
                foreach (SWConfigDataLib.Datamanager.DataSetFiles.FilesRow row in ds.Files)
                {
                    if (row.Scope == (short)SWConfigDataLib.Datamanager.FileScope.LocalServer && row.Name.StartsWith(sFileNamePrefix))
                    {
                        try
                        {
                            // get userID
                            string sID = row.Name.Substring(row.Name.LastIndexOf('E') + 1);
                            // remove extension, because that is what we do not want to have.
                            if (sID.LastIndexOf('.') > 0)
                                sID = sID.Substring(0, sID.LastIndexOf('.'));
                            int iUserID = int.Parse(sID);
                            hashExistingFiles.Add(iUserID, row);
                        }
                        catch (Exception exc)
                        {
                            // should never happen
                            ClassTrace.TraceError("DeleteAvatarBitmaps", "Cannot get userID from filename {0}", row.Name);
                            ClassTrace.TraceException(exc);
                        }
                    }
                }

                // Rows whose names do not parse, or that repeat a user ID, are not in the map, so
                // they are neither deleted nor counted.
                int iDelete = hashExistingFiles.Count;
                foreach (SWConfigDataLib.Datamanager.DataSetFiles.FilesRow row in hashExistingFiles.Values)
                {
                    row.Delete();
                }
                // No other row is modified in this method, so the deletions are the only pending
                // changes in the set.
                dm.updateDataSetWithoutFileData(ds);

                ClassTrace.TraceInfo("DeleteAvatarBitmaps", "{0} Bitmaps deletd", iDelete);
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("DeleteAvatarBitmaps", "Failed with {0}", exc.Message);
                ClassTrace.TraceException(exc);
            }
        }
    }
}
