/*
 * Kinds of server entity an identifier can refer to, numbered from zero.
 */
namespace RenviLix.Server
{
    public enum EntityIdentifierType
    {
        User,
        Group,
        Trunk,
        TrunkGroup,
        PhonebookEntry,
        SipUser
    }
}
