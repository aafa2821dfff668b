/*
 * Converts voice message quota and voice message entities from the configuration model into their
 * mobile web model types. Each property is copied one to one with no transformation.
 */
namespace RenviLix.RestServices
{
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.Web.Model;

    /// <summary>
    /// Internal, so these mapping helpers are visible only inside this assembly.
    /// </summary>
    internal static class Extensions
    {
        /// <summary>
        /// Copies both the MB figures and the raw usage value along with the quota flags. A null
        /// info throws NullReferenceException on the first property read, and a property added to
        /// UserFileQuotaInfoMobile stays at its default unless it is assigned here.
        /// </summary>
        public static UserFileQuotaInfoMobile ToWebModel(this UserFileQuotaInfo info)
        {
            return new UserFileQuotaInfoMobile
            {
                VoiceMessageQuotaHandling = info.VoiceMessageQuotaHandling,
                From = info.From,
                MaxVoiceMessageDataInMB = info.MaxVoiceMessageDataInMB,
                CurrentVoiceMessageUsageInMB = info.CurrentVoiceMessageUsageInMB,
                CurrentVoiceMessageUsage = info.CurrentVoiceMessageUsage,
                DefaultValue = info.DefaultValue,
                VoiceMessageQuotaExceeded = info.VoiceMessageQuotaExceeded
            };
        }

        /// <summary>
        /// Copies the caller, called and connected party, each as name, number and canonical
        /// number, plus timing, file, viewing and transcription fields. A null msg throws
        /// NullReferenceException, and any mobile property not listed keeps its default.
        /// </summary>
        public static VoiceMessageMobile ToWebModel(this VoiceMessage msg)
        {
            return new VoiceMessageMobile
            {
                CallId = msg.CallId,
                CalledName = msg.CalledName,
                CalledNumber = msg.CalledNumber,
                CalledNumberCanonical = msg.CalledNumberCanonical,
                CallingName = msg.CallingName,
                CallingNumber = msg.CallingNumber,
                CallingNumberCanonical = msg.CallingNumberCanonical,
                ConnectedName = msg.ConnectedName,
                ConnectedNumber = msg.ConnectedNumber,
                ConnectedNumberCanonical = msg.ConnectedNumberCanonical,
                EndTime = msg.EndTime,
                StartTime = msg.StartTime,
                FileId = msg.FileId,
                LastModified = msg.LastModified,
                MimeType = msg.MimeType,
                Seconds = msg.Seconds,
                UserId = msg.UserId,
                GroupId = msg.GroupId,
                ViewedAt = msg.ViewedAt,
                ViewedBy = msg.ViewedBy,
                TranscriptionId = msg.TranscriptionId,
                TranscriptionState = msg.TranscriptionState,
                Transcription = msg.Transcription
            };
        }
    }
}
