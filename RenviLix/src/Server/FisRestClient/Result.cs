/*
 * Two-valued outcome: Succeeded is 0 and Failure is 1.
 */
namespace RenviLix.Server.FisRestClient
{
    public enum Result
    {
        Succeeded,
        Failure,
    }
}
