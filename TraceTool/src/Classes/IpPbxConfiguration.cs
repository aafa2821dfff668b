/*
 * Finds, reads and sets the trace and memory-dump folders of an installed product, and collects
 * files from them by extension and date. Folder paths come from the TraceLevelSet in traceLevelSet
 * and are cached lazily in diTracePath and diDumpPath. A DirectoryInfo named PATH_NOT_FOUND
 * records a lookup that found no path, so that lookup is not repeated. The setters normalise the
 * path, create the folder, add full-control rules and then write the path back. Native kernel32
 * and msi.dll calls canonicalise paths and query Windows Installer; where those libraries cannot
 * be loaded, the code falls back to managed paths or reports nothing installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using TraceTool.Properties;

namespace TraceTool.Classes
{
    internal class IpPbxConfiguration
    {
        /// <summary>
        /// Sentinel directory name stored in diDumpPath or diTracePath after a lookup returned no
        /// path. The Valid… properties and the Get…Folder methods compare Name against it and treat
        /// a match as "no folder".
        /// </summary>
        private const string InvalidPath = "PATH_NOT_FOUND";
        /// <summary>
        /// Used only by GetServicesGroupSid to build its registry path; traceLevelSet is built from
        /// Settings.Default.OemName instead.
        /// </summary>
        private readonly string oemName;
        /// <summary>
        /// Null means the dump folder has not been looked up yet. After a lookup it holds either
        /// the sentinel or the normalised folder.
        /// </summary>
        private DirectoryInfo diDumpPath;
        /// <summary>
        /// Trace-folder cache with the same three states as diDumpPath: null, sentinel, or
        /// normalised folder.
        /// </summary>
        private DirectoryInfo diTracePath;
        /// <summary>
        /// Buffer capacity for the native path calls. GetNormalizedDirectoryInfo also uses it as
        /// the longest existing path it will normalise.
        /// </summary>
        private const int MAX_PATH = 260; // From minwindef.h

        #region ###  External Code  ####

        /// <summary>
        /// Writes the long form of a short 8.3 path into lpszLongPath and returns its length in
        /// characters, or 0 on failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern uint GetLongPathName(
          string lpszShortPath,
          [System.Runtime.InteropServices.Out] StringBuilder lpszLongPath,
          uint cchBuffer
        );

        /// <summary>
        /// Writes the 8.3 short form of a path into the buffer and returns its length, or 0 when it
        /// fails, for example when the path does not exist. CompareDirectory relies on this to make
        /// different spellings of one folder equal.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32",
            SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern uint GetShortPathName(
            string lpszlongPath,
            [System.Runtime.InteropServices.Out] StringBuilder lpszShortPath,
            uint cchBuffer
        );

        /// <summary>
        /// GetMsiProductInfo calls this twice: first with len 0 to learn the value's length, then
        /// with a buffer of that size.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int MsiGetProductInfo(string product,
                                                    string property,
                                                    [System.Runtime.InteropServices.Out] StringBuilder valueBuf,
                                                    ref int len);

        /// <summary>
        /// Writes into the buffer the braced product code that owns the given component;
        /// GetMsiProductCode treats a return of 0 as success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int MsiGetProductCode(string component,
                                                    [System.Runtime.InteropServices.Out] StringBuilder product);

        /// <summary>
        /// Returns the component's install state and writes its key path into path. pathLength goes
        /// in as the buffer capacity and comes back as the number of characters written.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern InstallState MsiLocateComponent(string component,
                                                              [System.Runtime.InteropServices.Out] StringBuilder path,
                                                              ref int pathLength);
        // ReSharper disable InconsistentNaming
        public struct INSTALLPROPERTY
        {
            /// <summary>
            /// Windows Installer property names meant as the property argument of
            /// GetMsiProductInfoIpPbx.
            /// </summary>
            public const string INSTALLEDPRODUCTNAME = "InstalledProductName";
            public const string VERSIONSTRING        = "VersionString";
            public const string HELPLINK             = "HelpLink";
            public const string HELPTELEPHONE        = "HelpTelephone";
            public const string INSTALLLOCATION      = "InstallLocation";
            public const string INSTALLSOURCE        = "InstallSource";
            public const string INSTALLDATE          = "InstallDate";
            public const string PUBLISHER            = "Publisher";
            public const string LOCALPACKAGE         = "LocalPackage";
            public const string URLINFOABOUT         = "URLInfoAbout";
            public const string URLUPDATEINFO        = "URLUpdateInfo";
            public const string VERSIONMINOR         = "VersionMinor";
            public const string VERSIONMAJOR         = "VersionMajor";
            public const string PACKAGENAME          = "PackageName";
            public const string TRANSFORMS           = "Transforms";
            public const string LANGUAGE             = "Language";
            public const string PRODUCTNAME          = "ProductName";
            public const string ASSIGNMENTTYPE       = "AssignmentType";
            public const string PACKAGECODE          = "PackageCode";
            public const string VERSION              = "Version";
        }

        /// <summary>
        /// Win32 codes returned by MsiGetProductInfo. GetMsiProductInfo expects ERROR_MORE_DATA
        /// from its first call and ERROR_SUCCESS from its second.
        /// </summary>
        private enum ProductInfoReturn
        {
            ERROR_SUCCESS            = 0,
            ERROR_INVALID_PARAMETER  = 87,
            ERROR_MORE_DATA          = 234,
            ERROR_UNKNOWN_PRODUCT    = 1605,
            ERROR_UNKNOWN_PROPERTY   = 1608,
            ERROR_BAD_CONFIGURATION  = 1610
        }

        /// <summary>
        /// States returned by MsiLocateComponent. GetMsiComponentDir accepts only
        /// INSTALLSTATE_LOCAL.
        /// </summary>
        private enum InstallState
        {
            INSTALLSTATE_NOTUSED = -7, // component disabled
            INSTALLSTATE_BADCONFIG = -6, // configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5, // installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4, // run from source, source is unavailable
            INSTALLSTATE_MOREDATA = -3, // return buffer overflow
            INSTALLSTATE_INVALIDARG = -2, // invalid function argument
            INSTALLSTATE_UNKNOWN = -1, // unrecognized product or feature
            INSTALLSTATE_BROKEN = 0, // broken
            INSTALLSTATE_ADVERTISED = 1, // advertised feature
            INSTALLSTATE_REMOVED = 1, // component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2, // uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3, // installed on local drive
            INSTALLSTATE_SOURCE = 4, // run from source, CD or net
            INSTALLSTATE_DEFAULT = 5 // use default, local or source
        }
        #endregion
        #region ###  Constructor  ####
        /// <summary>
        /// Backend that reads and stores both folder paths and supplies InstalledTraceApplication.
        /// </summary>
        private readonly TraceLevelSet traceLevelSet = new TraceLevelSet(Settings.Default.OemName);
        /// <summary>
        /// Only stores oemName; no folder is read until a property or method first needs it.
        /// </summary>
        public IpPbxConfiguration(string oemName)
        {
            this.oemName = oemName;
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        #endregion

        #region  ### public readonly  ####
        /// <summary>
        /// True only when the lazy lookup succeeded and left a real path. Any exception from the
        /// lookup yields false. The folder does not have to exist, because
        /// GetNormalizedDirectoryInfo wraps a missing path as it is.
        /// </summary>
        public bool ValidMemoryDumpFolder
        {
            get
            {
                try
                {
                    if (diDumpPath == null)
                    {
                        GetMemoryDumpFolder();
                    }
                }
                catch
                {
                    return false;
                }
                return diDumpPath != null && diDumpPath.Name != InvalidPath;
            }
        }
        /// <summary>
        /// Trace-folder counterpart of ValidMemoryDumpFolder, with the same rules.
        /// </summary>
        public bool ValidTraceFolder
        {
            get
            {
                try
                {
                    if (diTracePath == null)
                    {
                        GetTraceFolder();
                    }
                }
                catch
                {
                    return false;
                }
                return diTracePath != null && diTracePath.Name != InvalidPath;
            }
        }
        public int InstalledTraceApplication => traceLevelSet.InstalledApplicationCount;
        #endregion
        #region ### Member functions ###
        /// <summary>
        /// Order: normalise, then create the folder and set its rules, then store the path. If
        /// SetDefaultAccessRights throws, diDumpPath already holds the new folder while
        /// traceLevelSet keeps the old path. value must be non-empty, and if the folder exists its
        /// length must be 2 to 260 characters; otherwise diDumpPath becomes null before the rules
        /// are applied.
        /// </summary>
        public void SetMemoryDumpFolder(string value)
        {
            diDumpPath = GetNormalizedDirectoryInfo(value);
            SetDefaultAccessRights(diDumpPath);
            traceLevelSet.SetMemoryDumpFilePath(diDumpPath.FullName);
        }

        /// <summary>
        /// Returns "" when no path is configured. An existing stored path such as C:\Dumps\ comes
        /// back as C:\Dumps.
        /// </summary>
        public string GetMemoryDumpFolder()
        {
            if (diDumpPath != null)
            {
                return diDumpPath.Name == InvalidPath ? "" : diDumpPath.FullName;
            }
            // The sentinel is set before the read, so an empty result or an exception from
            // GetMemoryDumpFilePath leaves it in place, and later calls return "" without asking
            // again.
            diDumpPath = new DirectoryInfo(InvalidPath);
            string regPath = traceLevelSet.GetMemoryDumpFilePath();
            if (String.IsNullOrEmpty(regPath))
            {
                return "";
            }
            diDumpPath = GetNormalizedDirectoryInfo(regPath);
            return diDumpPath.FullName;
        }
        /// <summary>
        /// Same steps and preconditions as SetMemoryDumpFolder, applied to the trace folder.
        /// </summary>
        public void SetTraceFolder(string value)
        {
            diTracePath = GetNormalizedDirectoryInfo(value);
            SetDefaultAccessRights(diTracePath);
            traceLevelSet.SetTraceFilePath(diTracePath.FullName);
        }

        /// <summary>
        /// Same caching and sentinel rules as GetMemoryDumpFolder, applied to the trace folder.
        /// </summary>
        public string GetTraceFolder()
        {
            if (diTracePath != null)
            {
                return diTracePath.Name == InvalidPath ? "" : diTracePath.FullName;
            }
            diTracePath = new DirectoryInfo(InvalidPath);
            string regPath = traceLevelSet.GetTraceFilePath();
            if (String.IsNullOrEmpty(regPath))
            {
                return "";
            }
            diTracePath = GetNormalizedDirectoryInfo(regPath);
            return diTracePath.FullName;
        }
        /// <summary>
        /// Total bytes of the files directly in the dump folder, or 0 when no dump folder is
        /// configured.
        /// </summary>
        public long GetSumOfFilesMemoryDumpFolderLong()
        {
            return ValidMemoryDumpFolder ? (GetSumOfFileLength(this.diDumpPath)) : 0;
        }
        public string GetSumOfFilesMemoryDumpFolder()
        {
            return ValidMemoryDumpFolder ? (GetSumOfFiles(this.diDumpPath)) : "";
        }

        /// <summary>
        /// Tries the 64-bit registry view first, then the 32-bit view. Returns null when neither
        /// view has the key.
        /// </summary>
        public static Microsoft.Win32.RegistryKey Open64Or32BitSubKey(Microsoft.Win32.RegistryHive hive, string path, bool writable)
        {
            var regPath = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);
            Microsoft.Win32.RegistryKey subKey = regPath.OpenSubKey(path, writable);
            if (subKey != null)
            {
                return subKey;
            }
            regPath = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry32);
            return regPath.OpenSubKey(path, writable);
        }

        /// <summary>
        /// Reads the AdminGroupSID string from
        /// HKLM\SOFTWARE\&lt;oemName&gt;\General\CurrentVersion\Options. Returns null when the key
        /// is missing, the value is empty, or anything throws, including a malformed SID string.
        /// SetDefaultAccessRights adds a rule for this group when it is not null.
        /// </summary>
        public SecurityIdentifier GetServicesGroupSid()
        {
            try
            {
                string path = "SOFTWARE\\" + oemName + "\\General\\CurrentVersion\\Options";
                Microsoft.Win32.RegistryKey subKey = Open64Or32BitSubKey(Microsoft.Win32.RegistryHive.LocalMachine, path, false);
                if (subKey == null)
                {
                    return null;
                }

                string groupSid = subKey.GetValue("AdminGroupSID", "").ToString();
                return String.IsNullOrEmpty(groupSid) ? null : new SecurityIdentifier(groupSid);
            }
            catch
            {
                return null;
            }
        }
        public string GetSumOfFilesTraceFolder()
        {
            return ValidTraceFolder ? GetSumOfFiles(this.diTracePath) : "";
        }
        #endregion
        #region ### static functions ###
        /// <summary>
        /// Compares in stages: case-insensitive text, then 8.3 short names of the arguments, then
        /// upper-cased text without trailing separators, then with NLog-style placeholders
        /// replaced. For example, C:\Temp\ and c:\temp fail the first test; when the folder exists,
        /// both short names match. Short names are taken from the unexpanded arguments, while the
        /// fallback strings are the expanded ones.
        /// </summary>
        public static bool CompareDirectory(string dir1, string dir2)
        {
            if (String.Compare(dir1, dir2, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }
            string newDir1 = Environment.ExpandEnvironmentVariables(dir1);
            string newDir2 = Environment.ExpandEnvironmentVariables(dir2);
            var sb = new StringBuilder(MAX_PATH);
            var sb2 = new StringBuilder(MAX_PATH);
            uint ret1 = 0, ret2 = 0;
            try
            {
                ret1 = GetShortPathName(dir1, sb, (uint)sb.Capacity);
                ret2 = GetShortPathName(dir2, sb2, (uint)sb2.Capacity);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No kernel32 (Mono on Linux): the expanded full paths are compared.
            }
            // Short names are used only when both calls succeed, so one short form is never
            // compared with one long form.
            if (ret1 > 0 && ret2 > 0)
            {
                newDir1 = sb.ToString();
                newDir2 = sb2.ToString();
            }

            // Upper-casing and trimming trailing separators make C:\LOGS\ equal to c:\logs.
            newDir1 = newDir1.ToUpperInvariant().TrimEnd(System.IO.Path.DirectorySeparatorChar);
            newDir2 = newDir2.ToUpperInvariant().TrimEnd(System.IO.Path.DirectorySeparatorChar);
            if (newDir1 == newDir2)
            {
                return true;
            }
            // Both strings are already upper case at this point, so the placeholders in
            // ApplyNLogWorkaround are written in upper case to match.
            ApplyNLogWorkaround(ref newDir1, ref newDir2);
            return (newDir1 == newDir2);
        }

        /// <summary>
        /// Adds up only the files directly in di, not in subfolders. A missing directory gives 0.
        /// </summary>
        public static long GetSumOfFileLength(DirectoryInfo di)
        {
            if (!di.Exists)
            {
                return 0;
            }
            long length = 0;
            // File names may be randomly deleted while the FileInfo objects are being created.
            foreach (FileInfo fi in di.GetFiles())
            {
                try
                {
                    length += fi.Length;
                }
                catch (FileNotFoundException)
                {
                }
            }
            return length;
        }

        /// <summary>
        /// Picks the unit by size and formats through resource strings. For example, 1,610,612,736
        /// bytes gives 1.5 with the GB format, 5,242,880 gives 5 with MB, and 512 gives 0.5 with
        /// KB.
        /// </summary>
        public string GetSumOfFiles(DirectoryInfo di)
        {
            var length = GetSumOfFileLength(di);
            // 1024*1024*1024 = 1,073,741,824 still fits in int, so the constant does not overflow
            // before it is compared with the long.
            if (length >= 1024 * 1024 * 1024)
            {
                return String.Format(Resources.StringUsedGB, (length / (1024.0 * 1024.0 * 1024.0)));
            }
            return length >= 1024 * 1024 ? 
                String.Format(Resources.StringUsedMB, (length / (1024.0 * 1024.0))): 
                String.Format(Resources.StringUsedKB, (length / 1024.0));
        }

        /// <summary>
        /// GetFiles also matches *.log.zip, so compressed logs are included.
        /// </summary>
        public string[] GetTraceFiles(DateTime dateBegin, DateTime dateEnd)
        {
            return !ValidTraceFolder ? new string[0] : GetFiles(new DirectoryInfo(GetTraceFolder()), "*.log", dateBegin, dateEnd);
        }

        /// <summary>
        /// Checks that the folder exists instead of checking ValidTraceFolder, and returns an empty
        /// list when it does not.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> GetProvisioningFiles(DateTime dateBegin, DateTime dateEnd)
        {
            var info = new DirectoryInfo(GetTraceFolder());
            return !info.Exists ? new System.Collections.Generic.List<string>() : GetFiles(info, "*.cfg", dateBegin, dateEnd);
        }

        public string[] GetWaveFiles(DateTime dateBegin, DateTime dateEnd)
        {
            return !ValidTraceFolder ? new string[0] : GetFiles(new DirectoryInfo(GetTraceFolder()), "*.wav", dateBegin, dateEnd);
        }

        public string[] GetMemoryDumpFiles(DateTime dateBegin, DateTime dateEnd)
        {
            return !ValidMemoryDumpFolder ? new string[0] : GetFiles(new DirectoryInfo(GetMemoryDumpFolder()), "*.dmp", dateBegin, dateEnd);
        }

        /// <summary>
        /// Same search as GetMemoryDumpFiles, but keeps only files of at most 1,048,576 bytes, so
        /// its result is a subset of that method's result.
        /// </summary>
        public string[] GetMemoryMinidumpFiles(DateTime dateBegin, DateTime dateEnd)
        {
            return !ValidMemoryDumpFolder ? new string[0] : GetFiles(new DirectoryInfo(GetMemoryDumpFolder()), "*.dmp", dateBegin, dateEnd, 1024 * 1024);
        }

        public string[] GetEventTraceLogFiles(DateTime dateBegin, DateTime dateEnd)
        {
            return !ValidTraceFolder ? new string[0] : GetFiles(new DirectoryInfo(GetTraceFolder()), "*.etl", dateBegin, dateEnd);
        }

        /// <summary>
        /// Searches the running runtime's directory for mscordacwks.dll and its .zip form. MinValue
        /// and MaxValue turn the date filter off.
        /// </summary>
        public static string[] GetDotNetFiles()
        {
            var probingFolder = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
            var info = new DirectoryInfo(probingFolder);
            return GetFiles(info, "mscordacwks.dll", DateTime.MinValue, DateTime.MaxValue);
        }

        /// <summary>
        /// Lists every file matching the seven pattern/folder rows, top level only, with no date
        /// filter. Rows whose folder is empty or missing are skipped. The result keeps row order.
        /// </summary>
        public FileInfo[] GetAllTracingFiles()
        {
            string[,] fileTypeList =
            {
                {"*.log", GetTraceFolder()},
                {"*.wav", GetTraceFolder()},
                {"*.etl", GetTraceFolder()},
                {"*.zip", GetTraceFolder()},
                {"*.cfg", GetTraceFolder()},
                {"*.dmp", GetMemoryDumpFolder()},
                {"*.zip", GetMemoryDumpFolder()}
            };
            // One slot per row. Skipped rows stay null and the second loop passes over them.
            FileInfo[][] fInfo = new FileInfo[fileTypeList.GetLength(0)][];
            int numberOfFiles = 0;
            for (int i = 0; i < fileTypeList.GetLength(0); i++)
            {
                string fileType = fileTypeList[i, 0];
                string dir = fileTypeList[i, 1];
                if (string.IsNullOrEmpty(fileType) || string.IsNullOrEmpty(dir))
                {
                    continue;
                }
                var info = new DirectoryInfo(dir);
                if (!info.Exists)
                {
                    continue;
                }
                fInfo[i] = info.GetFiles(fileType, SearchOption.TopDirectoryOnly);
                numberOfFiles += fInfo[i].Length;
            }
            // The count from the first pass sizes the result exactly. With no files, an empty
            // array is returned, not null.
            var filesInfo = new FileInfo[numberOfFiles];
            if (numberOfFiles <= 0)
            {
                return filesInfo;
            }
            int newIndex = 0;
            for (int index = 0; index < fileTypeList.GetLength(0); index++)
            {
                if (fInfo[index] == null)
                {
                    continue;
                }
                for (int index2 = 0; index2 < fInfo[index].Length; index2++)
                {
                    filesInfo[newIndex++] = fInfo[index][index2];
                }
            }
            return filesInfo;
        }

        /// <summary>
        /// Runs regedit /E "&lt;outputFile&gt;" "&lt;registryPath&gt;" to export a key, waiting at
        /// most 15 seconds. Throws FileNotFoundException when regedit or the exported file is
        /// missing, and InvalidProgramException on a non-zero exit code.
        /// </summary>
        public void SaveRegistryKey(string registryPath, string outputFile)
        {
            string regeditPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            regeditPath = Path.Combine(regeditPath, "regedit.exe");
            if (!File.Exists(regeditPath))
            {
                throw new FileNotFoundException(String.Format(Resources.StringErrorFileNotFound, regeditPath));
            }
            var startInfo = new ProcessStartInfo
            {
                FileName = regeditPath,
                Arguments = "/E \"" + StripQuotes(outputFile) + "\" \"" + StripQuotes(registryPath) + "\"",
                UseShellExecute = false
            };
            Process proc = Process.Start(startInfo);
            if (proc == null)
            {
                throw new FileNotFoundException(String.Format(Resources.StringErrorFileNotFound, startInfo.FileName));
            }
            proc.WaitForExit(15000);
            if (proc.ExitCode != 0)
            {
                throw new InvalidProgramException(String.Format(Resources.StringErrorProgramError, startInfo.FileName, proc.ExitCode));
            }
            if (!File.Exists(outputFile))
            {
                throw new FileNotFoundException(String.Format(Resources.StringErrorExportRegistryToFile, outputFile), outputFile);
            }
        }

        /// <summary>
        /// Removes every double quote, so a value cannot close its quoted argument early; null
        /// stays null.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", "");
        }

        /// <summary>
        /// Returns the folder of a fixed Windows Installer component. Returns "" when the component
        /// is not installed locally or the folder does not exist.
        /// </summary>
        public static string GetInstallationPathIpPbxX64()
        {
            string retVal = GetMsiComponentDir(new Guid("2cb5e286-1721-4866-a684-29c5da7645ee"));
            return Directory.Exists(retVal) ? retVal : "";
        }

        /// <summary>
        /// Same as GetInstallationPathIpPbxX64, using a different component code.
        /// </summary>
        public static string GetInstallationPathIpPbxX86()
        {
            string retVal = GetMsiComponentDir(new Guid("487A3251-7FC1-440C-B273-F9C9CED0CEC5"));
            return Directory.Exists(retVal) ? retVal : "";
        }

        /// <summary>
        /// Maps the same component as GetInstallationPathIpPbxX64 to its product code, then reads
        /// one property. Returns "" when no product owns that component.
        /// </summary>
        public static string GetMsiProductInfoIpPbx(string property)
        {
            Guid xPressCode = GetMsiProductCode(new Guid("2cb5e286-1721-4866-a684-29c5da7645ee"));
            return xPressCode == Guid.Empty ? "" : GetMsiProductInfo(xPressCode, property);
        }
        #endregion
        #region ### static member functions ###

        /// <summary>
        /// Returns the directory that holds the component's key path. Returns "" unless msi.dll
        /// reports INSTALLSTATE_LOCAL with a non-empty path and that directory exists; a path
        /// FileInfo cannot parse also gives "".
        /// </summary>
        public static string GetMsiComponentDir(Guid componentGuid)
        {
            // In String.Format, doubled braces are literal braces, so the result is the upper-case
            // GUID wrapped in { and }.
            const string guidFormat = "{{{0}}}";
            string msiComponentStr = String.Format(guidFormat, componentGuid.ToString().ToUpperInvariant());
            var sb = new StringBuilder(MAX_PATH);
            int size = sb.Capacity;
            InstallState state;
            try
            {
                state = MsiLocateComponent(msiComponentStr, sb, ref size);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No msi.dll (Mono on Linux): not installed.
                return "";
            }
            if (state != InstallState.INSTALLSTATE_LOCAL || size == 0)
            {
                return "";
            }
            try
            {
                FileInfo fi = new FileInfo(sb.ToString());
                DirectoryInfo dirDir;
                dirDir = fi.Directory;
                if (dirDir != null && dirDir.Exists)
                {
                    return dirDir.FullName;
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Creates the folder if needed and reads its security descriptor. Then it adds inheritable
        /// full-control allow rules for Administrators, LocalSystem, NetworkService and the
        /// configured services group, and writes the descriptor back.
        /// </summary>
        private void SetDefaultAccessRights(DirectoryInfo dir)
        {
            if (!dir.Exists)
            {
                dir.Create();
            }
            var security = new DirectorySecurity(dir.FullName, AccessControlSections.All);
            var sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            security.AddAccessRule(GetDefaultAccessRule(sid));
            sid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            security.AddAccessRule(GetDefaultAccessRule(sid));
            // NetworkService is added only above Windows version 5.0: 5.0 is skipped, while 5.1
            // and 6.1 get the rule.
            if (Environment.OSVersion.Version.Major > 5 ||
                (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor > 0))
            {
                sid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                security.AddAccessRule(GetDefaultAccessRule(sid));
            }
            sid = GetServicesGroupSid();
            if (sid != null)
            {
                security.AddAccessRule(GetDefaultAccessRule(sid));
            }
            dir.SetAccessControl(security);
        }

        /// <summary>
        /// With container and object inheritance, subfolders and files created later inherit the
        /// rule. PropagationFlags.None means it also applies to the folder itself.
        /// </summary>
        private static FileSystemAccessRule GetDefaultAccessRule(IdentityReference identityReference)
        {
            return new FileSystemAccessRule(identityReference,
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow);
        }

        /// <summary>
        /// Null or empty input gives null. A path that does not exist is wrapped unchanged. An
        /// existing path longer than 260 or shorter than 2 characters gives null. Otherwise the
        /// short-then-long round trip replaces 8.3 components with their long names, and one
        /// trailing separator is dropped.
        /// </summary>
        private static DirectoryInfo GetNormalizedDirectoryInfo(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            if (!Directory.Exists(path))
            {
                return new DirectoryInfo(path);
            }
            if (path.Length > MAX_PATH || path.Length < 2)
            {
                return null;
            }
            var sb = new StringBuilder(MAX_PATH);
            var output = new StringBuilder(MAX_PATH);
            try
            {
                GetShortPathName(path, sb, (uint)sb.Capacity);
                GetLongPathName(sb.ToString(), output, (uint)output.Capacity);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No kernel32 (Mono on Linux): the full path.
                output.Append(Path.GetFullPath(path));
            }
            if (output[output.Length - 1] == Path.DirectorySeparatorChar)
            {
                output.Remove(output.Length - 1, 1);
            }
            return new DirectoryInfo(output.ToString());
        }

        /// <summary>
        /// Replaces the upper-cased placeholders for the common application data folder and the OEM
        /// name with their real values. It also turns forward slashes into backslashes and
        /// upper-cases again, because the inserted values keep their own case.
        /// </summary>
        private static void ApplyNLogWorkaround(ref string d1, ref string d2)
        {
            d1 = d1.Replace("${SPECIALFOLDER:FOLDER=COMMONAPPLICATIONDATA}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            d1 = d1.Replace("${OEMNAME}", Settings.Default.OemName);
            d1 = d1.Replace("/", "\\").ToUpperInvariant();
            d2 = d2.Replace("${SPECIALFOLDER:FOLDER=COMMONAPPLICATIONDATA}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            d2 = d2.Replace("${OEMNAME}", Settings.Default.OemName);
            d2 = d2.Replace("/", "\\").ToUpperInvariant();
        }

        /// <summary>
        /// Matches pattern and pattern + ".zip" (for example *.log and *.log.zip) in the top
        /// directory only. Files are filtered by LastWriteTime and, when maxFileSize is given, by
        /// length. The bounds widen to whole days: a begin at 14:30 becomes that day's midnight,
        /// and an end becomes 23:59:59.999 of its day.
        /// </summary>
        private static string[] GetFiles(DirectoryInfo directory, string fileExtension, DateTime dateBegin, DateTime dateEnd, long? maxFileSize = null)
        {
            var fileList = new System.Collections.Generic.List<string>();
            long checkMaxFileSize = maxFileSize.GetValueOrDefault(Int64.MaxValue);
            DateTime firstDate;
            DateTime lastDate;
            // If either bound is at its extreme value, both are dropped and every date passes.
            if (dateBegin == DateTime.MinValue || dateEnd == DateTime.MaxValue)
            {
                firstDate = DateTime.MinValue;
                lastDate = DateTime.MaxValue;
            }
            else
            {
                firstDate = new DateTime(dateBegin.Year, dateBegin.Month, dateBegin.Day, 0, 0, 0, 0);
                lastDate = new DateTime(dateEnd.Year, dateEnd.Month, dateEnd.Day, 23, 59, 59, 999);
            }
            string[] resolutionList = { fileExtension, fileExtension + ".zip" };
            foreach (string extension in resolutionList)
            {
                FileInfo[] fInfo = directory.GetFiles(extension, SearchOption.TopDirectoryOnly);
                if (fInfo.Length == 0)
                {
                    continue;
                }
                // File names may be randomly deleted while the FileInfo objects are being created.
                foreach (FileInfo fi in fInfo)
                {
                    try
                    {
                        if (fi.LastWriteTime >= firstDate && fi.LastWriteTime < lastDate && fi.Length <= checkMaxFileSize)
                        {
                            fileList.Add(fi.FullName);
                        }
                    }
                    catch (FileNotFoundException)
                    {
                    }
                }
            }
            var fileArr = new string[fileList.Count];
            for (int i = 0; i < fileList.Count; i++)
            {
                fileArr[i] = fileList[i];
            }
            return fileArr;
        }
                        
        /// <summary>
        /// Two-call pattern: the first call, with len 0, must return ERROR_MORE_DATA and set len to
        /// the value's length without its terminator. ++len adds room for the terminator before the
        /// second call. Any other result from either call gives "".
        /// </summary>
        private static string GetMsiProductInfo(Guid productCode, string property)
        {
            const string guidFormat = "{{{0}}}";
            string productCodeStr = String.Format(guidFormat, productCode.ToString().ToUpperInvariant());

            var sb = new StringBuilder();
            int len = 0;

            if (MsiGetProductInfo(productCodeStr, property, sb, ref len) != (int)ProductInfoReturn.ERROR_MORE_DATA)
            {
                return "";
            }
            sb = new StringBuilder(++len);

            if (MsiGetProductInfo(productCodeStr, property, sb, ref len) != (int)ProductInfoReturn.ERROR_SUCCESS)
            {
                return "";
            }
            return sb.ToString();
        }

        /// <summary>
        /// The 40-character buffer holds a 38-character braced GUID plus its terminator. A non-zero
        /// return, or a missing msi.dll, gives Guid.Empty, which GetMsiProductInfoIpPbx treats as
        /// not installed.
        /// </summary>
        private static Guid GetMsiProductCode(Guid componentCode)
        {
            const string guidFormat = "{{{0}}}";
            string componentCodeStr = String.Format(guidFormat, componentCode.ToString().ToUpperInvariant());
            var sb = new StringBuilder(40);
            try
            {
                if (MsiGetProductCode(componentCodeStr, sb) == 0)
                {
                    return new Guid(sb.ToString().ToUpperInvariant());
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No msi.dll (Mono on Linux): not installed.
            }
            return Guid.Empty;
        }
        #endregion
    }
}
