/*
 * Decides by category where file data lives (database, file system or S3 object storage) and hands
 * out a matching adapter for each location. A single lazily created instance builds its category
 * mapping once, in the constructor. It reads the stored location configuration and assigns every
 * predefined category not claimed elsewhere to the database. It empties the S3 categories when the
 * bucket cannot be ensured, then writes the resulting list back. Later lookups read this cached
 * mapping, while the static SetCategory and GetConfiguredFileDataLocation read and write the
 * global config items directly, so their changes reach the mapping only after Reset and a new Get.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.FileAdapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;

using SWConfigDataLib.Datamanager;
using SWConfigDataLib.File;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.S3ObjectSorage;
// ReSharper disable InconsistentNaming

using FileDataAdapter = IpPbx.Configuration.Controller.Adapter.FileDataAdapter;
using S3FileAdapter = IpPbx.Configuration.Controller.FileAdapter.S3FileAdapter;

namespace RenviLix.Server.FileDataLocations
{
    public class FileDataLocationFactory : IFileDataLocationFactory
    {
        private readonly DbFileDataAdapter _dbFileDataAdapter;
        private readonly S3FileAdapter _s3FileAdapter;
        /// <summary>
        /// Category names per location, filled only in the constructor; later code indexes the
        /// S3File, FileSystem and DatabaseFile entries directly, so the loaded configuration must
        /// supply the first two.
        /// </summary>
        private readonly Dictionary<FileDataLocation, HashSet<string>> _categoryMapping;
        private static FileDataLocationFactory _factory;
        private FileDataLocationConfiguration _configuration;

        private static readonly STraceInfo _classTrace = new STraceInfo(TraceModules.IpPbx_UserDataSrv,
            typeof(FileDataLocationFactory));

        /// <summary>
        /// Categories for which IsFreeConfigurationOfCategorySupported returns false: the call-rule
        /// group that SetCategory moves together with CallRules, plus CloudPbxXmlStorage.
        /// </summary>
        private static List<PreDefinedFileCategory> NotFreeConfigurableCategories =
            new List<PreDefinedFileCategory>()
            {
                PreDefinedFileCategory.OperationHoursAction, PreDefinedFileCategory.CallRules,
                PreDefinedFileCategory.ScheduledCallRule, PreDefinedFileCategory.UriPatternsCallRules,
                PreDefinedFileCategory.CallCenterCallHistory, PreDefinedFileCategory.CloudPbxXmlStorage
            };
        
        /// <summary>
        /// Starts empty, so the second check in IsFreeConfigurationOfCategorySupported rejects
        /// nothing unless entries are added.
        /// </summary>
        private static List<PreDefinedFileCategory> NotSupportedCategories =
            new List<PreDefinedFileCategory>();

        /// <summary>
        /// Batch value for GetSomeFilesWithWrongLocation, taken from the cloud or on-premises move
        /// ratio depending on the licensed server type.
        /// </summary>
        private int NumberOffFileMovements
        {
            get
            {
                if (LicenseManager.ServerType == ServerType.Cloud)
                    return _configuration.LocationMoveRatioPowerCloud.MaxMovements;
                return _configuration.LocationMoveRatioOnPremises.MaxMovements;
            }
        }

        /// <summary>
        /// Returns the cached instance, running the full constructor (config reads, bucket check,
        /// category write-back) only when none exists yet or after Reset.
        /// </summary>
        public static FileDataLocationFactory Get()
        {
            if (_factory != null)
                return _factory;
            _factory = new FileDataLocationFactory();
            return _factory;
        }

        /// <summary>
        /// Drops the cached instance so the next Get rebuilds the mapping from the current
        /// configuration.
        /// </summary>
        public static void Reset()
        {
            _factory = null;
        }

        private FileDataLocationFactory()
        {
            // Ready starts true and is cleared only by the S3 check or the file-system connection
            // check below.
            Ready = true;
            var resultString = S3FileDataManager.GetBucketName(out var serverType);

            // The instance is discarded at once, so only its construction runs here.
            _ = new DMGlobalConfig();
            FileDataAdapter fileDataAdapter = new FileDataAdapter();

            _s3FileAdapter = new S3FileAdapter(Security.EncryptionCertificateProvider.GetDefault(), serverType == ServerType.Cloud, resultString);
            _dbFileDataAdapter = new DbFileDataAdapter();
            _configuration = fileDataAdapter.GetFileDataLocationConfiguration(S3FileDataManager.GetDefaultCategoriesText(new List<string>()),
                out _categoryMapping);
            // Must follow the load that fills _categoryMapping, because GetDatabaseCategories
            // subtracts every category already mapped to a location.
            _categoryMapping[FileDataLocation.DatabaseFile] = GetDatabaseCategories();
            // When the bucket is unusable, Ready stays true only if S3 had no categories or holds
            // no files. Example: two S3 categories and 0 files keeps Ready; two categories and 5
            // files clears it. Either way S3 gets an empty set, so its categories resolve to
            // DatabaseFile by default in GetFileDataLocationByCategory.
            if (this._s3FileAdapter.EnsureBucket() != S3ConnectionStatus.Success)
            {
                var numberOfFiles = new PlatformDataAdatper().GetNumberOfFiles(FileDataLocation.S3File);
                _classTrace.Trace("FileDataLocationFactory",
                    $"No S3 Storage available. {numberOfFiles} files with FileDataLocation {FileDataLocation.S3File}");
                Ready = _categoryMapping[FileDataLocation.S3File].Count == 0 || numberOfFiles == 0;
                _categoryMapping[FileDataLocation.S3File] = new HashSet<string>();
            }

            // Flattens the three sets into one list tagged by location and persists it through
            // UpdateFileCategories, so the stored categories match the mapping, including the S3
            // fallback.
            var fileCategories
                = _categoryMapping[FileDataLocation.S3File]
                    .Select(category => new FileCategory() {Category = category, FileDataLocation = FileDataLocation.S3File})
                    .ToList();
            fileCategories.AddRange(_categoryMapping[FileDataLocation.FileSystem]
                .Select(category => new FileCategory() { Category = category, FileDataLocation = FileDataLocation.FileSystem }));
            fileCategories.AddRange(_categoryMapping[FileDataLocation.DatabaseFile]
                .Select(category => new FileCategory() { Category = category, FileDataLocation = FileDataLocation.DatabaseFile }));
            new FileDataAdapter().UpdateFileCategories(fileCategories);
            // Ready also turns false when the file-system manager reports no connection after its
            // configuration loads.
            FileDataManager.LoadFileDataManagerConfig();
            if (!FileDataManager.IsConnected())
                Ready = false;
        }

        public bool Ready { get; }

        /// <summary>
        /// Builds the same flat list as the constructor from the cached mapping and pairs it with
        /// the loaded move ratios, so it shows the effective mapping rather than the raw stored
        /// one.
        /// </summary>
        public FileDataLocationConfiguration GetWorkingConfiguration()
        {
            var fileCategories
                = _categoryMapping[FileDataLocation.S3File]
                    .Select(category => new FileCategory() {Category = category, FileDataLocation = FileDataLocation.S3File})
                    .ToList();
            fileCategories.AddRange(_categoryMapping[FileDataLocation.FileSystem]
                .Select(category => new FileCategory() { Category = category, FileDataLocation = FileDataLocation.FileSystem }));
            fileCategories.AddRange(_categoryMapping[FileDataLocation.DatabaseFile]
                .Select(category => new FileCategory() { Category = category, FileDataLocation = FileDataLocation.DatabaseFile }));
            return new FileDataLocationConfiguration()
            {
                Categories = fileCategories,
                LocationMoveRatioOnPremises = _configuration.LocationMoveRatioOnPremises,
                LocationMoveRatioPowerCloud = _configuration.LocationMoveRatioPowerCloud

            };
        }

        /// <summary>
        /// Throws UserDbException with FILE_NOT_FOUND when no information exists for the id;
        /// otherwise the adapter is chosen by the stored location.
        /// </summary>
        public IFileDataLocationAdapter GetFileDataLocationAdapter(Guid fileId, out FileDataInfo fileInfo)
        {
            var da = new DbFileDataAdapter();
            fileInfo = da.GetFileDataInformation(fileId);
            if (fileInfo == null)
                throw new UserDbException(UserDbException.Err.FILE_NOT_FOUND, "File not found");
            return GetFileDataLocationAdapter(fileInfo.FileDataLocation, fileInfo.FileDataId, fileInfo.LastModification);
        }

        /// <summary>
        /// Database adapters share the factory's DbFileDataAdapter and S3 adapters share its
        /// S3FileAdapter, while file-system adapters get only the id; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public IFileDataLocationAdapter GetFileDataLocationAdapter(FileDataLocation location, Guid fileDataId, DateTime lastModification)
        {
            switch (location)
            {
                case FileDataLocation.DatabaseFile:
                    return new DatabaseDataLocationAdapter(fileDataId, _dbFileDataAdapter, lastModification);
                case FileDataLocation.FileSystem:
                    return new FileSystemDataLocationAdapter(fileDataId);
                case FileDataLocation.S3File:
                    return new S3DataLocationAdapter(fileDataId, _s3FileAdapter);
                default:
                    throw new ArgumentOutOfRangeException(nameof(location), location, null);
            }
        }

        /// <summary>
        /// The category is lower-cased before lookup, and file system is checked before S3, so a
        /// name in both sets resolves to file system. With checkAvailability, a disconnected
        /// manager falls back to the database; for example, a file-system category while
        /// FileDataManager is not connected yields DatabaseFile. Unmapped names also give
        /// DatabaseFile.
        /// </summary>
        public FileDataLocation GetFileDataLocationByCategory(string category, bool checkAvailability)
        {
            if (_categoryMapping[FileDataLocation.FileSystem].Contains(category.ToLowerInvariant()))
            {
                if (checkAvailability && !FileDataManager.IsConnected())
                    return FileDataLocation.DatabaseFile;
                return FileDataLocation.FileSystem;
            }
            if (_categoryMapping[FileDataLocation.S3File].Contains(category.ToLowerInvariant()))
            {
                if (checkAvailability && !S3FileDataManager.IsConnected())
                    return FileDataLocation.DatabaseFile;
                return FileDataLocation.S3File;
            }
            return FileDataLocation.DatabaseFile;
        }

        /// <summary>
        /// Starts from all predefined category names in lower case and removes each name found in
        /// any location's set, including an existing DatabaseFile set, leaving only unclaimed
        /// categories.
        /// </summary>
        private HashSet<string> GetDatabaseCategories()
        {

            var categoryNames
                = Enum.GetValues(typeof(PreDefinedFileCategory))
                    .Cast<PreDefinedFileCategory>()
                    .Select(x => x.ToString().ToLowerInvariant());

            var databaseCategories = categoryNames.ToHashSet();

            foreach (var categories in _categoryMapping.Values)
            {
                foreach (var category in categories)
                {
                    databaseCategories.Remove(category);
                }
            }
            return databaseCategories;
        }

        /// <summary>
        /// Returns a copy of the set, or an empty list when the location has no entry.
        /// </summary>
        public List<string> GetCategories(FileDataLocation dataLocation)
        {
            if (!_categoryMapping.TryGetValue(dataLocation, out var categories))
                return new List<string>();
            return categories.ToList();

        }

        public static bool IsFreeConfigurationOfCategorySupported(PreDefinedFileCategory category)
        {
            if (NotFreeConfigurableCategories.Contains(category))
                return false;
            if (NotSupportedCategories.Contains(category))
                return false;
            return true;
        }
        
        /// <summary>
        /// Moves a category by rewriting the semicolon-separated Categories items under CDS: it
        /// adds the name to the target manager's list and removes it from the current one. The
        /// database has no list, so moving to or from it touches one side only. It returns false
        /// without writing when the category is already at the target. Example: moving VoiceMessage
        /// from S3 to file system appends voicemessage to FileDataManager and removes it from
        /// S3FileDataManager.
        /// </summary>
        public static bool SetCategory(FileDataLocation fileDataLocation, PreDefinedFileCategory category)
        {
            FileDataLocation actualLocation = (FileDataLocation)GetConfiguredFileDataLocation(category.ToString().ToLowerInvariant());
            if (actualLocation == fileDataLocation)
                return false;
            string configMove = fileDataLocation == FileDataLocation.S3File ? "S3FileDataManager"
                : fileDataLocation == FileDataLocation.FileSystem ? "FileDataManager"
                : "";
            string configRemove = actualLocation == FileDataLocation.S3File ? "S3FileDataManager"
                : actualLocation == FileDataLocation.FileSystem ? "FileDataManager"
                : "";
            var dmGlobalConfig = new DMGlobalConfig();
            if (!string.IsNullOrEmpty(configMove))
            {
                var oldValues = (((string)dmGlobalConfig.ReadGlobalConfigItem("CDS", configMove,
                        "Categories", "")))
                    .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .ToList()
                    .Select(x => x.ToLowerInvariant())
                    .ToList();
                oldValues.Add(category.ToString().ToLowerInvariant());
                // CallRules carries its four dependent call-rule categories with it, so the group
                // always shares one location.
                if (category == PreDefinedFileCategory.CallRules)
                {
                    oldValues.Add(PreDefinedFileCategory.UriPatternsCallRules.ToString().ToLowerInvariant());
                    oldValues.Add(PreDefinedFileCategory.ScheduledCallRule.ToString().ToLowerInvariant());
                    oldValues.Add(PreDefinedFileCategory.OperationHoursAction.ToString().ToLowerInvariant());
                    oldValues.Add(PreDefinedFileCategory.CallCenterCallHistory.ToString().ToLowerInvariant());
                }

                dmGlobalConfig.WriteGlobalConfigItem("CDS", configMove, "Categories",
                    string.Join(";", oldValues));
            }

            if (!string.IsNullOrEmpty(configRemove))
            {
                var oldValues = (((string)dmGlobalConfig.ReadGlobalConfigItem("CDS", configRemove,
                        "Categories", "")))
                    .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .ToList()
                    .Select(x => x.ToLowerInvariant())
                    .ToList();
                oldValues.Remove(category.ToString().ToLowerInvariant());
                // Mirrors the add step so the dependent categories leave the old list together
                // with CallRules.
                if (category == PreDefinedFileCategory.CallRules)
                {
                    oldValues.Remove(PreDefinedFileCategory.UriPatternsCallRules.ToString().ToLowerInvariant());
                    oldValues.Remove(PreDefinedFileCategory.ScheduledCallRule.ToString().ToLowerInvariant());
                    oldValues.Remove(PreDefinedFileCategory.OperationHoursAction.ToString().ToLowerInvariant());
                    oldValues.Remove(PreDefinedFileCategory.CallCenterCallHistory.ToString().ToLowerInvariant());
                }

                dmGlobalConfig.WriteGlobalConfigItem("CDS", configRemove, "Categories",
                    string.Join(";", oldValues));
            }

            return true;
        }

        /// <summary>
        /// Reads the stored lists directly instead of the cached mapping. The FileDataManager list
        /// maps to FileSystem and is checked before S3, whose read passes
        /// TrunkRecording;VoiceMessage as its default value. Any other category is DatabaseFile.
        /// </summary>
        public static FileDataLocationInfo GetConfiguredFileDataLocation(string category)
        {
            var dmGlobalConfig = new DMGlobalConfig();

            var dbCategories = ((string)dmGlobalConfig.ReadGlobalConfigItem("CDS", "FileDataManager", "Categories", ""))
                .ToLowerInvariant()
                .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .ToHashSet();
            var s3Categories = ((string)dmGlobalConfig.ReadGlobalConfigItem("CDS", "S3FileDataManager", "Categories",
                    "TrunkRecording;VoiceMessage", true))
                .ToLowerInvariant()
                .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .ToHashSet();

            if (dbCategories.Contains(category.ToLowerInvariant()))
                return FileDataLocationInfo.FileSystem;
            if (s3Categories.Contains(category.ToLowerInvariant()))
                return FileDataLocationInfo.S3File;
            return FileDataLocationInfo.DatabaseFile;
        }

        /// <summary>
        /// Asks for files whose location is among the given inactive ones, passing the
        /// server-type-dependent MaxMovements value with each call.
        /// </summary>
        public List<FilesWithWrongLocation> GetSomeFilesWithWrongLocation(
            List<FileDataLocation> inactiveFileDataLocations)
        {
            var fileDataAdapter = new FileDataAdapter();
            return fileDataAdapter.GetFileIdsWithWrongFileDataLocation(inactiveFileDataLocations, NumberOffFileMovements);
        }
    }
}
