using System;
using System.Collections.Generic;
using System.IO;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server.FileDataLocations
{
    /// <summary>
    /// Cache of file contents read from a storage location (database, file system, S3), keyed by
    /// file data id and valid for one modification time: a changed file misses the cache. The
    /// contents are kept as files in a directory under the temp directory (one file per id), so
    /// large files do not stay in memory. A null content is cached as well (the file was not found
    /// at its location). The directory is emptied when the cache is created.
    /// </summary>
    internal sealed class FileCache
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SYSTEM, typeof(FileCache));
        private static readonly Lazy<FileCache> _instance = new Lazy<FileCache>(() => new FileCache());

        private readonly object _sync = new object();
        private readonly Dictionary<Guid, FileCacheItem> _items = new Dictionary<Guid, FileCacheItem>();
        private readonly string _directory;

        public static FileCache Instance => _instance.Value;

        private FileCache()
        {
            _directory = Path.Combine(Path.GetTempPath(), "IpPbxCDS", "FileCache");
            try
            {
                if (Directory.Exists(_directory))
                {
                    Directory.Delete(_directory, true);
                }
                Directory.CreateDirectory(_directory);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceWarning(".ctor", "Cache directory {0}: {1}", _directory, ex.Message);
            }
        }

        /// <summary>True when the file is cached with this modification time (data may be null).</summary>
        public bool TryGet(Guid fileDataId, DateTime lastModification, out byte[] data)
        {
            data = null;
            lock (_sync)
            {
                if (!_items.TryGetValue(fileDataId, out var item) || item.LastModificationDate != lastModification)
                {
                    return false;
                }
                if (item.FileName == null)
                {
                    return true;
                }
                try
                {
                    data = File.ReadAllBytes(item.FileName);
                    return true;
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceWarning(nameof(TryGet), "{0}: {1}", item.FileName, ex.Message);
                    _items.Remove(fileDataId);
                    return false;
                }
            }
        }

        /// <summary>Stores (or replaces) the content of a file.</summary>
        public void Add(Guid fileDataId, byte[] data, DateTime lastModification)
        {
            lock (_sync)
            {
                string fileName = null;
                if (data != null)
                {
                    fileName = Path.Combine(_directory, fileDataId.ToString("N"));
                    try
                    {
                        File.WriteAllBytes(fileName, data);
                    }
                    catch (Exception ex)
                    {
                        ClassTrace.TraceWarning(nameof(Add), "{0}: {1}", fileName, ex.Message);
                        _items.Remove(fileDataId);
                        return;
                    }
                }
                _items[fileDataId] = new FileCacheItem { FileDataId = fileDataId, FileName = fileName, LastModificationDate = lastModification };
            }
        }
    }
}
