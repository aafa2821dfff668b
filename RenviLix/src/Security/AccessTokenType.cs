/*
 * Access token kinds, numbered 0, 1 and 2 in declared order.
 */
namespace RenviLix.Security
{

    public enum AccessTokenType
    {
        Default = 0,
        FirstFactor,
        FirstTimeFirstFactor
    }
}
