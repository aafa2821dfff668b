using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Model.Info
{
    // Transfer objects of the data store that carry the usage views and trunk recording view of
    // this controller: the file quotas, the file location overview and the health report.

    /// <summary>Where the file categories are kept, how the stored files are spread and whether the stores answer.</summary>
    [DataContract]
    public class FileDataLocationCategoryInfo
    {
        [DataMember] public DateTime CreatedAt { get; set; }
        [DataMember] public FileDataLocationInfo VoiceMessageFileDataLocation { get; set; }
        [DataMember] public FileDataLocationInfo TrunkRecordingFileDataLocation { get; set; }
        [DataMember] public FileDataLocationInfo FaxFileDataLocation { get; set; }
        [DataMember] public S3ConnectionStatus S3ConnectionStatus { get; set; }
        [DataMember] public string FileSystemPath { get; set; }
        [DataMember] public bool FileSystemConnected { get; set; }
        [DataMember] public List<FileCategoryDataUsage> CurrentFileDistribution { get; set; }
    }

    /// <summary>
    /// The voice message storage a user uses against his quota. Usages starts empty; a quota of
    /// 0 MB means no quota.
    /// </summary>
    public class UserFileQuotaInfo
    {
        public int UserId { get; set; }
        public int MaxVoiceMessageDataInMB { get; set; }
        public DateTime From { get; set; }
        public List<FileCategoryDataUserUsage> Usages { get; set; } = new List<FileCategoryDataUserUsage>();

        public bool VoiceMessageQuotaHandling => MaxVoiceMessageDataInMB > 0;
        public bool DefaultValue => Usages.Count == 0;
        public long CurrentVoiceMessageUsage => Usages.Sum(x => x.FileUsage ?? 0);
        public long CurrentVoiceMessageUsageInMB => CurrentVoiceMessageUsage / (1024 * 1024);
        public bool VoiceMessageQuotaExceeded => VoiceMessageQuotaHandling && CurrentVoiceMessageUsageInMB >= MaxVoiceMessageDataInMB;

        public UserFileQuotaInfo Clone()
        {
            var clone = (UserFileQuotaInfo)MemberwiseClone();
            clone.Usages = Usages.ToList();
            return clone;
        }
    }

    /// <summary>The voice message storage of a group against its quota.</summary>
    public class GroupFileQuotaInfo
    {
        public int GroupId { get; set; }
        public int MaxVoiceMessageDataInMB { get; set; }
        public DateTime From { get; set; }
        public List<FileCategoryDataGroupUsage> Usages { get; set; } = new List<FileCategoryDataGroupUsage>();
    }

    /// <summary>The trunk recording storage of the tenant against its quota.</summary>
    public class TenantFileQuotaInfo
    {
        public int MaxTrunkRecordingDataInMB { get; set; }
        public List<FileCategoryDataUsage> Usages { get; set; } = new List<FileCategoryDataUsage>();
    }

    /// <summary>The health report of the data store.</summary>
    public class SystemHealthInfo
    {
        public string ExpectedSchemaVersion { get; set; }
        public string ActualSchemaVersion { get; set; }
        public string ServerType { get; set; }
        public string LastRegistration { get; set; }
        public bool Licensed { get; set; }
        public int SecondsSinceLastServerPing { get; set; }
        public int SecondsSinceLastCall { get; set; }
        public string LastIncomingCall { get; set; }
        public string LastOutgoingConnectedCall { get; set; }
        public int NumberUserDevices { get; set; }
        public int NumberTrunkDevices { get; set; }
        public int NumberConfiguredTrunks { get; set; }
        public List<string> FirmwareVersions { get; set; }
        public List<ServiceConfigurationLoadedConfirmation> ServiceConfigurationLoadedConfirmations { get; set; }
        public List<ServiceTelemetry> ServiceTelemetry { get; set; }
        public int LastNumberOfExternalPresencePublications { get; set; }
        public Dictionary<string, int> RowStoreTypes { get; set; }
        public int RowStoreCount { get; set; }
        public S3ConnectionStatus S3ConnectionStatus { get; set; }
        public TenantFileQuotaInfo TenantFileQuotaInfo { get; set; }
        public FileDataLocationCategoryInfo FileDataLocationInfo { get; set; }
        public long? FileBytesDownloadedToday { get; set; }
        public long? FileBytesDownloadedYesterday { get; set; }
        public long? FileBytesUploadedToday { get; set; }
        public long? FileBytesUploadedYesterday { get; set; }
        public long? FilesDownloadedToday { get; set; }
        public long? FilesDownloadedYesterday { get; set; }
        public long? FilesUploadedToday { get; set; }
        public long? FilesUploadedYesterday { get; set; }
        public long? NumberConnectedCallbackServices { get; set; }
        public FederationTelemetry FederationTelemetry { get; set; }
    }

    /// <summary>A page of the trunk recordings and how many match the query.</summary>
    public class TrunkRecordingsViewResponse
    {
        public ICollection<TrunkRecordingViewEntry> Entries { get; set; }
        public int TotalCount { get; set; }
    }

    /// <summary>The state of the transcription service and the transcriptions that failed.</summary>
    public class TranscriptionServiceInfo
    {
        public TranscriptionServiceState State { get; set; }
        public List<VoiceMessageTranscription> FailedTranscriptions { get; set; }
    }

    public class TranscriptionCreateResult
    {
        public Guid? ConversationId { get; set; }
        public List<TranscriptionError> Errors { get; set; }
    }

    /// <summary>One problem the transcription service reports for an upload.</summary>
    public class TranscriptionError
    {
        public string Title { get; set; }
        public string Source { get; set; }
        public string Detail { get; set; }
    }
}
