/*
 * Application-scoped, read-only string settings of the trace tool: each property reads its value
 * by name from the settings store and falls back to the default in its attribute when the
 * configuration file sets none.
 */
using System.Configuration;

namespace TraceTool.Properties
{
    /// <summary>
    /// Application settings; StringConfigParser also reads them by name ("{OemName}" in a text).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One synchronized instance shared by the whole process, which Default hands out;
        /// Synchronized wraps it for use from several threads.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        /// <summary>
        /// Application scope gives these no setters: values change only through the configuration
        /// file, not at run time.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("IpPbx")]
        public string OemName => (string)this["OemName"];

        [ApplicationScopedSetting, DefaultSettingValue("IpPbx")]
        public string ProductName => (string)this["ProductName"];

        [ApplicationScopedSetting, DefaultSettingValue("TraceTool")]
        public string ApplicationName => (string)this["ApplicationName"];

        [ApplicationScopedSetting, DefaultSettingValue("IpPbx")]
        public string OemEventlogCategory => (string)this["OemEventlogCategory"];

        [ApplicationScopedSetting, DefaultSettingValue("IpPbxTraceTool")]
        public string ScheduledTaskAccount => (string)this["ScheduledTaskAccount"];

        [ApplicationScopedSetting, DefaultSettingValue("http://localhost/TraceUpload/")]
        public string UploadUrl => (string)this["UploadUrl"];

        [ApplicationScopedSetting, DefaultSettingValue("http://localhost/TraceUpload/UploadRequest.asmx")]
        public string TicketValidationUrl => (string)this["TicketValidationUrl"];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string TicketValidationPartnerUrl => (string)this["TicketValidationPartnerUrl"];
    }
}
