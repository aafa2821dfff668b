/*
 * Places file data in an S3 bucket and decides which file categories go there. Every public entry
 * point first calls EnsureConfig, which works out the bucket name, builds one shared
 * S3FileAdapter, checks the bucket, and loads the category list, all held in static fields. The
 * setup is built lazily and is rebuilt while the status is Error or after ResetConfig. Upload jobs
 * created here collect small chunks in a buffer before handing them to the adapter, and read, copy
 * and delete calls block on the adapter's tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.FileAdapter;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Security;
using RenviLix.Server.PowerCloud;
using S3FileAdapter = IpPbx.Configuration.Controller.FileAdapter.S3FileAdapter;

namespace RenviLix.Server.S3ObjectSorage
{
    public class S3FileDataManager
    {
        private static STraceInfo _classTrace = new STraceInfo(TraceModules.S3FileDataManager, typeof(S3FileDataManager));
        private static List<string> _categoryList;
        private static S3FileAdapter _s3FileAdapter;

        /// <summary>
        /// Baseline category set, which is only ever copied and never changed. GetDefaultCategories
        /// removes from a copy of it the categories that are already configured elsewhere.
        /// </summary>
        private static readonly List<PreDefinedFileCategory> _defaultFileCategories = new List<PreDefinedFileCategory>
        {
            PreDefinedFileCategory._CONFIGMOHFILES_S3_,
            PreDefinedFileCategory._TFT_XML_S3_,
            PreDefinedFileCategory._SIGNALMELODY_S3_,
            PreDefinedFileCategory._CALLHISTORY_S3_,
            PreDefinedFileCategory._LOGFILES_S3_,
            PreDefinedFileCategory._PHONE_LOCK_LOGO_S3_,
            PreDefinedFileCategory._PHONE_LOGO_S3_,
        };

        /// <summary>
        /// Works on a fresh copy, so repeated calls never shrink the static list. Matching ignores
        /// case, so "_tft_xml_s3_" removes _TFT_XML_S3_. Strings that are not enum names are
        /// skipped, and a duplicate entry only removes once, because each default appears a single
        /// time.
        /// </summary>
        public static List<PreDefinedFileCategory> GetDefaultCategories(ICollection<string> alreadyConfiguredCategories)
        {
            var defaultCategories = _defaultFileCategories.ToList();
            foreach (var category in alreadyConfiguredCategories)
            {
                if (!Enum.TryParse(category, true, out PreDefinedFileCategory enumVal))
                {
                    continue;
                }

                defaultCategories.Remove(enumVal);
            }
            return defaultCategories;
        }

        /// <summary>
        /// Joins the enum names with ";", for example "_CONFIGMOHFILES_S3_;_TFT_XML_S3_". When
        /// every default is already taken it returns an empty string.
        /// </summary>
        public static string GetDefaultCategoriesText(ICollection<string> alreadyConfiguredCategories)
        {
            var defaultCategories = GetDefaultCategories(alreadyConfiguredCategories);
            return string.Join(";", defaultCategories);
        }

        public static S3ConnectionStatus ConnectionStatus { get; private set; }

        /// <summary>
        /// For PowerCloud servers the bucket is the lower-cased licence instance id. Otherwise it
        /// is read from the global config, with a name carrying a fresh Guid as the fallback, so
        /// each call that takes the fallback produces a different name.
        /// </summary>
        public static string GetBucketName(out ServerType serverType)
        {
            var config = new DMGlobalConfig();
            serverType = (ServerType) config.ReadGlobalConfigItem("Server", "Licensing", "ServerType", 0, false);
            if (serverType == ServerType.PowerCloud)
            {
                _classTrace.Trace(nameof(GetBucketName), $"ServerType: {serverType}: {LicenseManager.InstanceId.ToLowerInvariant()}");
                return LicenseManager.InstanceId.ToLowerInvariant();
            }

            var defaultBucketName = string.Format("swyxware-s3-file-support-{0}", Guid.NewGuid());
            var bucketName = (string) config.ReadGlobalConfigItem("CDS", "S3FileDataManager", "Bucket", defaultBucketName, true);
            _classTrace.Trace(nameof(GetBucketName), $"ServerType: {serverType}: {bucketName}");
            return bucketName;
        }

        /// <summary>
        /// Returns early only when categories are loaded and the last status is not Error, so an
        /// Error status makes every later call retry the whole setup. If LoadConfig throws,
        /// _categoryList stays null and setup also reruns on the next call.
        /// </summary>
        private static void EnsureConfig()
        {
            if (_categoryList != null && ConnectionStatus != S3ConnectionStatus.Error)
            {
                return;
            }
            var platformDataAdatper = new PlatformDataAdatper();
            if (!platformDataAdatper.GlobalConfigEntryExists())
            {
                // Without a global config entry, no adapter is built. Callers that check
                // _s3FileAdapter for null then fall back to their "not available" return values.
                ConnectionStatus = S3ConnectionStatus.Error;
                return;
            }

            var bucketName = GetBucketName(out ServerType serverType);
            _s3FileAdapter = new S3FileAdapter(EncryptionCertificateProvider.GetDefault(),
                serverType == ServerType.PowerCloud, bucketName);

            ConnectionStatus = _s3FileAdapter.EnsureBucket();
            if (ConnectionStatus == S3ConnectionStatus.Connected)
            {
                LoadConfig();
            }
            else
            {
                // An empty list rather than null stops EnsureConfig from rebuilding on each call
                // while the status is, for example, NotConfigured. It also makes
                // IsResponsibleForCategory answer false.
                _categoryList = new List<string>();
            }
        }

        /// <summary>
        /// Sets the state that makes the next EnsureConfig build a new adapter and reload the
        /// categories.
        /// </summary>
        public static void ResetConfig()
        {
            _categoryList = null;
            _s3FileAdapter = null;
            ConnectionStatus = S3ConnectionStatus.NotConfigured;
        }

        private static void LoadConfig()
        {
            try
            {
                var config = new DMGlobalConfig();
                _classTrace.TraceInfo(nameof(S3FileDataManager), nameof(LoadConfig));
                const string delimiter = ";";
                // Categories set for FileDataManager are excluded from the S3 defaults. For
                // example, if FileDataManager lists "_LOGFILES_S3_", that category is left out of
                // the S3 default text.
                var defaultCategories = GetDefaultCategoriesText(((string)config.ReadGlobalConfigItem("CDS", "FileDataManager", "Categories",
                    "", false)).Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries));
                var categories = (string)config.ReadGlobalConfigItem("CDS", "S3FileDataManager", "Categories",
                    defaultCategories, true);
                var allCategories = new List<string>(categories.Split(new[] {delimiter}, StringSplitOptions.RemoveEmptyEntries));
                
                // Lower-casing here pairs with the lower-casing and trimming in
                // IsResponsibleForCategory to make lookups ignore case. Stored entries themselves
                // are not trimmed.
                _categoryList = allCategories.Select(x => x.ToLowerInvariant()).ToList();
                if (_classTrace.TraceSwitch.TraceVerbose)
                {
                    var builder = new StringBuilder(200);
                    _classTrace.TraceVerbose(nameof(S3FileDataManager), "Categories");
                    foreach (var category in _categoryList)
                    {
                        builder.AppendLine(category);
                    }
                    
                    STrace.WriteBlock(_classTrace, System.Diagnostics.TraceLevel.Verbose, builder.ToString());
                }
            }
            catch (Exception ex)
            {
                _classTrace.TraceInfo(nameof(S3FileDataManager), "Config Failed with: " + ex.Message);
                _classTrace.TraceException(ex, true);
            }
        }

        public static bool IsConnected()
        {
            EnsureConfig();
            return ConnectionStatus == S3ConnectionStatus.Connected;
        }

        public static bool IsConfigured()
        {
            EnsureConfig();
            return ConnectionStatus != S3ConnectionStatus.NotConfigured;
        }
        /// <summary>
        /// Does not call EnsureConfig, so it answers false until another call has loaded the
        /// categories. It also asks the adapter for a live connection status on top of the cached
        /// one.
        /// </summary>
        public static bool IsResponsibleForCategory(string category)
        {
            return _categoryList != null
                && _categoryList.Contains(category.ToLowerInvariant().Trim())
                && _s3FileAdapter.GetS3ConnectionStatus(false) == S3ConnectionStatus.Connected;
        }

        /// <summary>
        /// Throws instead of returning null, so callers always get a usable job or an exception.
        /// </summary>
        internal static FileUploadManager.UploadJob CreateUploadJob(Guid fileDataId)
        {
            EnsureConfig();
            if (_s3FileAdapter != null)
            {
                return new S3FileUploadJob(_s3FileAdapter, fileDataId);
            }

            throw new SSystemException("Cannot create s3 upload job because of missing connection.");
        }

        internal static byte[] GetChunk(Guid fileDataId, int offset, int size)
        {
            EnsureConfig();
            if (_s3FileAdapter == null)
            {
                return null;
            }
            try
            {
                _classTrace.Trace(nameof(GetChunk), $"offset: {offset}, size: {size}");
                // The range end is inclusive: offset 0 with size 1024 asks for bytes 0 to 1023.
                // Errors from the blocking .Result are logged as one string and rethrown
                // flattened.
                return _s3FileAdapter.GetFileData(fileDataId,
                    new S3FileAdapter.Range {Start = offset, End = offset + size - 1}).Result;
            }
            catch (AggregateException ex)
            {
                string msg = GetAggregateExceptionMessages(ex);
                _classTrace.TraceError(nameof(GetChunk), msg);
                throw ex.Flatten();
            }
        }

        internal static Guid CopyFile(Guid fileDataId)
        {
            EnsureConfig();
            if (_s3FileAdapter == null)
            {
                return Guid.Empty;
            }
            try
            {
                // The copy gets a new id. Guid.Empty tells the caller that there was no adapter or
                // the copy failed.
                var targetFileDataId = Guid.NewGuid();
                var success = _s3FileAdapter.CopyFile(fileDataId, targetFileDataId).Result;
                return success ? targetFileDataId : Guid.Empty;
            }
            catch (AggregateException ex)
            {
                throw ex.Flatten();
            }
        }

        internal static bool Delete(Guid fileDataId)
        {
            EnsureConfig();
            if (_s3FileAdapter == null)
            {
                return false;
            }
            try
            {
                return _s3FileAdapter.DeleteFile(fileDataId).Result;
            }
            catch (AggregateException ex)
            {
                throw ex.Flatten();
            }
        }

        public static List<Guid> GetAllFileDataIds()
        {
            EnsureConfig();
            if (_s3FileAdapter == null)
            {
                return new List<Guid>();
            }

            try
            {
                return _s3FileAdapter.GetAllFileDataIds();
            }
            catch
            {
                //Now we know we are not properly connected anymore
                ConnectionStatus = S3ConnectionStatus.Error;
                // Any listing failure marks the status as Error, so the next EnsureConfig rebuilds
                // the adapter and checks the bucket again.
                throw;
            }
        }

        public static long GetFileSize(Guid fileId)
        {
            EnsureConfig();
            if (_s3FileAdapter == null)
            {
                return 0;
            }
            try
            {
                return _s3FileAdapter.GetFileSize(fileId).Result;
            }
            catch (AggregateException ex)
            {
                string msg = GetAggregateExceptionMessages(ex);
                _classTrace.TraceError(nameof(GetChunk), msg);
                // Rethrows the original AggregateException without flattening it, unlike the other
                // methods here.
                throw;
            }
        }

        /// <summary>
        /// Collects the message of each flattened inner exception and then walks each one's
        /// InnerException chain. Every message is followed by a space, so the result ends with a
        /// trailing space.
        /// </summary>
        private static string GetAggregateExceptionMessages(AggregateException ex)
        {
            var flattend = ex.Flatten();
            var sb = new StringBuilder();
            foreach (var e in flattend.InnerExceptions)
            {
                sb.Append(e.Message);
                sb.Append(" ");
                var inner = e.InnerException;
                while (inner != null)
                {
                    sb.Append(inner.Message);
                    sb.Append(" ");
                    inner = inner.InnerException;
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// One upload per file id. The constructor opens the upload, AddChunk sends numbered parts, and
    /// DeleteFileData cancels the upload.
    /// </summary>
    internal class S3FileUploadJob : FileUploadManager.UploadJob
    {
        /// <summary>
        /// This is 5 MiB (5 × 1024 × 1024 bytes). Smaller pieces are buffered until their total
        /// passes it or the upload completes.
        /// </summary>
        private const int MinChunkSize = 5242880;

        private S3FileAdapter _s3FileAdapter;

        /// <summary>
        /// Incremented before each send, so part numbers start at 1.
        /// </summary>
        private int _chunkNr = 0;
        private MemoryStream _buffer;

        public S3FileUploadJob(S3FileAdapter s3FileAdapter, Guid jobId)
            :base(jobId)
        {
            try
            {
                _s3FileAdapter = s3FileAdapter;
                // Blocks until the upload is opened. A failure surfaces as a flattened
                // AggregateException, and no job object is returned.
                _s3FileAdapter.StartUpload(jobId).Wait();
                _buffer = new MemoryStream();
            }
            catch (AggregateException ex)
            {
                throw ex.Flatten();
            }
        }

        public override void AddChunk(int Offset, byte[] data, bool completed)
        {
            try
            {
                //the chunks must have the accumulated min size
                if (_buffer.Length > 0 || data.Length < MinChunkSize)
                {
                    _buffer.Write(data, 0, data.Length);
                    if (_buffer.Length > MinChunkSize || completed)
                    {//accumulated min size reached
                        _s3FileAdapter.UploadChunk(m_JobID, ++_chunkNr, _buffer.ToArray(), completed).Wait();
                        _buffer.Dispose();
                        // A fresh stream is needed after each sent part, because the old one has
                        // been disposed.
                        _buffer = new MemoryStream();
                        // OR-ing with the old value keeps the finished flag set once completion
                        // has been seen.
                        m_Finished = completed || m_Finished;
                    }
                    return;
                }

                //MinChunkSize reached
                _s3FileAdapter.UploadChunk(m_JobID, ++_chunkNr, data, completed).Wait();
                m_Finished = completed || m_Finished;
            }
            catch (AggregateException ex)
            {
                throw ex.Flatten();
            }
        }

        public override void DeleteFileData()
        {
            try
            {
                _s3FileAdapter.CancelUpload(m_JobID).Wait();
            }
            catch (AggregateException ex)
            {
                throw ex.Flatten();
            }
        }

        public override FileDataLocation FileDataLocation => FileDataLocation.S3;

        public override int FileSize
        {
            get
            {
                try
                {
                    // The size read from the adapter is narrowed to int to fit the base class's
                    // property type.
                    return (int)_s3FileAdapter.GetFileSize(m_JobID).Result;
                }
                catch (AggregateException ex)
                {
                    throw ex.Flatten();
                }
            }
        }

        public override bool CopyFile(Guid sourceFileDataId)
        {
            try
            {
                // Copies the source data to this job's id rather than to a new one.
                var sucess = _s3FileAdapter.CopyFile(sourceFileDataId, m_JobID).Result;
                return sucess;
            }
            catch (AggregateException ex)
            {
                throw ex.Flatten();
            }
        }
    }
}
