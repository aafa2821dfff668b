/*
 * Abstract device action items hold an unsigned reference ID that is set once in the constructor,
 * and they declare PerformAction for subclasses to implement. The register variant stores a port
 * ID alongside that reference ID.
 */
namespace IpPbxPresMgr.PresentityManagement.ActionItems
{
    internal abstract class DeviceActionItem : ActionItem
    {
        protected uint m_uiRefID;
        internal abstract void PerformAction();

        internal DeviceActionItem(uint uiRefID)
        {
            m_uiRefID = uiRefID;
        }
    }

    internal class RegisterDeviceActionItem : DeviceActionItem
    {
        protected int m_iPortID;

        internal RegisterDeviceActionItem(int iPortID, uint uiRefID) :
            base(uiRefID)
        {
            m_iPortID = iPortID;
        }

        internal override void PerformAction()
        {
        }
    }
}
