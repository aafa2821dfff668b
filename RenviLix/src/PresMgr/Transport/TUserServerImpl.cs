/*
 * Builds a presence-configuration user entry from a user's settings and appointments. Most
 * constructor arguments are copied straight into inherited fields. The login device type is stored
 * as its integer value. Each configuration-model appointment becomes a new TAppointment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Model.Entities;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;
using Contract1=IpPbx.Configuration.Controller.Model;

namespace RenviLix.PresMgr.Transport
{
    class TUserServerImpl : IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TUser
    {
        public TUserServerImpl(int iSiteID,
                               string sName,
                               string
                               [] asNumbers,
                               int iUserID,
                               IpPbxCDSSharedServiceLib.CDS.DataContracts.LoginDeviceType eLoginDeviceType,
                               string sAwayText,
                               bool bUnconditionalForwardingToNumberEnabled,
                               string sForwardingNumber,
                               bool bUnconditionalForwardingToVoiceMailEnabled,
                               bool bIsAway,
                               bool bDoNotDisturb,
                               DateTime dAwayExpirationDate,
                               string sAppointmentText,
                               DateTime dAppointmentExpirationDate,
                               bool showMeAwayFromFederatedAppointments,
                               bool showFederatedAppointmentAsAwayText,
                               bool processBusyInfo,
                               List<Contract1.UserAppointment> appointments)
        {
            m_iSiteID = iSiteID;
            m_sName = sName;
            m_asNumbers = asNumbers;
            // The value is stored as the enum's underlying int, so readers must use the same
            // LoginDeviceType numbering to get it back.
            m_iLoginDeviceType = (int)eLoginDeviceType;
            m_iUserID = iUserID;
            m_sAwayText = sAwayText;
            m_sAppointmentText = sAppointmentText;
            m_bForwNumber = bUnconditionalForwardingToNumberEnabled;
            m_bForwVoiceMail = bUnconditionalForwardingToVoiceMailEnabled;
            // The bUnconditionalForwardingToNumberEnabled flag maps to m_bForwNumber, the
            // voicemail flag maps to m_bForwVoiceMail, and sForwardingNumber maps to m_sForwNum.
            m_sForwNum = sForwardingNumber;
            m_bIsAway = bIsAway;
            m_bDoNotDisturb = bDoNotDisturb;
            m_dAwayExpirationDate = dAwayExpirationDate;
            m_dAppointmentExpirationDate = dAppointmentExpirationDate;
            _showMeAwayFromFederatedAppointments = showMeAwayFromFederatedAppointments;
            _showFederatedAppointmentAsAwayText = showFederatedAppointmentAsAwayText;
            _processBusyInfo = processBusyInfo;
            // The appointments argument must not be null, because Select throws
            // ArgumentNullException on a null source; an empty list gives an empty Appointments
            // list. ToList converts the items now, so later changes to the source list do not
            // reach this entry. ShowAs is cast between two enums by numeric value, so a number
            // with no match is kept without error.
            this.Appointments = appointments.Select(
                x => new TAppointment
                {
                    Id = x.Id,
                    StartTime = x.StartTime,
                    EndTime = x.EndTime,
                    Header = x.Header,
                    ShowAs = (IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts.ShowAs)x.ShowAs
                }
            ).ToList();
        }
    }
}
