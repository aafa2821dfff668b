/*
 * The long names are aliases of ConfigureRc (1) and ConfigureRcLater (2); Ok is 0.
 */
namespace Beldanix.Contracts.Models
{
#region Enums

public enum RemoteConnectorValidationResult
{
    Ok,
    ConfigureRc,
    ConfigureRcLater,
    RemoteConnectorIsEnabledAndHostIsIncorrectlyConfigured = ConfigureRc,
    RemoteConnectorIsDisabledAndHostIsIncorrectlyConfigured = ConfigureRcLater
}

#endregion
}
