/*
 * Copies a transport global-config entry, field by field, into a new GlobalConfig entity. Most
 * fields are assigned as they are. Some transport fields come with a separate _Is_Null flag, and
 * these become nullable entity values that are null when the flag is set. Two fields are converted
 * to entity enums through their integer value. Each call returns a new entity.
 */
using IpPbx.Configuration.Model.Entities;
using RenviLix.Transport.GlobalConfig;

namespace RenviLix.ModelExtensions
{
    internal static class GlobalConfigExtensions
    {
        internal static GlobalConfig ToEntityModel(this TGlobalConfigEnum.TGlobalConfigEntry entry)
        {
            var entity = new GlobalConfig();
            entity.MailServer = entry.m_MailServer;
            entity.CDRDBConn = entry.m_CDRDBConn;
            entity.CDRFileFolder = entry.m_CDRFileFolder;
            entity.CDRFileRotation = entry.m_CDRFileRotation;
            entity.CDRFileRotationLastWrite = entry.m_CDRFileRotationLastWrite;
            entity.CDRFileRotationPostfix = entry.m_CDRFileRotationPostfix;
            entity.CDRRetentionDays = entry.m_CDRRetentionDays;
            entity.ChargingUnitCurrency = entry.m_ChargingUnitCurrency; 
            // The transport marks a missing value with a separate _Is_Null flag instead of a
            // nullable type. When the flag is set, the entity gets null and the stored value is
            // ignored: flag true with value 0 gives null, and flag false with value 0 gives 0.
            entity.ChargingUnitValue = !entry.m_ChargingUnitValue_Is_Null ? entry.m_ChargingUnitValue : (float?)null;
            entity.DefaultConversationRecordingPath = entry.m_DefaultConversationRecordingPath;
            entity.DefaultInitialPasswordExpiration = entry.m_DefaultInitialPasswordExpiration;
            entity.DefaultPhoneCallListLen = !entry.m_DefaultPhoneCallListLen_Is_Null ? entry.m_DefaultPhoneCallListLen : (int?)null;
            entity.DefaultSIPRealm = entry.m_DefaultSIPRealm; 
            entity.DefaultSkinFileName = entry.m_DefaultSkinFileName;
            entity.DefaultVoiceMailFile = entry.m_DefaultVoiceMailFile;
            entity.SMTPPassword = entry.m_SMTPPassword;
            entity.SMTPUser = entry.m_SMTPUser;
            entity.NumberRangeEnd = entry.m_NumberRangeEnd;
            entity.HoldMusicFile = entry.m_HoldMusicFile;
            entity.RecFolder = entry.m_RecFolder;
            entity.VoiceMailSenderAddress = entry.m_VoiceMailSenderAddress;
            entity.NumberRangeStart = entry.m_NumberRangeStart;
            // The cast goes through int, so the entity enum takes the same numeric value as the
            // transport enum. A number with no named DefaultPasswordPolicy member still casts
            // without error and is stored as it is.
            entity.DefaultPasswordPolicyEnabled = (DefaultPasswordPolicy)(int)entry.m_DefaultPasswordPolicyEnabled;
            entity.DefaultRedialListLen = !entry.m_DefaultRedialListLen_Is_Null ? entry.m_DefaultRedialListLen : (int?)null;
            entity.Default_CodecG711 = entry.m_Default_CodecG711;
            entity.Default_CodecG711_A_law = entry.m_Default_CodecG711_A_law;
            entity.Default_CodecG722 = entry.m_Default_CodecG722;
            entity.Default_CodecG729 = entry.m_Default_CodecG729;
            entity.Default_CodecT38 = entry.m_Default_CodecT38;
            entity.Default_CodecTransparentMode = entry.m_Default_CodecTransparentMode;
            entity.HiddenCDRNumberDigits = entry.m_HiddenCDRNumberDigits;
            entity.HoldmusicVolume = entry.m_HoldmusicVolume;
            entity.LCREnabled = entry.m_LCREnabled;
            entity.LCROwnProviderRateId = entry.m_LCROwnProviderRateId;
            entity.LastCDRFileId = entry.m_LastCDRFileId;
            entity.LastCallId = entry.m_LastCallId;
            entity.LogCDRMode = entry.m_LogCDRMode;
            // This uses the same numeric conversion as the password policy above, so each login
            // device type must have the same number in both enums.
            entity.LoginDeviceType = (DefaultLoginDeviceType)(int)entry.m_LoginDeviceType;
            entity.MaxCDRFileSize = entry.m_MaxCDRFileSize;
            entity.MaxFailedLoginAttempts = entry.m_MaxFailedLoginAttempts;
            entity.MediaEncryptionType = entry.m_MediaEncryptionType;
            entity.NonDeliverableNumber = entry.m_NonDeliverableNumber;
            // Flags such as RecAll and RecEnabled become three-state bool? values: true, false, or
            // null when the transport marks them as unset.
            entity.RecAll = !entry.m_RecAll_Is_Null ? entry.m_RecAll : (bool?)null;
            entity.RecAutoNumbers = entry.m_RecAutoNumbers;
            entity.RecCodec = !entry.m_RecCodec_Is_Null ? entry.m_RecCodec : (byte?)null;
            entity.RecDTMFOff = entry.m_RecDTMFOff;
            entity.RecDTMFOn = entry.m_RecDTMFOn;
            entity.RecDirections = !entry.m_RecDirections_Is_Null ? entry.m_RecDirections : (byte?)null;
            entity.RecEnabled = !entry.m_RecEnabled_Is_Null ? entry.m_RecEnabled : (bool?)null;
            entity.SIPAuthMode = entry.m_SIPAuthMode;
            entity.SmtpPort = entry.m_SmtpPort;
            entity.SmtpWithTls = entry.m_SmtpWithTls;
            entity.StunServer = entry.m_StunServer;
            entity.StunServerPort = !entry.m_StunServerPort_Is_Null ? entry.m_StunServerPort : (short?)null;
            entity.TenantDomain = entry.m_TenantDomain;
            entity.TransparentCodecModeDisabled = entry.m_TransparentCodecModeDisabled;
            entity.UseSMTPAuthentication = entry.m_UseSMTPAuthentication;
            entity.VoiceMailRecCodec = !entry.m_VoiceMailRecCodec_Is_Null ? entry.m_VoiceMailRecCodec : (byte?)null;
            entity.VoicemailRetrievalDefaultSSL = entry.m_VoicemailRetrievalDefaultSSL;
            entity.RecordingsRetentionDays = entry.m_RecordingsRetentionDays;

            return entity;
        }
    }
}
