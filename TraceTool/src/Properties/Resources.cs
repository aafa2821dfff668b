/*
 * Supplies every user-visible message of the tool as a fixed English string returned by a
 * read-only static property, so each read yields the same literal. Two kinds of placeholder occur:
 * named ones such as {ProductName}, filled from settings, and numbered ones filled by
 * String.Format. None of these strings mixes both kinds.
 */
namespace TraceTool.Properties
{
    /// <summary>
    /// The texts of the tool. "{Name}" is replaced by the setting of that name (StringConfigParser),
    /// "{0}".. by String.Format.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Named placeholders must be replaced before a string reaches String.Format, because
        /// String.Format throws FormatException on a brace item that is not a number.
        /// </summary>
        internal static string StringAccountDescription => "Runs the trace file cleanup of {ProductName}";
        internal static string StringAccountFullname => "{ApplicationName} cleanup account";
        internal static string StringDescriptionSchedulerTask => "Compresses and cleans up the trace files of {ProductName}.";
        internal static string StringErrorBackupDirNotFound => "The backup folder of the database was not found.";
        internal static string StringErrorBits => "The upload failed.";
        /// <summary>
        /// {1:X8} prints an integer as eight upper-case hex digits after the 0x prefix; for
        /// example, 255 prints as 000000FF.
        /// </summary>
        internal static string StringErrorBitsUpload => "{0} failed (error 0x{1:X8}).";
        internal static string StringErrorCancel => "The upload was cancelled.";
        internal static string StringErrorConnect => "The upload server could not be reached.";
        /// <summary>
        /// Takes four arguments in order: two pairs, each a name followed by the folder it writes
        /// to.
        /// </summary>
        internal static string StringErrorDirNotUnique => "{0} writes to {1}, but {2} writes to {3}. The folders must be the same.";
        internal static string StringErrorExportRegistryToFile => "The registry could not be exported to {0}.";
        internal static string StringErrorFileNotFound => "File not found: {0}";
        internal static string StringErrorMsInfoNotFound => "msinfo32.exe was not found.";
        internal static string StringErrorProgramError => "{0} ended with exit code {1}.";
        internal static string StringErrorServiceGroupNotFound => "The {ProductName} services group was not found.";
        internal static string StringErrorTicketID => "The ticket ID was not accepted.";
        internal static string StringErrorZipNotFound => "The zip file was not created.";
        internal static string StringInfoTaskCreated => "Scheduled task {0} created.";
        internal static string StringInfoTaskUpdated => "Scheduled task {0} updated.";
        internal static string StringNameSchedulerTask => "{ApplicationName} cleanup";
        internal static string StringProgressAddConfigFiles => "Adding the {ProductName} configuration files";
        internal static string StringProgressAddGacFiles => "Adding the global assembly cache";
        internal static string StringProgressAddMemoryDumps => "Adding memory dumps";
        internal static string StringProgressAddSx2Files => "Adding the {ProductName} ISDN driver information";
        internal static string StringProgressAddTraceFiles => "Adding trace files";
        internal static string StringProgressAddingDir => "Adding folder {0}";
        internal static string StringProgressBackup => "Backing up database {0}";
        internal static string StringProgressCompressFiles => "Compressing files";
        internal static string StringProgressCreateSysinfo => "Writing the {ApplicationName} system information";
        internal static string StringProgressDone => "Done.";
        internal static string StringProgressEventlog => "Saving event log {0}";
        internal static string StringProgressExternalTool => "Running {0}";
        /// <summary>
        /// {0} is the elapsed time in seconds, inserted as given without a format.
        /// </summary>
        internal static string StringProgressMsInfoComplete => "msinfo32 finished after {0} seconds";
        internal static string StringProgressReconnect => "Reconnecting";
        internal static string StringProgressResponse => "Server response: {0}";
        internal static string StringProgressSaveReg => "Saving the {ProductName} registry";
        internal static string StringProgressUploadDone => "Upload finished.";
        internal static string StringProgressUploadFile => "Uploading {0}";
        internal static string StringProgressValidateTicketId => "Checking ticket ID {0}";
        /// <summary>
        /// The ten seconds are fixed in the text; nothing here ties them to a delay.
        /// </summary>
        internal static string StringProgressWarningTransient => "The connection was lost; retrying in 10 seconds";
        /// <summary>
        /// Takes four arguments: file count, unpacked KB, packed KB and percent saved. For example,
        /// 12, 2048, 512 and 75 give "12 files, 2048 KB packed to 512 KB (75% saved)".
        /// </summary>
        internal static string StringProgressZipDone => "{0} files, {1} KB packed to {2} KB ({3}% saved)";
        /// <summary>
        /// The "0.0" format rounds to one decimal, so 3.14159 gives "3.1 GB"; the KB and MB texts
        /// below use the same pattern.
        /// </summary>
        internal static string StringUsedGB => "{0:0.0} GB";
        internal static string StringUsedKB => "{0:0.0} KB";
        internal static string StringUsedMB => "{0:0.0} MB";
        internal static string StringWarningZipFilename => "The zip file {0} has no time stamp in its name and is not cleaned up.";
    }
}
