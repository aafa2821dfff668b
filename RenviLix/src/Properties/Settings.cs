namespace RenviLix.Properties
{
    using System.Configuration;

    /// <summary>
    /// Settings of the data store library. Defaults are the values below; the service's configuration file
    /// overrides them in the section &lt;applicationSettings&gt;/&lt;userSettings&gt; "RenviLix.Properties.Settings"
    /// (RenviLix/app.config lists the section with its defaults).
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        /// <summary>Set until the user-scoped settings of an older version were taken over (LoadSettingsSync).</summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool NeedsUpgrade
        {
            get => (bool)this[nameof(NeedsUpgrade)];
            set => this[nameof(NeedsUpgrade)] = value;
        }

        /// <summary>Instance id created once for the cloud registration of this server.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string VelvodexWareInstanceId
        {
            get => (string)this[nameof(VelvodexWareInstanceId)];
            set => this[nameof(VelvodexWareInstanceId)] = value;
        }

        /// <summary>Worker threads of the user and push notification queues; 0 derives them from the processor count.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("0")]
        public int UserNotificationThreads => (int)this[nameof(UserNotificationThreads)];

        /// <summary>
        /// Port (on 127.0.0.1) of the push notification socket where WCF has no WebSockets (Mono), served by
        /// PushNotificationWebSocketHost under ippbx/client/v1.0/pushnotification.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("9203")]
        public int PushNotificationWebSocketPort => (int)this[nameof(PushNotificationWebSocketPort)];

        /// <summary>
        /// OpenID Connect authority (e.g. https://127.0.0.1:5443/{tenant}/v2.0) where the Entra ID sync signs in instead of
        /// Microsoft's sign-in address of the tenant; empty for Microsoft's.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string EntraIdAuthorityUrl => (string)this[nameof(EntraIdAuthorityUrl)];

        /// <summary>Thumbprint of the LocalMachine\My certificate that decrypts stored passwords.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string PasswordCertificateThumbprint => (string)this[nameof(PasswordCertificateThumbprint)];

        /// <summary>Database schema version this library expects (system health).</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string ExpectedSchemaVersion => (string)this[nameof(ExpectedSchemaVersion)];

        /// <summary>Version id under which the firmware information service is asked.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string InstanceId => (string)this[nameof(InstanceId)];

        /// <summary>Base address of the firmware information service; empty when none is used.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string Common_FirmwareInfoService_Url => (string)this[nameof(Common_FirmwareInfoService_Url)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool Common_FirmwareInfoService_SslCheck => (bool)this[nameof(Common_FirmwareInfoService_SslCheck)];

        /// <summary>Instance id that tokens of the cloud's STS must carry.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string PowerCloud_InstanceId => (string)this[nameof(PowerCloud_InstanceId)];

        /// <summary>Address of the licence server; empty when none is configured.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string PowerCloud_LicenseServer => (string)this[nameof(PowerCloud_LicenseServer)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string PowerCloud_LicenseUser => (string)this[nameof(PowerCloud_LicenseUser)];

        /// <summary>Licence server password, base64 of the machine-protected bytes (or plain).</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string PowerCloud_LicensePassword => (string)this[nameof(PowerCloud_LicensePassword)];

        /// <summary>Recipient of the reporting mails of the server; empty when none is configured.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string ReportingMailAddress => (string)this[nameof(ReportingMailAddress)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Usage report")]
        public string ReportingMailSubject => (string)this[nameof(ReportingMailSubject)];

        /// <summary>Detail of the report mail: 0 general part only, 1 with clients, 2 with features.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("2")]
        public int ReportingDetail => (int)this[nameof(ReportingDetail)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("This report was created on request.")]
        public string MailInfoManualReport => (string)this[nameof(MailInfoManualReport)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("This report was created automatically.")]
        public string MailInfoAutomaticReport => (string)this[nameof(MailInfoAutomaticReport)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Licences are counted per day.")]
        public string MailDayLicenseInfo => (string)this[nameof(MailDayLicenseInfo)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Report generated")]
        public string MailReportGenerated => (string)this[nameof(MailReportGenerated)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Period begin")]
        public string MailReportBegin => (string)this[nameof(MailReportBegin)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Period end")]
        public string MailReportEnd => (string)this[nameof(MailReportEnd)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Licence serial")]
        public string MailLicenseSerial => (string)this[nameof(MailLicenseSerial)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Provider")]
        public string MailProvider => (string)this[nameof(MailProvider)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Name")]
        public string MailName => (string)this[nameof(MailName)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Street")]
        public string MailStreet => (string)this[nameof(MailStreet)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("ZIP code")]
        public string MailZipCode => (string)this[nameof(MailZipCode)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("City")]
        public string MailCity => (string)this[nameof(MailCity)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Server")]
        public string MailServerText => (string)this[nameof(MailServerText)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Nominal snapshots")]
        public string MailNominalSnapshots => (string)this[nameof(MailNominalSnapshots)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Missed snapshots")]
        public string MailMissedSnapshots => (string)this[nameof(MailMissedSnapshots)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Client id")]
        public string MailClientId => (string)this[nameof(MailClientId)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("First client access")]
        public string MailFirstClientAccess => (string)this[nameof(MailFirstClientAccess)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Deactivation date")]
        public string MailDeactivationDate => (string)this[nameof(MailDeactivationDate)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Client checks")]
        public string MailClientChecks => (string)this[nameof(MailClientChecks)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Feature profile")]
        public string MailFeatureProfile => (string)this[nameof(MailFeatureProfile)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Feature")]
        public string MailFeature => (string)this[nameof(MailFeature)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Sums")]
        public string MailSums => (string)this[nameof(MailSums)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Servers")]
        public string MailSumServers => (string)this[nameof(MailSumServers)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Missed snapshots in total")]
        public string MailSumMissedSnapshots => (string)this[nameof(MailSumMissedSnapshots)];
        /// <summary>Seconds an upload may take before the upload transaction is dropped.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("300")]
        public int FileUploadTimeoutInSeconds => (int)this[nameof(FileUploadTimeoutInSeconds)];

        /// <summary>Serve the plain "all users" query from a cache that is loaded at start.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool PreloadAllUsers => (bool)this[nameof(PreloadAllUsers)];

        /// <summary>Free database space (MB) below which the database maintenance warns.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("500")]
        public int FreeDBSpaceWarning => (int)this[nameof(FreeDBSpaceWarning)];

        /// <summary>Free file system space (MB) below which the database maintenance warns.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("500")]
        public int FreeFSSpaceWarning => (int)this[nameof(FreeFSSpaceWarning)];

        /// <summary>Certificate store (StoreName) of the certificates report mails are encrypted for.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("My")]
        public string ReportMailCertificateStore => (string)this[nameof(ReportMailCertificateStore)];

        /// <summary>Store location (StoreLocation) of the report mail certificates.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("LocalMachine")]
        public string ReportMailCertificateLocation => (string)this[nameof(ReportMailCertificateLocation)];

        /// <summary>Thumbprint of the vendor's report mail certificate; empty: reports to the vendor go unencrypted.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string ReportMailCertificateVendor => (string)this[nameof(ReportMailCertificateVendor)];

        /// <summary>Thumbprint of the provider's report mail certificate; empty: reports to the provider go unencrypted.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string ReportMailCertificateProvider => (string)this[nameof(ReportMailCertificateProvider)];

        /// <summary>Mail body of a report whose attachment is encrypted.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("The attached report is encrypted.")]
        public string MailEncryptedAttachment => (string)this[nameof(MailEncryptedAttachment)];

        /// <summary>Reports are also mailed to the provider.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool ReportMailProviderEnabled => (bool)this[nameof(ReportMailProviderEnabled)];
    }
}
