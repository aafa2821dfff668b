/*
 * Adds, reads and deletes stored files whose metadata lives in database rows accessed through
 * DMFiles. Their content is kept at a storage location that FileDataLocationFactory chooses per
 * category. Reading looks up the first matching row, fetches its bytes through the location
 * adapter and decompresses them when the row is marked compressed. Adding either updates the row
 * matching the file's main key or creates a new one. It then writes the content through the
 * location adapter, refreshes include references for script files and saves the row. For a few
 * scopes a SHA-256 content hash is kept, so re-adding identical content returns early without
 * rewriting.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.Extensions;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Helpers;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server.FileDataLocations
{
    public class GenericFileOperationAdapter
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.CdsWs, typeof(GenericFileOperationAdapter));

        private readonly SDBConnection dbConnection;

        public GenericFileOperationAdapter(SDBConnection dbConnection)
        {
            this.dbConnection = dbConnection;
        }
        public GenericFileOperationAdapter()
        {
            // Without an explicit connection, the configured default database connection is used.
            this.dbConnection = SWConfigDataLib.Config.DBConfig.GetDbConnection();
        }

        public byte[] GetFileData(string fileName, FileScope scope,PreDefinedFileCategory category)
        {
            DMFiles m = new DMFiles(dbConnection, true);
            SWConfigDataLib.Datamanager.DataSetFiles d = new SWConfigDataLib.Datamanager.DataSetFiles();
            m.fillDataSetWithFileList(ref d, fileName, scope, category);
            if (d.FileList.Rows.Count == 0)
            {
                throw new SArgumentException("File not found: " + fileName);
            }
            // When several rows match, only the first is used.
            DataSetFiles.FileListRow e = (DataSetFiles.FileListRow)d.FileList.Rows[0];
            FileDataInfo fileDataInfo;
            byte[] g = FileDataLocationFactory.Get().GetFileDataLocationAdapter(e.FileID, out fileDataInfo).GetFileData();
            if (e.Compressed)
            {
                // OriginalFileSize supplies the expected decompressed length.
                g = SWConfigDataSharedLib.Helpers.FileHelper.DecompressData(g, e.OriginalFileSize);
            }
            return g;
        }

        public string GetTemplateFileData(string fileName)
        {
            // Templates are looked up in device or system scope, within the provisioning template
            // category.
            byte[] byteData = GetFileData(fileName, FileScope.Device | FileScope.System, PreDefinedFileCategory.ProvisioningTemplate);
            if (byteData == null)
            {
                throw new SArgumentException("Template not found: " + fileName);
            }

            return DMFiles.GetFileContents(byteData);
        }

        public Guid AddFile(string Name, FileScope Scope, string Category, int UserID, int GroupID, bool bHidden, bool bPrivate, string Description, bool bSystem, bool bReadOnly, bool bCompressed, string Culture, byte[] origFileData, bool Overwrite, int SqlCommandTimeout = 60, bool bFileDataIsCompressed = false, int? origSize = null, DateTime? modificationDate = null)
        {
            DMFiles m = new DMFiles(dbConnection, true);
            DataSetFiles d = new DataSetFiles();
            m.SetCommandTimeout(SqlCommandTimeout);
            DataSetFiles.FilesRow filesRow;
            DateTime dateTime;

            FileDataAdapter fileDataAdapter = new FileDataAdapter();
            string contentHash = null;
            // Hashing applies only when Scope equals exactly one of these three values. The hash
            // covers origFileData as passed, before any compression done here.
            if (Scope == FileScope.System || Scope == FileScope.CallRoutingScript || Scope == FileScope.ProfileManagerScript)
            {
                contentHash = CreateHash(origFileData);
            }

            byte[] fileData = origFileData;

            // make sure original size is saved in case compressed true but filedata not. If we trust bCompressed, then
            // additional checks for FileData.Length > 0 are needed to prevent compressing 0 byte files
            int originalSize = origSize.HasValue ? origSize.Value : fileData.Length;
            // Data is compressed here only if compression is wanted and the caller has not already
            // compressed it. With bFileDataIsCompressed true, the bytes are stored as given.
            if (bCompressed && !bFileDataIsCompressed)
            {
                fileData = SWConfigDataSharedLib.Helpers.FileHelper.CompressData(origFileData);
            }

            m.fillDataSetWithByMainKey(ref d, Name, Scope, Category, UserID, GroupID, Culture, System.Data.IsolationLevel.ReadCommitted);
            // Without an explicit date, the current UTC time is used. The same value stamps the
            // row and selects the storage adapter.
            dateTime = modificationDate ?? DateTime.Now.ToUniversalTime();

            // One row means a file with the same name, scope, category, user, group and culture
            // already exists.
            if (d.Files.Rows.Count == 1)
            {
                if (!Overwrite)
                {
                    throw new SArgumentException(string.Format("File already exists: {0}, UserId: {1}, GroupId: {2}, Scope: {3}, Category: {4}", Name, UserID, GroupID, Scope, Category));
                }

                filesRow = (DataSetFiles.FilesRow)d.Files.Rows[0];

                // When the new hash equals the stored one, the existing FileID is returned at
                // once. No content is written, and the row, includes and hash stay unchanged.
                if (!string.IsNullOrEmpty(contentHash))
                {
                    string hash = fileDataAdapter.GetFileHash(filesRow.FileID);
                    if (contentHash.Equals(hash))
                    {
                        ClassTrace.Trace("AddFile", string.Format("File already exists with same content: {0}, UserId: {1}, GroupId: {2}, Scope: {3}, Category: {4}, Hash {5}", Name, UserID, GroupID, Scope, Category, contentHash));
                        return filesRow.FileID;
                    }
                    else
                    {
                        ClassTrace.Trace("AddFile", string.Format("File already exists with different content: {0}, UserId: {1}, GroupId: {2}, Scope: {3}, Category: {4}, Hash {5}, Hash in db: {6}", Name, UserID, GroupID, Scope, Category, contentHash, hash));
                    }
                }

                filesRow.FileSize = fileData.Length;
                filesRow.OriginalFileSize = originalSize;
                filesRow.LastModification = dateTime;
                filesRow.Compressed = bCompressed;
                // The storage location is recomputed from the category, while the row keeps its
                // existing FileDataID, so the new content is written under the old data id.
                filesRow.FileDataLocation = (byte)FileDataLocationFactory.Get().GetFileDataLocationByCategory(Category, true);

                IFileDataLocationAdapter adapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter((FileDataLocation)filesRow.FileDataLocation, filesRow.FileDataID, dateTime);
                adapter.WriteFullFileData(fileData);
            }
            else
            {
                DataSetFiles.FilesRow filesRow1 = d.Files.NewFilesRow();

                Guid guid = Guid.NewGuid();
                filesRow1.FileID = guid;
                filesRow1.Name = Name;
                filesRow1.Scope = (int)Scope;
                filesRow1.Category = Category;
                // A UserID or GroupID of zero or less leaves that column unset on the new row.
                if (UserID > 0)
                {
                    filesRow1.UserID = UserID;
                }
                if (GroupID > 0)
                {
                    filesRow1.GroupID = GroupID;
                }
                filesRow1.Hidden = bHidden;
                filesRow1.Private = bPrivate;
                filesRow1.LastModification = dateTime;
                filesRow1.Description = Description;
                filesRow1.SystemFile = bSystem;
                filesRow1.ReadOnly = bReadOnly;
                filesRow1.Culture = Culture;
                filesRow1.Compressed = bCompressed;
                // FileDataID is a Guid separate from FileID, and the content is stored under
                // FileDataID.
                filesRow1.FileDataID = Guid.NewGuid();
                filesRow1.OriginalFileSize = originalSize;
                filesRow1.FileSize = fileData.Length;
                filesRow1.FileDataLocation = (byte)FileDataLocationFactory.Get().GetFileDataLocationByCategory(Category, true);

                IFileDataLocationAdapter adapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter((FileDataLocation)filesRow1.FileDataLocation, filesRow1.FileDataID, dateTime);
                // The content is written to storage before the row is added to the data set and
                // saved.
                adapter.WriteFullFileData(fileData);

                d.Files.AddFilesRow(filesRow1);
                filesRow = filesRow1;
            }

            // Only call routing scripts whose names end in .vbs or .lua, matched
            // case-insensitively, have include references parsed from the data. Every other file
            // has its includes cleared, so a replaced script drops stale entries.
            if (filesRow.IsCallRoutingScriptFile() && (filesRow.Name.ToLower().EndsWith(".vbs") || filesRow.Name.ToLower().EndsWith(".lua")))
            {
                DMFiles.ParseIncludes(filesRow, fileData);
            }
            else
            {
                DMFiles.ClearIncludes(filesRow);
            }

            m.updateDataSetWithoutFileData(d);

            if (!string.IsNullOrEmpty(contentHash))
            {
                // The hash is stored only after the row is saved, keyed by FileID.
                fileDataAdapter.SetFileHash(filesRow.FileID, contentHash);
            }
            
            return filesRow.FileID;
        }

        public bool DeleteFileData(FileDataInfo info)
        {
            if (info == null)
                return false;

            // The adapter is chosen from the location, data id and last modification recorded in
            // info, and its result is returned as is.
            IFileDataLocationAdapter adapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter(info.FileDataLocation, info.FileDataId, info.LastModification);

            return adapter.DeleteFileData();
        }

        private static string CreateHash(byte[] origFileData)
        {
            string hash;
            using (SHA256 sha256Hash = SHA256.Create())
            {
                byte[] bytes = sha256Hash.ComputeHash(origFileData);
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits, so a value of 10 gives "0a" and
                    // the result is always 64 characters.
                    builder.Append(bytes[i].ToString("x2"));
                }
                hash = builder.ToString();
            }

            return hash;
        }

        public Guid AddFile(string Name, FileScope Scope, string Category, int UserID, int GroupID, bool bHidden, bool bPrivate, string Description, bool bSystem, bool bReadOnly, bool bCompressed, string Culture, string SourceFileName, bool Overwrite, int SqlCommandTimeout = 60, bool bFileDataIsCompressed = false, int? origSize = null)
        {
            // The whole source file is read into memory. No modification date is passed, so the
            // stored row gets the current UTC time.
            byte[] origFileData = System.IO.File.ReadAllBytes(SourceFileName);
            return AddFile(Name, Scope, Category, UserID, GroupID, bHidden, bPrivate, Description, bSystem, bReadOnly, bCompressed, Culture, origFileData, Overwrite, SqlCommandTimeout, bFileDataIsCompressed, origSize);
        }
    }
}
