/*
 * Lists the event ids of the configuration data store's event log entries as members of one enum,
 * nested in a static class named after the category.
 */
namespace SWConfigDataSharedLib.Globalization
{
    /// <summary>Event ids of the configuration data store's event log entries (category ConfigDataStore).</summary>
    public static class EventCategoryConfigDataStore
    {
        /// <summary>
        /// No member sets a value, so each member's number is its position counted from 0:
        /// AdministrationSystemFailure is 0 and
        /// CFG_DATASTORE_MAILSETTINGS_NOT_PREMITIVE_SETTINGS_AVAILABLE is 1. Inserting or
        /// reordering members renumbers every member after that point, so a number stored earlier
        /// would then name a different member. The members are in case-sensitive name order,
        /// uppercase before lowercase, which puts eDBTimeDifferencePCDBBig last.
        /// </summary>
        public enum MessageIDs
        {
            AdministrationSystemFailure,
            CFG_DATASTORE_MAILSETTINGS_NOT_PREMITIVE_SETTINGS_AVAILABLE,
            CannotInsertIntoDataBaseException,
            ConfigDataStore_ServerLicense_01,
            ConfigDataStore_ServerLicense_DisabledClient,
            ConfigDataStore_ServerLicense_Failed,
            ConfigDataStore_ServerLicense_Failed_Terminal,
            ConfigDataStore_ServerLicense_InvalidClientMachineName,
            ConfigDataStore_ServerType_1,
            DT_ProcessSCE,
            DT_ProcessServer,
            DatabaseSizeExceeds80Pct,
            ERROR_SYSTEM_TIME_NOT_SYNCED,
            FileOperationFailed,
            FileSystemStorageBelowLimit,
            HSWClientDeactivated,
            LicenseFileMissing,
            LicensingAccessDeactivated,
            LicensingAccessDenied,
            LicensingAccessGranted,
            MsgIdDeletingCallDetailRecordsFailed,
            MsgIdDeletingCallDetailRecordsSucceeded,
            PROCESS_FULLSYNC_EXCEPTION_OCCURED,
            PROCESS_SYNC_MESSAGE_EXTERNAL_EMAIL_DUPLICATION_SKIPPED,
            PROCESS_SYNC_MESSAGE_NUMBER_CONFLICT_EXISTING_PUBLIC_NUMBER_SKIPPED,
            ReceivedPresenceSynchronizationMessageFromServer,
            ReportEncryptFailed,
            ReportGenerateDbFailed,
            ReportMailFailed,
            ReportSentMail,
            SendPresenceSynchronizationMessageToServer,
            eDBTimeDifferencePCDBBig,
        }
    }
}
