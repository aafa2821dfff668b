/*
 * Stores and reads one file's bytes directly on the local file system, at a path fixed at
 * construction. Reads return either the whole file or a range clipped to the file's end. Chunked
 * writes follow StartWritingFileData, then any number of WriteFileData calls, then EndWritingData
 * or CancelWritingData. The running _writeOffset is the only state shared between these calls, so
 * one instance should drive one upload at a time.
 */
using System.IO;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Globalization;

namespace RenviLix.Server.FileDataLocations
{
    public class FileSystemDataAdapter : IFileDataLocationAdapter
    {
        private string _fullFilename;
        /// <summary>
        /// Byte position where the next WriteFileData chunk starts. Each chunk advances it by its
        /// length, and it is reset to zero when a write sequence starts, ends or is cancelled.
        /// </summary>
        private int _writeOffset;

        public FileSystemDataAdapter(string fullFilename)
        {
            this._fullFilename = fullFilename;
        }

        public byte[] GetFileData(int offset, int length)
        {
            FileInfo fileInfo = new FileInfo(this._fullFilename);
            if (!fileInfo.Exists)
            {
                throw new SArgumentException(SMessageResources.SpecifiedFileDoesNotExist, new object[0]);
            }
            int num;
            // A request that runs past the end is shortened to what remains: for a 1000-byte file,
            // offset 900 and length 200 give a 100-byte array.
            if ((long)(offset + length) > fileInfo.Length)
            {
                num = (int)fileInfo.Length - offset;
            }
            else
            {
                num = length;
            }
            byte[] array = new byte[num];
            using (FileStream fileStream = System.IO.File.OpenRead(fileInfo.FullName))
            {
                fileStream.Seek((long)offset, SeekOrigin.Begin);
                fileStream.Read(array, 0, num);
                fileStream.Close();
                return array;
            }
        }

        public byte[] GetFileData()
        {
            FileInfo fileInfo = new FileInfo(this._fullFilename);
            if (!fileInfo.Exists)
            {
                throw new SArgumentException(SMessageResources.SpecifiedFileDoesNotExist, new object[0]);
            }
            return System.IO.File.ReadAllBytes(fileInfo.FullName);
        }

        /// <summary>
        /// Returns false instead of throwing when the file is already absent, so deleting twice is
        /// harmless.
        /// </summary>
        public bool DeleteFileData()
        {
            FileInfo fileInfo = new FileInfo(this._fullFilename);
            if (!fileInfo.Exists)
            {
                return false;
            }
            fileInfo.Delete();

            return true;
        }

        public void StartWritingFileData()
        {
            this._writeOffset = 0;
        }

        /// <summary>
        /// Each chunk opens the file again and writes at the running offset; OpenWrite does not
        /// truncate, so the length is cut to the end of each chunk written.
        /// </summary>
        public void WriteFileData(byte[] data)
        {
            using (FileStream fileStream = new FileInfo(this._fullFilename).OpenWrite())
            {
                fileStream.Seek((long)this._writeOffset, SeekOrigin.Begin);
                fileStream.Write(data, 0, data.Length);
                fileStream.SetLength(fileStream.Position);
                fileStream.Close();
                this._writeOffset += data.Length;
            }
        }


        public void WriteFullFileData(byte[] data)
        {
            // Creates the file or replaces its whole content, independent of _writeOffset.
            System.IO.File.WriteAllBytes(this._fullFilename, data);
        }

        public void EndWritingData()
        {
            this._writeOffset = 0;
        }

        public void CancelWritingData()
        {
            // The partly written file is removed, so a cancelled upload leaves no file behind.
            this._writeOffset = 0;
            DeleteFileData();
        }

        public SStringResources MovedToStringResource
        {
            get
            {
                return SStringResources.GsFILE_CDS_FILE_SYSTEM;
            }
        }

        public bool CheckFile()
        {
            // Any exception from building the FileInfo, such as one for a malformed path, is
            // reported as a missing file rather than thrown.
            try
            {
                FileInfo info = new FileInfo(this._fullFilename);
                return info.Exists;
            }
            catch
            {
                return false;
            }
        }
    }
}
