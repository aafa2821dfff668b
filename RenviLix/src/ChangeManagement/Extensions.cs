/*
 * Converts a UserForwardingConfig into a new TForwardingConfig by copying each forwarding,
 * voicemail and call setting across, so code in this namespace can hand the data on in the second
 * model type.
 */
using IpPbx.Configuration.Controller.Model;

namespace RenviLix.ChangeManagement
{
    internal static class Extensions
    {
        /// <summary>
        /// Every property is copied directly from the source property of the same name, except
        /// UserId, which lands in UserID. The argument is not checked, so a null config throws
        /// NullReferenceException on the first read.
        /// </summary>
        internal static TForwardingConfig ToTModel(this UserForwardingConfig config)
        {
            return new TForwardingConfig()
            {
                UserID = config.UserId,
                DefaultFwd = config.DefaultFwd,
                DefaultFwdNum = config.DefaultFwdNum,
                EMailAddr = config.EMailAddr,
                EnableParallelCalls = config.EnableParallelCalls,
                FwdOnBusy = config.FwdOnBusy,
                FwdOnBusyNumber = config.FwdOnBusyNumber,
                FwdOnNoAnswer = config.FwdOnNoAnswer,
                FwdOnNoAnswerNumber = config.FwdOnNoAnswerNumber,
                FwdOnNoAnswerTimeout = config.FwdOnNoAnswerTimeout,
                FwdSecCall = config.FwdSecCall,
                LoginDeviceType = config.LoginDeviceType,
                MaxVoiceMailRecLen = config.MaxVoiceMailRecLen,
                RecordingCodec = config.RecordingCodec,
                SecondCallEnabled = config.SecondCallEnabled,
                SuppressOwnNumber = config.SuppressOwnNumber,
                VoiceMailFile = config.VoiceMailFile,
                VoiceTranscriptionEnabled = config.VoiceTranscriptionEnabled
            };
        }
    }
}
