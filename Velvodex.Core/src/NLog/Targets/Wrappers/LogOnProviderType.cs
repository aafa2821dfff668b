/*
 * Logon provider choice for wrappers; only Default, with value zero, is declared.
 */
namespace NLog.Targets.Wrappers
{
    public enum LogOnProviderType
    {
        Default = 0,
    }
}
