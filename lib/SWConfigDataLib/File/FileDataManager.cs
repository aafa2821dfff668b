using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SWConfigDataLib.Datamanager;

namespace SWConfigDataLib.File
{
    /// <summary>
    /// Stores file data in the server's file system: one file per data ID in the configured folder
    /// (global config CDS / FileDataManager / Path), for the categories listed in CDS / FileDataManager /
    /// Categories (separated by ';').
    /// </summary>
    public class FileDataManager
    {
        private static string path = string.Empty;
        private static HashSet<string> categories = new HashSet<string>();

        private readonly Guid fileDataID;

        public FileDataManager(Guid fileDataID)
        {
            this.fileDataID = fileDataID;
        }

        private string FilePath => Path.Combine(GetPath(), fileDataID.ToString("N"));

        /// <summary>Reads the folder and the categories from the global configuration.</summary>
        public static void LoadFileDataManagerConfig(object unused = null)
        {
            var config = new DMGlobalConfig();
            path = (string)config.ReadGlobalConfigItem("CDS", "FileDataManager", "Path", string.Empty);
            categories = new HashSet<string>(((string)config.ReadGlobalConfigItem("CDS", "FileDataManager", "Categories", string.Empty))
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim().ToLowerInvariant()));
        }

        public static string GetPath() => path;

        /// <summary>Whether a folder is configured.</summary>
        public static bool IsEnabled() => !string.IsNullOrEmpty(path);

        /// <summary>Whether the configured folder can be reached.</summary>
        public static bool IsConnected() => IsEnabled() && Directory.Exists(path);

        public static bool IsResponsibleForCategory(string category) => categories.Contains((category ?? string.Empty).Trim().ToLowerInvariant());

        /// <summary>The data IDs stored in the folder.</summary>
        public static List<Guid> GetAllFileDataIDs() =>
            IsConnected() ? Directory.GetFiles(path).Select(f => Guid.TryParse(Path.GetFileName(f), out Guid id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToList() : new List<Guid>();

        /// <summary>Free bytes on the folder's drive (-1 when unknown).</summary>
        public static long GetAvailableSpace() => IsConnected() ? new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace : -1;

        /// <summary>The System.IO.DriveType of the folder's drive (0, unknown, when there is none).</summary>
        public static int GetDriveType() => IsConnected() ? (int)new DriveInfo(Path.GetFullPath(path)).DriveType : 0;

        public byte[] GetFileData() => System.IO.File.ReadAllBytes(FilePath);

        public byte[] GetChunk(int offset, int length)
        {
            using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                stream.Position = offset;
                var buffer = new byte[Math.Max(0, Math.Min(length, stream.Length - offset))];
                int read = 0;
                while (read < buffer.Length)
                    read += stream.Read(buffer, read, buffer.Length - read);
                return buffer;
            }
        }

        /// <summary>Writes data at the offset, creating the file if needed.</summary>
        public void WriteChunk(int offset, byte[] data)
        {
            using (var stream = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                stream.Position = offset;
                stream.Write(data, 0, data.Length);
            }
        }

        public int GetFileSize() => (int)new FileInfo(FilePath).Length;

        public void DeleteFileData() => System.IO.File.Delete(FilePath);

        /// <summary>Copies the data of another ID to this one; false when the source does not exist.</summary>
        public bool CopyFile(Guid sourceFileDataID)
        {
            string source = new FileDataManager(sourceFileDataID).FilePath;
            if (!System.IO.File.Exists(source))
                return false;
            System.IO.File.Copy(source, FilePath, true);
            return true;
        }
    }
}
