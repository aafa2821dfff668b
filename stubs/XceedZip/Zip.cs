// Stand-in for Xceed.Zip (commercial Xceed Zip for .NET, not served): the archive members that
// 027 TraceTool calls, over System.IO.Compression. The archive comment, which that API cannot set,
// is written into the end-of-central-directory record.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xceed.FileSystem;

namespace Xceed.Zip
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    /// <summary>A zip file seen as a folder. Changes between BeginUpdate and EndUpdate are written as one.</summary>
    public class ZipArchive : AbstractFolder
    {
        private readonly DiskFile zipFile;
        private System.IO.Compression.ZipArchive open;
        private readonly List<string> movedFiles = new List<string>();
        private int updateLevel;

        public ZipArchive(DiskFile zipFile)
        {
            this.zipFile = zipFile;
        }

        public string Comment { get; set; }

        public void BeginUpdate()
        {
            if (updateLevel++ == 0)
            {
                Open();
            }
        }

        public void EndUpdate()
        {
            if (--updateLevel == 0)
            {
                Close();
            }
        }

        protected internal override void Add(string sourcePath, string entryName, bool replaceExistingFiles, bool deleteSource)
        {
            if (updateLevel == 0)
            {
                Open();
            }
            var existing = open.Mode == ZipArchiveMode.Update ? open.GetEntry(entryName) : null;
            if (existing != null)
            {
                if (!replaceExistingFiles)
                {
                    throw new IOException("The archive already holds " + entryName);
                }
                existing.Delete();
            }
            open.CreateEntryFromFile(sourcePath, entryName, CompressionLevel.Optimal);
            if (deleteSource)
            {
                movedFiles.Add(sourcePath);
            }
            if (updateLevel == 0)
            {
                Close();
            }
        }

        private void Open()
        {
            open = ZipFile.Open(zipFile.FullName, File.Exists(zipFile.FullName) ? ZipArchiveMode.Update : ZipArchiveMode.Create);
        }

        private void Close()
        {
            open.Dispose();
            open = null;
            if (!string.IsNullOrEmpty(Comment))
            {
                WriteComment();
            }
            // Moved files are removed only once the archive holding them is written.
            foreach (var path in movedFiles)
            {
                File.Delete(path);
            }
            movedFiles.Clear();
        }

        private void WriteComment()
        {
            var comment = Encoding.UTF8.GetBytes(Comment);
            using (var stream = new FileStream(zipFile.FullName, FileMode.Open, FileAccess.ReadWrite))
            {
                // The end-of-central-directory record is the last 22 bytes when it has no comment yet.
                var record = new byte[22];
                stream.Seek(-22, SeekOrigin.End);
                stream.Read(record, 0, 22);
                if (record[0] != 0x50 || record[1] != 0x4b || record[2] != 5 || record[3] != 6 || record[20] != 0 || record[21] != 0)
                {
                    return;
                }
                var length = (ushort)System.Math.Min(comment.Length, ushort.MaxValue);
                stream.Seek(-2, SeekOrigin.End);
                stream.WriteByte((byte)length);
                stream.WriteByte((byte)(length >> 8));
                stream.Write(comment, 0, length);
            }
        }
    }
}
