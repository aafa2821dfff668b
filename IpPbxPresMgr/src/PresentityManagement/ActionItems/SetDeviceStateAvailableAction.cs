using System;

namespace IpPbxPresMgr.PresentityManagement.ActionItems
{
	/// <summary>
	/// Implements a setting action that sets the Available status for a user's device.
	/// </summary>
	class SetDeviceStateAvailableAction : PublicateAction
	{
		string m_sDeviceSessionId;
		Boolean m_bIsAway;


		/// <summary>
		/// The parameter is named bIsAway even though the action sets the Available state. It is
		/// forwarded unchanged to SetDeviceStateAvailableSync.
		/// </summary>
		public SetDeviceStateAvailableAction(PresentitiyContext presentityContext, string sDeviceSessionId, bool bIsAway)
			: base(presentityContext, DateTime.MaxValue)
		{
			m_sDeviceSessionId = sDeviceSessionId;
			m_bIsAway = bIsAway;
		}
		internal override void PerformAction()
		{
			m_PresentityContext.SetDeviceStateAvailableSync(m_sDeviceSessionId, m_bIsAway);
		}
	}
}
