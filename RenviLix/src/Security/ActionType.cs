/*
 * Access action kinds: read is 0 and write is 1.
 */
namespace RenviLix.Security
{
    public enum ActionType
    {
        read,
        write
    }
}
