using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;
using System;
using System.Collections.Generic;

namespace IpPbxPresMgr.PresentityManagement.ActionItems
{
	/// <summary>
	/// Implements an action that controls the appointmens of a user. The effect of this action is an adjustment to the complex Rich Status, that is, information beyond simple states like DND/Free and CTI Status.
	/// </summary>
	class SetAppointmentsAction : PublicateAction
	{
		List<TAppointment> _newAppointments;
		List<int> _deletedAppointments;
		bool _processBusyInfo;

		/// <summary>
		/// The constructor order is busy flag, new appointments, deleted IDs. Deleted appointments
		/// are referred to only by integer ID.
		/// </summary>
		public SetAppointmentsAction(PresentitiyContext presentityContext, bool processBusyInfo, List<TAppointment> newAppointments, List<int> deletedAppointments)
			: base(presentityContext, DateTime.MaxValue)
		{
			// The lists are stored by reference, so a caller that changes them before the action
			// runs changes what is applied.
			_newAppointments = newAppointments;
			_deletedAppointments = deletedAppointments;
			_processBusyInfo = processBusyInfo;
		}

		internal override void PerformAction()
		{
			m_PresentityContext.SetAppointmentsSync(_processBusyInfo, _newAppointments, _deletedAppointments);
		}
	}
}
