/*
 * Stores a busy-line flag for one device session and later applies it by passing both values
 * unchanged to SetBusyLineInfoSync on the presentity context.
 */
using System;

namespace IpPbxPresMgr.PresentityManagement.ActionItems
{
	class SetBusyLineInfoAction : PublicateAction
	{
		private string m_strDeviceSessionID;
		private bool value;

		public SetBusyLineInfoAction(PresentitiyContext presentityContext, String strDeviceSessionID, bool value)
			: base(presentityContext, DateTime.MaxValue)
		{
			m_strDeviceSessionID = strDeviceSessionID;
			this.value = value;
		}
		internal override void PerformAction()
		{
			m_PresentityContext.SetBusyLineInfoSync(m_strDeviceSessionID, value);
		}
	}
}
