/*
 * Defines queued push actions, each holding a target id and a payload; when the endpoint processes
 * one, ProcessAction looks up the matching subscriptions and sends the payload to each as a
 * ChangeNotification. The subscription filters by a type name, which is either the payload's
 * runtime type name or a name fixed by the action. Some constructors take the payload from the
 * caller, while others read the current data through an adapter, so that work and the captured
 * state happen at queue time. A failed send removes only that subscription and does not throw, so
 * the loops go on with the remaining connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Controller;
using IpPbx.Web.Model;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using RenviLix.ChangeManagement.Detection.Partials;
using RenviLix.RestServices;
using RenviLix.RestServices.Interfaces;
using RenviLix.Server;

namespace RenviLix.WebSockets.NotifyActions
{
    /// <summary>
    /// Pushes one user's call configuration to all of that user's connections, with the payload's
    /// runtime type name as the filter key.
    /// </summary>
    internal class CallConfigurationNotifyAction : PushbackNotifyAction
    {
        private readonly int userId;
        private readonly CallConfiguration callConfiguration;

        /// <summary>
        /// The payload must be non-null, because the two-argument send reads its runtime type
        /// before its try block. A null would throw out of ProcessAction at the first subscription.
        /// </summary>
        internal CallConfigurationNotifyAction(int userId, CallConfiguration callConfiguration)
        {
            this.userId = userId;
            this.callConfiguration = callConfiguration;
        }

        /// <summary>
        /// Loads the current settings at construction, so the pushed data is the state at queue
        /// time, not at send time.
        /// </summary>
        internal CallConfigurationNotifyAction(int userId)
        {
            this.userId = userId;
            var adapter = new MobileClientDataAdapter();
            this.callConfiguration = adapter.GetCallConfiguration(this.userId);
        }

        /// <summary>
        /// An empty subscription list sends nothing. A failing send removes that subscription only,
        /// and the loop continues.
        /// </summary>
        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptions = endpoint.GetSubscriptionListByUser(userId);
            foreach (var subscription in subscriptions)
            {
                subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification,
                    callConfiguration);
            }
        }

        public override string ToString() => $"CallConfiguration: userId: {userId}";
    }

    internal class MailSettingsNotifyAction : PushbackNotifyAction
    {
        private readonly int userId;
        private readonly MailSettings mailSettings;

        /// <summary>
        /// The settings object is kept by reference and serialized only when sent, so changes made
        /// to it after queuing are what clients receive.
        /// </summary>
        internal MailSettingsNotifyAction(int userId, MailSettings mailConfig)
        {
            this.userId = userId;
            this.mailSettings = mailConfig;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptions = endpoint.GetSubscriptionListByUser(this.userId);
            foreach (var subscription in subscriptions)
            {
                // Sent under the action class name, so a restricted client must list
                // "MailSettingsNotifyAction", not "MailSettings".
                subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification, nameof(MailSettingsNotifyAction), mailSettings);
            }
        }

        public override string ToString() => $"MailSettingsNotifyAction: userId: {userId}";
    }


    /// <summary>
    /// Sends federation metadata to the connections of the user id given at construction, filtered
    /// under the runtime type name.
    /// </summary>
    internal class FederationMetaDataNotifyAction : PushbackNotifyAction
    {
        private readonly int _userId;
        private readonly FederationMetadata _data;

        internal FederationMetaDataNotifyAction(int serviceUserId, FederationMetadata federationMetadata)
        {
            _userId = serviceUserId;
            _data = federationMetadata;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptions = endpoint.GetSubscriptionListByUser(_userId);
            foreach (var subscription in subscriptions)
            {
                subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification, _data);
            }
        }

        public override string ToString() => $"FederationMetadata: userId: {_userId}";
    }

    internal class UserClientDataUpdateNotifyAction : PushbackNotifyAction
    {
        private readonly int userId;
        private readonly UserClientDataUpdate _update;

        /// <summary>
        /// OriginatingSubscription is compared with each subscription's Id. A value that matches
        /// none of the user's connections lets the update reach all of them.
        /// </summary>
        internal UserClientDataUpdateNotifyAction(int userId, UserClientDataUpdate update)
        {
            this.userId = userId;
            _update = update;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptions = endpoint.GetSubscriptionListByUser(userId);
            foreach (var subscription in subscriptions)
            {
                // Skips the connection that made the change so it does not receive its own update
                // back.
                if (subscription.Id != _update.OriginatingSubscription)
                    subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification, nameof(UserClientDataUpdate),
                        _update);
            }
        }

        public override string ToString() => $"CallJournalUpdateMobile: userId: {userId}";
    }

    internal class CallJournalUpdateNotifyAction : PushbackNotifyAction
    {
        private readonly int userId;
        private readonly CallJournalUpdateMobile _callJournalUpdate;

        /// <summary>
        /// The update is already in the mobile shape; WebSocketExtensions.ToMobileModel produces
        /// this type from a CallJournalUpdate.
        /// </summary>
        internal CallJournalUpdateNotifyAction(int userId, CallJournalUpdateMobile update)
        {
            this.userId = userId;
            _callJournalUpdate = update;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptions = endpoint.GetSubscriptionListByUser(userId);
            foreach (var subscription in subscriptions)
            {
                // Type name fixed explicitly so the client filter key is "CallJournalUpdateMobile"
                // whatever the runtime type.
                subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification, nameof(CallJournalUpdateMobile),
                    _callJournalUpdate);
            }
        }

        public override string ToString() => $"CallJournalUpdateMobile: userId: {userId}";
    }

    internal class MessageCountNotifyAction : PushbackNotifyAction
    {
        private int userId;
        private CallJournalStatistics callJournalStatistics;

        /// <summary>
        /// The counters are converted once, here, so every subscription receives the same snapshot
        /// with the same timestamp, however late the action is processed.
        /// </summary>
        internal MessageCountNotifyAction(int userId, TMessageCount tmc)
        {
            this.userId = userId;
            this.callJournalStatistics = new CallJournalStatistics();
            // New incoming messages become the new-call count unchanged.
            this.callJournalStatistics.newCallsCount = tmc.NumMessages.NewIncoming;
            // Viewed calls are the read incoming ones plus all outgoing, e.g. total incoming 10,
            // new 3, outgoing 4 gives 7 + 4 = 11.
            this.callJournalStatistics.viewedCallsCount = (tmc.NumMessages.TotalIncoming - tmc.NumMessages.NewIncoming) + tmc.NumMessages.Outgoing;
            this.callJournalStatistics.newVoicemailsCount = tmc.NumMessages.NewVoicemails;
            // Old voicemails are not derived from the counters and are always reported as 0.
            this.callJournalStatistics.oldVoicemailsCount = 0;
            // Local time, serialized in the Microsoft date format set on the subscription.
            this.callJournalStatistics.lastChangeTimestamp = DateTime.Now;
         }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptions = endpoint.GetSubscriptionListByUser(userId);
            foreach (var subscription in subscriptions)
            {
                // Runtime name "CallJournalStatistics" is the filter key; the envelope name is
                // rewritten when sending.
                subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification, this.callJournalStatistics);
            }
        }

        /// <summary>
        /// Trace text of the counts only; the target user id is not part of it.
        /// </summary>
        public override string ToString()
        {
            CallJournalStatistics cjs = this.callJournalStatistics;
            return $"CallJournalStatistics: newCallsCount: {cjs.newCallsCount}: viewedCallsCount: {cjs.viewedCallsCount} newVoicemailsCount: {cjs.newVoicemailsCount} oldVoicemailsCount: {cjs.oldVoicemailsCount} lastChangeTimestamp: {cjs.lastChangeTimestamp}";
        }
    }


    internal class ServerStatusNotifyAction : PushbackNotifyAction
    {
        private readonly int _userId;
        private readonly ServerStatus _serverStatus;

        /// <summary>
        /// Sends the status object to the connections of the given user id under its runtime type
        /// name.
        /// </summary>
        internal ServerStatusNotifyAction(int serviceUserId, ServerStatus status)
        {
            _userId = serviceUserId;
            _serverStatus = status;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptions = endpoint.GetSubscriptionListByUser(_userId);
            foreach (var subscription in subscriptions)
            {
                subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification, _serverStatus);
            }
        }

        public override string ToString() => $"ServiceSettings: userId: {_userId}";
    }

    internal class PresenceSyncServiceConfigurationNotifyAction : PushbackNotifyAction
    {
        private readonly PresenceSyncServiceConfiguration _config;
        private readonly int _userId;

        /// <summary>
        /// Targets the "genSrv" user's connections, looked up once at construction.
        /// </summary>
        internal PresenceSyncServiceConfigurationNotifyAction(PresenceSyncServiceConfiguration config)
        {
            var userAdapter = new UserDataAdapter();
            this._userId = userAdapter.GetUserIdByShortname("genSrv");
            this._config = config;
        }

        public override string ToString() => $"PresenceSyncServiceConfiguration: userId: {_userId}";

        /// <summary>
        /// An empty lookup result, for example when no connection of that user is open, sends
        /// nothing.
        /// </summary>
        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptions = endpoint.GetSubscriptionListByUser(_userId);
            foreach (var subscription in subscriptions)
            {
                subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification, _config);
            }
        }
    }

    internal class UserPresenceNotifyAction : PushbackNotifyAction
    {
        private readonly int _userId;
        private readonly UserPresence _userPresence;

        /// <summary>
        /// The presence object goes to the connections of the user id given here, with its runtime
        /// type name as the filter key.
        /// </summary>
        internal UserPresenceNotifyAction(int serviceUserId, UserPresence userPresence)
        {
            _userId = serviceUserId;
            _userPresence = userPresence;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptions = endpoint.GetSubscriptionListByUser(_userId);
            foreach (var subscription in subscriptions)
            {
                subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification, _userPresence);
            }
        }

        public override string ToString() => $"ServiceSettings: userId: {_userId}";
    }

    internal class SpecialServiceSettingsNotifyAction : PushbackNotifyAction
    {
        private readonly int _userId;
        private readonly List<ServiceSetting> _serviceSettings;

        /// <summary>
        /// Like the presence sync action, this resolves the "genSrv" user once, when constructed.
        /// The list is kept by reference and copied to an array on each send, so entries added
        /// before processing are included.
        /// </summary>
        internal SpecialServiceSettingsNotifyAction(List<ServiceSetting> settings)
        {
            var userAdapter = new UserDataAdapter();
            this._userId = userAdapter.GetUserIdByShortname("genSrv");
            _serviceSettings = settings;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptions = endpoint.GetSubscriptionListByUser(_userId);
            foreach (var subscription in subscriptions)
            {
                // Sent as an array, so the filter key is the runtime array name,
                // "ServiceSetting[]".
                subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification, _serviceSettings.ToArray());
            }
        }

        public override string ToString() => $"ServiceSettings: userId: {_userId}";
    }

    internal class CtiConfigurationNotifyAction : PushbackNotifyAction
    {
        private int userId;
        private readonly CtiConfiguration ctiConfiguration;

        /// <summary>
        /// Reads the CTI configuration during construction, so the pushed data reflects queue time
        /// rather than send time, and queuing costs a data read.
        /// </summary>
        internal CtiConfigurationNotifyAction(int userId)
        {
            this.userId = userId;
            var adapter = new MobileClientDataAdapter();
            this.ctiConfiguration = adapter.GetCtiConfiguration(this.userId);
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            var subscriptions = endpoint.GetSubscriptionListByUser(userId);
            foreach (var subscription in subscriptions)
            {
                subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification, this.ctiConfiguration);
            }
        }

        public override string ToString() => $"CtiConfiguration: userId: {userId}";
    }

    internal class FeatureProfileNotifyAction : PushbackNotifyAction
    {
        private int featureProfileId;
        private ICollection<IpPbx.Web.Model.Feature> featureList;

        /// <summary>
        /// Construction queries the adapter with the ids of the currently licensed features, so
        /// queuing this action also performs a data read.
        /// </summary>
        public FeatureProfileNotifyAction(int featureProfileId)
        {
            this.featureProfileId = featureProfileId;
            var adapter = new MobileClientDataAdapter();
            // Only features currently licensed are passed in, so the list reflects licensing at
            // construction time.
            this.featureList = adapter.GetFeatureList(featureProfileId, LicenseManager.LicensedFeatureList.Values.Where(x => x.Licensed)
                .Select(x => x.FeatureID).ToList());
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            // Reaches every connection on this feature profile, regardless of user.
            var subscriptions = endpoint.GetSubscriptionListByFeatureProfile(featureProfileId);
            foreach (var subscription in subscriptions)
            {
                // Explicit name since the runtime collection type name would not match what
                // clients subscribe with.
                subscription.SendCallbackMessage(PushNotificationSubscription.EventName.ChangeNotification, "ICollection<Feature>", featureList);
            }
        }

        /// <summary>
        /// Trace text names the profile id only, since no user is targeted.
        /// </summary>
        public override string ToString() => $"FeatureProfile: {featureProfileId}";
    }
}
