/*
 * Stores and reads one file's bytes in the database through a shared DbFileDataAdapter, with every
 * call keyed by a single file data id. Writing follows a sequence: StartWritingFileData, then
 * WriteFileData calls, then EndWritingData to set the valid flag, or CancelWritingData to delete.
 * The first chunk replaces any old record and later chunks append, with the offset field tracking
 * which case applies.
 */
using System;

using IpPbx.Configuration.Controller.FileAdapter;

using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server.FileDataLocations
{
    public class DatabaseDataLocationAdapter : IFileDataLocationAdapter
    {
        private readonly DbFileDataAdapter da;
        private readonly Guid fileDataId;
        private readonly DateTime lastModificationDate;
        /// <summary>
        /// Bytes written since the sequence began; zero makes the next WriteFileData delete and
        /// recreate the record instead of appending.
        /// </summary>
        private int offset;

        public DatabaseDataLocationAdapter(Guid fileDataId, DbFileDataAdapter da, DateTime lastModificationDate)
        {
            this.da = da;
            this.fileDataId = fileDataId;
            this.lastModificationDate = lastModificationDate;
        }

        public byte[] GetFileData(int offset, int length)
        {
            return da.GetFileChunkByFileDataId(fileDataId, offset, length);
        }

        public byte[] GetFileData()
        {
            return da.GetFileData(fileDataId);
        }

        public bool DeleteFileData()
        {
            // True when the delete call reports a count above zero, so deleting a missing record
            // gives false.
            return da.DeleteFileData(fileDataId) > 0;
        }

        public void StartWritingFileData()
        {
            offset = 0;
        }

        public void WriteFileData(byte[] data)
        {
            // Example: chunks of 100 then 50 bytes; the first call sees offset 0, deletes and
            // creates, and leaves offset 100, so the second appends and leaves 150.
            if (offset == 0)
            {
                var deletions = da.DeleteFileData(fileDataId);
                ClassTrace.Trace("WriteFileData", $"Old file deleted: {deletions}");
                da.CreateFileData(fileDataId, data, false);
            }
            else
            {
                da.AppendFileData(fileDataId, data);
            }

            offset += data.Length;
        }

        /// <summary>
        /// One-shot write outside the start/end sequence; it leaves offset untouched and passes
        /// true instead of false as the last CreateFileData argument.
        /// </summary>
        public void WriteFullFileData(byte[] data)
        {
            var deletions = da.DeleteFileData(fileDataId);
            ClassTrace.Trace("WriteFullFileData", $"Old file deleted: {deletions}");
            da.CreateFileData(fileDataId, data, true);
        }

        public void EndWritingData()
        {
            da.SetFileDataValidFlag(fileDataId, true);
            offset = 0;
        }

        public void CancelWritingData()
        {
            offset = 0;

            da.DeleteFileData(fileDataId);
        }

        public SStringResources MovedToStringResource => SStringResources.RecordingMovedToSystemFile;

        public bool CheckFile()
        {
            // Existence check that is true whenever the file data information lookup returns a
            // record.
            return da.GetFileDataInformation(fileDataId) != null;
        }

        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.IpPbx_UserDataSrv,
            typeof(DatabaseDataLocationAdapter));
    }
}
