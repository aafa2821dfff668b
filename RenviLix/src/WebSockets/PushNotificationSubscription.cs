/*
 * Keeps one client's push-notification WebSocket subscription alive, from the first frame to
 * removal. Frames arrive either through the WCF Receive(Message) or straight from the Mono
 * transport adapter, and both meet in the internal Receive. The first frame authenticates the
 * access token from the request query, reads an optional data-type restriction, registers with
 * PushNotificationEndpoint and confirms with a SubscriptionResult. Later events pass through
 * SendCallbackMessage, which filters by type, wraps the data in a JSON PushNotification and writes
 * it over the WCF callback or the raw socket. A close frame, a closed channel or any failed send
 * removes the subscription; the extension class maps call journal entities to mobile models.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Security;
using RenviLix.RestServices;
using System.Collections.Generic;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Controller;
using IpPbx.Web.Model;
using IpPbx.Web.Model.Events;
using System.Web;

namespace RenviLix.WebSockets
{
    /// <summary>
    /// PerSession gives each WCF session its own instance, and ConcurrencyMode.Multiple lets its
    /// calls overlap, which is why authentication runs under syncLock.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = false,
        MaxItemsInObjectGraph = int.MaxValue,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.PerSession)]
    public class PushNotificationSubscription : IPushNotification
    {
        /// <summary>
        /// ToString of the chosen value becomes the Event field of each pushed message.
        /// </summary>
        internal enum EventName
        {
            SubscriptionSucceeded,
            ChangeNotification
        }

        static STraceInfo ClassTrace = new STraceInfo(TraceModules.WebSockets, typeof(PushNotificationSubscription));
        /// <summary>
        /// These settings apply only to the inner data payload; the outer PushNotification envelope
        /// is serialized with default settings.
        /// </summary>
        static JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings { DateFormatHandling = DateFormatHandling.MicrosoftDateFormat };

        /// <summary>
        /// Only the write lock is ever taken, around first-frame authentication.
        /// </summary>
        ReaderWriterLockSlim syncLock;

        /// <summary>
        /// Null means no restriction: IsTypeSubscribed then lets every type through.
        /// </summary>
        private HashSet<string> _subscribedDataTypes;

        /// <summary>
        /// Stays null until the first non-close frame; CloseConnection and the direct socket send
        /// both depend on it.
        /// </summary>
        WebSocketContext context;

        internal Guid Id { get; private set; }

        internal int LocationId { get; set; }

        internal int FeatureProfileId { get; set; }

        private SPrincipal principal;

        /// <summary>
        /// Reads 0 until authentication has set principal.
        /// </summary>
        internal int UserId => principal == null ? 0 : principal.GetIpPbxUserID();

        /// <summary>
        /// Null on the Mono adapter path, and this null check is what picks the send route in
        /// SendCallbackMessage.
        /// </summary>
        IPushNotificationCallback callback;

        public PushNotificationSubscription()
        {
            Id = Guid.NewGuid();
            principal = null;
            syncLock = new ReaderWriterLockSlim();
            ClassTrace.Trace("PushNotificationSubscription", string.Format("()"));

            // A socket of the Mono transport adapter (PushNotificationWebSocketHost) has no WCF
            // session: no callback channel, its frames go to the socket itself.
            if (OperationContext.Current == null)
                return;
            // The Closed handler removes this subscription when the WCF channel closes, so no
            // separate close frame is needed for cleanup.
            callback = OperationContext.Current.GetCallbackChannel<IPushNotificationCallback>();
            OperationContext.Current.Channel.Closed += Channel_Closed;
        }

        private void Channel_Closed(object sender, EventArgs e)
        {
            ClassTrace.Trace("Channel_Closed", "CloseAsync received");
            PushNotificationEndpoint.DeleteSubscription(this);
        }

        /// <summary>
        /// Closes the socket only from a state where a close can still be started; in any other
        /// state nothing is sent. Exceptions are traced, never rethrown, so callers on error paths
        /// are not interrupted.
        /// </summary>
        public void CloseConnection(string reason)
        {
            try
            {
                if (context == null)
                    return;
                if (context.WebSocket == null)
                    return;

                switch (context.WebSocket.State)
                {
                    case WebSocketState.Connecting:
                    case WebSocketState.Open:
                        context.WebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
                        break;
                    // The peer has already sent its close, so only our side of the handshake is
                    // left to close.
                    case WebSocketState.CloseReceived:
                        context.WebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
                        break;
                }
                ClassTrace.Trace("CloseConnection", $"UserId: {UserId}, Reason: {reason} succeeded");
            }
            catch (Exception e)
            {
                ClassTrace.Trace("CloseConnection", $"UserId: {UserId}, Reason: {reason} failed with {e.Message}", UserId, reason, e.Message);
            }
        }

        public void Receive(Message message)
        {
            if (message == null) throw new ArgumentNullException("message");

            var prop = (WebSocketMessageProperty)message.Properties["WebSocketMessageProperty"];
            ClassTrace.Trace("Receive", "MessageType: {0}", prop.MessageType.ToString());

            if (principal == null && !message.IsEmpty)
            {
                byte[] data = message.GetBody<byte[]>();
                string receivedMessage = Encoding.UTF8.GetString(data);
            }

            // Both transports continue here, so authentication and close handling exist only once.
            Receive(prop.WebSocketContext, prop.MessageType);
        }

        /// <summary>
        /// One frame of the client on the socket of <paramref name="socketContext"/>; the WCF endpoint and
        /// the Mono transport adapter both hand their frames on here.
        /// </summary>
        internal void Receive(WebSocketContext socketContext, WebSocketMessageType messageType)
        {
            // A close frame counts only after a context is set; one arriving before authentication
            // falls through to the authentication attempt below.
            if (context != null && messageType == WebSocketMessageType.Close)
            {
                ClassTrace.Trace("Receive", "CloseAsync received");
                PushNotificationEndpoint.DeleteSubscription(this);
                return;
            }

            // The outer check keeps authenticated frames off the lock; the inner check stops two
            // concurrent first frames from both registering the subscription.
            if (principal == null)
            {
                syncLock.EnterWriteLock();
                try
                {
                    if (principal == null)
                    {
                        this.context = socketContext;
                        // For example "?accessToken=abc&data=Foo|Bar" gives accessToken "abc" and
                        // data "Foo|Bar".
                        var dict = HttpUtility.ParseQueryString(context.RequestUri.Query);

                        var accessToken = dict["accessToken"];
                        try
                        {
                            // On failure the connection is closed with the exception message as
                            // reason, and principal stays null, so a later frame would try again.
                            // The finally block still releases the lock after this return.
                            principal = SLoginManager.VerifyJasonWebTokenAndGetPrincipal(accessToken);
                        }
                        catch (Exception ex)
                        {
                            ClassTrace.TraceWarning("Receive", "Authentication failed: {0}", ex.Message);
                            ClassTrace.TraceException(ex, true);
                            CloseConnection(ex.Message);
                            return;
                        }

                        // "Foo|Bar" gives the set {Foo, Bar, SubscriptionResult}.
                        // SubscriptionResult is added so the confirmation sent below is not
                        // filtered out. A missing or empty value leaves the set null, meaning no
                        // restriction.
                        var restriction = dict["data"];
                        if (!string.IsNullOrEmpty(restriction))
                        {
                            ClassTrace.TraceInfo("Receive", "restricted to " + restriction);
                            _subscribedDataTypes = new HashSet<string>();
                            foreach (var type in restriction.Split('|'))
                            {
                                _subscribedDataTypes.Add(type);
                            }
                            _subscribedDataTypes.Add(typeof(SubscriptionResult).Name);
                        }

                        PushNotificationEndpoint.AddSubscription(this);
                        LoadProfileIds(); //We load this properties AFTER the subscription has been added to the list to ensure it can be informed about change of these properties.
                        ClassTrace.TraceInfo("Receive", string.Format("added {0}", this));

                        // The confirmation goes out while the write lock is still held, so it
                        // precedes any frame handled after authentication.
                        var subscriptionResult = new SubscriptionResult();
                        subscriptionResult.Message = "Subscription succeeded";
                        subscriptionResult.UserId = principal.GetIpPbxUserID();
                        subscriptionResult.Succeeded = true;
                        SendCallbackMessage(EventName.SubscriptionSucceeded, subscriptionResult);
                    }
                }
                finally
                {
                    syncLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// For user 42 restricted to {A, B} this gives "pushSubscr(42 A,B)"; the order follows
        /// HashSet enumeration.
        /// </summary>
        public override string ToString()
        {
            if (_subscribedDataTypes == null)
                return $"pushSubscr({this.UserId} no restrictions)";

            string data = null;
            foreach (var item in _subscribedDataTypes)
            {
                data = (data == null) ? item : data + "," + item;
            }

            return string.Format("pushSubscr({0} {1})", UserId, data);
        }

 
        /// <summary>
        /// Needs an authenticated principal, so it runs only after verification has succeeded.
        /// </summary>
        private void LoadProfileIds()
        {
            var userProfileInfo = new MobileClientDataAdapter().GetUserProfileInfo(principal.GetIpPbxUserID());
            this.LocationId = userProfileInfo.LocationId;
            this.FeatureProfileId = userProfileInfo.FeatureId;
         }

        /// <summary>
        /// The type name comes from the runtime type of data, so data must not be null here.
        /// </summary>
        internal void SendCallbackMessage(EventName eventName, object data)
        {
            SendCallbackMessage(eventName, data.GetType().Name, data);
        }

        private bool IsTypeSubscribed(string typeName)
        {
            if (_subscribedDataTypes == null)
                return true;
            return _subscribedDataTypes.Contains(typeName);
        }

        /// <summary>
        /// The type filter is checked before serialization, so skipped types cost nothing. Data is
        /// serialized first and stored as a string, which makes Data a JSON string nested inside
        /// the envelope's JSON.
        /// </summary>
        internal void SendCallbackMessage(EventName eventName, string typeName, object data)
        {
            if (!IsTypeSubscribed(typeName))
                return;
            var json = JsonConvert.SerializeObject(data, jsonSerializerSettings);
            var pushNotification = new PushNotification
            {
                Type = typeName,
                Event = eventName.ToString(),
                Data = json
            };
            // The rename happens after the filter, so a client restricts by
            // "CallJournalStatistics" but receives the longer type name.
            if (pushNotification.Type == "CallJournalStatistics") {
                pushNotification.Type = "ICollection<IpPbx.Web.Model.CallJournalStatistics>";
            }
            var serializeObject = JsonConvert.SerializeObject(pushNotification);

            // Every failure removes the subscription from the endpoint, and none is rethrown to
            // the caller.
            try
            {
                // Without a WCF session (Mono transport adapter) the frame goes to the socket directly.
                if (this.callback != null)
                    SendOverWcf(serializeObject);
                else
                    context.WebSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(serializeObject)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            catch (CommunicationObjectAbortedException)
            {
                ClassTrace.TraceVerbose("PushNotificationSubscription", "Notify on Subscription failed Subscription will be removed");
                PushNotificationEndpoint.DeleteSubscription(this);
            }
            catch (ObjectDisposedException)
            {
                ClassTrace.TraceVerbose("PushNotificationSubscription", "Notify on Subscription failed Subscription will be removed");
                PushNotificationEndpoint.DeleteSubscription(this);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceWarning("PhonebookReloadNotifyAction", "Notify on Subscription failed Subscription will be removed");
                ClassTrace.TraceVerbose("PushNotificationSubscription", "Notify on Subscription failed Subscription will be removed");
                PushNotificationEndpoint.DeleteSubscription(this);
                if (ClassTrace.TraceSwitch.TraceInfo)
                    ClassTrace.TraceException(ex, true);
            }

            ClassTrace.TraceVerbose("PushNotificationSubscription", "Notify on Subscription sent");
        }

        /// <summary>
        /// Names the WCF WebSocket types Mono lacks, so it is kept out of the methods Mono runs (it fails
        /// when it is compiled, not where it is called from).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendOverWcf(string serializeObject)
        {
            // The body is the raw UTF-8 bytes of the JSON, and the property marks it as a text
            // frame so the client receives text rather than binary.
            var msg = ByteStreamMessage.CreateMessage(new ArraySegment<byte>(Encoding.UTF8.GetBytes(serializeObject)));
            msg.Properties["WebSocketMessageProperty"] = new WebSocketMessageProperty
            {
                MessageType = WebSocketMessageType.Text
            };
            this.callback.Send(msg);
        }
    }


    /// <summary>
    /// Converts server-side call journal entities into the models pushed to mobile clients.
    /// </summary>
    internal static class WebSocketExtensions
    {
        /// <summary>
        /// Null voice message or phone call lists stay null thanks to the ?. operator, rather than
        /// becoming empty lists.
        /// </summary>
        internal static CallJournalUpdateMobile ToMobileModel(this CallJournalUpdate update)
        {
            return new CallJournalUpdateMobile
            {
                UserId = update.UserId,
                RemovedFromGroups = update.RemovedFromGroups,
                RemovedPhoneCalls = update.RemovedPhoneCalls,
                RemovedVoiceMessages = update.RemovedVoiceMessages,
                VoiceMessages = update.VoiceMessages?.Select(x => x.ToWebModel()).ToList(),
                PhoneCalls = update.PhoneCalls?.Select(x => x.GetMobileModel()).ToList()
            };
        }

        /// <summary>
        /// A field-for-field copy with no conversion.
        /// </summary>
        internal static VoiceMessageMobile GetMobileModel(this IpPbx.Configuration.Model.Entities.VoiceMessage message)
        {
            return new VoiceMessageMobile
            {
                UserId = message.UserId,
                GroupId = message.GroupId,
                CallId = message.CallId,
                CalledNumber = message.CalledNumber,
                CalledName = message.CalledName,
                CalledNumberCanonical = message.CalledNumberCanonical,
                ConnectedNumber = message.ConnectedNumber,
                ConnectedName = message.ConnectedName,
                ConnectedNumberCanonical = message.ConnectedNumberCanonical,
                CallingName = message.CallingName,
                CallingNumber = message.CallingNumber,
                CallingNumberCanonical = message.CallingNumberCanonical,
                StartTime = message.StartTime,
                EndTime = message.EndTime,
                MimeType = message.MimeType,
                Seconds = message.Seconds,
                FileId = message.FileId,
                LastModified = message.LastModified,
                ViewedAt = message.ViewedAt,
                ViewedBy = message.ViewedBy
            };
        }

        /// <summary>
        /// Times are marked UTC without being converted, and a missing EndTime becomes
        /// DateTime.MinValue marked UTC. Each number prefers its canonical form when that is
        /// non-empty. Type and Direction are fixed, and ViewedAt is the current local time.
        /// </summary>
        internal static Call GetMobileModel(this IpPbx.Configuration.Model.Entities.UserPhoneCallListViewEntry phoneCall)
        {
            return new Call
            {
                CallId = phoneCall.IpPbxPhoneCallId,
                UserId = phoneCall.UserId,
                StartTime = DateTime.SpecifyKind(phoneCall.DateTime, DateTimeKind.Utc),
                EndTime = DateTime.SpecifyKind(phoneCall.EndTime.GetValueOrDefault(), DateTimeKind.Utc),
                Type = CallType.Regular,
                Direction = CallDirection.Incoming,
                State = GetMobileState((SWConfigDataLib.Datamanager.SPCState)phoneCall.State),
                CallingName = phoneCall.CallingName,
                CallingNumber = string.IsNullOrEmpty(phoneCall.CallingNumberCanonical)
                    ? phoneCall.CallingNumber
                    : phoneCall.CallingNumberCanonical,
                CalledName = phoneCall.CalledName,
                CalledNumber = string.IsNullOrEmpty(phoneCall.CalledNumberCanonical)
                    ? phoneCall.CalledNumber
                    : phoneCall.CalledNumberCanonical,
                ConnectedName = phoneCall.ConnectedName,
                ConnectedNumber = string.IsNullOrEmpty(phoneCall.ConnectedNumberCanonical)
                    ? phoneCall.ConnectedNumber
                    : phoneCall.ConnectedNumberCanonical,
                ViewedBy = "unknown",
                ViewedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Listed states map as shown, for example Idle gives Initiated and Ringing gives Missed;
        /// any value not listed gives Undefined.
        /// </summary>
        private static CallState GetMobileState(SWConfigDataLib.Datamanager.SPCState value)
        {
            switch (value)
            {
                case SWConfigDataLib.Datamanager.SPCState.Alerting:
                    return CallState.Unknown;
                case SWConfigDataLib.Datamanager.SPCState.Detached:
                    return CallState.Unknown;
                case SWConfigDataLib.Datamanager.SPCState.Disconnected:
                    return CallState.Missed;
                case SWConfigDataLib.Datamanager.SPCState.Hold:
                    return CallState.Unknown;
                case SWConfigDataLib.Datamanager.SPCState.Idle:
                    return CallState.Initiated;
                case SWConfigDataLib.Datamanager.SPCState.Offline:
                    return CallState.Trying;
                case SWConfigDataLib.Datamanager.SPCState.Ringing:
                    return CallState.Missed;
                case SWConfigDataLib.Datamanager.SPCState.Talking:
                    return CallState.Missed;
            }
            return CallState.Undefined;
        }
    }
}
