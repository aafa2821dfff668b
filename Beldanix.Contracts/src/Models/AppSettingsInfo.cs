/*
 * Holds the OEM name, product name and culture returned by IAppSettings.GetConfiguration.
 */
namespace Beldanix.Contracts.Models
{
public class AppSettingsInfo
{
    #region Properties

    public string OemName { get; set; }

    public string ProductName { get; set; }

    public string Culture { get; set; }

    #endregion
}
}
