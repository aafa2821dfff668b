using System;

namespace IpPbxPresMgr.PresentityManagement.ActionItems
{
	/// <summary>
	/// Implements a setting action that sets the Away status for a user's device.
	/// </summary>
	class SetDetectedAwayStatusAction : PublicateAction
	{
		string m_sDeviceSessionId;
		Boolean m_bIsAway;

		/// <summary>
		/// The bool means away (true) or not away, and it applies only to the given device session,
		/// not to the user as a whole.
		/// </summary>
		public SetDetectedAwayStatusAction(PresentitiyContext presentityContext, string sDeviceSessionId, bool bIsAway)
			: base(presentityContext, DateTime.MaxValue)
		{
			m_sDeviceSessionId = sDeviceSessionId;
			m_bIsAway = bIsAway;
		}
		internal override void PerformAction()
		{
			m_PresentityContext.SetDetectedAwayStatusSync(m_sDeviceSessionId, m_bIsAway);
		}
	}
}
