using System;
using System.Linq;

using IpPbx.Configuration.Model.Info;

using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;

using RenviLix.ChangeManagement.Logging;
using RenviLix.WebSockets;

namespace RenviLix.ChangeManagement.Detection
{
    /// <summary>
    /// Builds every per-user detector from the same 'before' user row; forwarding, media, remote
    /// inquiry and the client config detectors share one change log, while the voicemail counter
    /// detector gets none.
    /// </summary>
    public class PhoneClientFacadeChangeDetector
    {
        private ForwardingChangeDetection forwarding = null;
        private UserMediaChangeDetection media = null;
        private RemoteInquiryChangeDetection remoteInquiry = null;
        private VoiceMailCounterChangeDetection voicemail = null;

        private UserMeuClientConfigChangeDetection meu = null;
        private UserPhoneClientConfigChangeDetection phone = null;
        private UserStaticClientConfigChangeDetection userStatic = null;
        private UserChangeLog changeLog = null;
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.CONFIG_DATA_WS_DATA_ACCESS, typeof(PhoneClientFacadeChangeDetector));
        public UserChangeLog ChangeLog
        {
            get
            {
                return changeLog;
            }
        }

        /// <summary>
        /// Construct with the supplied user row, that is currently
        /// the 'before' state to be recorded in the detectors and
        /// used as the base for detecting changes.
        /// The caller will then call the detectChanges method
        /// with another 'after' version of the same user without
        /// changing the original returned from this constructor
        /// to detect changes.
        /// </summary>
        /// <param name="userRow"></param>
        public PhoneClientFacadeChangeDetector(DataSetPhoneClient.UsersRow userRow, string userName)
        {
            changeLog = new UserChangeLog();
            // The user name is registered before any detector is built, so log entries can show a
            // name and not only the ID.
            changeLog.AddUserName(userRow.UserID, userName);
            StopWatch stopWatch = new StopWatch();
            forwarding = new ForwardingChangeDetection(userRow, changeLog);
            media = new UserMediaChangeDetection(userRow, changeLog);
            remoteInquiry = new RemoteInquiryChangeDetection(userRow, changeLog);
            voicemail = new VoiceMailCounterChangeDetection(userRow);

            meu = new UserMeuClientConfigChangeDetection(userRow, changeLog);
            phone = new UserPhoneClientConfigChangeDetection(userRow, changeLog);
            userStatic = new UserStaticClientConfigChangeDetection(userRow, changeLog);
            stopWatch.Stop(ClassTrace, "()", TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Unlike the other detectors here, this method does not write the change log; callers
        /// reach it through the ChangeLog property.
        /// </summary>
        public void detectChanges(DataSetPhoneClient.UsersRow userRow)
        {
            StopWatch stopWatch = new StopWatch();
            forwarding.detectChanges(userRow);
            media.DetectChanges(userRow);
            remoteInquiry.DetectChanges(userRow);
            voicemail.DetectChanges(userRow);

            meu.DetectChanges(userRow);
            phone.DetectChanges(userRow);
            userStatic.DetectChanges(userRow);

            // All detectors have already run above, so the checks for null here cannot stop an
            // earlier dereference.
            if (forwarding != null)
            {
                foreach (int id in forwarding.UsersWithChangedLoginDeviceType)
                {
                    PushNotificationEndpoint.NotifyUserPresenceConfigurationChanged(id);
                }
                foreach (int id in forwarding.UsersWithChangedCallConfiguration)
                {
                    PushNotificationEndpoint.NotifyCallConfiguration(id);
                }
            }
            if (userStatic != null)
            {
                foreach (int id in userStatic.UsersWithChangedCallConfiguration)
                {
                    // A user already notified through forwarding is skipped here, so each call
                    // configuration notification is sent once per user.
                    if (forwarding == null
                    || !(from uId in forwarding.UsersWithChangedCallConfiguration
                         where uId == id
                         select uId).Contains(id))
                    {
                        PushNotificationEndpoint.NotifyCallConfiguration(id);
                    }
                }
                var changedUserStaticConfig = userStatic.UsersWithChangedClientStaticConfiguration;
                if (changedUserStaticConfig.Count > 0)
                {
                    // ClientStatic Config basically only has changes detected in:
                    //    1. internal and external name
                    //    2. Calling from external rights
                    // We assume this will generally never be changed frequently, and hence
                    // we are better off to just send a complete clientstatic package. Otherwise
                    // we would have notifications of the UserData as internal name and external name
                    // are referenced there etc.
                    DMUser usersDataLayer = new DMUser();
                    var dataSetUser = new DataSetUser();
                    foreach (int id in changedUserStaticConfig)
                    {
                        // Reloads one user by ID into the same dataset on each loop pass, and
                        // Users[0] is taken as that user; an empty result would throw here.
                        usersDataLayer.fillDataSet(ref dataSetUser, new SWConfigDataLib.Factories.OrderBy[] { }, true, false, default(DMUser.SubtableNames), id, "", "", "", SWConfigDataLib.Factories.SBoolean.NullBoolean, SWConfigDataLib.Factories.SBoolean.NullBoolean, "", "");
                        TUserStatic clientStatic = UserStaticConfigChangeDetection.getConfig(dataSetUser.Users[0]);
                        ChangeManager.NotifyUserStaticChanged(id, clientStatic, false, false, false);
                    }
                }
            }
            stopWatch.Stop(ClassTrace, "detectChanges", TimeSpan.FromMilliseconds(200));
        }
    } // End of Class
}
