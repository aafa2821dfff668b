/*
 * Implements the same read, write and delete contract, but delegates to a FileDataManager
 * identified by a file data Guid instead of a path. Chunked writes track their position in
 * _writeOffset: each WriteFileData call writes at the current offset and advances it by the chunk
 * length, so chunks must arrive in order.
 */
using System;
using SWConfigDataLib.File;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Globalization;

namespace RenviLix.Server.FileDataLocations
{
    public class FileSystemDataLocationAdapter : IFileDataLocationAdapter
    {
        private readonly FileDataManager _fileDataManager;
        private int _writeOffset = 0;

        public FileSystemDataLocationAdapter(Guid fileDataId)
        {
            _fileDataManager = new FileDataManager(fileDataId);
        }

        public byte[] GetFileData(int offset, int length)
        {
            return _fileDataManager.GetChunk(offset, length);
        }

        public byte[] GetFileData()
        {
            return _fileDataManager.GetFileData();
        }

        public bool DeleteFileData()
        {
            // Reports true whatever the manager did; a failure can only surface as an exception.
            _fileDataManager.DeleteFileData();
            return true;
        }

        public void StartWritingFileData()
        {
            _writeOffset = 0;
        }

        public void WriteFileData(byte[] data)
        {
            _fileDataManager.WriteChunk(_writeOffset, data);
            _writeOffset += data.Length;
        }

        public void WriteFullFileData(byte[] data)
        {
            // Writes from position zero without touching _writeOffset, so it leaves a chunked
            // sequence's counter as it was.
            _fileDataManager.WriteChunk(0, data);
        }

        public void EndWritingData()
        {
            _writeOffset = 0;
        }

        public void CancelWritingData()
        {
            _writeOffset = 0;
            _fileDataManager.DeleteFileData();
        }

        public SStringResources MovedToStringResource
        {
            get { return SStringResources.GsFILE_CDS_FILE_BLOBS; }
        }

        public bool CheckFile()
        {
            try
            {
                // Existence is inferred from GetFileSize not throwing; the size it returns is
                // ignored.
                _fileDataManager.GetFileSize();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
