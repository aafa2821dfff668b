/*
 * Logon types with explicit, non-contiguous values; integers in the gaps map to no name.
 */
namespace NLog.Targets.Wrappers
{
    public enum SecurityLogOnType
    {
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        NetworkClearText = 8,
        NewCredentials = 9,
    }
}
