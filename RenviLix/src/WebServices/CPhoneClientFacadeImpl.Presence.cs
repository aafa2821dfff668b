/*
 * Receives presence calls from the phone client and routes them to two places. Device, number,
 * busy-line and detected-away states are queued as actions to PresMgrAPIManager. The stored away
 * and do-not-disturb state, the away text, the appointment text and the federated appointment
 * settings are written through UserPresenceDataAdapter. Each of these writes reaches
 * PublishPresence, but only a write that the adapter reports as changed goes any further. Reads go
 * through LoadPresence, which supplies a default row for users without one, and mobile devices are
 * registered through a presence-manager facade client taken per call. Every public method records
 * the call first, runs the user id through CheckUserAccess, uses only the id that check returns,
 * and rethrows any exception as whatever Fault builds.
 */
using System;
using System.Linq;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using RenviLix.ChangeManagement;
using RenviLix.Server.PresMgrManager;
using RenviLix.Server.SyncManager;
using RenviLix.Server.UserSync;
using RenviLix.WCFPresMgrCDSFacade;
using RenviLix.WebServices.WCFUtils;
using RenviLix.WebSockets;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The user's presence: device and number states reported by the client (handed on to the
    /// presence manager), the stored away / do-not-disturb state with its texts, and mobile devices.
    /// </summary>
    public partial class CPhoneClientFacadeImpl
    {
        #region Device states

        public void SetUserPhonenumberAvailableStates(int iUserID, string sDeviceSessionID, TNumberStatus[] aNumbers, bool bResetExisitingStatus)
        {
            // The call is recorded before the try block, so calls that later fail the access check
            // are recorded as well.
            SDiagnostics.OnCallReceived(ClassTrace, "SetUserPhonenumberAvailableStates");
            try
            {
                // Setters pass true and getters pass false. From here on the method uses the
                // returned id, never the id the caller gave.
                iUserID = CheckUserAccess(iUserID, true);
                // A null number array is replaced by an empty one, so the action never carries
                // null. The reset flag is passed through unchanged.
                PresMgrAPIManager.AddAction(new PresMgrAPIManager.SetNumberState(iUserID, sDeviceSessionID, aNumbers ?? new TNumberStatus[0], bResetExisitingStatus));
            }
            catch (Exception e)
            {
                // Any exception, a refused access check included, leaves as the result of Fault,
                // built from the method name and the original exception.
                throw Fault("SetUserPhonenumberAvailableStates", e);
            }
        }

        public void SetDeviceStateAvailable(int iUserID, string sSessionID, bool bAvailable)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetDeviceStateAvailable");
            try
            {
                iUserID = CheckUserAccess(iUserID, true);
                PresMgrAPIManager.AddAction(new PresMgrAPIManager.SetDeviceStateAvailable(iUserID, sSessionID, bAvailable));
            }
            catch (Exception e)
            {
                throw Fault("SetDeviceStateAvailable", e);
            }
        }

        /// <summary>The away state the client detected on the device (e.g. the screen saver).</summary>
        public void SetDeviceAwayStatus(int iUserID, string sDeviceSessionID, bool bIsAway)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetDeviceAwayStatus");
            try
            {
                iUserID = CheckUserAccess(iUserID, true);
                // The device session id is passed on as given; this method does not check it for
                // null or empty.
                PresMgrAPIManager.AddAction(new PresMgrAPIManager.SetDetectedDeviceAwayStatusAction(iUserID, sDeviceSessionID, bIsAway));
            }
            catch (Exception e)
            {
                throw Fault("SetDeviceAwayStatus", e);
            }
        }

        public void SetBusyLineInfo(int iUserID, string sDeviceSessionID, bool value)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetBusyLineInfo");
            try
            {
                iUserID = CheckUserAccess(iUserID, true);
                PresMgrAPIManager.AddAction(new PresMgrAPIManager.SetBusyLineInfo(iUserID, sDeviceSessionID, value));
            }
            catch (Exception e)
            {
                throw Fault("SetBusyLineInfo", e);
            }
        }

        #endregion

        #region Rich presence

        /// <summary>The stored presence of the user; a user without one is present, with no texts.</summary>
        private static UserPresenceData LoadPresence(int userId)
        {
            // FirstOrDefault takes the first row the adapter returns. When there is no row, the
            // default sets only the user id and the two texts, and every other field keeps its
            // type default.
            return new UserPresenceDataAdapter().GetUserPresenceData(userId).FirstOrDefault()
                ?? new UserPresenceData { UserId = userId, AwayText = string.Empty, AppointmentText = string.Empty };
        }

        /// <summary>A stored away or do-not-disturb state counts until its expiration date (none: for ever).</summary>
        private static bool IsPresenceExpired(UserPresenceData presence)
        {
            // All three conditions must hold: a date is set, it lies before now, and it is not
            // DateTime.MaxValue. Example: a date one minute ago makes the state expired, while
            // null or MaxValue both mean it never ends. The comparison is against UtcNow whatever
            // the stored date's Kind is.
            return presence.ExpirationDate.HasValue && presence.ExpirationDate.Value < DateTime.UtcNow && presence.ExpirationDate.Value != DateTime.MaxValue;
        }

        /// <summary>Hands a changed presence on to the presence manager and to the subscribers.</summary>
        private static void PublishPresence(UserPresenceData presence, bool changed)
        {
            // An unchanged write stops here, so it produces no action, no change notification and
            // no push.
            if (!changed) return;
            // The nullable fields are flattened for the action. Missing texts become empty, a
            // missing away expiration becomes MaxValue (no end), and a missing appointment
            // expiration becomes MinValue, which GetRichPresenceInfoTextEx would read as already
            // over.
            PresMgrAPIManager.AddAction(new PresMgrAPIManager.SetPersistentRichPresenceInformationAction(presence.UserId, presence.IsAway, presence.DoNotDisturb,
                presence.AwayText ?? string.Empty, presence.ExpirationDate ?? DateTime.MaxValue, presence.AppointmentText ?? string.Empty,
                presence.AppointmentExpirationDate ?? DateTime.MinValue, presence.ShowMeAwayFromFederatedAppointments, presence.ShowFederatedAppointmentAsAwayText));
            // The order after the queued action is fixed: ChangeManager subscribers of
            // UserPresenceData come first, then the push endpoint for the same user.
            ChangeManager.NotifyChanged(SubscriptionType.UserPresenceData, presence.UserId, !presence.IsAway, false);
            PushNotificationEndpoint.NotifyUserPresenceConfigurationChanged(presence.UserId);
        }

        public void SetRichPresenceInfo(int iUserID, bool bIsAway, bool bDoNotDisturb, DateTime dExpirationDate)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetRichPresenceInfo");
            try
            {
                iUserID = CheckUserAccess(iUserID, true);
                ClassTrace.TraceInfo("SetRichPresenceInfo", "({0},{1},{2})", iUserID, bIsAway, bDoNotDisturb);
                // Away, DND and the expiration date are stored together. The adapter returns the
                // resulting row and reports through changed whether anything differed. The date
                // goes on unchanged, so a caller that passes DateTime.MaxValue gets a state that
                // IsPresenceExpired never ends.
                var presence = new UserPresenceDataAdapter().SetConfiguredAwayAndDndStatus(iUserID, bIsAway, bDoNotDisturb, dExpirationDate, out bool changed);
                PublishPresence(presence, changed);
            }
            catch (Exception e)
            {
                throw Fault("SetRichPresenceInfo", e);
            }
        }

        public void GetRichPresenceInfo(int iUserID, out bool bIsAway, out bool bDoNotDisturb)
        {
            // The expiration date is discarded, but the expiry rules of the Ex variant still
            // decide both flags.
            GetRichPresenceInfoEx(iUserID, out bIsAway, out bDoNotDisturb, out DateTime _);
        }

        /// <summary>An expired state reads as present.</summary>
        public void GetRichPresenceInfoEx(int iUserID, out bool bIsAway, out bool bDoNotDisturb, out DateTime dExpirationDate)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetRichPresenceInfoEx");
            try
            {
                UserPresenceData presence = LoadPresence(CheckUserAccess(iUserID, false));
                bool expired = IsPresenceExpired(presence);
                // Both flags are masked by the same expiry test. A row stored as away and DND with
                // a past date reads as neither, and the stored row itself is not changed.
                bIsAway = presence.IsAway && !expired;
                bDoNotDisturb = presence.DoNotDisturb && !expired;
                // The date is returned even when it has passed, so a caller can get a past date
                // next to two false flags. A missing date is returned as MaxValue.
                dExpirationDate = presence.ExpirationDate ?? DateTime.MaxValue;
            }
            catch (Exception e)
            {
                throw Fault("GetRichPresenceInfoEx", e);
            }
        }

        public void SetRichPresenceInfoText(int iUserID, string sAwayText)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetRichPresenceInfoText");
            try
            {
                iUserID = CheckUserAccess(iUserID, true);
                // A null text is stored as empty, so either null or empty clears the away text.
                var presence = new UserPresenceDataAdapter().SetUserAwayStatusText(iUserID, sAwayText ?? string.Empty, out bool changed);
                PublishPresence(presence, changed);
            }
            catch (Exception e)
            {
                throw Fault("SetRichPresenceInfoText", e);
            }
        }

        public string GetRichPresenceInfoText(int iUserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetRichPresenceInfoText");
            try
            {
                // The away text is returned whether or not the away state itself has expired.
                return LoadPresence(CheckUserAccess(iUserID, false)).AwayText ?? string.Empty;
            }
            catch (Exception e)
            {
                throw Fault("GetRichPresenceInfoText", e);
            }
        }

        /// <summary>The text others see: the appointment text while the appointment lasts, else the away text.</summary>
        public string GetRichPresenceInfoTextEx(int iUserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetRichPresenceInfoTextEx");
            try
            {
                UserPresenceData presence = LoadPresence(CheckUserAccess(iUserID, false));
                // The appointment text wins only when it is non-empty and its end lies after now
                // in UTC. A null AppointmentExpirationDate makes the lifted comparison false, so
                // an appointment without an end never wins. Example: a text ending in ten minutes
                // is returned, and once that end has passed the away text is returned instead.
                if (!string.IsNullOrEmpty(presence.AppointmentText) && presence.AppointmentExpirationDate > DateTime.UtcNow)
                    return presence.AppointmentText;
                return presence.AwayText ?? string.Empty;
            }
            catch (Exception e)
            {
                throw Fault("GetRichPresenceInfoTextEx", e);
            }
        }

        public string GetRichPresenceAppointmentText(int iUserID, out DateTime dExpirationDate)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetRichPresenceAppointmentText");
            try
            {
                UserPresenceData presence = LoadPresence(CheckUserAccess(iUserID, false));
                // A missing appointment end becomes MinValue, the same value PublishPresence sends
                // for this case. The text is returned even when its end has passed.
                dExpirationDate = presence.AppointmentExpirationDate ?? DateTime.MinValue;
                return presence.AppointmentText ?? string.Empty;
            }
            catch (Exception e)
            {
                throw Fault("GetRichPresenceAppointmentText", e);
            }
        }

        public void SetRichPresenceAppointmentText(int iUserID, string sAppointmentText, DateTime dExpirationDate)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetRichPresenceAppointmentText");
            try
            {
                iUserID = CheckUserAccess(iUserID, true);
                // A null text is stored as empty, and the expiration date goes to the adapter as
                // given.
                var presence = new UserPresenceDataAdapter().SetUserAppointmentText(iUserID, sAppointmentText ?? string.Empty, dExpirationDate, out bool changed);
                PublishPresence(presence, changed);
            }
            catch (Exception e)
            {
                throw Fault("SetRichPresenceAppointmentText", e);
            }
        }

        public void SetFederatedAppointmentConfiguration(UserFederatedAppointmentConfig config)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetFederatedAppointmentConfiguration");
            try
            {
                // A null config is refused before the access check, because the user id to check
                // is taken from the config itself.
                if (config == null) throw new SWConfigDataSharedLib.Exceptions.SArgumentException("config is null");
                // The checked id is written back into the caller's config object, and that object
                // is what the adapter stores.
                config.UserId = CheckUserAccess(config.UserId, true);
                var presence = new UserPresenceDataAdapter().SetUserFederatedAppointmentConfig(config, out bool changed);
                PublishPresence(presence, changed);
            }
            catch (Exception e)
            {
                throw Fault("SetFederatedAppointmentConfiguration", e);
            }
        }

        /// <summary>Both flags read false while the calendar synchronisation is off.</summary>
        public UserFederatedAppointmentConfig GetFederatedAppointmentConfiguration(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetFederatedAppointmentConfiguration");
            try
            {
                userId = CheckUserAccess(userId, false);
                // The adapter returns a keyed collection, and only its first value is used. If the
                // collection is empty, a config holding just the user id is returned. The global
                // calendar-sync flag is handed to the adapter with the id.
                return new UserPresenceDataAdapter().GetUserFederatedAppointmentConfig(FederatedIdentityImporter.CalendarSyncEnabled, userId).Values.FirstOrDefault()
                    ?? new UserFederatedAppointmentConfig { UserId = userId };
            }
            catch (Exception e)
            {
                throw Fault("GetFederatedAppointmentConfiguration", e);
            }
        }

        #endregion

        #region Mobile devices

        /// <summary>Registers the mobile device (logged in now) at the presence manager.</summary>
        public void RegisterMobileDevice(int userID, string deviceName, string deviceSessionId, string ipAddress, string privateIPAddress, string version, string language, string os, string osVersion)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "RegisterMobileDevice");
            try
            {
                userID = CheckUserAccess(userID, true);
                ClassTrace.TraceInfo("RegisterMobileDevice", "(UserID: {0}, Device: {1}, Session: {2})", userID, deviceName, deviceSessionId);
                // Each call takes its own facade client from the connection factory and closes it
                // once the remote call has returned.
                WCFCDSFacadeClient presMgr = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                // The login time is taken at this moment and sent as a Windows file time in UTC,
                // that is, 100-nanosecond intervals since the start of 1601.
                presMgr.RegisterMobileDevice(userID, deviceName, deviceSessionId, ipAddress, privateIPAddress, DateTime.UtcNow.ToFileTimeUtc(), version, language, os, osVersion);
                presMgr.Close();
            }
            catch (Exception e)
            {
                throw Fault("RegisterMobileDevice", e);
            }
        }

        public void UnregisterMobileDevice(int userId, string deviceSessionId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "UnregisterMobileDevice");
            try
            {
                userId = CheckUserAccess(userId, true);
                WCFCDSFacadeClient presMgr = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                // Only the device with this session id is unregistered; the user's other mobile
                // devices are untouched.
                presMgr.UnregisterMobileDevice(userId, deviceSessionId);
                presMgr.Close();
            }
            catch (Exception e)
            {
                throw Fault("UnregisterMobileDevice", e);
            }
        }

        public void UnregisterAllMobileDevices(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "UnregisterAllMobileDevices");
            try
            {
                userId = CheckUserAccess(userId, true);
                WCFCDSFacadeClient presMgr = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                // Unlike UnregisterMobileDevice, no session is named, so every mobile device of
                // the checked user is removed in one call.
                presMgr.UnregisterAllMobileDevices(userId);
                presMgr.Close();
            }
            catch (Exception e)
            {
                throw Fault("UnregisterAllMobileDevices", e);
            }
        }

        #endregion
    }
}
