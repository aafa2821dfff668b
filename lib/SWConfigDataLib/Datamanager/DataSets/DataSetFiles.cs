// Typed DataSet DataSetFiles: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetFiles : TypedDataSet
    {
        /// <summary>
        /// The base constructor receives one instance of each table class. The accessors below find
        /// each table again by the name that table passes to its own base constructor, such as
        /// "Files", so those two strings must be changed together or the accessor will look for a
        /// name no table in the set carries.
        /// </summary>
        public DataSetFiles() : base("DataSetFiles", new FilesDataTable(), new FileListDataTable(), new FileIncludesDataTable())
        {
            // The constructor body runs after the base constructor, so Files and FileIncludes are
            // already in the set when this relation joins Files.FileID to FileIncludes.FileID.
            // FilesRow.GetFileIncludesRows looks the relation up again by this exact name, so a
            // rename here must be repeated there.
            Relate("FK_Files_FileIncludes", "Files", "FileID", "FileIncludes", "FileID");
        }

        /// <summary>
        /// Expression-bodied, so Table is called on every access and nothing is cached in this
        /// class.
        /// </summary>
        public FilesDataTable Files => Table<FilesDataTable>("Files");

        public class FilesDataTable : TypedTable<FilesRow>
        {
            /// <summary>
            /// Only UserID, GroupID and Description are written without the trailing !, and they
            /// are the only columns FilesRow offers null checks for.
            /// </summary>
            public FilesDataTable() : base("Files", "FileID", "FileID:Guid! Name:string! Scope:int! Category:string! UserID:int GroupID:int Private:bool! Hidden:bool! LastModification:DateTime! SystemFile:bool! Culture:string! Description:string ReadOnly:bool! Compressed:bool! OriginalFileSize:int! FileSize:int! FileDataLocation:byte! FileDataID:Guid!") { }
            public FilesRow NewFilesRow() => NewTypedRow();
            public void AddFilesRow(FilesRow row) => Rows.Add(row);
            /// <summary>
            /// The parameters follow the schema string's column order one for one, from FileID to
            /// FileDataID. When a column is added, moved or removed, change the schema string and
            /// this list together.
            /// </summary>
            public FilesRow AddFilesRow(Guid FileID, string Name, int Scope, string Category, int UserID, int GroupID, bool Private, bool Hidden, DateTime LastModification, bool SystemFile, string Culture, string Description, bool ReadOnly, bool Compressed, int OriginalFileSize, int FileSize, byte FileDataLocation, Guid FileDataID) => AddValues(FileID, Name, Scope, Category, UserID, GroupID, Private, Hidden, LastModification, SystemFile, Culture, Description, ReadOnly, Compressed, OriginalFileSize, FileSize, FileDataLocation, FileDataID);
        }

        public class FilesRow : TypedRow
        {
            /// <summary>
            /// Internal, so code outside this assembly gets a FilesRow from NewFilesRow or from the
            /// table's Rows and cannot construct one itself.
            /// </summary>
            internal FilesRow(DataRowBuilder builder) : base(builder) { }
            public Guid FileID { get => F<Guid>("FileID"); set => this["FileID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public int Scope { get => F<int>("Scope"); set => this["Scope"] = value; }
            public string Category { get => F<string>("Category"); set => this["Category"] = value; }
            /// <summary>
            /// UserID and GroupID may be empty, so test IsUserIDNull or IsGroupIDNull before
            /// relying on the number. The int setter cannot take null, so SetUserIDNull is the only
            /// typed way to empty UserID, and GroupID has no such method.
            /// </summary>
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
            public bool Private { get => F<bool>("Private"); set => this["Private"] = value; }
            public bool Hidden { get => F<bool>("Hidden"); set => this["Hidden"] = value; }
            public DateTime LastModification { get => F<DateTime>("LastModification"); set => this["LastModification"] = value; }
            public bool SystemFile { get => F<bool>("SystemFile"); set => this["SystemFile"] = value; }
            public string Culture { get => F<string>("Culture"); set => this["Culture"] = value; }
            public string Description { get => F<string>("Description"); set => this["Description"] = value; }
            public bool ReadOnly { get => F<bool>("ReadOnly"); set => this["ReadOnly"] = value; }
            public bool Compressed { get => F<bool>("Compressed"); set => this["Compressed"] = value; }
            public int OriginalFileSize { get => F<int>("OriginalFileSize"); set => this["OriginalFileSize"] = value; }
            public int FileSize { get => F<int>("FileSize"); set => this["FileSize"] = value; }
            /// <summary>
            /// Declared byte, so only 0 to 255 fit. A larger int must be cast first, and an
            /// unchecked cast keeps the low eight bits: 300 becomes 300 - 256 = 44.
            /// </summary>
            public byte FileDataLocation { get => F<byte>("FileDataLocation"); set => this["FileDataLocation"] = value; }
            public Guid FileDataID { get => F<Guid>("FileDataID"); set => this["FileDataID"] = value; }
            public bool IsDescriptionNull() => IsNull("Description");
            public bool IsGroupIDNull() => IsNull("GroupID");
            public bool IsUserIDNull() => IsNull("UserID");
            public void SetUserIDNull() => this["UserID"] = DBNull.Value;
            /// <summary>
            /// Follows the relation set up in the constructor. For example, a file with two
            /// included names has two FileIncludes rows carrying its FileID, and both are children
            /// of this row.
            /// </summary>
            public FileIncludesRow[] GetFileIncludesRows() => Children<FileIncludesRow>("FK_Files_FileIncludes");
        }

        public FileListDataTable FileList => Table<FileListDataTable>("FileList");

        public class FileListDataTable : TypedTable<FileListRow>
        {
            /// <summary>
            /// Same column list as Files, but with no relation and no row helpers, and with DbTable
            /// set to "Files" in the table's ExtendedProperties, so it stands for the same database
            /// table under its own name. Each DataTable keeps its own rows, so editing a FileList
            /// row leaves the matching Files row in this set unchanged.
            /// </summary>
            public FileListDataTable() : base("FileList", "FileID", "FileID:Guid! Name:string! Scope:int! Category:string! UserID:int GroupID:int Private:bool! Hidden:bool! LastModification:DateTime! SystemFile:bool! Culture:string! Description:string ReadOnly:bool! Compressed:bool! OriginalFileSize:int! FileSize:int! FileDataLocation:byte! FileDataID:Guid!") { ExtendedProperties["DbTable"] = "Files"; }
        }

        /// <summary>
        /// Has no typed properties for Hidden, Culture or Description, although the schema defines
        /// them. Reach those columns through the indexer, as row["Hidden"].
        /// </summary>
        public class FileListRow : TypedRow
        {
            internal FileListRow(DataRowBuilder builder) : base(builder) { }
            public Guid FileID { get => F<Guid>("FileID"); set => this["FileID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public int Scope { get => F<int>("Scope"); set => this["Scope"] = value; }
            public string Category { get => F<string>("Category"); set => this["Category"] = value; }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
            public bool Private { get => F<bool>("Private"); set => this["Private"] = value; }
            public DateTime LastModification { get => F<DateTime>("LastModification"); set => this["LastModification"] = value; }
            public bool SystemFile { get => F<bool>("SystemFile"); set => this["SystemFile"] = value; }
            public bool ReadOnly { get => F<bool>("ReadOnly"); set => this["ReadOnly"] = value; }
            public bool Compressed { get => F<bool>("Compressed"); set => this["Compressed"] = value; }
            public int OriginalFileSize { get => F<int>("OriginalFileSize"); set => this["OriginalFileSize"] = value; }
            public int FileSize { get => F<int>("FileSize"); set => this["FileSize"] = value; }
            public byte FileDataLocation { get => F<byte>("FileDataLocation"); set => this["FileDataLocation"] = value; }
            public Guid FileDataID { get => F<Guid>("FileDataID"); set => this["FileDataID"] = value; }
            public bool IsGroupIDNull() => IsNull("GroupID");
            public bool IsUserIDNull() => IsNull("UserID");
            public void SetUserIDNull() => this["UserID"] = DBNull.Value;
        }

        public FileIncludesDataTable FileIncludes => Table<FileIncludesDataTable>("FileIncludes");

        public class FileIncludesDataTable : TypedTable<FileIncludesRow>
        {
            /// <summary>
            /// The second argument names two columns, FileID and IncludedName, where every other
            /// table names one. Both columns are written with !, and this table offers no null
            /// helpers.
            /// </summary>
            public FileIncludesDataTable() : base("FileIncludes", "FileID,IncludedName", "FileID:Guid! IncludedName:string!") { }
            public FileIncludesRow AddFileIncludesRow(Guid FileID, string IncludedName) => AddValues(FileID, IncludedName);
        }

        public class FileIncludesRow : TypedRow
        {
            internal FileIncludesRow(DataRowBuilder builder) : base(builder) { }
            public Guid FileID { get => F<Guid>("FileID"); set => this["FileID"] = value; }
            public string IncludedName { get => F<string>("IncludedName"); set => this["IncludedName"] = value; }
        }
    }
}
