/*
 * Keeps trace folders in bounds: CompressFiles zips every trace file in a category except the
 * newest (dump files included), and CleanUp deletes zipped traces past an age or count limit.
 * InstallScheduler prepares a local account and registers a task that reruns this program with
 * "/compress /cleanup" every 15 minutes. Both file passes take files from
 * IpPbxConfiguration.GetAllTracingFiles and group them with GetFileCategoryName, which maps a zip
 * and the file it came from to the same category. GetDateFromFilename reads the timestamp in the
 * file name, and limits cached from TraceToolSettings are persisted only when
 * SaveTraceToolSettings is called. Public methods catch their own errors and report them through
 * LogException to the trace and the Windows event log instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.TaskScheduler;
using TraceTool.Properties;
using Xceed.FileSystem;
using Xceed.Zip;

namespace TraceTool.Classes
{
    /// <summary>
    /// Per-instance state is the limit schema and value copied from settings, plus the list of
    /// paths deleted by the latest CleanUp call; the native declarations below back
    /// AddAccountRights.
    /// </summary>
    class AutoCleanUp
    {
        #region DLL REFERENCES
        /// <summary>
        /// Counted UTF-16 string as the LSA functions expect it, with both lengths measured in
        /// bytes rather than characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;

            /// <summary>
            /// For "SeBatchLogonRight" (17 characters) Length becomes 34 and MaximumLength 36, the
            /// extra two bytes covering the terminating null that StringToHGlobalUni writes.
            /// </summary>
            public LSA_UNICODE_STRING(string name)
            {
                // The text is copied to unmanaged memory so the pointer stays valid while the
                // struct is passed to native code.
                this.Buffer = Marshal.StringToHGlobalUni(name);
                this.Length = Convert.ToUInt16(name.Length * 2);
                this.MaximumLength = Convert.ToUInt16((name.Length + 1) * 2);
            }
        }

        /// <summary>
        /// Object attribute block that LsaOpenPolicy requires as an argument.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public uint Length;
            public IntPtr RootDirectory;
            public LSA_UNICODE_STRING ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;

            /// <summary>
            /// Sets every field to zero or an empty name, which is the default block passed to
            /// LsaOpenPolicy in AddAccountRights.
            /// </summary>
            public LSA_OBJECT_ATTRIBUTES(bool initEmpty)
            {
                this.Length = 0;
                this.RootDirectory = IntPtr.Zero;
                this.ObjectName = new LSA_UNICODE_STRING();
                this.Attributes = 0;
                this.SecurityDescriptor = IntPtr.Zero;
                this.SecurityQualityOfService = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Bit values for the WinNT "UserFlags" property; InstallScheduler ORs three of them
        /// together.
        /// </summary>
        [Flags]
        enum ADAccountOptions : int
        {
            UF_SCRIPT = 0x0001,
            UF_ACCOUNTDISABLE = 0x0002,
            UF_UNUSED_1 = 0x0004,
            UF_HOMEDIR_REQUIRED = 0x0008,
            UF_LOCKOUT = 0x0010,
            UF_PASSWD_NOTREQD = 0x0020,
            UF_PASSWD_CANT_CHANGE = 0x0040,
            UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0x0080,
            UF_TEMP_DUPLICATE_ACCOUNT = 0x0100,
            UF_NORMAL_ACCOUNT = 0x0200,
            UF_UNUSED_2 = 0x0400,
            UF_INTERDOMAIN_TRUST_ACCOUNT = 0x0800,
            UF_WORKSTATION_TRUST_ACCOUNT = 0x1000,
            UF_SERVER_TRUST_ACCOUNT = 0x2000,
            UF_UNUSED_3 = 0x4000,
            UF_UNUSED_4 = 0x8000,
            UF_DONT_EXPIRE_PASSWD = 0x00010000,
            UF_MNS_LOGON_ACCOUNT = 0x00020000,
            UF_SMARTCARD_REQUIRED = 0x00040000,
            UF_TRUSTED_FOR_DELEGATION = 0x00080000,
            UF_NOT_DELEGATED = 0x00100000,
            UF_USE_DES_KEY_ONLY = 0x00200000,
            UF_DONT_REQUIRE_PREAUTH = 0x00400000,
            UF_PASSWORD_EXPIRED = 0x00800000,
            UF_TRUSTED_TO_AUTHENTICATE_FOR_DELEGATION = 0x01000000,
            UF_NO_AUTH_DATA_REQUIRED = 0x02000000,
            UF_UNUSED_8 = 0x04000000,
            UF_UNUSED_9 = 0x08000000,
        }

        /// <summary>
        /// POLICY_ALL is the OR of the thirteen single bits 0x1 through 0x1000, giving 0x1fff.
        /// </summary>
        private enum LSA_AccessPolicy : long
        {
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
            POLICY_TRUST_ADMIN = 0x00000008L,
            POLICY_CREATE_ACCOUNT = 0x00000010L,
            POLICY_CREATE_SECRET = 0x00000020L,
            POLICY_CREATE_PRIVILEGE = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
            POLICY_SERVER_ADMIN = 0x00000400L,
            POLICY_LOOKUP_NAMES = 0x00000800L,
            POLICY_NOTIFICATION = 0x00001000L,
            POLICY_ALL = 0x00001fffL,
        }

        /// <summary>
        /// Returns an NTSTATUS code, not a Win32 error, which is why callers convert it with
        /// LsaNtStatusToWinError before throwing.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = false, PreserveSig = true)]
        static extern uint LsaOpenPolicy(ref LSA_UNICODE_STRING SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, int DesiredAccess, out IntPtr PolicyHandle);

        /// <summary>
        /// Grants each right in the array to the account identified by the SID; the count must
        /// match the array length.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        static extern UInt32 LsaAddAccountRights(IntPtr PolicyHandle, IntPtr AccountSid, LSA_UNICODE_STRING[] UserRights, int CountOfRights);

        /// <summary>
        /// Called twice in AddAccountRights: first to learn the buffer sizes, then to fill the SID.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool LookupAccountName(string systemName, string accountName, IntPtr sid, ref int sidSize, StringBuilder domainName, ref int domainNameSize, ref int sidNameUse);

        [DllImport("advapi32.dll")]
        static extern long LsaClose(IntPtr ObjectHandle);

        [DllImport("advapi32.dll")]
        static extern IntPtr FreeSid(IntPtr sid);

        /// <summary>
        /// Turns an NTSTATUS from the LSA calls into a Win32 error code usable by Win32Exception.
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern int LsaNtStatusToWinError(uint status);

        /// <summary>
        /// Compared against the uint results of LsaOpenPolicy and LsaAddAccountRights.
        /// </summary>
        internal const int STATUS_SUCCESS = 0;
        #endregion

        /// <summary>
        /// Filled by CleanUp with each path it deleted successfully; the same list object is handed
        /// out by CleanedUpFiles.
        /// </summary>
        readonly List<string> removedFiles = new List<string>();
        /// <summary>
        /// Cached copy of the schema; only Days and Files make CleanUp do anything.
        /// </summary>
        TraceToolSettings.CleanUpLimit cleanUpLimit;
        /// <summary>
        /// Number of days to keep under Days, or number of zips to keep per category under Files.
        /// </summary>
        int cleanUpValue;
        readonly TraceToolSettings traceToolSettings;

        /// <summary>
        /// Starts from a freshly constructed TraceToolSettings.
        /// </summary>
        public AutoCleanUp() : this(new TraceToolSettings())
        {
        }

        public AutoCleanUp(TraceToolSettings traceToolSettings)
        {
            this.traceToolSettings = traceToolSettings;
            cleanUpLimit = traceToolSettings.CleanUpLimitSchema;
            cleanUpValue = traceToolSettings.CleanUpLimitValue;
            // Reading both values once here means later changes made to the settings object behind
            // this instance's back are not seen; use LimitSchema and LimitValue instead.
            Program.Trace.WriteLine("Auto cleanup schema: " + cleanUpLimit + ", " + cleanUpValue);

            // Must be set before any ZipArchive is created in CompressFiles.
            Xceed.Zip.Licenser.LicenseKey = "XCEED_ZIP_LICENSE_KEY_PLACEHOLDER";
        }

        public TraceToolSettings.CleanUpLimit LimitSchema
        {
            get
            {
                return cleanUpLimit;
            }
            set
            {
                // The setter updates both the cache used by CleanUp and the settings object, but
                // nothing is written to storage until SaveTraceToolSettings runs.
                Program.Trace.WriteLine("Auto cleanup changed to: " + value);
                cleanUpLimit = value;
                traceToolSettings.CleanUpLimitSchema = value;
            }
        }

        public int LimitValue
        {
            get
            {
                return cleanUpValue;
            }
            set
            {
                // Like LimitSchema, updates the cache and the settings object together without
                // saving.
                Program.Trace.WriteLine("Auto cleanup value changed to: " + value);
                cleanUpValue = value;
                traceToolSettings.CleanUpLimitValue = value;
            }
        }

        public List<string> CleanedUpFiles
        {
            get
            {
                // Returns the live list, so its contents change on the next CleanUp call.
                return removedFiles;
            }
        }

        public void SaveTraceToolSettings()
        {
            Program.Trace.WriteLine("Save TraceTool settings");
            // Persists schema and value changes made through LimitSchema and LimitValue.
            traceToolSettings.Save();
        }

        /// <summary>
        /// Deletes old ZIP trace files according to the cleanup schema.
        /// </summary>
        /// <returns>Number of files deleted</returns>
        public uint CleanUp()
        {
            Program.Trace.WriteLine("Cleanup ZIP files now");

            try
            {
                // Cleared first so that CleanedUpFiles reflects only this run, including when the
                // method returns early.
                removedFiles.Clear();

                // Any schema other than Days or Files is treated as disabled and deletes nothing.
                if (cleanUpLimit != TraceToolSettings.CleanUpLimit.Days &&
                    cleanUpLimit != TraceToolSettings.CleanUpLimit.Files)
                {
                    Program.Trace.WriteLine("Nothing to do, cleanup is disabled.");
                    return 0;
                }

                bool isDays = (cleanUpLimit == TraceToolSettings.CleanUpLimit.Days);
                // A new configuration object is created per call, so the file list is read fresh
                // each run.
                IpPbxConfiguration ipPbxConfiguration = new IpPbxConfiguration(Settings.Default.OemName);
                FileInfo[] files = ipPbxConfiguration.GetAllTracingFiles();

                Program.Trace.WriteLine("Found " + files.Length + " trace files.");

                Program.Trace.WriteLine("Create a file cluster, assign files to category.");
                Dictionary<string, List<KeyValuePair<DateTime, string>>> fileCluster =
                    new Dictionary<string, List<KeyValuePair<DateTime, string>>>();
                foreach (FileInfo fi in files)
                {
                    // Process only ZIP files.
                    if (fi.Extension.ToLowerInvariant() != ".zip")
                        continue;

                    // Extract date from ZIP filename und assign it with the specific category.
                    DateTime? dt0 = GetDateFromFilename(fi);
                    // A zip whose name yields no timestamp is never deleted; it only produces a
                    // warning, and it does so again on every run.
                    if (dt0 == null)
                    {
                        string message = string.Format(
                            CultureInfo.CurrentCulture, Resources.StringWarningZipFilename, fi.Name);
                        WriteEventLog(message, EventLogEntryType.Warning);
                        continue;
                    }

                    // Grouping by category makes the Files limit count per trace source, not
                    // across all zips.
                    string catName = GetFileCategoryName(fi);
                    if (!fileCluster.ContainsKey(catName))
                    {
                        Program.Trace.WriteLine("Found file category: " + catName);
                        fileCluster.Add(catName, new List<KeyValuePair<DateTime, string>>());
                    }
                    // The key is the timestamp parsed from the name, not the file system time, so
                    // sorting and age checks follow the name.
                    KeyValuePair<DateTime, string> pair = new KeyValuePair<DateTime, string>(dt0.Value, fi.FullName);
                    fileCluster[catName].Add(pair);
                }

                // Look for files, which must be deleted. 
                List<string> removePaths = new List<string>();

                Program.Trace.WriteLine("Create a list of files to delete.");
                // Each category is sorted and trimmed on its own.
                foreach (List<KeyValuePair<DateTime, string>> pairs in fileCluster.Values)
                {
                    // Sort  list oldest to newest.
                    pairs.Sort(delegate(KeyValuePair<DateTime, string> val1, KeyValuePair<DateTime, string> val2)
                    {
                        return val1.Key.CompareTo(val2.Key);
                    }
                    );
                    if (isDays)
                    {
                        // Determin date to current date.
                        DateTime currentDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                        // With a value of 7, removeDate is midnight seven days before today; a zip
                        // stamped eight days ago goes, one stamped seven days ago at any hour
                        // stays.
                        DateTime removeDate = currentDate.AddDays(-cleanUpValue);
                        for (int i0 = 0; i0 < pairs.Count; i0++)
                        {
                            // The comparison is strict, so a zip stamped exactly at removeDate is
                            // kept.
                            if (pairs[i0].Key < removeDate)
                                removePaths.Add(pairs[i0].Value);
                        }
                    }
                    else
                    {
                        // With five zips and a value of 3, Count minus value is 2 and the two
                        // oldest (indices 0 and 1) are removed; with three or fewer zips nothing
                        // is removed.
                        if (pairs.Count - cleanUpValue >= 1)
                        {
                            // Remove the oldes files.
                            for (int i0 = 0; i0 < pairs.Count - cleanUpValue; i0++)
                                removePaths.Add(pairs[i0].Value);
                        }
                    }
                }

                // Delete outstanding files.
                foreach (string str in removePaths)
                {
                    Program.Trace.WriteLine("Delete file: " + str);

                    // A failed delete, for example on a locked file, is logged and skipped so the
                    // remaining files are still processed.
                    try
                    {
                        System.IO.File.Delete(str);
                        // Recorded only after Delete returns, so the count includes only files
                        // actually removed.
                        removedFiles.Add(str);
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                    }
                }

                // Return the number of files deleted.
                return (uint)removedFiles.Count;
            }
            catch (Exception ex)
            {
                // On an error here the method returns 0 even if some files were deleted before it;
                // removedFiles still lists them.
                LogException(ex);
            }

            // Error occured.
            return 0;
        }

        /// <summary>
        /// Returns the number of archives written in this run; files already ending in .zip are
        /// left for CleanUp.
        /// </summary>
        public int CompressFiles()
        {
            // Counts only archives whose update completed without an exception.
            int i0 = 0;

            Program.Trace.WriteLine("Compress files now");

            try
            {
                // Bring down the process priority.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

                IpPbxConfiguration ipPbxConfiguration = new IpPbxConfiguration(Settings.Default.OemName);
                FileInfo[] files = ipPbxConfiguration.GetAllTracingFiles();

                Program.Trace.WriteLine("Found " + files.Length + " trace files.");

                Dictionary<string, List<FileInfo>> dictionary = new Dictionary<string, List<FileInfo>>();
                Program.Trace.WriteLine("Create file cluster, assign files to category.");
                // Non-zip files are grouped so that within each category the newest one, still
                // being written by its service, can be left out.
                foreach (FileInfo fi in files)
                {
                    // Don't process ZIP files.
                    if (fi.Extension.ToLowerInvariant() == ".zip")
                        continue;

                    string catName = GetFileCategoryName(fi);
                    if (!dictionary.ContainsKey(catName))
                    {
                        Program.Trace.WriteLine("Found file category: " + catName);
                        dictionary.Add(catName, new List<FileInfo>());
                    }
                    dictionary[catName].Add(fi);
                }

                Program.Trace.WriteLine("Create a list of files to compress.");
                foreach (List<FileInfo> fileList in dictionary.Values)
                {
                    // PROCESS LOGIC:
                    // Sort list oldest to newest.
                    // The newest file will be stored as is. This is in use by the system.
                    // All other files must be compressed.

                    // Consider DMP files. Do not except one file.
                    int except = 1;
                    // The kept-file count is taken from the first file in the list before sorting;
                    // it assumes a category with a .dmp file holds only dump files, so every dump
                    // gets compressed.
                    if (fileList[0].Extension.ToLowerInvariant() == ".dmp")
                        except = 0;

                    // A category with a single non-dump file is skipped entirely, since that one
                    // file is the newest.
                    if (fileList.Count > except)
                    {
                        // Sort list oldest to newest.
                        fileList.Sort(delegate(FileInfo fi1, FileInfo fi2)
                        {
                            // Equal write times fall back to an ordinal name comparison so the
                            // order, and thus which file counts as newest, is deterministic.
                            long d1 = fi1.LastWriteTime.ToFileTime();
                            long d2 = fi2.LastWriteTime.ToFileTime();
                            // First compare file times, then compare name in alphabetical order.
                            if (d1 != d2)
                                return d1.CompareTo(d2);
                            else
                                return String.Compare(fi1.Name, fi2.Name, StringComparison.Ordinal);
                        }
                        );

                        // Compress all selected files.
                        for (int j = 0; j < (fileList.Count - except); j++)
                        {
                            // Try to access file exclusively.
                            bool hasExclusiveAccess = false;
                            try
                            {
                                // Opening with FileShare.None fails while any other handle is
                                // open, which is how a file still in use is detected and skipped.
                                using (FileStream fs = new FileStream(fileList[j].FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                                {
                                    // An exception from the constructor leaves hasExclusiveAccess
                                    // false.
                                    hasExclusiveAccess = fs.CanWrite;
                                    fs.Close();
                                }
                            }
                            catch (Exception)
                            {
                            }

                            // Test, if exclusive access is possigle.
                            if (!hasExclusiveAccess)
                            {
                                Program.Trace.WriteLine("Can not get exclusive access to file: " + fileList[j].FullName);
                                continue;
                            }

                            // Extract directory name.
                            string path = fileList[j].Directory.FullName;

                            // Create a new base name for the ZIP file.
                            // basename.ext --> basename.ext.zip
                            string basename = fileList[j].Name.Substring(0, fileList[j].Name.Length - fileList[j].Extension.Length);
                            // For "server.log" basename is "server" and extname ".log.zip", so the
                            // archive becomes "server.log.zip".
                            string extname = fileList[j].Extension + ".zip";

                            // If there is no timestamp, the filename will be extended by this information.
                            DateTime? dt0 = GetDateFromFilename(fileList[j]);
                            // A name such as "app-x.log" becomes
                            // "app_x-<yyyyMMdd-HHmmss>.log.zip"; replacing the dash keeps the
                            // appended stamp in split parts 1 and 2 for GetDateFromFilename, and
                            // GetFileCategoryName still cuts at the underscore, giving "app.log"
                            // as for the original file.
                            if (dt0 == null)
                            {
                                // Replace the separator character from '-' against '_'
                                basename = basename.Replace('-', '_');
                                // Add the creation time as timestamp yyyyMMdd-HHmmss.
                                basename += fileList[j].LastWriteTime.ToString("-yyyyMMdd-HHmmss");

                                Program.Trace.WriteLine("Name for ZIP file created.");
                            }

                            // Create temporary filenames.
                            // "base.ext" --> "base.ext.zip"
                            // "base.ext.zip" --> "base-1.ext.zip" ... "base-10.ext.zip"
                            string zipPath = Path.Combine(path, basename) + extname;
                            int count = 1;
                            // The loop keeps counting until a free name is found, so an existing
                            // archive is never overwritten.
                            while (File.Exists(zipPath))
                            {
                                Program.Trace.WriteLine("ZIP file with name " + zipPath + " already exists.");
                                zipPath = Path.Combine(path, basename) + "-" + count + extname;
                                ++count;
                            }


                            // Create an empty ZIP archive
                            ZipArchive zipArchive = new ZipArchive(new DiskFile(zipPath));
                            // The comment records the source file name, since the archive name may
                            // carry a suffix or an added stamp.
                            zipArchive.Comment = "Archive ID: " + Guid.NewGuid().ToString() + Environment.NewLine +
                                    "Original File Name: " + fileList[j].Name + Environment.NewLine +
                                    "Created: " + DateTime.Now.ToString(CultureInfo.InvariantCulture);

                            // Open the source file.
                            DiskFile diskFile = new DiskFile(fileList[j].FullName);

                            // Copy the existing file into the ZIP file.
                            Program.Trace.WriteLine("File " + fileList[j].FullName + " added to archive.");
                            try
                            {
                                // BeginUpdate and EndUpdate bracket the move so the archive is
                                // written as one update; i0 grows only if all three calls return.
                                zipArchive.BeginUpdate();
                                diskFile.MoveTo(zipArchive, true);
                                zipArchive.EndUpdate();

                                ++i0;
                                Program.Trace.WriteLine("Archive " + zipPath + " successfull created.");
                            }
                            catch (Exception ex1)
                            {
                                // A failed archive is logged and the loop continues with the next
                                // file.
                                LogException(ex1);
                            }
                        }
                    }
                }

                // Bring back Windows standard value.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            Program.Trace.WriteLine(i0 + " files compressed");
            return i0;
        }

        /// <summary>
        /// Order matters: the account and its new password must exist before the task is registered
        /// with the same password, and the group step only adds membership.
        /// </summary>
        public void InstallScheduler()
        {
            try
            {
                Program.Trace.WriteLine("Create or update scheduler user");

                string userName = Settings.Default.ScheduledTaskAccount;
                // A new random password is generated on each call, so an existing account gets a
                // password nobody else knows and the task is re-registered with it below.
                string password = GetRandomPassword();
                string account = null;
                string computerPath = null;

                // Add account to local machine.
                using (DirectoryEntry directoryEntry = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture,
                    "WinNT://{0},computer", Environment.MachineName)))
                {
                    // Stays null when Find reports the account as missing, which selects the
                    // create branch.
                    DirectoryEntry user = null;

                    // Test, if task account still exists, then update or create new one.
                    try
                    {
                        // Find signals a missing entry by throwing a COMException; only the
                        // not-found code is swallowed and other codes are rethrown to the outer
                        // handler.
                        user = directoryEntry.Children.Find(userName, "user");
                        Program.Trace.WriteLine("User '" + userName + "' already exists");
                    }
                    catch (COMException ex11)
                    {
                        // Ignore the error that the user could not be found.
                        if (ex11.ErrorCode != unchecked((int)0x800708AD))
                            throw;
                    }

                    // Create new entry for user.
                    if (user == null)
                    {
                        Program.Trace.WriteLine("Create new user '" + userName + "'");
                        user = directoryEntry.Children.Add(userName, "user");
                    }

                    // Full name and description come from resources after
                    // StringConfigParser.Replace has substituted its placeholders.
                    string fullname = StringConfigParser.Replace(Resources.StringAccountFullname);
                    string description = StringConfigParser.Replace(Resources.StringAccountDescription);

                    // The ADS_USER_FLAG_ENUM enumeration 
                    // specifies a set of bit flags that control the 
                    // properties and credentials of Active Directory user objects, under ADSI.
                    // #define ADS_UF_NORMAL_ACCOUNT                   0x200
                    // #define ADS_UF_PASSWORD_CANT_CHANGE             0x40
                    // #define ADS_UF_DONT_EXPIRE_PASSWD               0x10000
                    int flags = (int)(ADAccountOptions.UF_NORMAL_ACCOUNT |
                                      ADAccountOptions.UF_PASSWD_CANT_CHANGE |
                                      ADAccountOptions.UF_DONT_EXPIRE_PASSWD);

                    // flags works out to 0x200 | 0x40 | 0x10000 = 0x10240 (66112); the password,
                    // names and flags are only staged on the entry until CommitChanges writes
                    // them.
                    user.Invoke("SetPassword", new object[] { password });
                    user.InvokeSet("FullName", new object[] { fullname });
                    user.InvokeSet("Description", new object[] { description });
                    user.InvokeSet("UserFlags", new object[] { flags });

                    // Creates the account or applies the update in one step.
                    user.CommitChanges();

                    // Remember the path of the user entry.
                    computerPath = user.Path;
                }

                #region Get services group name
                // Failure to find or translate the group is logged but not fatal; account stays
                // null and only the membership step is skipped.
                try
                {
                    Program.Trace.WriteLine("Read name of the IpPbx services group");

                    IpPbxConfiguration ipPbxConfiguration = new IpPbxConfiguration(Settings.Default.OemName);

                    // Read the services group name.
                    SecurityIdentifier groupSid = ipPbxConfiguration.GetServicesGroupSid();
                    if (groupSid == null)
                    {
                        throw new Exception(StringConfigParser.Replace(Resources.StringErrorServiceGroupNotFound));
                    }
                    // TRACE
                    Program.Trace.WriteLine("Group SID: " + groupSid);

                    // Translating to NTAccount yields "DOMAIN\Group" or a bare name, which the
                    // next block splits.
                    account = groupSid.Translate(typeof(NTAccount)).ToString();

                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
                #endregion

                // Add user to group.
                if (!string.IsNullOrEmpty(account))
                {
                    #region Add user to services group
                    Program.Trace.WriteLine("Add user to the IpPbx services group");

                    string domainName = null;
                    string groupName = null;

                    // For "HOST\IpPbxGroup" domainName is "HOST" and groupName "IpPbxGroup"; only
                    // the first two parts are used.
                    if (account.Contains(@"\"))
                    {
                        string[] token = account.Split(new char[] { '\\' });
                        domainName = token[0];
                        groupName = token[1];
                    }
                    else
                    {
                        // A bare group name is looked up on the local machine.
                        domainName = System.Environment.MachineName;
                        groupName = account;
                    }

                    // TRACE
                    Program.Trace.WriteLine("Domain name: " + domainName);
                    Program.Trace.WriteLine("Group name: " + groupName);

                    using (DirectoryEntry localMachine = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, @"WinNT://{0}", domainName)))
                    {
                        // Find throws if the group does not exist; that escapes to the outer catch
                        // and the task is then not installed.
                        DirectoryEntry admGroup = localMachine.Children.Find(groupName, "group");
                        try
                        {
                            // Invoke wraps COM errors in TargetInvocationException, so the COM
                            // code has to be read from the inner exception.
                            admGroup.Invoke("Add", new object[] { computerPath });
                            Program.Trace.WriteLine("User added to the group");
                        }
                        // Using the original .NET exception is not good enough. The following code must be used.
                        catch (System.Reflection.TargetInvocationException tie)
                        {
                            // Test for exception type according MSDN.
                            if (tie.InnerException is System.Runtime.InteropServices.COMException)
                            {
                                // Test for error code.
                                if (((System.Runtime.InteropServices.COMException)tie.InnerException).ErrorCode == unchecked((int)0x80070562))
                                {
                                    // Ignore case.
                                    Program.Trace.WriteLine("The user is already member of the group");
                                }
                                else
                                {
                                    // Any other COM error is rethrown and, via the outer catch,
                                    // prevents task installation.
                                    throw;
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    #endregion
                }

                // Install Windows Scheduler task.
                InstallScheduler(userName, password);

            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Registers the scheduled task to run under userName with password; callers must pass the
        /// password currently set on that account.
        /// </summary>
        public void InstallScheduler(string userName, string password)
        {
            Program.Trace.WriteLine("Install cleanup task");

            try
            {
                string taskName = StringConfigParser.Replace(Resources.StringNameSchedulerTask);
                string taskDescription = StringConfigParser.Replace(Resources.StringDescriptionSchedulerTask);
                // The task is pointed at the running executable, so it must be installed from the
                // final location of the program.
                string appFilename = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

                // Test, if this is a visual studio process.
                if (appFilename.EndsWith(".vshost.exe"))
                {
                    // ".vshost.exe" is 11 characters, so "App.vshost.exe" becomes "App.exe", the
                    // real program rather than the debugger host.
                    appFilename = appFilename.Substring(0, appFilename.Length - 11) + ".exe";
                }

                bool taskExists = false;

                // If the OS version is 6.0 or greater given the account the rights to log on as a batch job.
                if (System.Environment.OSVersion.Version.Major >= 6)
                {
                    // The right to log on as a batch job lets the account run the task with a
                    // stored password; it is granted before registration.
                    AddAccountRights(userName, "SeBatchLogonRight");
                }

                #region UNSAFE CODE BEGIN
                // The following code is unsafe since TaskService interface is not thread safe but can create 
                // some inconsistencies in the RootFolder object. The problem appears when a reference count is
                // lost if a DLL belonging to the task scheduler library is accessed from different threads.

                TaskService service = new TaskService();
                try
                {
                    // The true argument makes DeleteTask throw FileNotFoundException when the task
                    // is absent, so taskExists ends up true only when an old task was actually
                    // removed.
                    service.RootFolder.DeleteTask(taskName, true);
                    taskExists = true;
                }
                catch (System.IO.FileNotFoundException)
                {
                    // File not found exception can be ignored.
                }

                // Create a new task definition and assign properties.
                TaskDefinition td = service.NewTask();
                // These are the command-line switches this program reads to run CompressFiles and
                // CleanUp unattended.
                ExecAction eAction = new ExecAction(appFilename, "/compress /cleanup", null);
                td.RegistrationInfo.Author = Settings.Default.OemName;
                td.RegistrationInfo.Description = taskDescription;
                td.Actions.Add(eAction);

                // DailyTrigger actually repeats only n days. This does not work.
                // Use Daily Trigger for Windows XP, otherwise use TimeTrigger.
                if (service.HighestSupportedVersion.Minor < 2)
                {
                    // Create a trigger that will fire the task every 15 minutes.
                    DailyTrigger repeatingTrigger = td.Triggers.Add(new DailyTrigger(1));
                    // On the older scheduler interface the daily trigger starts at today's
                    // midnight and repeats every 15 minutes within a 24-hour window, which repeats
                    // each day.
                    repeatingTrigger.StartBoundary = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                    repeatingTrigger.Repetition.Duration = TimeSpan.FromHours(24);
                    repeatingTrigger.Repetition.Interval = TimeSpan.FromMinutes(15);
                    repeatingTrigger.Repetition.StopAtDurationEnd = false;
                }
                else
                {
                    // Create a trigger that will fire the task every 15 minutes.
                    TimeTrigger repeatingTrigger = td.Triggers.Add(new TimeTrigger());
                    // The start boundary is today at 00:00 plus the current second value, with
                    // repetition every 15 minutes and no end.
                    repeatingTrigger.StartBoundary = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, DateTime.Now.Second);
                    // RandomDelay adds up to 5 minutes of jitter to each run.
                    repeatingTrigger.Repetition.Interval = TimeSpan.FromMinutes(15);
                    repeatingTrigger.Repetition.StopAtDurationEnd = false;
                    // This option is only supported for Task Scheduler 2.0.
                    repeatingTrigger.RandomDelay = TimeSpan.FromMinutes(5);
                }

                // Register the new task, the scheduler user is used to start the task.
                Microsoft.Win32.TaskScheduler.Task t = service.RootFolder.RegisterTaskDefinition(
                    taskName, td,
                    // Note: Flags are only supported by Task Scheduler 2.0!
                    TaskCreation.CreateOrUpdate,
                    userName, password, TaskLogonType.Password, null);

                // Only write to protocol, if the task has been updated or created successfully.
                if (t != null)
                {
                    string message;
                    // Chooses between the "updated" and "created" event texts from whether an old
                    // task was deleted above.
                    if (taskExists)
                    {
                        message = string.Format(CultureInfo.CurrentCulture, Resources.StringInfoTaskUpdated, taskName);
                    }
                    else
                    {
                        message = string.Format(CultureInfo.CurrentCulture, Resources.StringInfoTaskCreated, taskName);
                    }
                    // Only successful registration is recorded as an Information event; failures
                    // go through LogException as errors.
                    WriteEventLog(message, EventLogEntryType.Information);
                }
            }
            catch (Exception ex)
            {
                // Failures in rights, deletion or registration are logged, and the method returns
                // normally.
                LogException(ex);
            }

            #endregion
        }

        /// <summary>
        /// Removes the task by its resource name; if none exists, DeleteTask throws and the absence
        /// is logged as an error event.
        /// </summary>
        public void DeinstallScheduler()
        {
            Program.Trace.WriteLine("Deinstall cleanup task");

            try
            {
                string taskName = StringConfigParser.Replace(Resources.StringNameSchedulerTask);

                TaskService service = new TaskService();
                service.RootFolder.DeleteTask(taskName, true);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Returns true only if a task with exactly this name sits in the scheduler's root folder;
        /// the comparison is case-sensitive and subfolders are not searched.
        /// </summary>
        public bool IsSchedulerInstalled()
        {
            Program.Trace.WriteLine("Search cleanup task");

            try
            {
                string taskName = StringConfigParser.Replace(Resources.StringNameSchedulerTask);

                // Read running tasks.
                TaskService service = new TaskService();
                TaskFolder taskFolder = service.RootFolder;
                foreach (Microsoft.Win32.TaskScheduler.Task task in taskFolder.Tasks)
                {
                    if (task.Name == taskName)
                        return true;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            // Also reached when enumeration fails, so an error reads as "not installed".
            return false;
        }

        #region Write event to system log
        /// <summary>
        /// Writes message under the application's event source, creating that source in the
        /// product's log the first time.
        /// </summary>
        public void WriteEventLog(string message,
                                  EventLogEntryType eventLogEntryType)
        {
            // Null or empty messages are dropped before any tracing.
            if (string.IsNullOrEmpty(message))
                return;

            Program.Trace.WriteLine(
                "Write " + eventLogEntryType + " to event log: " + message);

            try
            {
                string sourceName = Settings.Default.ApplicationName;
                string logName = Settings.Default.ProductName;

                // Create the source, if it does not already exist.
                if (!EventLog.SourceExists(sourceName))
                {
                    // Creating a source requires administrative rights; any failure here or in
                    // WriteEntry is swallowed, so logging cannot break the caller.
                    EventLog.CreateEventSource(sourceName, logName);
                }

                // Write the entry to the event log.
                EventLog.WriteEntry(sourceName, message, eventLogEntryType);
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region Helper methods
        // Helper functions.

        internal string GetFileCategoryName(FileInfo fi)
        {
            // Assign filename to a specific category.
            // Explode file name to top level category
            // filter extension
            string name = fi.Name.ToLowerInvariant();
            // Lowercasing both parts makes categories case-insensitive, so "Server-1.LOG" and
            // "server-2.log" share "server.log".
            string ext = fi.Extension.ToLowerInvariant();

            // Extract file extension of ORIGINAL file.
            // Example trace.log.zip.zip
            if (ext == ".zip")
            {
                // Only one ".zip" is stripped, so "trace.log.zip" is categorized as "trace.log",
                // matching the file it was made from.
                name = name.Substring(0, name.Length - 4);
                ext = new FileInfo(name).Extension.ToLowerInvariant();
            }

            // Process different file types
            int i0;
            switch (ext)
            {
                case ".log":
                    // The prefix before the first dash or underscore names the category, so
                    // "server-1.log" gives "server.log"; a name without one returns name plus
                    // extension, the same for zipped and plain files.
                    i0 = name.IndexOfAny(new char[] { '-', '_' });
                    if (i0 <= 0)
                        return name + ext;
                    return name.Substring(0, i0) + ext;

                case ".dmp":
                    // Dump files split only at an underscore; a name with no underscore, or one
                    // starting with it, becomes its own category.
                    i0 = name.IndexOf('_');
                    if (i0 < 1)
                        return name;
                    return name.Substring(0, i0) + ext;

                case ".etl":
                    i0 = name.IndexOfAny(new char[] { '_', '-' });
                    if (i0 < 1)
                        return name;
                    return name.Substring(0, i0) + ext;

                case ".wav":
                    // All audio traces share one category regardless of name.
                    return "AudioTraces";

                case ".cfg":
                    string insert = string.Empty;
                    // Config files ending in "common" or "mac" get their own categories, so
                    // "x-common.cfg" gives "x-common.cfg" and "x.cfg" gives "x.cfg".
                    if (name.EndsWith("common" + ext))
                        insert = "-common";
                    if (name.EndsWith("mac" + ext))
                        insert = "-mac";
                    int i1 = name.IndexOfAny(new char[] { '-', '.' });
                    return name.Substring(0, i1) + insert + ext;

                default:
                    // Unknown extensions use the full name, making each such file a category of
                    // one.
                    return name;
            }
        }

        /// <summary>
        /// Sends the full exception text to the trace and an error event; it relies on
        /// WriteEventLog swallowing its own failures.
        /// </summary>
        void LogException(Exception ex)
        {
            // Write to trace and event log.
            Program.Trace.WriteLine(ex.ToString());

            // The event text is the short message, a blank line, then the full exception with
            // stack trace.
            StringBuilder sb = new StringBuilder(ex.Message);
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append(ex.ToString());
            WriteEventLog(sb.ToString(), EventLogEntryType.Error);
        }

        /// <summary>
        /// Expects names of the form "prefix-yyyyMMdd-HHmmss.ext" or the same with ".zip" appended;
        /// returns null if no such stamp can be parsed.
        /// </summary>
        static DateTime? GetDateFromFilename(FileInfo fi)
        {
            string filename;
            if (fi.Extension.ToLowerInvariant() == ".zip")
            {
                // For a zip, both ".zip" and the original extension are removed, so
                // "trace-<stamp>.log.zip" leaves "trace-<stamp>".
                FileInfo fi1 = new FileInfo(fi.Name.Substring(0, fi.Name.Length - 4));
                filename = fi1.Name.Substring(0, fi1.Name.Length - fi1.Extension.Length);
            }
            else
            {
                filename = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length);
            }

            // Check, that a timestamp is contained in the filename.
            if (filename.IndexOf('-') <= 0)
                return null;

            // The filename has a timestamp.
            string[] split = filename.Split(new char[] { '-' });
            // Needs at least three dash-separated parts; parts 1 and 2 are joined and parsed as
            // date and time, and any further parts are ignored.
            if (split.Length < 3)
                return null;

            try
            {
                // Parsing is exact and culture-invariant, so a prefix that itself contains a dash
                // shifts the parts and yields null.
                return DateTime.ParseExact(split[1] + split[2], "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }

            // Return invalid date.
            return null;
        }

        /// <summary>
        /// Builds a 32-character password from digits, lowercase and uppercase letters and the
        /// symbols '(' through '.', retrying until all four classes appear.
        /// </summary>
        static string GetRandomPassword()
        {
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            byte[] b = new byte[1];
            StringBuilder sb;
            bool[] flags;

            do
            {
                // The buffer and class flags are reset on each attempt, so a retry discards the
                // whole previous string.
                sb = new StringBuilder(32);
                flags = new bool[4];

                for (int idx = 0; idx < 32; idx++)
                {
                    // Get random number.
                    rng.GetBytes(b);
                    // The remainder 0–68 picks the class: 0–9 digit, 10–35 lowercase, 36–61
                    // uppercase, 62–68 symbol; a byte of 200 gives 62 and so a symbol.
                    int itemType = Convert.ToInt32(b[0]) % 69;

                    // Convert random number into item type.
                    if (itemType < 10)
                        itemType = 0;
                    else if (itemType >= 10 && itemType < 36)
                        itemType = 1;
                    else if (itemType >= 36 && itemType < 62)
                        itemType = 2;
                    else if (itemType >= 62)
                        itemType = 3;

                    // A second random byte picks the character within the chosen class.
                    rng.GetBytes(b);
                    int itemValue = Convert.ToInt32(b[0]);
                    char character = '?';

                    // Convert random number into character
                    switch (itemType)
                    {
                        case 0:
                            // The value modulo 10 is added to '0', giving a digit.
                            character = Convert.ToChar('0' + (itemValue % ('9' - '0' + 1)));
                            break;

                        case 1:
                            // The value modulo 26 is added to 'a'.
                            character = Convert.ToChar('a' + (itemValue % ('z' - 'a' + 1)));
                            break;

                        case 2:
                            // The value modulo 26 is added to 'A'.
                            character = Convert.ToChar('A' + (itemValue % ('Z' - 'A' + 1)));
                            break;

                        case 3:
                            // The value modulo 7 is added to '(' (ASCII 40), covering '(' through
                            // '.'; a byte of 45 gives 3 and so '+'.
                            character = Convert.ToChar('(' + (itemValue % 7));
                            break;
                    }

                    // Add character to the result string.
                    sb.Append(character);

                    // Note, that this type of special character has been processed.
                    flags[itemType] = true;
                }
            }
            // Test, that all special character types are contained in the string.
            while (!flags[0] || !flags[1] || !flags[2] || !flags[3]);

            // Reached only once every class flag is set.
            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Add log on as batch job access rights.
        /// </summary>
        /// <param name="account"></param>
        /// <param name="privilegeName"></param>
        private void AddAccountRights(string account, string privilegeName)
        {
            // Both handles start at zero so the finally block frees only what was actually
            // allocated.
            IntPtr hPolicy = IntPtr.Zero;
            IntPtr sid = IntPtr.Zero;
            try
            {
                // Lookup the sid for the account
                int sidSize = 0;
                int domainSize = 0;
                int accountType = 0;
                StringBuilder domainName = new StringBuilder();

                domainSize = domainName.Capacity;
                // This first call passes a null SID and zero size; it fails but sets sidSize and
                // domainSize to the required sizes.
                LookupAccountName(String.Empty, account, sid, ref sidSize, domainName, ref domainSize, ref accountType);
                domainName = new StringBuilder(domainSize);

                // Buffer sized from the first call; the second call must succeed or the Win32
                // error is thrown.
                sid = Marshal.AllocHGlobal(sidSize);
                if (!LookupAccountName(String.Empty, account, sid, ref sidSize, domainName, ref domainSize, ref accountType))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // A default string has zero length and a null buffer, which makes LsaOpenPolicy
                // open the policy of the local machine.
                LSA_UNICODE_STRING system = new LSA_UNICODE_STRING();
                // Full access is requested because adding account rights needs more than read
                // access.
                const int access = (int)LSA_AccessPolicy.POLICY_ALL;
                LSA_OBJECT_ATTRIBUTES objAttrs = new LSA_OBJECT_ATTRIBUTES(true);

                // Any non-zero NTSTATUS is converted and thrown, so InstallScheduler logs it and
                // skips registration.
                uint ret = LsaOpenPolicy(ref system, ref objAttrs, access, out hPolicy);
                if (ret != STATUS_SUCCESS)
                    throw new Win32Exception(LsaNtStatusToWinError(ret));

                LSA_UNICODE_STRING[] userRights = new LSA_UNICODE_STRING[1];
                // Only the single privilege passed in is granted.
                userRights[0] = new LSA_UNICODE_STRING(privilegeName);

                // Adding a right the account already holds still returns success, so repeated
                // installs are fine.
                ret = LsaAddAccountRights(hPolicy, sid, userRights, userRights.Length);
                if (ret != STATUS_SUCCESS)
                    throw new Win32Exception(LsaNtStatusToWinError(ret));
            }
            finally
            {
                // The finally block runs on success and on every throw above, releasing the SID
                // buffer and the policy handle.
                if (sid != IntPtr.Zero)
                    Marshal.FreeHGlobal(sid);
                if (hPolicy != IntPtr.Zero)
                    LsaClose(hPolicy);
            }
        }
    }
}
