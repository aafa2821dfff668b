/*
 * Stores a device session ID, an array of number statuses and a reset flag. PerformAction later
 * passes all three unchanged to SetNumberStatusSync on the presentity context.
 */
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using System;

namespace IpPbxPresMgr.PresentityManagement.ActionItems
{
	class SetNumberStatusAction : PublicateAction
	{
		String m_strDeviceSessionID;
		TNumberStatus[] m_acNumbers;
		bool m_bResetAllOldStatusInformation;

		public SetNumberStatusAction(PresentitiyContext presentityContext, String strDeviceSessionID, TNumberStatus[] acNumbers, bool bResetAllOldStatusInformation)
			: base(presentityContext, DateTime.MaxValue)
		{
			m_strDeviceSessionID = strDeviceSessionID;
			// Keeps the array reference, not a copy, so caller changes made before PerformAction
			// runs are seen.
			m_acNumbers = acNumbers;
			m_bResetAllOldStatusInformation = bResetAllOldStatusInformation;
		}
		internal override void PerformAction()
		{
			m_PresentityContext.SetNumberStatusSync(m_strDeviceSessionID, m_acNumbers, m_bResetAllOldStatusInformation);
		}
	}
}
