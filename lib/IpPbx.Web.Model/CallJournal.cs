using System;
using System.Collections.Generic;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Web.Model
{
    /// <summary>
    /// The changes of a user's call journal pushed to the clients: new or changed calls and voice
    /// messages and the ids of removed ones.
    /// </summary>
    public class CallJournalUpdateMobile
    {
        public int UserId { get; set; }
        public List<Call> PhoneCalls { get; set; }
        public List<VoiceMessageMobile> VoiceMessages { get; set; }
        public List<int> RemovedPhoneCalls { get; set; }
        public List<int> RemovedVoiceMessages { get; set; }
        public List<int> RemovedFromGroups { get; set; }
    }

    /// <summary>
    /// The voice message storage the user uses against his quota.
    /// </summary>
    public class UserFileQuotaInfoMobile
    {
        public bool VoiceMessageQuotaHandling { get; set; }
        public DateTime From { get; set; }
        public int MaxVoiceMessageDataInMB { get; set; }
        public long CurrentVoiceMessageUsage { get; set; }
        public long CurrentVoiceMessageUsageInMB { get; set; }
        public bool DefaultValue { get; set; }
        public bool VoiceMessageQuotaExceeded { get; set; }
    }
}
