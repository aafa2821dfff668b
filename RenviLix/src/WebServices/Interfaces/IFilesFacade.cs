/*
 * Declares the WCF service contract for files held by the configuration server. It covers listing
 * files by name, scope, category, user or group; adding, copying, renaming and deleting them;
 * moving their bytes; and reporting sizes and file data locations. Writing a file takes two steps:
 * the bytes first go through UploadFileData or UploadFileDataWithCategory, which hand back a
 * FileDataID by ref, and then one of the WithAlreadyUploadedFileData calls registers the file
 * under that ID. Reading in pieces starts with GetFirstFileChunk and continues with GetFileChunk,
 * passing the modification date that the first call returned. All operations except Ping declare
 * TException.
 */
namespace RenviLix.WebServices.Interfaces
{
    using IpPbx.Cloud.Configuration.Controller;
    using IpPbx.Configuration.Controller.Adapter;
    using IpPbx.Configuration.Controller.FileAdapter;
    using IpPbx.Configuration.Controller.Model;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
    using IpPbxCDSSharedServiceLib.Services.WCFUtils;
    using RenviLix.ChangeManagement.Detection;
    using RenviLix.ChangeManagement;
    using RenviLix.Security;
    using RenviLix.Server.FileDataLocations;
    using RenviLix.Server.Monitoring;
    using RenviLix.Server.PhonebookManager;
    using RenviLix.Server.S3ObjectSorage;
    using RenviLix.Server.SyncManager;
    using RenviLix.Server.SystemPhones;
    using RenviLix.Server;
    using RenviLix.Transport.Files;
    using RenviLix.WebServices.WCFUtils;
    using SWConfigDataLib.File;
    using SWConfigDataSharedLib.Common;
    using SWConfigDataSharedLib.Config;
    using SWConfigDataSharedLib.Exceptions;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Text;
    using System.Threading.Tasks;
    using System;
    using global::SWConfigDataLib.Datamanager.Extensions;
    using global::SWConfigDataLib.Datamanager;

