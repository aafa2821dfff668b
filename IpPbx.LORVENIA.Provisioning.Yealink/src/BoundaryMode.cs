/*
 * Defines three boundary modes, numbered 0, 1 and 2 in declaration order.
 */
namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    public enum BoundaryMode
    {
        None,
        Default,
        Overwrite
    }
}
