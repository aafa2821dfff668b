/*
 * Supplies IAppSettings from the application's settings. The constructor copies the OEM name,
 * product name and culture once, and GetConfiguration wraps them in a new AppSettingsInfo on each
 * call. Because App registers this class as a singleton, settings changed after construction are
 * not picked up.
 */
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;

namespace Beldanix.Desktop
{
    public class AppSettingsDesktop : IAppSettings
    {
        private readonly string culture;
        private readonly string oemName;
        private readonly string productName;

        public AppSettingsDesktop()
        {
            oemName = Properties.Settings.Default.OEMName;
            productName = Properties.Settings.Default.ProductName;
            culture = Properties.Settings.Default.Culture;
        }

        AppSettingsInfo IAppSettings.GetConfiguration()
        {
            var configuration = new AppSettingsInfo
            {
                OemName = oemName,
                ProductName = productName,
                Culture = culture
            };

            return configuration;
        }
    }
}
