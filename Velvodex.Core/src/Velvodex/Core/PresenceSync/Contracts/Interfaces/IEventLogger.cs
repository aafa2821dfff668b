namespace Velvodex.Core.PresenceSync.Contracts.Interfaces
{
    /// <summary>
    /// The event log that receives sign-in failures.
    /// </summary>
    public interface IEventLogger
    {
        void LogError(string message);
    }
}
