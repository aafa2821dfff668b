/*
 * Turns one user's forwarding change record into the web ForwardingConfiguration model and pushes
 * it as a change notification to each of that user's subscriptions. The three forwarding kinds are
 * unconditional, no reply and busy. Each gets a number, a timeout and a state. The state comes
 * from the record's on/off flag and from whether the target number is the word voicemail. When the
 * user has no subscriptions, nothing is built or sent.
 */
using System;
using System.Collections.Generic;
using IpPbx.Web.Model;
using static RenviLix.WebSockets.PushNotificationSubscription;

namespace RenviLix.WebSockets.NotifyActions
{
    internal class ForwardingConfigurationNotifyAction : PushbackNotifyAction
    {

        /// <summary>
        /// Change record passed in at construction. Nothing is reloaded, so the pushed
        /// configuration comes only from this record's fields.
        /// </summary>
        private ChangeManagement.TForwardingConfig forwardingConfig;
        public ForwardingConfigurationNotifyAction(ChangeManagement.TForwardingConfig forwardingConfig)
        {
            this.forwardingConfig = forwardingConfig;
        }

        internal override void ProcessAction(PushNotificationEndpoint endpoint)
        {
            List<PushNotificationSubscription> subscriptionList = endpoint.GetSubscriptionListByUser(forwardingConfig.UserID);
            // A null list and an empty list both count as no listeners, so the model is built only
            // when there is at least one subscription.
            if (subscriptionList != null && subscriptionList.Count > 0)
            {
                // Only the no-reply entry takes its timeout from the record; unconditional and
                // busy are fixed at 0, and ParallelNumbers is always sent as null. Each state is
                // set by the same rule. A null or 0 flag gives Disabled whatever the number is.
                // Otherwise the number "voicemail", in any letter case, gives Voicemail, and any
                // other number gives Enabled. For example, FwdOnBusy = 1 with FwdOnBusyNumber
                // "VoiceMail" gives Busy.State Voicemail.
                var fwdCfg = new IpPbx.Web.Model.ForwardingConfiguration()
                {
                    IsParallelCallsEnabled = forwardingConfig.EnableParallelCalls,
                    AnnouncementFilename = forwardingConfig.VoiceMailFile,
                    MaxRecordLengthForVoiceMail = forwardingConfig.MaxVoiceMailRecLen,
                    ParallelNumbers = null,

                    // Unconditional
                    Unconditional = new IpPbx.Web.Model.Forwarding()
                    {
                        Number = forwardingConfig.DefaultFwdNum,
                        Timeout = 0,
                    },

                    // No Reply
                    NoReply = new IpPbx.Web.Model.Forwarding()
                    {
                        Number = forwardingConfig.FwdOnNoAnswerNumber,
                        Timeout = forwardingConfig.FwdOnNoAnswerTimeout,
                    },

                    // Busy
                    Busy = new IpPbx.Web.Model.Forwarding()
                    {
                        Number = forwardingConfig.FwdOnBusyNumber,
                        Timeout = 0,
                    }
                };

                // Unconditional
                if (!forwardingConfig.DefaultFwd.HasValue || forwardingConfig.DefaultFwd.Value == 0)
                {
                    // Forwarding disabled
                    fwdCfg.Unconditional.State = ForwardingState.Disabled;
                }
                else if (String.Equals("voicemail", forwardingConfig.DefaultFwdNum, StringComparison.OrdinalIgnoreCase))
                {
                    // Forward to Voicemail
                    fwdCfg.Unconditional.State = ForwardingState.Voicemail;
                }
                else
                {
                    // Forward to number
                    fwdCfg.Unconditional.State = ForwardingState.Enabled;
                }

                // No Reply
                if (!forwardingConfig.FwdOnNoAnswer.HasValue || forwardingConfig.FwdOnNoAnswer.Value == 0)
                {
                    // Forwarding disabled
                    fwdCfg.NoReply.State = ForwardingState.Disabled;
                }
                else if (String.Equals("voicemail", forwardingConfig.FwdOnNoAnswerNumber, StringComparison.OrdinalIgnoreCase))
                {
                    // Forward to Voicemail
                    fwdCfg.NoReply.State = ForwardingState.Voicemail;
                }
                else
                {
                    // Forward to number
                    fwdCfg.NoReply.State = ForwardingState.Enabled;
                }

                // Busy
                if (!forwardingConfig.FwdOnBusy.HasValue || forwardingConfig.FwdOnBusy.Value == 0)
                {
                    // Forwarding disabled
                    fwdCfg.Busy.State = ForwardingState.Disabled;
                }
                else if (String.Equals("voicemail", forwardingConfig.FwdOnBusyNumber, StringComparison.OrdinalIgnoreCase))
                {
                    // Forward to Voicemail
                    fwdCfg.Busy.State = ForwardingState.Voicemail;
                }
                else
                {
                    // Forward to number
                    fwdCfg.Busy.State = ForwardingState.Enabled;
                }

                // The same model instance is sent to every subscription of the user.
                foreach (var subscription in subscriptionList)
                {
                    subscription.SendCallbackMessage(EventName.ChangeNotification, fwdCfg);
                }
            }
        }

        public override string ToString()
        {
            // Identifies the action by user ID only, for example "ForwardingConfig: 42".
            return string.Format("ForwardingConfig: {0}", forwardingConfig.UserID);
        }
    }
}
