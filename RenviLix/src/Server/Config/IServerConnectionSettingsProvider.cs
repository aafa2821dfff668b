/*
 * Supplies the server connection settings through a single GetSettings call.
 */
namespace RenviLix.Server.Config
{
    public interface IServerConnectionSettingsProvider
    {
        ServerConnectionSettings GetSettings();
    }
}
