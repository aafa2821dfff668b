using System;
using System.Configuration;
using System.Globalization;
using SWConfigDataSharedLib.Tracing;

namespace SWConfigDataSharedLib.Config
{
    /// <summary>Machine settings of the configuration data services (appSettings, with defaults for this machine).</summary>
    public static class Config
    {
        /// <summary>Registry key (HKLM) that holds the crypted database connections: appSetting "ConfigDataStoreRegistryKey".</summary>
        public static string RegistryKeyPath => Setting("ConfigDataStoreRegistryKey", @"SOFTWARE\IpPbx\ConfigDataStore");

        /// <summary>Address of the PBX server the services talk to: appSetting "IpPbxServerAddress", default this machine.</summary>
        public static string IpPbxServerAddress => Setting("IpPbxServerAddress", "localhost");

        /// <summary>Today's date in UTC.</summary>
        public static DateTime UTCToday => DateTime.UtcNow.Date;

        /// <summary>Culture name of the product's language: appSetting "ProductLanguage", else the machine's UI culture.</summary>
        public static string GetProductLanguage(STraceInfo trace)
        {
            string language = Setting("ProductLanguage", CultureInfo.InstalledUICulture.Name);
            trace?.TraceVerbose("GetProductLanguage", "{0}", language);
            return language;
        }

        internal static string Setting(string name, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[name];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
