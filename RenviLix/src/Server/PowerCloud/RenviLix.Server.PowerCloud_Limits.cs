/*
 * Writes the conference room and fax channel maximums into the global configuration and records
 * each actual change in the change log. Both public methods delegate to WriteLimit with their own
 * sub-key and change-log label, and a null limit means unlimited.
 */
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Tracing;
using System;
using SWConfigDataLib.Datamanager;

namespace RenviLix.Server.PowerCloud
{
    class Limits
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.Licensing, typeof(Instance));
        public static void WriteConferenceLimit(int? newLimit)
        {
            WriteLimit("ConferenceRooms", "MaximumNumber", newLimit, "Conference Room Limit");
        }
        
        public static void WriteFaxChannelLimit(int? newLimit)
        {
            WriteLimit("FaxChannel", "MaximumNumber", newLimit, "Fax Channel Limit");
        }

        private static void WriteLimit(string subKey, string valueName, int? newLimit, string changeLogName)
        {
            ClassTrace.Trace("WriteLimit", "SubKey: {0}, ValueName: {1}, Value: {2}", subKey, valueName, newLimit);

            var oldMaxLimit = string.Empty;
            var oldLimit = int.MaxValue;
            // int.MaxValue stands for unlimited on both sides, so a null limit and an explicit
            // int.MaxValue are treated the same.
            var newValue = newLimit ?? int.MaxValue;

            var datamanager = new DMGlobalConfig();
            var value = datamanager.ReadGlobalConfigItem("Global", subKey, valueName, int.MaxValue);
            // A missing item and a stored int.MaxValue both read as unlimited.
            if (value == null || Convert.ToInt32(value) == int.MaxValue)
            {
                oldMaxLimit = "unlimited";
                oldLimit = int.MaxValue;
            }
            else
            {
                oldMaxLimit = value.ToString();
                oldLimit = (int)value;
            }

            string newMaxLimit;

            if (newValue == int.MaxValue)
                newMaxLimit = "unlimited";
            else
                newMaxLimit = newLimit.ToString();

            ClassTrace.Trace("WriteLimit", "OldValue: {0}, NewValue: {1}", oldLimit, newValue);

            // Nothing is written or logged when the value is unchanged. For example, a stored 10
            // with newLimit null gives newValue int.MaxValue, so int.MaxValue is written and the
            // log shows 10 to unlimited. With nothing stored and newLimit null, nothing is
            // written.
            if (newValue != oldLimit)
            {
                datamanager.WriteGlobalConfigItem("Global", subKey, valueName, newValue);
                var changeLog = new SWConfigDataLib.Datamanager.ChangeLog.DMChangeLog("FenveDor Backend");
                changeLog.AddLogEntry(KindOfChange.Modified, string.Empty, changeLogName, "Maximum Number",
                    oldMaxLimit, newMaxLimit);
                changeLog.WriteLogEntries();
            }
        }
    }
}
