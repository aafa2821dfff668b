/*
 * Converts voice messages and call-journal updates into info objects. The transcription text is
 * left out unless the caller asks for it.
 */
using System.Linq;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;

namespace RenviLix.ModelExtensions
{
    internal static class VoiceMessageExtensions
    {
        public static VoiceMessageInfo ToVoiceMessageInfo(this VoiceMessage message, bool withTranscription)
        {
            // When withTranscription is false, the text is null but TranscriptionState is still
            // copied, so receivers see the state without the content.
            return new VoiceMessageInfo
            {
                CallId = message.CallId,
                GroupId = message.GroupId,
                UserId = message.UserId,
                Transcription = withTranscription ? message.Transcription : null,
                TranscriptionState = message.TranscriptionState
            };
        }

        public static VoiceMessageEventInfo ToVoiceMessageEventInfo(this CallJournalUpdate callJournalUpdate, bool withTranscription)
        {
            // A null VoiceMessages list stays null instead of becoming an empty list. Otherwise
            // each message is converted with the same withTranscription choice.
            return new VoiceMessageEventInfo
            {
                UserId = callJournalUpdate.UserId,
                VoiceMessages = callJournalUpdate.VoiceMessages?.Select(x => ToVoiceMessageInfo(x, withTranscription)).ToList()
            };
        }

    }
}
