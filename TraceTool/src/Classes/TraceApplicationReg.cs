/*
 * Reads and writes an application's tracing settings in the local-machine registry under SOFTWARE,
 * the OEM name, the application's path and CurrentVersion. The Tracing key holds per-module DWORD
 * levels and the log file, and the Options key holds the dump path. The constructor picks the
 * registry view once and keeps it in localMachine, which every property and method then uses.
 * LoadSystemSettings pushes the registry's module levels into the base class, and
 * SaveSystemSettings writes the base class's Modules back. GetDifferences builds a copy without a
 * registry key that holds only names and differences.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace TraceTool.Classes
{
    public class TraceApplicationReg : TraceApplication
    {
        /// <summary>
        /// Base key for whichever registry view the constructor settled on; it is null on instances
        /// built by the private constructor.
        /// </summary>
        private readonly RegistryKey localMachine;

        public string DumpPath { get; }

        public TraceApplicationReg(string name, string registryPath, string oemName)
        {
            Name = name;
            // For example, oemName "Oem" and registryPath "App" give
            // SOFTWARE\Oem\App\CurrentVersion\Tracing here and the same path ending in Options for
            // DumpPath.
            FullPath = @"SOFTWARE\" + oemName + @"\" + registryPath + @"\CurrentVersion\Tracing";
            DumpPath = @"SOFTWARE\" + oemName + @"\" + registryPath + @"\CurrentVersion\Options";

            OemName = oemName;

            localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            var regKey = localMachine.OpenSubKey(FullPath);
            var dumpRegKey = localMachine.OpenSubKey(DumpPath);

            // The 64-bit view is tried first; finding either key there counts as installed and
            // marks the application 64-bit.
            IsInstalled = regKey != null || dumpRegKey != null;
            Is64Bit = IsInstalled;
            if (IsInstalled)
            {
                return;
            }
            // Otherwise fall back to the 32-bit view; localMachine stays on this view even when
            // neither key exists, and Is64Bit remains false.
            localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            regKey = localMachine.OpenSubKey(FullPath);
            dumpRegKey = localMachine.OpenSubKey(DumpPath);
            IsInstalled = (regKey != null) || (dumpRegKey != null);
        }

        private TraceApplicationReg()
        {
        }

        public string OemName { get; private set; }

        public override string TraceFilePath
        {
            get
            {
                using (var regKey = localMachine.OpenSubKey(FullPath))
                {
                    if (regKey == null)
                    {
                        return "";
                    }
                    // GetValue expands environment variables in an ExpandString value, so the path
                    // handled here is the expanded one.
                    var value = regKey.GetValue("LogFile", "").ToString();
                    regKey.Close();

                    // Only the directory is exposed: a stored C:\Logs\App.log reads back as
                    // C:\Logs.
                    return String.IsNullOrEmpty(value) ? "" : Path.GetDirectoryName(value);
                }
            }
            set
            {
                using (var regKey = localMachine.OpenSubKey(FullPath, true))
                {
                    if (regKey == null)
                    {
                        // Without an existing Tracing key the assignment is ignored; the key is
                        // never created here.
                        return;
                    }
                    // The file name comes from Name, so setting C:\Logs for an application named
                    // App stores C:\Logs\App.log.
                    var valueStr = Path.Combine(value, Name + ".log");
                    regKey.SetValue("LogFile", valueStr, RegistryValueKind.ExpandString);
                    regKey.Close();
                }
            }
        }

        public override string MemoryDumpFilePath
        {
            get
            {
                using (var regKey = localMachine.OpenSubKey(DumpPath))
                {
                    if (regKey == null)
                    {
                        return "";
                    }
                    var value = regKey.GetValue("DumpPath", "").ToString();
                    regKey.Close();

                    return String.IsNullOrEmpty(value) ? "" : value;
                }
            }
            set
            {
                using (var regKey = localMachine.OpenSubKey(DumpPath, true))
                {
                    if (regKey == null)
                    {
                        return;
                    }
                    regKey.SetValue("DumpPath", value, RegistryValueKind.String);
                    regKey.Close();
                }
            }
        }

        public override void LoadSystemSettings()
        {
            using (var regKey = localMachine.OpenSubKey(FullPath))
            {
                if (regKey == null)
                {
                    return;
                }
                foreach (var name in regKey.GetValueNames())
                {
                    // Only DWORD values are module levels; the Options DWORD is skipped by a
                    // case-insensitive name match.
                    if (regKey.GetValueKind(name) != RegistryValueKind.DWord ||
                        String.Compare(name, "Options", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        continue;
                    }
                    // A value that fails to convert or apply is skipped by the empty catch, and
                    // the loop goes on with the next name.
                    try
                    {
                        // The registry returns a DWORD as int; the unchecked cast keeps its bits,
                        // so -1 becomes 4294967295.
                        var level = unchecked((uint) Convert.ToInt32(regKey.GetValue(name)));
                        SetModuleTraceLevel(name, level);
                    }
                    catch
                    {
                    }
                }
                regKey.Close();
            }
        }

        public override void SaveSystemSettings(bool deleteBeforeSave)
        {
            using (var regKey = localMachine.OpenSubKey(FullPath, true))
            {
                if (regKey == null)
                {
                    return;
                }
                // Clearing first removes module DWORDs that are no longer in Modules; values of
                // other kinds and Options stay.
                if (deleteBeforeSave)
                {
                    foreach (var name in regKey.GetValueNames())
                    {
                        if (regKey.GetValueKind(name) != RegistryValueKind.DWord ||
                            String.Compare(name, "Options", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            continue;
                        }
                        regKey.DeleteValue(name);
                    }
                }
                // Options is written as 182 only when it holds something else; a missing value
                // reads as 0 and so gets written.
                var value = (int) regKey.GetValue("Options", 0);
                if (value != 182)
                {
                    regKey.SetValue("Options", 182);
                }
                // Each module becomes a DWORD named by its key, adding new values or overwriting
                // existing ones.
                foreach (var module in Modules)
                {
                    regKey.SetValue(module.Key, (int) module.Value, RegistryValueKind.DWord);
                }
                regKey.Close();
            }
        }

        public override TraceApplication GetDifferences(TraceApplication traceApplication, Differences diffMode)
        {
            // The private constructor skips the registry probe, so this copy carries only the
            // names and whatever the base overload fills in, and it has no registry key of its
            // own.
            var differences = new TraceApplicationReg
            {
                Name = Name,
                FullPath = FullPath,
                OemName = OemName
            };
            base.GetDifferences(differences, traceApplication, diffMode);
            return (differences);
        }
    }
}
