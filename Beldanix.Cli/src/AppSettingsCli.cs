using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;

namespace Beldanix.Cli
{
    /// <summary>
    /// OEM name, product name and culture of the command line tool, from its settings.
    /// </summary>
    public class AppSettingsCli : IAppSettings
    {
        public AppSettingsInfo GetConfiguration()
        {
            return new AppSettingsInfo
            {
                OemName = Properties.Settings.Default.OEMName,
                ProductName = Properties.Settings.Default.ProductName,
                Culture = Properties.Settings.Default.Culture
            };
        }
    }
}
