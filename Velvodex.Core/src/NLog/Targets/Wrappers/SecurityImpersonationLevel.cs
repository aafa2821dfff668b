/*
 * Four impersonation levels, numbered 0 to 3 in increasing order.
 */
namespace NLog.Targets.Wrappers
{
    public enum SecurityImpersonationLevel
    {
        Anonymous = 0,
        Identification = 1,
        Impersonation = 2,
        Delegation = 3
    }
}
