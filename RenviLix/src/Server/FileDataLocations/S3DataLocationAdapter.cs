/*
 * Implements the file data contract against S3 storage by wrapping an S3FileAdapter for one file
 * data Guid. Every asynchronous call is waited on synchronously with Result or Wait. An
 * AggregateException from that call is flattened and rethrown, so callers receive a single-level
 * AggregateException instead of nested ones. Chunked writes run StartWritingFileData, which opens
 * an upload and resets the chunk counter, then WriteFileData per chunk. EndWritingData then
 * finishes the upload, or CancelWritingData abandons it.
 */
using System;
using IpPbx.Configuration.Controller.FileAdapter;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Globalization;
using S3FileAdapter = IpPbx.Configuration.Controller.FileAdapter.S3FileAdapter;

namespace RenviLix.Server.FileDataLocations
{
    public class S3DataLocationAdapter : IFileDataLocationAdapter
    {
        private readonly S3FileAdapter _s3FileAdapter;
        private readonly Guid _fileDataId;

        /// <summary>
        /// Number of the last chunk sent in the current upload; zero after StartWritingFileData.
        /// </summary>
        private int _chunkNr;

        public S3DataLocationAdapter(Guid fileDataId, S3FileAdapter fileAdapter)
        {
            _s3FileAdapter = fileAdapter;
            _fileDataId = fileDataId;
        }


        public byte[] GetFileData(int offset, int length)
        {
            try
            {
                // End is the last byte index, offset + length - 1, so offset 100 and length 50
                // request bytes 100 through 149.
                return _s3FileAdapter.GetFileData(_fileDataId, new S3FileAdapter.Range { Start = offset, End = offset + length - 1 }).Result;
            }
            catch (AggregateException ae)
            {
                throw ae.Flatten();
            }
        }

        public byte[] GetFileData()
        {
            try
            {
                // A null range requests the whole object.
                return _s3FileAdapter.GetFileData(_fileDataId, null).Result;
            }
            catch (AggregateException ae)
            {
                throw ae.Flatten();
            }
        }

        public bool DeleteFileData()
        {
            try
            {
                return _s3FileAdapter.DeleteFile(_fileDataId).Result;
            }
            catch (AggregateException ae)
            {
                throw ae.Flatten();
            }
        }

        public void StartWritingFileData()
        {
            try
            {
                _s3FileAdapter.StartUpload(_fileDataId).Wait();
                // The counter is reset only after StartUpload has completed, so a failed start
                // leaves it unchanged.
                _chunkNr = 0;
            }
            catch (AggregateException ae)
            {
                throw ae.Flatten();
            }
        }

        public void WriteFileData(byte[] data)
        {
            try
            {
                // Pre-increment numbers the first chunk 1, the second 2 and so on. The false
                // argument is passed for every chunk, including the last.
                _s3FileAdapter.UploadChunk(_fileDataId, ++_chunkNr, data, false).Wait();
            }
            catch (AggregateException ae)
            {
                throw ae.Flatten();
            }
        }

        public void WriteFullFileData(byte[] data)
        {
            try
            {
                _s3FileAdapter.UploadFileData(_fileDataId, data).Wait();
            }
            catch (AggregateException ae)
            {
                throw ae.Flatten();
            }
        }

        public void EndWritingData()
        {
            try
            {
                _s3FileAdapter.EndUpload(_fileDataId).Wait();
            }
            catch (AggregateException ae)
            {
                throw ae.Flatten();
            }
        }

        public void CancelWritingData()
        {
            try
            {
                _s3FileAdapter.CancelUpload(_fileDataId).Wait();
            }
            catch (AggregateException ae)
            {
                throw ae.Flatten();
            }
        }

        public SStringResources MovedToStringResource
        {
            get { return SStringResources.GsFILE_CDS_FILE_AWS_S3; }
        }

        public bool CheckFile()
        {
            try
            {
                bool? fileExists = _s3FileAdapter.FileExists(_fileDataId).Result;
                // A null answer from FileExists counts as not existing, and any exception also
                // gives false.
                return fileExists.GetValueOrDefault();
            }
            catch
            {
                return false;
            }
        }
    }
}
