/*
 * Stores a user's name, login device type and forwarding settings. PerformAction later passes them
 * unchanged to UpdateConfigData on the presentity context.
 */
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using System;

namespace IpPbxPresMgr.PresentityManagement.ActionItems
{
	/// <summary>
	/// Implements a setting action that sets a user's forwarding configuration.
	/// </summary>
	class UpdateUserConfigAction : PublicateAction
	{
		Boolean m_bFwdToVoiceMail;
		Boolean m_bFwdToNum;
		String m_sFwdNum;
		String m_sName;
		LoginDeviceType m_eLoginDeviceType;

		/// <summary>
		/// The constructor's argument order matches the UpdateConfigData argument order. Both
		/// forwarding flags are kept exactly as given, even when both are true.
		/// </summary>
		public UpdateUserConfigAction(PresentitiyContext presentityContext, string sName, LoginDeviceType eLoginDeviceType, bool bFwdToVoiceMail, bool bFwdToNum, string sFwdNum)
			: base(presentityContext, DateTime.MaxValue)
		{
			m_bFwdToVoiceMail = bFwdToVoiceMail;
			m_bFwdToNum = bFwdToNum;
			m_sFwdNum = sFwdNum;
			m_sName = sName;
			m_eLoginDeviceType = eLoginDeviceType;
		}
		internal override void PerformAction()
		{
			m_PresentityContext.UpdateConfigData(m_sName, m_eLoginDeviceType, m_bFwdToVoiceMail, m_bFwdToNum, m_sFwdNum);
		}
	}
}
