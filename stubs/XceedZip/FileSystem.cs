// Stand-in for Xceed.FileSystem (commercial Xceed Zip for .NET, not served): the file and folder
// members that 027 TraceTool calls, over System.IO.
using System.IO;

namespace Xceed.FileSystem
{
    /// <summary>A folder that files can be copied or moved into.</summary>
    public abstract class AbstractFolder
    {
        /// <summary>Adds the file at sourcePath under entryName; deleteSource removes it once it is stored.</summary>
        protected internal abstract void Add(string sourcePath, string entryName, bool replaceExistingFiles, bool deleteSource);
    }

    /// <summary>A file on disk.</summary>
    public class DiskFile
    {
        public DiskFile(string fullName)
        {
            FullName = Path.GetFullPath(fullName);
        }

        public string FullName { get; }

        public long Size => new FileInfo(FullName).Length;

        public FileAttributes Attributes
        {
            get => File.GetAttributes(FullName);
            set => File.SetAttributes(FullName, value);
        }

        public void CopyTo(AbstractFolder destinationFolder, bool replaceExistingFiles)
        {
            destinationFolder.Add(FullName, Path.GetFileName(FullName), replaceExistingFiles, false);
        }

        public void MoveTo(AbstractFolder destinationFolder, bool replaceExistingFiles)
        {
            destinationFolder.Add(FullName, Path.GetFileName(FullName), replaceExistingFiles, true);
        }

        public void Delete()
        {
            File.Delete(FullName);
        }
    }
}
