using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;

namespace RenviLix.Server.TrunkRecordings
{
    /// <summary>
    /// The recordings of trunk calls that the data store keeps: whether it handles them (global
    /// configuration RecFileHandling) and the tenant's storage used by them against its quota
    /// (RecordingsStorageSizeInMB), which the quota subscribers are told after each new recording.
    /// </summary>
    public class TrunkRecordings
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.TRACE_MODULE_FILE_HANDLING, typeof(TrunkRecordings));
        private static readonly TrunkRecordings Singleton = new TrunkRecordings();

        private TrunkRecordings()
        {
        }

        public static TrunkRecordings Get()
        {
            return Singleton;
        }

        /// <summary>Which recording files the data store handles.</summary>
        public RecFileHandling RecFileHandling
        {
            get
            {
                DataSetGlobalConfig.GlobalConfigRow row = ReadGlobalConfig();
                return row == null ? default(RecFileHandling) : (RecFileHandling)row.RecFileHandling;
            }
        }

        /// <summary>The storage the trunk recordings of the tenant use, and its quota.</summary>
        public TenantFileQuotaInfo GetTenantFileQuotaInfo()
        {
            DataSetGlobalConfig.GlobalConfigRow row = ReadGlobalConfig();
            return new TenantFileQuotaInfo
            {
                MaxTrunkRecordingDataInMB = row == null ? 0 : row.RecordingsStorageSizeInMB,
                Usages = new PlatformDataAdatper().GetFileUsage(PreDefinedFileCategory.TrunkRecording.ToString())
            };
        }

        public void OnTrunkRecordingAdded()
        {
            ClassTrace.TraceVerbose("OnTrunkRecordingAdded", "()");
            ChangeManager.NotifyTenantQuotaInfoChanged(GetTenantFileQuotaInfo());
        }

        private static DataSetGlobalConfig.GlobalConfigRow ReadGlobalConfig()
        {
            var dataSet = new DataSetGlobalConfig();
            new DMGlobalConfig().fillDataSet(ref dataSet);
            return dataSet.GlobalConfig.Rows.Count > 0 ? dataSet.GlobalConfig[0] : null;
        }
    }
}
