/*
 * Empty abstract base from which device and site-manager action items derive.
 */
namespace IpPbxPresMgr.PresentityManagement.ActionItems
{
    internal abstract class ActionItem
    {
    }
}
