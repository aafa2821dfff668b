/*
 * Exposes one read of the application's OEM name, product name and culture settings.
 */
namespace Beldanix.Contracts.Interfaces
{
using Beldanix.Contracts.Models;

public interface IAppSettings
{
    #region Public Methods and Operators

    AppSettingsInfo GetConfiguration();

    #endregion
}
}
