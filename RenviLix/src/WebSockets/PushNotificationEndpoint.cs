/*
 * Runs the push-notification side of the server. It holds a process-wide singleton with a registry
 * of client subscriptions, a queue of pending notify actions, and a pool of worker threads that
 * drain that queue. The static Notify methods wrap each change in a PushbackNotifyAction and
 * enqueue it through AddNotifyAction, which signals m_WaitEvent. A worker then dequeues the action
 * and calls ProcessAction with the endpoint, whose instance methods return snapshots of
 * subscriptions filtered by location, feature profile or user. Start creates the workers and
 * starts the WebSocket host. Stop shuts the host down and signals the workers to leave their
 * loops.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using SWConfigDataSharedLib.Tracing;
using IpPbx.Configuration.Model.Partials;
using System.Collections;
using IpPbx.Configuration.Controller;
using RenviLix.ContactsAndCallHistory;
using RenviLix.ChangeManagement.Partials;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Jobs;
using System.ServiceModel.Web;
using SWConfigDataSharedLib.DataPort;
using System.Data;
using SWConfigDataSharedLib.Config;
using RenviLix.RestServices.Interfaces;
using IpPbx.Web.Model;
using IpPbx.Web.Model.Common;
using IpPbx.Web.Controller;
using IpPbx.Configuration.Model.Entities;
using RenviLix.WebSockets.NotifyActions;
using RenviLix.ChangeManagement.Detection.Partials;
using RenviLix.ChangeManagement;

namespace RenviLix.WebSockets
{
    public class PushNotificationEndpoint
    {
        /// <summary>
        /// Created eagerly in the static initializer, so the queue and subscription registry exist
        /// before Start. Actions enqueued before Start are kept and handled once workers run.
        /// </summary>
        private static PushNotificationEndpoint singleton = new PushNotificationEndpoint();

        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.WcfCommunication, typeof(PushNotificationEndpoint));
        /// <summary>
        /// Cached user id for the "genSrv" short name, shared by several Notify methods. A value of
        /// 0 means not looked up yet, so a lookup that returns 0 is repeated on the next call.
        /// </summary>
        private static int _serviceUserId = 0;

        /// <summary>
        /// Keyed by subscription Id, which allows concurrent add, remove and snapshot reads from
        /// request threads and workers.
        /// </summary>
        ConcurrentDictionary<Guid, PushNotificationSubscription> subscriptionList;
        /// <summary>
        /// AutoResetEvent used both to wake workers when actions arrive and, during Stop, to pass
        /// the stop signal from one worker to the next.
        /// </summary>
        protected AutoResetEvent m_WaitEvent;
        private List<Thread> m_WorkerThreads;
        /// <summary>
        /// Loop flag checked by each worker after each pass. Stop sets it to true and _Start resets
        /// it to false.
        /// </summary>
        bool m_Stop;

        /// <summary>
        /// Shared by all worker threads. Each action is handed to exactly one worker by TryDequeue.
        /// </summary>
        ConcurrentQueue<PushbackNotifyAction> pushbackNotifyQueue;

        private System.Diagnostics.PerformanceCounter subscriptionCount;
        private System.Diagnostics.PerformanceCounter pendingNotifiesCount;
        internal System.Diagnostics.PerformanceCounter notifiesPerSecondCount;
        internal System.Diagnostics.PerformanceCounter averageQueueDurationCount;
        internal System.Diagnostics.PerformanceCounter averageQueueDurationBase;

        private PushNotificationEndpoint()
        {
            subscriptionList = new ConcurrentDictionary<Guid, PushNotificationSubscription>();

            pushbackNotifyQueue = new ConcurrentQueue<PushbackNotifyAction>();
            m_Stop = false;
            m_WaitEvent = new AutoResetEvent(false);
            m_WorkerThreads = new List<Thread>();

            subscriptionCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PerformanceCounterCommunicationSubscriptionCount, false);
            pendingNotifiesCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PerformanceCounterCommunicationPendingNotifies, false);
            notifiesPerSecondCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PerformanceCounterCommunicationNotifiesPerSecond, false);
            averageQueueDurationCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PerformanceCounterCommunicationAverageQueueDuration, false);
            averageQueueDurationBase = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PerformanceCounterCommunicationAverageQueueDurationBase, false);
        }

        /// <summary>
        /// Sizes the worker pool at one thread per four processors, at least one, unless the
        /// UserNotificationThreads setting is positive, which then overrides it. Example: 8
        /// processors give 2 threads, 2 processors give 0 and so 1, and a setting of 6 gives 6
        /// regardless of processor count.
        /// </summary>
        void _Start()
        {
            m_Stop = false;

            // Start pushback notify threads
            int iThreadCount = System.Environment.ProcessorCount / 4;
            if (iThreadCount <= 0)
                iThreadCount = 1;

            if ((Properties.Settings.Default.UserNotificationThreads) > 0)
            {
                iThreadCount = Properties.Settings.Default.UserNotificationThreads;
            }

            for (int i = 0; i < iThreadCount; i++)
            {
                Thread workerThread = new Thread(new ThreadStart(worker));
                workerThread.Name = "WCFPhoneNotifyManager.Worker" + i.ToString();
                workerThread.Start();
                m_WorkerThreads.Add(workerThread);
            }

            // The pending counter is reset only after the threads start, so actions already queued
            // are no longer reflected in it.
            pendingNotifiesCount.RawValue = 0;

            ClassTrace.Trace("Start", "Started with {0} threads. (ProcessorCount {1}, Configured UserNotificationThreads: {2})", iThreadCount, System.Environment.ProcessorCount, Properties.Settings.Default.UserNotificationThreads);
        }


        /// <summary>
        /// Starts the workers before the WebSocket host.
        /// </summary>
        public static void Start()
        {
            ClassTrace.Trace("Start", "Starting...");
            singleton._Start();
            // Where WCF has no WebSockets (Mono) the socket is served by the transport adapter.
            PushNotificationWebSocketHost.Start(Properties.Settings.Default.PushNotificationWebSocketPort);
        }
        /// <summary>
        /// Stops the WebSocket host first, then raises m_Stop and sets the event once. That wakes
        /// one waiting worker. The others wake through the chain at the end of worker, or when
        /// their 100-second wait times out.
        /// </summary>
        public static void Stop()
        {
            ClassTrace.Trace("Stop", "Stopping");

            PushNotificationWebSocketHost.Stop();

            if (singleton != null)
            {
                singleton.m_Stop = true;
                if (singleton.m_WaitEvent != null)
                    singleton.m_WaitEvent.Set();
            }
            ClassTrace.Trace("Stop", "Stop");
            return;
        }

        /// <summary>
        /// A null action is ignored. Enqueuing comes before Set so a woken worker finds the action.
        /// Because the event is auto-reset, one Set wakes at most one waiting worker, and that
        /// worker drains the whole queue.
        /// </summary>
        void AddNotifyAction(PushbackNotifyAction action)
        {
            if (action != null)
            {
                pushbackNotifyQueue.Enqueue(action);
                if (pendingNotifiesCount != null)
                {
                    pendingNotifiesCount.Increment();
                }
                ClassTrace.TraceInfo("AddNotifyAction", "({0}) done", action);

                m_WaitEvent.Set();
            }
        }

        /// <summary>
        /// Loop run by each worker thread. It waits while the queue is empty, then dequeues and
        /// processes actions until the queue is empty, and repeats until m_Stop is set. Each action
        /// runs in its own try block, so a failing action is logged and the drain goes on with the
        /// next one. The outer catch keeps the thread alive after errors outside a single action.
        /// </summary>
        void worker()
        {
            do
            {
                try
                {
                    PushbackNotifyAction action = null;

                    // wait for action in queue
                    if(!pushbackNotifyQueue.TryPeek(out action))
                    {
                        m_WaitEvent.Reset();
                        // The wait times out after 100 seconds, so m_Stop is rechecked at least
                        // that often even when nothing is queued. The queue is checked again
                        // after Reset, which drops a Set that came before it.
                        if (!pushbackNotifyQueue.TryPeek(out action))
                            m_WaitEvent.WaitOne(100000);
                    }

                    // Both average-duration counters are cleared on every pass, so the average
                    // they report covers only the actions drained since the worker last woke.
                    if (averageQueueDurationCount != null)
                    {
                        averageQueueDurationCount.RawValue = 0;
                    }

                    if (averageQueueDurationBase != null)
                    {
                        averageQueueDurationBase.RawValue = 0;
                    }

                    // process all pending actions
                    while (pushbackNotifyQueue.TryDequeue(out action))
                    {
                        // do not throw errors in within the working thread
                        try
                        {
                            action.ProcessAction(this);

                            // enqueueTime is stopped only after ProcessAction returns, so the
                            // logged duration and the amount added to the average include the
                            // processing itself.
                            action.enqueueTime.Stop();
                            
                            if (pendingNotifiesCount != null)
                            {
                                ClassTrace.TraceInfo("worker", "Action done: {0}, Pending actions: {1}, Queue Duration: {2}", action, pendingNotifiesCount.RawValue, action.enqueueTime.ElapsedMilliseconds);
                            }
                            else
                            {
                                ClassTrace.TraceInfo("worker", "Action done: {0}, Pending actions: {1}, Queue Duration: {2}", action, "unknown", action.enqueueTime.ElapsedMilliseconds);
                            }

                            if (averageQueueDurationCount != null)
                            {
                                averageQueueDurationCount.IncrementBy(action.enqueueTime.ElapsedMilliseconds);
                            }

                            if (averageQueueDurationBase != null)
                            {
                                averageQueueDurationBase.Increment();
                            }
                        }
                        catch (Exception e)
                        {
                            ClassTrace.TraceError("worker", "Dequeue and process failed: {0}", e.Message);
                            ClassTrace.TraceException(e);
                        }

                        // Decremented whether or not ProcessAction threw, so the pending count
                        // keeps step with the queue.
                        if (pendingNotifiesCount != null)
                        {
                            pendingNotifiesCount.Decrement();
                        }
                    } /* while */
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceError("worker", "Error in Queue management: {0}", ex.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(ex);
                }

            } while (!m_Stop);
            // On exit each worker sets the auto-reset event again. This wakes another waiting
            // worker, which then sees m_Stop and exits in turn, passing the signal down the pool.
            m_WaitEvent.Set();
            ClassTrace.TraceInfo("worker", "stopped");
            return;
        }

        /// <summary>
        /// TryAdd keeps the first subscription for an Id. A second subscription with the same Id is
        /// not stored and does not raise the counter.
        /// </summary>
        internal static void AddSubscription(PushNotificationSubscription subscription)
        {
            if (singleton != null)
            {
                if (singleton.subscriptionList.TryAdd(subscription.Id, subscription))
                {
                    singleton.subscriptionCount.Increment();
                }
            }
        }

        /// <summary>
        /// The counter drops only if this Id was in the registry. The connection is closed in
        /// either case, so an unregistered subscription is still closed.
        /// </summary>
        internal static void DeleteSubscription(PushNotificationSubscription subscription)
        {
            if (singleton != null)
            {
                PushNotificationSubscription removed;
                if (singleton.subscriptionList.TryRemove(subscription.Id, out removed))
                {
                    singleton.subscriptionCount.Decrement();
                }

                subscription.CloseConnection("Unsubscribe");
            }
        }

        /// <summary>
        /// Filters the registry by location and returns a new list. Workers can iterate it while
        /// subscriptions are added or removed. It is empty when nothing matches.
        /// </summary>
        internal List<PushNotificationSubscription> GetSubscriptionListByLocation(int locationId)
        {
            if (singleton != null)
            {
                return singleton.subscriptionList
                    .Where(x => x.Value.LocationId == locationId)
                    .Select(x => x.Value).ToList();
            }

            return new List<PushNotificationSubscription>(0);
        }

        /// <summary>
        /// Get all notification subscription by feature profile id
        /// </summary>
        internal List<PushNotificationSubscription> GetSubscriptionListByFeatureProfile(int featureProfileId)
        {
            if (singleton != null)
            {
                return singleton.subscriptionList
                    .Where(x => x.Value.FeatureProfileId == featureProfileId)
                    .Select(x => x.Value).ToList();
            }
            return new List<PushNotificationSubscription>();
        }

        /// <summary>
        /// Returns a new list of every subscription whose UserId matches. A user with several
        /// subscriptions gets one entry per subscription, and the list is empty when none match.
        /// </summary>
        internal List<PushNotificationSubscription> GetSubscriptionListByUser(int userId)
        {
            if (singleton != null)
            {
                return singleton.subscriptionList
                    .Where(x => x.Value.UserId == userId)
                    .Select(x => x.Value)
                    .ToList();
            }

            return new List<PushNotificationSubscription>(0);
        }

        /// <summary>
        ///  notify all clients of a changed location
        /// </summary>
        internal static void NotifyLocationChanged(TLocation locationConfig)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new LocationNotifyAction(locationConfig));
            }
        }

        /// <summary>
        ///  notify all clients of a changed user location
        /// </summary>
        internal static void NotifyUserLocationChanged(int userId)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new UserLocationNotifyAction(userId));
            }
        }

        /// <summary>
        ///  notify all clients of a changed feature profile
        /// </summary>
        internal static void NotifyFeatureProfileChanged(int featureProfileId)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new FeatureProfileNotifyAction(featureProfileId));
            }
        }

        /// <summary>
        ///  notify all clients of a changed user feature profile relation
        /// </summary>
        internal static void NotifyUserFeatureProfileChanged(int userId)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new UserFeatureProfileNotifyAction(userId));
            }
        }

        /// <summary>
        ///  notify all clients of a changed user forwarding Configuration
        ///  This might be mode and active flags of an existing forwards or number/delay/type of an existing forwarding destination
        /// </summary>
        internal static void NotifyForwardingConfigChanged(TForwardingConfig forwardingConfig)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new ForwardingConfigurationNotifyAction(forwardingConfig));
            }
        }

        // inform all clients there exists a changed permission of a group (number of possible ForwardDestination or LocationTransferrule)
        internal static void NotifyFunctionalPermissionListChanged(int userId)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new PermissionsNotifyAction(userId));
            }
        }

        internal static void NotifyUserPresenceConfigurationChanged(int userId)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new PresenceConfigurationNotifyAction(userId));
            }
        }

        internal static void NotifyUserPresenceConfigurationChanged(int userId, PresenceConfiguration config)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new PresenceConfigurationNotifyAction(userId, config));
            }
        }

        internal static void NotifyCtiConfigurationChanged(int userId)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new CtiConfigurationNotifyAction(userId));
            }
        }

        internal static void NotifyCallConfiguration(int userId, CallConfiguration callConfiguration)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new CallConfigurationNotifyAction(userId, callConfiguration));
            }
        }

        internal static void NotifyCallConfiguration(int userId)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new CallConfigurationNotifyAction(userId));
            }
        }

        internal static void NotifyGroups(int userId)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new GroupListNotifyAction(userId));
            }
        }

        internal static void NotifyNumbers(int userId)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new NumberNotifyAction(userId));
            }
        }

        /// <summary>
        /// A null or empty settings list queues nothing.
        /// </summary>
        internal static void NotifySpecialServiceSettings(System.Collections.Generic.List<ServiceSetting> settings)
        {
            if (settings == null || settings.Count == 0)
                return;

            if (singleton != null)
            {
                singleton.AddNotifyAction(new SpecialServiceSettingsNotifyAction(settings));
            }
        }

        internal static void NotifyPresenceSyncServiceConfiguration(PresenceSyncServiceConfiguration settings)
        {
            if (settings == null)
                return;

            if (singleton != null)
            {
                singleton.AddNotifyAction(new PresenceSyncServiceConfigurationNotifyAction(settings));
            }
        }

        internal static void NotifyMessageCountChanged(int userId, TMessageCount tmc)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new MessageCountNotifyAction(userId, tmc));
            }
        }

        /// <summary>
        /// Returns without doing anything for a null presence. Otherwise it resolves the service
        /// user id on first use and queues the notification under that user.
        /// </summary>
        internal static void NotifyPhonebookStatusChanged(UserPresence userPresence)
        {
            if (userPresence == null)
                return;

            if (_serviceUserId == 0)
            {
                _serviceUserId = new UserDataAdapter().GetUserIdByShortname("genSrv");
            }

            if (singleton != null)
            {
                singleton.AddNotifyAction(new UserPresenceNotifyAction(_serviceUserId, userPresence));
            }
        }

        /// <summary>
        /// Same lazy service-user lookup as NotifyPhonebookStatusChanged. A null status queues
        /// nothing.
        /// </summary>
        internal static void NotifyServerStatus(ServerStatus status)
        {
            if (status == null)
                return;

            if (_serviceUserId == 0)
            {
                _serviceUserId = new UserDataAdapter().GetUserIdByShortname("genSrv");
            }

            if (singleton != null)
            {
                singleton.AddNotifyAction(new ServerStatusNotifyAction(_serviceUserId, status));
            }
        }

        /// <summary>
        /// Same lazy service-user lookup as the two methods above. A null data object queues
        /// nothing.
        /// </summary>
        internal static void NotifyFederationMetaData(FederationMetadata data)
        {
            if (data == null)
                return;

            if (_serviceUserId == 0)
            {
                _serviceUserId = new UserDataAdapter().GetUserIdByShortname("genSrv");
            }

            if (singleton != null)
            {
                singleton.AddNotifyAction(new FederationMetaDataNotifyAction(_serviceUserId, data));
            }
        }

        /// <summary>
        /// Uses update.UserId and converts the update with ToMobileModel on the calling thread
        /// before queuing.
        /// </summary>
        internal static void NotifyCallJournalUpdate(IpPbx.Configuration.Model.Info.CallJournalUpdate update)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new CallJournalUpdateNotifyAction(update.UserId, update.ToMobileModel()));
            }
        }

        /// <summary>
        /// Uses _serviceUserId as currently cached, without looking it up. It is 0 until one of the
        /// three methods that resolve "genSrv" has run.
        /// </summary>
        internal static void NotifyMailSettingsUpdate(IpPbx.Configuration.Controller.Model.MailSettings mailConfig)
        {
            singleton?.AddNotifyAction(new MailSettingsNotifyAction(_serviceUserId, mailConfig));
        }

        /// <summary>
        /// The action is queued under update.UserId and carries the whole update object.
        /// </summary>
        internal static void NotifyUserClientData(UserClientDataUpdate update)
        {
            if (singleton != null)
            {
                singleton.AddNotifyAction(new UserClientDataUpdateNotifyAction(update.UserId, update));
            }
        }
    }
}
