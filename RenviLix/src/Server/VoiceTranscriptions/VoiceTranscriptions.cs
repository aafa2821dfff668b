/*
 * Keeps voice-message transcriptions moving between the local database and a central transcription
 * service. A lazily created singleton runs two one-shot timers that restart themselves: one opens,
 * checks or closes a websocket depending on whether transcriptions are pending, and the other
 * retries uploads that failed. Uploads run on background tasks that check the service state, copy
 * the audio to a temp file, post it and store the returned conversation id. Results come back as
 * websocket events that store the transcription or the failure and then send an Ack. A single-slot
 * semaphore guards the websocket and the pending-count checks, and each stored change is pushed to
 * the call journal of the message owner and the group members.
 */
using IpPbx.Cloud.RegistrationApi.Model.Model;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.Web.Model;
using Newtonsoft.Json;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.Server;
using RenviLix.Server.FileDataLocations;
using RenviLix.Server.PowerCloud;
using RenviLix.Server.PowerCloud.Model;
using RenviLix.Transport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace RenviLix.Server.VoiceTranscriptions
{
    public class VoiceTranscriptions
    {
        /// <summary>
        /// Trace source shared by every member, static and instance, under the advanced tracing
        /// module.
        /// </summary>
        internal static STraceInfo ClassTrace = new(TraceModules.AdvancedTracing, typeof(VoiceTranscriptions));

        /// <summary>
        /// Set once by the Instance getter and then returned for the life of the process.
        /// </summary>
        private static VoiceTranscriptions instance = null;
        private static readonly object StaticLock = new object();
        
        /// <summary>
        /// Cancelled only by OnStop. Its token is passed to every ConnectAsync call and bounds the
        /// wait in SendEvent, so socket work still waiting ends on stop.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Null until EnsureWebSocketConnection first finds a service address and a client
        /// certificate. After that the same object is reused and reconnected rather than replaced.
        /// </summary>
        private CentralizedServicesWebsocket centralizedServicesWebsocket;
        private readonly Timer webSocketTimer;
        /// <summary>
        /// Back-off used while nothing is pending. The 30-second interval below is used while
        /// transcriptions wait, and the constructor uses 1 second for the first run.
        /// </summary>
        private readonly TimeSpan WebSocketTimerIntervalNoPending = TimeSpan.FromMinutes(10);
        private readonly TimeSpan WebSocketTimerIntervalPending = TimeSpan.FromSeconds(30);
        private readonly Timer houseKeepingTimer;
        /// <summary>
        /// Semaphore with one slot. It is not reentrant, so code holding it must release it before
        /// calling EnsureWebSocketConnection or SendEvent, as the timer handlers do. Every wait
        /// times out after 2 seconds, and the caller then skips its work instead of blocking.
        /// </summary>
        private readonly SemaphoreSlim _lockSim = new SemaphoreSlim(1);
        /// <summary>
        /// Set by OnStop and read in the timer finally blocks, so a handler that is running when
        /// stop happens does not restart its timer.
        /// </summary>
        private bool _stopped = false;
        /// <summary>
        /// Server-wide default, loaded from the database on the first licence check and then reused
        /// until the internal setter replaces it.
        /// </summary>
        private static DefaultVoiceTranscriptionEnabled? serverDefaultVoiceTranscriptionEnabled = null;

        /// <summary>
        /// Checks without the lock first, so the common case takes no lock. The locked ??= makes
        /// sure that two racing first callers build only one instance.
        /// </summary>
        public static VoiceTranscriptions Instance
        {
            get
            {
                if (instance != null)
                {
                    return instance;
                }

                lock (StaticLock)
                {
                    instance ??= new VoiceTranscriptions();

                    return instance;
                }
            }
        }

        /// <summary>
        /// AutoReset is false, so each timer fires once per Start. The handlers call Start again in
        /// their finally blocks, which keeps runs from overlapping and lets an Interval change made
        /// inside a run take effect on the next one.
        /// </summary>
        public VoiceTranscriptions()
        {
            webSocketTimer =
                new Timer
                {
                    AutoReset = false,
                    Interval = TimeSpan.FromSeconds(1).TotalMilliseconds,
                    Enabled = true,
                };
            webSocketTimer.Elapsed += WebSocketTimerOnElapsed;
            webSocketTimer.Start();

            houseKeepingTimer =
                new Timer
                {
                    AutoReset = false,
                    Interval = TimeSpan.FromMinutes(10).TotalMilliseconds,
                    Enabled = true,
                };
            houseKeepingTimer.Elapsed += HouseKeepingTimerOnElapsed;
            houseKeepingTimer.Start();

            _stopped = false;
            
            ClassTrace.Trace($"VoiceTranscriptions", $"Next timer run at {DateTimeOffset.Now.AddMilliseconds(webSocketTimer.Interval)}");
        }

        /// <summary>
        /// Reads the failed uploads while holding the semaphore, then releases it before handling
        /// them, so the per-message database calls and the upload requests run without it.
        /// </summary>
        private void HouseKeepingTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                VoiceMessageDataAdapter dataAdapter = new VoiceMessageDataAdapter();

                List<VoiceMessage> failedConversations = new List<VoiceMessage>();

                if (_lockSim.Wait(TimeSpan.FromSeconds(2)))
                {
                    try
                    {
                        failedConversations = dataAdapter.GetTranscriptionsWithFailedUpload();

                        if (!failedConversations.Any())
                        {
                            ClassTrace.Trace($"HouseKeepingTimerOnElapsed", $"()");
                            // Returning here still runs the outer finally, so the timer is
                            // restarted even when there is nothing to retry.
                            return;
                        }
                    }
                    finally
                    {
                        _lockSim.Release();
                    }
                }
                else
                {
                    ClassTrace.TraceWarning($"HouseKeepingTimerOnElapsed", $"Could not enter semaphore. Skip house keeping");
                    return;
                }

                ClassTrace.Trace($"HouseKeepingTimerOnElapsed", $"Found {failedConversations.Count} voice messages not uploaded");

                foreach (VoiceMessage voiceMessage in failedConversations)
                {
                    // The enabled and licence check is repeated for each message, because settings
                    // may have changed since the first attempt. Licensed messages go back to
                    // Pending and are uploaded again; the others are set to Disabled instead.
                    if (IsVoiceTranscriptionEnabledAndLicensed(voiceMessage, dataAdapter))
                    {
                        dataAdapter.SetVoiceMessageTranscriptionState(voiceMessage.CallId, null, VoiceMessageTranscriptionState.Pending, out VoiceMessage _);
                        // The upload is keyed by the message's CallId. It runs on a background
                        // task, so this loop does not wait for it.
                        UploadVoiceMessage(voiceMessage.CallId);
                    }
                    else
                    {
                        dataAdapter.SetVoiceMessageTranscriptionState(voiceMessage.CallId, null, VoiceMessageTranscriptionState.Disabled, out VoiceMessage _);
                    }
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError($"HouseKeepingTimerOnElapsed", $"Failed with {ex.GetType().Name}: {ex.Message}");
                ClassTrace.TraceException(ex, true);
            }
            finally
            {
                // Runs on every path, including the early returns and exceptions, so housekeeping
                // goes on every 10 minutes until OnStop sets the flag.
                ClassTrace.Trace($"HouseKeepingTimerOnElapsed", $"Done: Next run at {DateTimeOffset.Now.AddMilliseconds(houseKeepingTimer.Interval)}");
                if (!_stopped)
                {
                    houseKeepingTimer.Start();
                }
            }
        }

        /// <summary>
        /// Adapts the socket to the workload. With zero pending transcriptions it closes the socket
        /// and waits 10 minutes. Otherwise it checks every 30 seconds. For example, with 3 pending
        /// the interval becomes 30000 ms and EnsureWebSocketConnection is called.
        /// </summary>
        private void WebSocketTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                ClassTrace.Trace($"WebSocketTimerOnElapsed", $"Starting");

                if (_lockSim.Wait(TimeSpan.FromSeconds(2)))
                {
                    try
                    {
                        if (new VoiceMessageDataAdapter().GetNumberOfPendingTranscriptions(false) == 0)
                        {
                            ClassTrace.Trace($"WebSocketTimerOnElapsed", $"Close websocket because no pending transcriptions");
                            // The ?. covers the case where no socket has been created yet. The
                            // close is waited for while the semaphore is still held, so no other
                            // thread uses the socket during the close.
                            centralizedServicesWebsocket?.CloseAsync().Wait();
                            webSocketTimer.Interval = WebSocketTimerIntervalNoPending.TotalMilliseconds;
                            return;
                        }
                    }
                    finally
                    {
                        _lockSim.Release();
                    }
                }
                else
                {
                    ClassTrace.TraceWarning($"WebSocketTimerOnElapsed", $"Could not enter semaphore. Skip action.");
                    return;
                }

                // Set before the connection attempt, so the 30-second cadence holds even when
                // connecting fails or throws.
                webSocketTimer.Interval = WebSocketTimerIntervalPending.TotalMilliseconds;

                // Called after the semaphore is released, because EnsureWebSocketConnection takes
                // it again itself.
                if (!EnsureWebSocketConnection())
                {
                    ClassTrace.TraceError($"WebSocketTimerOnElapsed", $"No connection to centralized endpoint");
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError($"WebSocketTimerOnElapsed", $"Failed with {ex.GetType().Name}: {ex.Message}");
                ClassTrace.TraceException(ex, true);
            }
            finally
            {
                ClassTrace.Trace($"WebSocketTimerOnElapsed", $"Done: Next run at {DateTimeOffset.Now.AddMilliseconds(webSocketTimer.Interval)}");
                if (!_stopped)
                {
                    webSocketTimer.Start();
                }
            }
        }

        /// <summary>
        /// The flag is set first so that handlers in flight see it in their finally blocks and do
        /// not restart the timers.
        /// </summary>
        public void OnStop()
        {
            _stopped = true;
            cancellationTokenSource.Cancel();
            webSocketTimer.Stop();
            houseKeepingTimer.Stop();
        }

        /// <summary>
        /// Connects at start only when transcriptions are already pending; otherwise the first
        /// websocket timer run decides. Exceptions are traced and swallowed so start-up goes on.
        /// </summary>
        public void OnStart()
        {
            try
            {
                int pendingTranscriptionCount = new VoiceMessageDataAdapter().GetNumberOfPendingTranscriptions(false);
                ClassTrace.Trace($"OnStart", $"Number of pending transcriptions is {pendingTranscriptionCount}");
                if (pendingTranscriptionCount > 0)
                {
                    EnsureWebSocketConnection();
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError($"OnStart", $"Failed with {ex.GetType().Name}: {ex.Message}");
                ClassTrace.TraceException(ex, true);
            }
        }

        /// <summary>
        /// Lets other code replace the cached server default, which the next licence check uses
        /// instead of reading the database.
        /// </summary>
        internal static DefaultVoiceTranscriptionEnabled ServerDefaultVoiceTranscriptionEnabled { set => serverDefaultVoiceTranscriptionEnabled = value; }

        /// <summary>
        /// This overload and the two after it only pull the user id and group id from their
        /// parameter type and share one check.
        /// </summary>
        internal static bool IsVoiceTranscriptionEnabledAndLicensed(VoiceMessage voiceMessage, VoiceMessageDataAdapter da)
        {
            return IsVoiceTranscriptionEnabledAndLicensed(voiceMessage.UserId, voiceMessage.GroupId, da);
        }

        internal static bool IsVoiceTranscriptionEnabledAndLicensed(NewVoiceMessageParameters newVoiceMessageParameters, VoiceMessageDataAdapter da)
        {
            return IsVoiceTranscriptionEnabledAndLicensed(newVoiceMessageParameters.UserId, newVoiceMessageParameters.GroupId, da);
        }

        internal static bool IsVoiceTranscriptionEnabledAndLicensed(NewVoiceNoticeParameters newVoiceNoticeParameters, VoiceMessageDataAdapter da)
        {
            return IsVoiceTranscriptionEnabledAndLicensed(newVoiceNoticeParameters.UserId, newVoiceNoticeParameters.GroupId, da);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failing check returns false: server type must
        /// be Pbx or Cds, the server default must not be Disabled, the user must hold the licence
        /// feature, the group must have transcription enabled, then the user setting is read. If
        /// both ids are null, only the first two checks apply.
        /// </summary>
        private static bool IsVoiceTranscriptionEnabledAndLicensed(int? userId, int? groupId, VoiceMessageDataAdapter da)
        {
            ServerType serverType = LicenseManager.ServerType;
            if (serverType != ServerType.Pbx && serverType != ServerType.Cds)
            {
                ClassTrace.Trace($"IsVoiceTranscriptionEnabledAndLicensed", $"False, ServerType={serverType}");
                return false;
            }

            // ??= reads the database only while the cache is empty, so at most one read happens
            // unless the cache is cleared elsewhere.
            serverDefaultVoiceTranscriptionEnabled ??= da.GetDefaultVoiceTranscriptionEnabled();
            if (serverDefaultVoiceTranscriptionEnabled == DefaultVoiceTranscriptionEnabled.Disabled)
            {
                ClassTrace.Trace($"IsVoiceTranscriptionEnabledAndLicensed", $"False, ServerDefaultVoiceTranscriptionEnabled={serverDefaultVoiceTranscriptionEnabled}");
                return false;
            }

            if (userId.HasValue)
            {
                // Asks for the user-level feature, paired with the tenant-level feature.
                // FillFeatureList fills in Enabled for the user's licence profile, and the indexer
                // below reads it back by the same key.
                Dictionary<Guid, TFeature> featureList = new Dictionary<Guid, TFeature>{{FeatureListBase.SCLUserFeatureVoiceMessageTranscription, new TFeature
                    {
                        Feature = FeatureListBase.SCLTenantFeatureVoiceMessageTranscription
                    }
                }};

                LicenseManager.FillFeatureList(userId.Value, ref featureList, out string profileName);
                if (!featureList[FeatureListBase.SCLUserFeatureVoiceMessageTranscription].Enabled)
                {
                    ClassTrace.Trace($"IsVoiceTranscriptionEnabledAndLicensed", $"False, Not Licensed for user {userId}, profile name {profileName}");
                    return false;
                }
            }

            // The group check runs apart from the user check, so a message with both ids must pass
            // both.
            if (groupId != null)
            {
                if (!da.IsGroupVoiceMessageTranscriptionEnabled(groupId.Value))
                {
                    ClassTrace.Trace($"IsVoiceTranscriptionEnabledAndLicensed", $"False, Not enabled for group {groupId}");
                    return false;
                }
            }

            if (userId != null)
            {
                VoiceTranscriptionEnabled voiceTranscriptionEnabled = da.IsUserVoiceMessageTranscriptionEnabled(userId.Value);
                
                if (voiceTranscriptionEnabled == VoiceTranscriptionEnabled.Disabled
                    || (voiceTranscriptionEnabled == VoiceTranscriptionEnabled.Inherit
                        && serverDefaultVoiceTranscriptionEnabled == DefaultVoiceTranscriptionEnabled.Enabled))
                {
                    ClassTrace.Trace($"IsVoiceTranscriptionEnabledAndLicensed", $"False, Not enabled for user {userId} / Server Default: {serverDefaultVoiceTranscriptionEnabled}, user: {voiceTranscriptionEnabled}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Starts the upload on the thread pool and returns at once. The bool result is not
        /// observed here, so the outcome is known only through the stored transcription state and
        /// the call journal notifications.
        /// </summary>
        public void UploadVoiceMessage(int voiceMessageId)
        {
            Task.Run(() => UploadVoiceMessageAsync(voiceMessageId).ConfigureAwait(false));
        }

        /// <summary>
        /// Loads the message, fixes the MIME type, makes sure the socket is up so the result event
        /// can arrive, then requires the service to be Available before copying the audio to a temp
        /// file and posting it. Returns true only when a conversation id was stored; every failure
        /// path stores Failed with a reason.
        /// </summary>
        private async Task<bool> UploadVoiceMessageAsync(int voiceMessageId)
        {
            VoiceMessageDataAdapter da = new VoiceMessageDataAdapter();
            try
            {
                VoiceMessage vm = da.GetVoiceMessage(voiceMessageId);
                if (vm == null)
                {
                    ClassTrace.TraceError($"UploadVoiceMessageAsync", $"Voice Message {voiceMessageId} not found");
                    return false;
                }

                // Change the mime type to one the transcription service understands.
                if (vm.MimeType.Equals("audio/opus"))
                {
                    // Only the in-memory copy changes, and only for the upload's Content-Type. The
                    // stored record keeps its own type.
                    vm.MimeType = "audio/ogg";
                }

                using (CentralizedServicesApi centralizedServicesApi = new CentralizedServicesApi())
                {
                    IpPbx.Web.Model.Version apiVersion = centralizedServicesApi.GetApiVersion();
                    ClassTrace.TraceInfo($"UploadVoiceMessageAsync", $"Server version: {apiVersion.Major}.{apiVersion.Minor}");

                    // The socket must be up before the upload, because the Done or Failed event
                    // for the new conversation comes back over it.
                    if (!EnsureWebSocketConnection())
                    {
                        ClassTrace.TraceError($"UploadVoiceMessageAsync", $"WebSocket connection could not be established");
                        return false;
                    }

                    TranscriptionServiceInfo serviceInfo = await centralizedServicesApi.GetServiceInfo(LicenseManager.InstanceId);
                    if (serviceInfo == null)
                    {
                        ClassTrace.TraceError($"UploadVoiceMessageAsync", $"No Service Info");
                        return false;
                    }

                    ClassTrace.TraceInfo($"UploadVoiceMessageAsync", $"Service State:{serviceInfo.State}");
                    ClassTrace.WriteBlock(System.Diagnostics.TraceLevel.Info, JsonConvert.SerializeObject(serviceInfo, Formatting.Indented));

                    if (serviceInfo.State != TranscriptionServiceState.Available)
                    {
                        ClassTrace.TraceError($"UploadVoiceMessageAsync", $"Service not in available state: {serviceInfo.State}");
                        // The stored reason is a localized message that includes the reported
                        // service state.
                        da.SetVoiceMessageTranscriptionState(voiceMessageId, SResourceManager.Localize(SStringResources.NoScrErrorServiceNotAvailable, serviceInfo.State.ToString()), VoiceMessageTranscriptionState.Failed, out VoiceMessage _);
                        return false;
                    }

                    // Writes the whole audio file to the TEMP folder and passes that path to the
                    // upload.
                    string voiceMessageFileName = DownloadVoiceMessage(vm.FileId);
                    TranscriptionCreateResult createResult = await centralizedServicesApi.UploadVoiceMessageForTranscription(LicenseManager.InstanceId, voiceMessageFileName, vm.Seconds, MediaTypeHeaderValue.Parse(vm.MimeType));

                    // A conversation id means the service accepted the upload. Without one, the
                    // errors in the result are stored instead.
                    if (createResult.ConversationId != null)
                    {
                        da.SetTranscriptionId(voiceMessageId, createResult.ConversationId.Value, out VoiceMessage voiceMessage);
                        // UserId falls back to 0 when the message has no owner. NotifyCallJournal
                        // below then sends the update on to the owner and the group members.
                        CallJournalUpdate callJournalUpdate = new CallJournalUpdate { VoiceMessages = new List<VoiceMessage> { voiceMessage }, UserId = vm.UserId ?? 0 };
                        ChangeManager.NotifyVoiceMessage(callJournalUpdate, false, false, false);

                        NotifyCallJournal(voiceMessage);

                        ClassTrace.Trace($"UploadVoiceMessageAsync", $"Done. CallId: {voiceMessage.CallId}, ConversationId: {createResult.ConversationId.Value}, {voiceMessage.Seconds} seconds");
                        
                        return true;
                    }
                    else
                    {
                        // Builds one line per error as "Title - Source - Detail", for example "Bad
                        // request - file - too long". When Errors is null the stored message is
                        // empty.
                        StringBuilder errorMessage = new StringBuilder();
                        createResult.Errors?.ForEach(
                            x => {errorMessage.AppendLine(x.Title + " - " + x.Source + " - " + x.Detail);});

                        da.SetVoiceMessageTranscriptionState(voiceMessageId, errorMessage.ToString(), VoiceMessageTranscriptionState.Failed, out VoiceMessage failedVoiceMessage);

                        ClassTrace.TraceError($"UploadVoiceMessageAsync", $"Failed:");
                        ClassTrace.WriteBlock(System.Diagnostics.TraceLevel.Error, JsonConvert.SerializeObject(createResult, Formatting.Indented));

                        NotifyCallJournal(failedVoiceMessage);
                    }
                }
            }
            catch (AggregateException ae)
            {
                ClassTrace.TraceError($"UploadVoiceMessageAsync", $"Failed with AggregateException: {ae.Flatten().Message}");

                StringBuilder errorMessage = new StringBuilder();
                foreach (Exception e in ae.InnerExceptions)
                {
                    ClassTrace.TraceException(e, true);
                    errorMessage.AppendLine(e.Message);
                }
                da.SetVoiceMessageTranscriptionState(voiceMessageId, errorMessage.ToString(), VoiceMessageTranscriptionState.Failed, out _);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError($"UploadVoiceMessageAsync", $"Failed with {ex.GetType().Name}: {ex.Message}");
                ClassTrace.TraceException(ex, true);
                da.SetVoiceMessageTranscriptionState(voiceMessageId, ex.Message, VoiceMessageTranscriptionState.Failed, out _);
            }

            return false;
        }

        /// <summary>
        /// Combines the service status with the transcriptions that failed in the last 7 days. If
        /// the service cannot be reached, it returns state Limited with the same list. If the
        /// database read throws, the list stays empty but the service is still asked.
        /// </summary>
        public TranscriptionServiceInfo GetTranscriptionServiceInfo()
        {
            List<VoiceMessageTranscription> failedTranscriptions = new List<VoiceMessageTranscription>();
            try
            {
                failedTranscriptions = new VoiceMessageDataAdapter().GetFailedMessageTranscriptions(DateTime.UtcNow.Subtract(TimeSpan.FromDays(7)));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError($"GetTranscriptionServiceInfo", $"GetFailedMessageTranscriptions failed with {ex.Message}");
                ClassTrace.TraceException(ex, true);
            }

            try
            {
                using (CentralizedServicesApi centralizedServicesApi = new CentralizedServicesApi())
                {
                    IpPbx.Web.Model.Version apiVersion = centralizedServicesApi.GetApiVersion();
                    ClassTrace.Trace($"GetTranscriptionServiceInfo", $"Server version: {apiVersion.Major}.{apiVersion.Minor}");

                    // .Result blocks this thread, so a failed request surfaces as the
                    // AggregateException handled below.
                    TranscriptionServiceInfo serviceInfo = centralizedServicesApi.GetServiceInfo(LicenseManager.InstanceId).Result;
                    // Attaches the list read above, so callers get local failures even though the
                    // state comes from the service.
                    serviceInfo.FailedTranscriptions = failedTranscriptions;
                    return serviceInfo;
                }
            }
            catch (AggregateException ae)
            {
                ClassTrace.TraceError($"GetTranscriptionServiceInfo", $"Failed with AggregateException: {ae.Flatten().Message}");
                foreach (Exception e in ae.InnerExceptions)
                {
                    ClassTrace.TraceException(e, true);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError($"GetTranscriptionServiceInfo", $"Failed with {ex.GetType().Name}: {ex.Message}");
                ClassTrace.TraceException(ex, true);
            }

            return new TranscriptionServiceInfo { State = TranscriptionServiceState.Limited, FailedTranscriptions = failedTranscriptions };
        }

        /// <summary>
        /// Copies the stored file, from offset 0 through FileSize, into the TEMP folder under its
        /// stored name, deleting any file already there with that name. Returns null when TEMP is
        /// not set.
        /// </summary>
        private static string DownloadVoiceMessage(Guid fileId)
        {
            IFileDataLocationAdapter dataAdapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter(fileId, out FileDataInfo fileInfo);
            string tempPath = Environment.GetEnvironmentVariable("TEMP");
            if (string.IsNullOrEmpty(tempPath))
                return null;

            FileInfo tempFile = new FileInfo(Path.Combine(tempPath, fileInfo.Name));
            if (tempFile.Exists)
                tempFile.Delete();

            File.WriteAllBytes(tempFile.FullName, dataAdapter.GetFileData(0, fileInfo.FileSize));
            return tempFile.FullName;
        }

        /// <summary>
        /// Has two phases. With an existing socket it sends a Ping and checks the token: if both
        /// are fine it returns true; otherwise it closes and starts a reconnect, returning true as
        /// soon as the reconnect has begun. Without a socket it builds one from the licence
        /// settings, or returns false when the address or certificate is missing.
        /// </summary>
        private bool EnsureWebSocketConnection()
        {
            if (centralizedServicesWebsocket != null)
            {
                if (_lockSim.Wait(TimeSpan.FromSeconds(2)))
                {
                    try
                    {
                        if (centralizedServicesWebsocket.SendEvent(new CentralizedServicesEvent { EventType = CentralizedServicesEventType.Ping }).Result
                            && centralizedServicesWebsocket.TokenIsValid)
                        {
                            return true;
                        }

                        // An expired token forces a reconnect even when the ping succeeded.
                        if (!centralizedServicesWebsocket.TokenIsValid)
                        {
                            ClassTrace.Trace($"EnsureWebSocketConnection", $"Token expired");
                        }

                        // Not connected, try to connect.
                        centralizedServicesWebsocket.CloseAsync().Wait();
                        centralizedServicesWebsocket.ConnectAsync(cancellationTokenSource.Token);
                        return true;
                    }
                    finally
                    {
                        _lockSim.Release();
                    }
                }
                else
                {
                    ClassTrace.TraceWarning($"EnsureWebSocketConnection", $"Could not enter semaphore for existing connection.");
                }
            }

            // Try to connect if no other thread is busy doing the same, otherwise return, as there is nothing to do.
            if (_lockSim.Wait(TimeSpan.FromSeconds(2)))
            {
                try
                {
                    // a second thread might wait and enter this critical section, while the first thread already did the job.
                    if (centralizedServicesWebsocket != null)
                    {
                        return true;
                    }

                    // Both the service address and the client certificate are needed to build the
                    // socket. Without either one, there is nothing to connect to yet.
                    if (string.IsNullOrEmpty(LicenseManager.VelvodexCentralizedServices) || LicenseManager.LicenseServerAddress?.ClientCertificate == null)
                    {
                        return false;
                    }

                    centralizedServicesWebsocket = new CentralizedServicesWebsocket(LicenseManager.VelvodexCentralizedServices, LicenseManager.LicenseServerAddress.ClientCertificate);
                    // Subscribed once, when the socket is created. Later reconnects reuse the same
                    // object, so the handler is not added twice.
                    centralizedServicesWebsocket.OnNotifyCallback += OnWebSocketNotifyCallback;
                    centralizedServicesWebsocket.ConnectAsync(cancellationTokenSource.Token);
                }
                finally
                {
                    _lockSim.Release();
                }
            }
            else
            {
                ClassTrace.TraceError($"EnsureWebSocketConnection", $"Could not enter semaphore for new connection.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The first switch normalises the event. A Ping closes the socket when nothing is pending
        /// and returns without an Ack. A Done event with an empty or missing transcription is
        /// turned into Failed with a localized reason. The second switch stores the result, and
        /// only Done and Failed reach the Ack at the end.
        /// </summary>
        private void OnWebSocketNotifyCallback(object sender,
            CentralizedServicesEvent notify)
        {
            VoiceMessageDataAdapter dataAdapter = new VoiceMessageDataAdapter();

            switch (notify.EventType)
            {
                case CentralizedServicesEventType.Ping:
                    if (dataAdapter.GetNumberOfPendingTranscriptions(false) == 0)
                    {
                        centralizedServicesWebsocket.CloseAsync();
                    }

                    return;

                case CentralizedServicesEventType.Done:
                    if (notify.Transcription == null || notify.Transcription.Length == 0)
                    {
                        notify.EventType = CentralizedServicesEventType.Failed;
                        notify.Message = SResourceManager.Localize(SStringResources.NoScrErrorNoVoiceMessages);
                    }

                    break;
            }

            switch (notify.EventType)
            {
                case CentralizedServicesEventType.Done:
                    // Returns false when no voice message matches the conversation id, for example
                    // because the message was deleted after the upload. In that case only a
                    // warning is traced.
                    if (dataAdapter.SetVoiceMessageTranscription(notify.ConversationId, notify.Transcription, notify.ConfidenceLevel, out VoiceMessage doneVoiceMessage))
                    {
                        ClassTrace.Trace($"OnWebSocketNotifyCallback", $"Transcription {notify.ConversationId} done after {notify.TranscriptionDurationInSeconds} seconds, Message: {doneVoiceMessage.Seconds} seconds, Confidence: {notify.ConfidenceLevel}, Text Length: {doneVoiceMessage.TranscriptionText()?.Length}");
                        NotifyCallJournal(doneVoiceMessage);
                    }
                    else
                    {
                        ClassTrace.TraceWarning($"OnWebSocketNotifyCallback", $"Transcription {notify.ConversationId} done after {notify.TranscriptionDurationInSeconds} seconds. But voice message no longer exists");
                    }

                    break;

                case CentralizedServicesEventType.Failed:
                    ClassTrace.TraceError($"OnWebSocketNotifyCallback", $"Transcription {notify.ConversationId} failed: {notify.Message}");
                    // Uses TranscriptionFailed, which is separate from the Failed state that
                    // upload errors store.
                    dataAdapter.SetVoiceMessageTranscriptionFailed(notify.ConversationId, notify.Message, VoiceMessageTranscriptionState.TranscriptionFailed, out VoiceMessage failedVoiceMessage);
                    NotifyCallJournal(failedVoiceMessage);
                    break;

                // Unknown event types are traced and return before the Ack, so no Ack is sent for
                // them.
                default:
                    ClassTrace.TraceError($"OnWebSocketNotifyCallback", $"Event: {notify.EventType}");
                    return;
            }

            // The Ack carries the same conversation id as the event being answered.
            SendEvent(dataAdapter, new CentralizedServicesEvent { ConversationId = notify.ConversationId, EventType = CentralizedServicesEventType.Ack });
        }

        /// <summary>
        /// Sends while holding the semaphore so it does not overlap a ping, close or reconnect. The
        /// wait ends early on cancellation. If the semaphore stays busy for 2 seconds, the event is
        /// dropped with a warning.
        /// </summary>
        private void SendEvent(VoiceMessageDataAdapter dataAdapter, CentralizedServicesEvent notify)
        {
            if (_lockSim.Wait(TimeSpan.FromSeconds(2)))
            {
                try
                {
                    centralizedServicesWebsocket.SendEvent(notify).Wait(cancellationTokenSource.Token);
                }
                finally
                {
                    _lockSim.Release();
                }
            }
            else
            {
                ClassTrace.TraceWarning($"SendEvent", $"Could not enter semaphore");
            }
        }

        /// <summary>
        /// Recipients are all members of the message's group plus its owner. A null message, as
        /// returned when no record matched, sends nothing.
        /// </summary>
        private void NotifyCallJournal(VoiceMessage voiceMessage)
        {
            if (voiceMessage == null)
                return;

            CallJournalUpdate callJournalUpdate = new CallJournalUpdate();
            callJournalUpdate.AddVoiceMessage(voiceMessage);

            UserDataAdapter userDataAdapter = new UserDataAdapter();
            GroupDataAdapter groupDataAdapter = new GroupDataAdapter();

            List<int> notificationUserIds = voiceMessage.GroupId.HasValue
                ? groupDataAdapter.GetMemberships(voiceMessage.GroupId.Value).Select(x => x.UserID).ToList()
                : new List<int>();

            if (voiceMessage.UserId.HasValue)
            {
                notificationUserIds.Add(voiceMessage.UserId.Value);
            }

            // One update object is shared across recipients, so UserId is set again before each
            // queue notification and change-manager notification.
            notificationUserIds.ForEach(userId =>
            {
                callJournalUpdate.UserId = userId;
                UserNotifyQueue.NotifyCallJournal(callJournalUpdate);
                ChangeManager.NotifyVoiceMessage(callJournalUpdate, true, false, false);
            });
        }
    }
}
