/*
 * Declares option types for a file target. They are an archive period whose weekday members follow
 * the calendar units, a path kind stored in one byte with Unknown as the zero default, a bit-flag
 * set of file attributes, and a compressor contract. The only member with behaviour is
 * CompressFile, which takes a source file name and an archive file name as plain strings.
 */
using System;

namespace NLog.Targets
{
    public enum FileArchivePeriod
    {
        None,
        Year,
        Month,
        Day,
        Hour,
        Minute,
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday,
    }
    public enum FilePathKind : byte
    {
        Unknown = 0,
        Relative,
        Absolute,
    }
    
    /// <summary>
    /// Flags lets members combine by bitwise OR, for example ReadOnly | Hidden gives 3.
    /// </summary>
    [Flags]
    public enum Win32FileAttributes
    {
        ReadOnly = 0x00000001,
        Hidden = 0x00000002,
        System = 0x00000004,
        Archive = 0x00000020,
        Device = 0x00000040,
        Normal = 0x00000080,
        Temporary = 0x00000100,
        SparseFile = 0x00000200,
        ReparsePoint = 0x00000400,
        Compressed = 0x00000800,
        NotContentIndexed = 0x00002000,
        Encrypted = 0x00004000,
        /// <summary>
        /// 0x80000000 exceeds int.MaxValue, so the unchecked cast stores it as the sign bit,
        /// int.MinValue.
        /// </summary>
        WriteThrough = unchecked((int) 0x80000000),
        NoBuffering = 0x20000000,
        DeleteOnClose = 0x04000000,
        PosixSemantics = 0x01000000,
    }

    public interface IFileCompressor
	{
        void CompressFile(string fileName, string archiveFileName);
    }
}
