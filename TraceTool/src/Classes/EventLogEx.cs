/*
 * Extends EventLog with a Backup method that copies the log named by Log on MachineName to a file
 * through the advapi32 event-log API. The order is to open a handle, back up, then close it, and
 * failures are raised as Win32Exception carrying the system error code.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TraceTool.Classes
{
    public class EventLogEx : EventLog
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr OpenEventLog(string lpUNCServerName, string lpSourceName);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CloseEventLog(IntPtr hEventLog);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool BackupEventLog(IntPtr hEventLog, string backupFile);

        public EventLogEx()
        {
        }

        public EventLogEx(string logName) : base(logName)
        {
        }

        public EventLogEx(string logName, string machineName) : base(logName, machineName)
        {
        }

        public EventLogEx(string logName, string machineName, string source) : base(logName, machineName, source)
        {
        }

        /// <summary>
        /// Throws Win32Exception if the log cannot be opened or the backup call reports failure;
        /// the target file name is passed through unchanged.
        /// </summary>
        public void Backup(string filename)
        {
            var handle = OpenEventLog(MachineName, Log);
            if (handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // The last-error value is read before the handle is closed, since the close
            // would overwrite the marshaller's saved copy.
            var success = BackupEventLog(handle, filename);
            var error = Marshal.GetLastWin32Error();
            // The handle is closed before the result is checked, so a failed backup does not leave
            // it open.
            CloseEventLog(handle);
            if (!success)
            {
                throw new Win32Exception(error);
            }
        }
    }
}
