/*
 * Stores away, do-not-disturb and appointment data with their expiry dates, plus two
 * federated-appointment flags. PerformAction later passes all eight values unchanged to
 * SetAwayStatusSync on the presentity context.
 */
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using System;

namespace IpPbxPresMgr.PresentityManagement.ActionItems
{
	/// <summary>
	/// Implements a setting action that controls the possibly complex Rich Status, that is, state information beyond simple states like DND/Free and CTI Status.
	/// </summary>
	class SetRichStatusAction : PublicateAction
	{
		String m_strAwayText;
		String m_strAppointmentText;
		bool m_bIsAway;
		bool m_bDoNotDisturb;
		DateTime m_dAwayExpirationDate;
		DateTime m_dAppointmentExpirationDate;
		bool m_bShowMeAwayByFederatedAppointment;
		bool m_bShowFederatedAppointmentAsAwayText;

		/// <summary>
		/// The parameter order matches the argument order of the SetAwayStatusSync call, so both
		/// must change together when a value is added or moved.
		/// </summary>
		public SetRichStatusAction(PresentitiyContext presentityContext, bool bIsAway, bool bDoNotDisturb, String strAwayText, DateTime dAwayExpirationDate, String sAppointmentText, DateTime dAppointmentExpirationDate, bool bShowMeAwayByFederatedAppointment, bool bShowFederatedAppointmentAsAwayText)
			: base(presentityContext, DateTime.MaxValue)
		{
			m_strAwayText = strAwayText;
			m_bIsAway = bIsAway;
			m_bDoNotDisturb = bDoNotDisturb;
			m_dAwayExpirationDate = dAwayExpirationDate;
			m_strAppointmentText = sAppointmentText;
			m_dAppointmentExpirationDate = dAppointmentExpirationDate;
			m_bShowMeAwayByFederatedAppointment = bShowMeAwayByFederatedAppointment;
			m_bShowFederatedAppointmentAsAwayText = bShowFederatedAppointmentAsAwayText;
		}
		internal override void PerformAction()
		{
			// Forwards to SetAwayStatusSync, not to a method named for rich status. The away and
			// appointment expiries travel as two separate DateTime values.
			m_PresentityContext.SetAwayStatusSync(m_bIsAway, m_bDoNotDisturb, m_strAwayText, m_dAwayExpirationDate, m_strAppointmentText, m_dAppointmentExpirationDate, m_bShowMeAwayByFederatedAppointment, m_bShowFederatedAppointmentAsAwayText);
		}
	}
}
