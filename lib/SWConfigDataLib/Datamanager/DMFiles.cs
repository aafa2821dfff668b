using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>
    /// The stored files (Files; the data itself lives where FileDataLocation says: FileData, the file
    /// system or S3) and the include statements of call routing scripts (FileIncludes).
    /// </summary>
    public class DMFiles : DMBase
    {
        public enum FileSizeSources { TotalFileSizes, CurrentFileSizeOfCategory, OriginalFileSizeOfCategory }

        private static readonly Regex Include = new Regex(@"^\s*(?:'|--|//|REM\s+)?\s*#include\s+[""<]([^"">]+)["">]", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        public DMFiles() { }

        public DMFiles(SDBConnection connection, bool unused = false) : base(connection) { }

        public void fillDataSetWithFile(ref DataSetFiles ds, Guid FileID, IsolationLevel isolation = IsolationLevel.ReadCommitted) =>
            FillFiles(ds, isolation, "[FileID] = @p0", FileID);

        public void fillDataSetWithFileByCategory(ref DataSetFiles ds, string Category, IsolationLevel isolation) => FillFiles(ds, isolation, "[Category] = @p0", Category);

        /// <summary>The file with the main key: name, scope, category, owner and culture.</summary>
        public void fillDataSetWithByMainKey(ref DataSetFiles ds, string Name, FileScope Scope, string Category, int UserID, int GroupID, string Culture, IsolationLevel isolation) =>
            FillFiles(ds, isolation, "[Name] = @p0 AND [Scope] = @p1 AND [Category] = @p2 AND COALESCE([UserID], 0) = @p3 AND COALESCE([GroupID], 0) = @p4 AND [Culture] = @p5",
                Name, (int)Scope, Category, UserID, GroupID, Culture ?? string.Empty);

        private void FillFiles(DataSetFiles ds, IsolationLevel isolation, string where, params object[] args)
        {
            Fill(isolation, ds.Files, Select(ds.Files) + " WHERE " + where, args);
            FillChildren(ds.FileIncludes, "FileID", Keys(ds.Files, "FileID"));
        }

        public void fillDataSetWithFileList(ref DataSetFiles ds, IsolationLevel isolation) => Fill(isolation, ds.FileList, Select(ds.FileList) + " ORDER BY [Name]");

        public void fillDataSetWithFileList(ref DataSetFiles ds, Guid FileID, IsolationLevel isolation) => Fill(isolation, ds.FileList, Select(ds.FileList) + " WHERE [FileID] = @p0", FileID);

        public void fillDataSetWithFileList(ref DataSetFiles ds, string Name, FileScope Scope, PreDefinedFileCategory Category) =>
            fillDataSetWithFileList(ref ds, Name, (int)Scope, Category.ToString(), 0, 0, true, string.Empty, IsolationLevel.ReadCommitted);

        /// <summary>
        /// The files whose name matches the LIKE pattern, whose scope is in the scope mask, whose category is
        /// one of the comma separated categories (all when empty), of the user and group (when above 0),
        /// not hidden unless asked for, in the culture (any when empty); sorted by name.
        /// </summary>
        public void fillDataSetWithFileList(ref DataSetFiles ds, string Name, int Scope, string Categories, int UserID, int GroupID, bool ShowHidden, string Culture, IsolationLevel isolation)
        {
            var args = new List<object> { string.IsNullOrEmpty(Name) ? "%" : Name, Scope, UserID, GroupID, ShowHidden, Culture ?? string.Empty };
            string where = "[Name] LIKE @p0 AND ([Scope] & @p1) <> 0 AND (@p2 <= 0 OR [UserID] = @p2) AND (@p3 <= 0 OR [GroupID] = @p3) AND (@p4 = 1 OR [Hidden] = 0) AND (@p5 = '' OR [Culture] = @p5)";
            string[] categories = (Categories ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray();
            if (categories.Length > 0)
            {
                where += " AND [Category] IN (" + string.Join(", ", categories.Select((c, i) => "@p" + (args.Count + i))) + ")";
                args.AddRange(categories);
            }
            Fill(isolation, ds.FileList, Select(ds.FileList) + " WHERE " + where + " ORDER BY [Name]", args.ToArray());
        }

        public void fillDataSetWithCategoryFileList(ref DataSetFiles ds, string Category, IsolationLevel isolation) =>
            Fill(isolation, ds.FileList, Select(ds.FileList) + " WHERE [Category] = @p0 ORDER BY [Name]", Category);

        /// <summary>
        /// The call routing scripts visible to the user or group (their own and the global ones); returns
        /// the names that their include statements name and no listed script has.
        /// </summary>
        public string[] fillDataSetWithScriptFileList(ref DataSetFiles ds, string Name, int UserID, int GroupID, bool ShowHidden, string Culture, IsolationLevel isolation)
        {
            Fill(isolation, ds.FileList, Select(ds.FileList) + " WHERE [Category] = @p0 AND [Name] LIKE @p1 AND (@p4 = 1 OR [Hidden] = 0) AND (@p5 = '' OR [Culture] = @p5) "
                + "AND (([UserID] IS NULL AND [GroupID] IS NULL) OR (@p2 > 0 AND [UserID] = @p2) OR (@p3 > 0 AND [GroupID] = @p3)) ORDER BY [Name]",
                PreDefinedFileCategory.CallRouting.ToString(), string.IsNullOrEmpty(Name) ? "%" : Name, UserID, GroupID, ShowHidden, Culture ?? string.Empty);
            var names = new HashSet<string>(ds.FileList.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            FillChildren(ds.FileIncludes, "FileID", Keys(ds.FileList, "FileID"));
            return ds.FileIncludes.Select(i => i.IncludedName).Where(n => !names.Contains(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>Writes the file rows and their include statements (the data is written by the file's location).</summary>
        public int updateDataSetWithoutFileData(DataSetFiles ds) => Update(ds, "Files", "FileIncludes");

        /// <summary>Total size of all stored files.</summary>
        public long GetFileSize(IsolationLevel isolation) => Scalar<long>("SELECT COALESCE(SUM(CAST([FileSize] AS bigint)), 0) FROM [Files]");

        public long GetFileSize(FileSizeSources source, string Category, IsolationLevel isolation)
        {
            switch (source)
            {
                case FileSizeSources.TotalFileSizes: return Scalar<long>("SELECT COALESCE(SUM(CAST([OriginalFileSize] AS bigint)), 0) FROM [Files]");
                case FileSizeSources.CurrentFileSizeOfCategory: return Scalar<long>("SELECT COALESCE(SUM(CAST([FileSize] AS bigint)), 0) FROM [Files] WHERE [Category] = @p0", Category);
                default: return Scalar<long>("SELECT COALESCE(SUM(CAST([OriginalFileSize] AS bigint)), 0) FROM [Files] WHERE [Category] = @p0", Category);
            }
        }

        /// <summary>Deletes the system files of the user, of the group, or (both 0) the global ones.</summary>
        public int DeleteAllSystemFiles(int UserID, int GroupID) =>
            Exec("DELETE FROM [Files] WHERE [SystemFile] = 1 AND COALESCE([UserID], 0) = @p0 AND COALESCE([GroupID], 0) = @p1", UserID, GroupID);

        /// <summary>Deletes the files of the user and returns their IDs.</summary>
        public List<Guid> DeleteFilesByUser(int UserID)
        {
            List<Guid> ids = Column<Guid>("SELECT [FileID] FROM [Files] WHERE [UserID] = @p0", UserID);
            Exec("DELETE FROM [FileIncludes] WHERE [FileID] IN (SELECT [FileID] FROM [Files] WHERE [UserID] = @p0)", UserID);
            Exec("DELETE FROM [Files] WHERE [UserID] = @p0", UserID);
            return ids;
        }

        /// <summary>Data in the database (FileData) that no file refers to.</summary>
        public Guid[] GetAbandonedFileDataIds() =>
            Column<Guid>("SELECT [FileDataID] FROM [FileData] WHERE [FileDataID] NOT IN (SELECT [FileDataID] FROM [Files])").ToArray();

        /// <summary>Deletes the file data if no file refers to it and it was last uploaded before the date.</summary>
        public int DeleteFileData(Guid FileDataID, DateTime olderThan) =>
            Exec("DELETE FROM [FileData] WHERE [FileDataID] = @p0 AND [LastUploadTime] < @p1 AND [FileDataID] NOT IN (SELECT [FileDataID] FROM [Files])", FileDataID, olderThan);

        /// <summary>The data IDs of the files stored at the location, with the file that refers to each.</summary>
        public Dictionary<Guid, Guid> GetAllFileDataIDs(FileDataLocation location)
        {
            var result = new Dictionary<Guid, Guid>();
            foreach (DataRow row in Query("SELECT [FileDataID], [FileID] FROM [Files] WHERE [FileDataLocation] = @p0", (byte)location).Rows)
                result[(Guid)row[0]] = (Guid)row[1];
            return result;
        }

        /// <summary>The text of stored file data: gzip-compressed data is unpacked; the encoding comes from a byte order mark, else UTF-8.</summary>
        public static string GetFileContents(byte[] data)
        {
            if (data == null)
                return string.Empty;
            Stream stream = new MemoryStream(data);
            if (data.Length > 2 && data[0] == 0x1f && data[1] == 0x8b)
                stream = new GZipStream(stream, CompressionMode.Decompress);
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        /// <summary>Replaces the include statements of the script row with those in its text.</summary>
        public static void ParseIncludes(DataSetFiles.FilesRow file, byte[] data)
        {
            ClearIncludes(file);
            var table = ((DataSetFiles)file.Table.DataSet).FileIncludes;
            foreach (string name in Include.Matches(GetFileContents(data)).Cast<Match>().Select(m => m.Groups[1].Value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                DataRow existing = table.Rows.Cast<DataRow>().FirstOrDefault(r => r.RowState == DataRowState.Deleted
                    && (Guid)r["FileID", DataRowVersion.Original] == file.FileID && string.Equals((string)r["IncludedName", DataRowVersion.Original], name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                    existing.RejectChanges();
                else
                    table.AddFileIncludesRow(file.FileID, name);
            }
        }

        /// <summary>Removes the include statements of the row.</summary>
        public static void ClearIncludes(DataSetFiles.FilesRow file)
        {
            if (file.RowState == DataRowState.Detached || file.RowState == DataRowState.Deleted)
                return;
            foreach (DataSetFiles.FileIncludesRow include in file.GetFileIncludesRows())
                include.Delete();
        }

        /// <summary>
        /// Whether a script may be uploaded without the script upload role: it holds nothing but blank and
        /// comment lines.
        /// </summary>
        public static bool IsUploadableScript(string name, bool compressed, int originalFileSize, byte[] data)
        {
            string comment = name.EndsWith(".lua") ? "--" : "'";
            return GetFileContents(data).Split('\n').Select(l => l.Trim())
                .All(l => l.Length == 0 || l.StartsWith(comment) || (comment == "'" && l.StartsWith("REM ", StringComparison.OrdinalIgnoreCase)));
        }
    }
}

namespace SWConfigDataLib.Datamanager.Extensions
{
    public static class DMFilesExtensions
    {
        /// <summary>Whether files of the category are call routing scripts, whose includes are tracked.</summary>
        public static bool IsCallRoutingScriptFile(this string category) =>
            category == PreDefinedFileCategory.CallRouting.ToString() || category == PreDefinedFileCategory.Auth.ToString();

        public static bool IsCallRoutingScriptFile(this DataSetFiles.FilesRow file) => file.Category.IsCallRoutingScriptFile();
    }
}
