using SWConfigDataSharedLib.Globalization;

namespace SWConfigDataSharedLib.Common
{
    /// <summary>Where the data of a stored file lives (stored as a byte in the file list).</summary>
    public enum FileDataLocation : byte
    {
        /// <summary>In the database.</summary>
        Database = 0,
        /// <summary>In the server's file system.</summary>
        FileSystem = 1,
        /// <summary>In S3 object storage.</summary>
        S3 = 2,

        DatabaseFile = Database,
        FileDataLocationDatabase = Database,
        FileDataLocationFileSystem = FileSystem,
        OnPremises = FileSystem,
        S3File = S3,
        FileDataLocationS3ObjectStorage = S3,
        Cloud = S3,
    }

    /// <summary>Access to the data of one stored file at its location.</summary>
    public interface IFileDataLocationAdapter
    {
        byte[] GetFileData();
        byte[] GetFileData(int offset, int length);
        bool DeleteFileData();
        void StartWritingFileData();
        void WriteFileData(byte[] data);
        void WriteFullFileData(byte[] data);
        void EndWritingData();
        void CancelWritingData();
        /// <summary>Text of the note that replaces a file moved to this location.</summary>
        SStringResources MovedToStringResource { get; }
        bool CheckFile();
    }
}