    /// <summary>
    /// Files and file chunks in the configuration store (CFilesFacadeImpl), rebuilt from its implementation.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface IFilesFacade
    {
        /// <summary>
        /// Declares no fault contract, so failures here arrive as untyped faults.
        /// </summary>
        [OperationContract]
        void Ping();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserID();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserName(out string UserName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void CheckVersion();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool HasRole(BuildInRoles role);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetPossibleIpPbxUserNames();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TimeSpan GetServerRequestTimeOut();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFileListEnum GetCompleteFileList();

        /// <summary>
        /// Returns the file list together with iLocalSiteID as an out value in the same reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TFileListEnum GetAvatarFileList(out int iLocalSiteID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        FileDataLocationCategoryInfo GetFileDataLocationConfiguration();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void PutFileDataLocationConfiguration(FileDataLocationCategories categories);

        /// <summary>
        /// Only starts the check and answers with a bool; the outcome is fetched later through
        /// GetFileDataLocationCheckResult.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool StartFileDataLocationCheck();

        /// <summary>
        /// resetResult is sent along with the request that fetches the result.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        FileDataLocationCheckResult GetFileDataLocationCheckResult(bool resetResult);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFileListEnum GetFileList(string Name, int Scope, string[] Categories, int UserID, bool bShowHidden, string Culture);

        /// <summary>
        /// Same as GetFileList with GroupID inserted after UserID; CopyFileEx and
        /// AddFileEx2WithAlreadyUploadedFileData extend their base calls the same way.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TFileListEnum GetFileListEx(string Name, int Scope, string[] Categories, int UserID, int GroupID, bool bShowHidden, string Culture);

        /// <summary>
        /// Takes neither UserID nor GroupID, unlike GetFileList and GetFileListEx.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TFileListEnum GetUserFileList(string Name, int Scope, string[] Categories, bool bShowHidden, string Culture);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFileListEnum.TFileListEntry GetFileListByFileID(Guid FileID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void RenameFile(System.Guid FileID, string Name, int Scope, string Category, bool bHidden, bool bPrivate, string Description, bool bSystem, bool bReadOnly, string Culture);

        /// <summary>
        /// FileDataID must name data already sent through UploadFileData or
        /// UploadFileDataWithCategory, so the upload comes first. OriginalFileSize is an int, so no
        /// size above 2,147,483,647 bytes can be given here. The new FileID and ModificationDate
        /// come back as out values.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void AddFileExWithAlreadyUploadedFileData(string Name, int Scope, string Category, int UserID, bool bHidden, bool bPrivate, string Description, bool bSystem, bool bReadOnly, bool bCompressed, string Culture, int OriginalFileSize, bool Overwrite, Guid FileDataID, out Guid FileID, out DateTime ModificationDate);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void AddFileEx2WithAlreadyUploadedFileData(string Name, int Scope, string Category, int UserID, int GroupID, bool bHidden, bool bPrivate, string Description, bool bSystem, bool bReadOnly, bool bCompressed, string Culture, int OriginalFileSize, bool Overwrite, Guid FileDataID, out Guid FileID, out DateTime ModificationDate);

        /// <summary>
        /// The copy is described entirely by Dest parameters, and its new FileID and
        /// ModificationDate come back as out values.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void CopyFile(System.Guid SourceFileID, string DestName, int DestScope, string DestCategory, int DestUserID, bool bDestHidden, bool bDestPrivate, string DestDescription, bool bDestSystem, bool bDestReadOnly, string DestCulture, bool Overwrite, out System.Guid FileID, out DateTime ModificationDate);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void CopyFileEx(System.Guid SourceFileID, string DestName, int DestScope, string DestCategory, int DestUserID, int DestGroupID, bool bDestHidden, bool bDestPrivate, string DestDescription, bool bDestSystem, bool bDestReadOnly, string DestCulture, bool Overwrite, out System.Guid FileID, out DateTime ModificationDate);

        /// <summary>
        /// Takes no UserID but returns one as an out value, alongside FileID and ModificationDate.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void AddUserFileExWithAlreadyUploadedFileData(string Name, int Scope, string Category, bool bHidden, bool bPrivate, string Description, bool bSystem, bool bCompressed, Guid FileDataID, string Culture, int OriginalFileSize, bool Overwrite, out Guid FileID, out DateTime ModificationDate, out int UserID);

        /// <summary>
        /// Takes the same FileDataID that the upload calls hand out.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void CancelUploadJob(Guid FileDataID);

        /// <summary>
        /// FileDataID is passed by ref so the server can send an ID back to the caller. Offset
        /// gives the position of data within the upload, and as an int it cannot exceed
        /// 2,147,483,647. UploadCompleted marks the last piece; for example, three 4,096-byte
        /// pieces go at offsets 0, 4096 and 8192, with UploadCompleted true only on the third.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void UploadFileData(ref Guid FileDataID, int Offset, byte[] data, bool UploadCompleted);

        /// <summary>
        /// Same as UploadFileData with a Category sent before the offset.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void UploadFileDataWithCategory(ref Guid FileDataID, string Category, int Offset, byte[] data, bool UploadCompleted);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteFile(Guid FileID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteAllSystemFiles();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteAllSystemFilesForUser(int UserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteAllSystemFilesForGroup(int GroupID);

        /// <summary>
        /// File size totals are long, unlike the int offsets and sizes of single files, so they can
        /// exceed 2,147,483,647.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        long GetTotalFileSize();

        [OperationContract]
        [FaultContract(typeof(TException))]
        long GetTotalFileSizeEx(out long TotalOriginalFileSize);

        [OperationContract]
        [FaultContract(typeof(TException))]
        long GetCategoryFileSize(string[] Categories, out long TotalOriginalFileSize);

        /// <summary>
        /// Besides the long result, four values come back as out parameters in one reply: the
        /// original size total, a category count, available space and a drive type number.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        long GetCategoryFileSizeEx(string[] Categories, out long TotalOriginalFileSize, out int numCategoriesInFS, out long lAvailableSpaceInBytes, out int iDriveType);

        /// <summary>
        /// Returns the IDs of the deleted files as a Guid array.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        Guid[] DeleteFileOfUser(int UserID);

        /// <summary>
        /// Sends the whole file content as one byte array in one message, unlike the piecewise
        /// upload calls.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetFile(System.Guid FileID, byte[] FileData, out DateTime ModificationDate);

        /// <summary>
        /// Also states whether the bytes are compressed and their original int size.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetFileEx(System.Guid FileID, bool bCompressed, byte[] FileData, int OriginalFileSize, out DateTime ModificationDate);

        [OperationContract]
        [FaultContract(typeof(TException))]
        System.Byte[] GetFile(Guid FileID, out System.DateTime modificationDate);

        /// <summary>
        /// Adds the compression flag and original size to what GetFile returns.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        System.Byte[] GetFileEx(Guid FileID, out System.DateTime modificationDate, out bool bCompressed, out int iOriginalFileSize);

        /// <summary>
        /// Returns the first piece together with modificationDate, the compression flag and the
        /// original size; the caller keeps modificationDate to pass to GetFileChunk.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        System.Byte[] GetFirstFileChunk(System.Guid FileID, int Offset, int ChunkSize, out System.DateTime modificationDate, out bool bCompressed, out int iOriginalFileSize);

        /// <summary>
        /// Takes modificationDate as an input, the value GetFirstFileChunk hands out, so that call
        /// must come first. Offset and ChunkSize are ints, just as in the upload calls.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        System.Byte[] GetFileChunk(System.Guid FileID, int Offset, int ChunkSize, System.DateTime modificationDate);

        /// <summary>
        /// Besides the list, the names collected in IncludesNotFound come back as an out array.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TFileListEnum GetScriptFileList(string Name, int UserID, int GroupID, bool bShowHidden, string Culture, out string[] IncludesNotFound);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void ParseAllIncludeStatements();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void ParseIncludeStatements(Guid FileID);
    }
}
