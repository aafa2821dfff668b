/*
 * Stores and reads voice messages, their transcription progress, call-journal data, callback
 * requests and per-user redial lists through an Entity Framework context. Every public method
 * except the constructors opens its own context with CreateContext, runs one query or one set of
 * changes, and disposes the context. Any exception is rethrown as whatever HandleException
 * returns. Returned entities therefore outlive their context, and edits to them are not saved
 * unless they go back through one of the update methods. A transcription moves through these
 * states: a message is added with an initial state, SetTranscriptionId assigns an id and marks it
 * Requested, and the result or failure is then written back by looking up that id.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Model.Extensions;
using SWConfigDataSharedLib.Extensions;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.Configuration.Controller
{
    /// <summary>
    /// CreateContext and HandleException are not declared here, so they come from the
    /// Common.Controller base class.
    /// </summary>
    public class VoiceMessageDataAdapter : Common.Controller
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.VoiceMessageDataAdapter, typeof(VoiceMessageDataAdapter));

        public VoiceMessageDataAdapter()
        { }

        public VoiceMessageDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Builds a message from the recording parameters, which carry no call details. Names,
        /// numbers and times are copied from the stored UserPhoneCall with the same PBX call id
        /// when one exists. Only in that case is the message handed to callJournalUpdate. That
        /// hand-off happens before SaveChanges, so the journal can hold a message whose save later
        /// throws.
        /// </summary>
        public VoiceMessage AddVoiceMessage(NewVoiceMessageParameters newVoiceMessageParameters, CallJournalUpdate callJournalUpdate, VoiceMessageTranscriptionState initialState)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // DbSet.Add returns the same instance, now tracked as Added, so the fields
                    // copied onto voiceMessage below are written by the single SaveChanges further
                    // down.
                    var voiceMessage = context.VoiceMessages.Add(new VoiceMessage()
                    {
                        UserId = newVoiceMessageParameters.UserId,
                        GroupId = newVoiceMessageParameters.GroupId,
                        CallId = newVoiceMessageParameters.CallId,
                        FileId = newVoiceMessageParameters.FileId,
                        LastModified = newVoiceMessageParameters.LastModified,
                        MimeType = newVoiceMessageParameters.MimeType,
                        Seconds = newVoiceMessageParameters.Seconds,
                        TranscriptionState = initialState
                    });

                    // The match is on the PBX call id; if several phone-call rows share it,
                    // FirstOrDefault takes whichever the database returns first.
                    var userPhoneCall = context.UserPhoneCalls.FirstOrDefault(x => x.IpPbxPhoneCallId == newVoiceMessageParameters.CallId);
                    if (userPhoneCall != null)
                    {
                        UpdateVoiceMessagePropertiesByPhoneCall(userPhoneCall, voiceMessage);
                        callJournalUpdate.AddVoiceMessage(voiceMessage);
                    }

                    // One SaveChanges inserts the message together with any call details copied
                    // from the phone call.
                    context.SaveChanges();

                    return voiceMessage;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Reads the server-wide default from the first GlobalConfigs row. With no row,
        /// FirstOrDefault returns the default value of DefaultVoiceTranscriptionEnabled rather than
        /// throwing.
        /// </summary>
        public DefaultVoiceTranscriptionEnabled GetDefaultVoiceTranscriptionEnabled()
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.GlobalConfigs.Select(x => x.ServerDefaultVoiceTranscriptionEnabled).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// An unknown group id gives an empty projection, so the result is false, the same as a
        /// group with transcription switched off.
        /// </summary>
        public bool IsGroupVoiceMessageTranscriptionEnabled(int groupId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.Groups
                                .Where(x => x.GroupId == groupId)
                                .Select(x => x.VoiceTranscriptionEnabled)
                                .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// An unknown user id yields the default value of VoiceTranscriptionEnabled, which callers
        /// cannot tell apart from a stored default.
        /// </summary>
        public VoiceTranscriptionEnabled IsUserVoiceMessageTranscriptionEnabled(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.Users
                                .Where(x => x.UserID == userId)
                                .Select(x => x.VoiceTranscriptionEnabled)
                                .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// In this overload the caller supplies every call detail in the parameters, so no
        /// phone-call lookup is made. The message always goes to callJournalUpdate, and nothing is
        /// returned.
        /// </summary>
        public void AddVoiceMessage(NewVoiceNoticeParameters newVoiceNoticeParameters, CallJournalUpdate callJournalUpdate, VoiceMessageTranscriptionState initialState)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var voiceMessage = context.VoiceMessages.Add(new VoiceMessage()
                    {
                        UserId = newVoiceNoticeParameters.UserId,
                        GroupId = newVoiceNoticeParameters.GroupId,
                        CallId = newVoiceNoticeParameters.CallId,
                        FileId = newVoiceNoticeParameters.FileId,
                        LastModified = newVoiceNoticeParameters.LastModified,
                        MimeType = newVoiceNoticeParameters.MimeType,
                        Seconds = newVoiceNoticeParameters.Seconds,

                        CalledNumber = newVoiceNoticeParameters.CalledNumber,
                        CallingName = newVoiceNoticeParameters.CallingName,
                        CalledName = newVoiceNoticeParameters.CalledName,
                        ConnectedNumber = newVoiceNoticeParameters.ConnectedNumber,
                        ConnectedName = newVoiceNoticeParameters.ConnectedName,
                        StartTime = newVoiceNoticeParameters.StartTime,
                        EndTime = newVoiceNoticeParameters.EndTime,
                        CallingNumber = newVoiceNoticeParameters.CallingNumber,
                        CallingNumberCanonical = newVoiceNoticeParameters.CallingNumberCanonical,
                        CalledNumberCanonical = newVoiceNoticeParameters.CalledNumberCanonical,
                        ConnectedNumberCanonical = newVoiceNoticeParameters.ConnectedNumberCanonical,
                        TranscriptionState = initialState
                    });

                    // The save comes first, so callJournalUpdate receives the message only after
                    // the insert succeeded. A failing save throws and skips the journal.
                    context.SaveChanges();

                    callJournalUpdate.AddVoiceMessage(voiceMessage);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Copies the message stored under callId into a new row under newCallId that points at
        /// newFileId. It returns null and changes nothing when no source message exists.
        /// Transcription id, text and state are not set on the copy. The viewed fields are cleared
        /// and LastModified is set to now, so the recipient sees it as a new, unread message.
        /// </summary>
        public VoiceMessage ForwardVoiceMessage(int callId, int forwardToUserId, int forwardToGroupId, int newCallId, Guid newFileId, string newCallingName, CallJournalUpdate callJournalUpdate)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // If several messages share the call id, the first one returned is copied.
                    var origVoiceMessage = context.VoiceMessages.FirstOrDefault(x => x.CallId == callId);

                    if (origVoiceMessage == null)
                        return null;

                    VoiceMessage voiceMessageCopy = context.VoiceMessages.Add(
                        new VoiceMessage()
                        {
                            UserId = forwardToUserId <= 0 ? (int?)null : forwardToUserId,
                            GroupId = forwardToGroupId <= 0 ? (int?)null : forwardToGroupId,
                            CallId = newCallId,
                            CalledName = origVoiceMessage.CalledName,
                            CalledNumber = origVoiceMessage.CalledNumber,
                            CalledNumberCanonical = origVoiceMessage.CalledNumberCanonical,
                            CallingName = string.IsNullOrEmpty(newCallingName) ? origVoiceMessage.CallingName : newCallingName,
                            CallingNumber = origVoiceMessage.CallingNumber,
                            CallingNumberCanonical = origVoiceMessage.CallingNumberCanonical,
                            ConnectedName = origVoiceMessage.ConnectedName,
                            ConnectedNumber = origVoiceMessage.ConnectedNumber,
                            ConnectedNumberCanonical = origVoiceMessage.ConnectedNumberCanonical,
                            EndTime = origVoiceMessage.EndTime,
                            FileId = newFileId,
                            LastModified = DateTime.UtcNow,
                            MimeType = origVoiceMessage.MimeType,
                            Seconds = origVoiceMessage.Seconds,
                            StartTime = origVoiceMessage.StartTime,
                            ViewedAt = null,
                            ViewedBy = null
                        });

                    // The copy is saved before it reaches callJournalUpdate, so the journal only
                    // sees a persisted row.
                    context.SaveChanges();

                    callJournalUpdate.AddVoiceMessage(voiceMessageCopy);

                    return voiceMessageCopy;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Refreshes the call details of an existing message from a phone-call record. It returns
        /// true only when EF wrote something. That means false both when no message has the call id
        /// and when every copied value already matched the stored one; in the second case the out
        /// parameter still holds the message.
        /// </summary>
        public bool UpdateVoiceMessage(UserPhoneCall userPhoneCall, out VoiceMessage voiceMessage)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // An out parameter must be assigned on every path, so it is set to null before
                    // the not-found return below.
                    voiceMessage = null;

                    // The match is on the phone call's PBX id, which is the same key
                    // AddVoiceMessage stores in CallId.
                    var message = context.VoiceMessages.FirstOrDefault(x => x.CallId == userPhoneCall.IpPbxPhoneCallId);

                    if (message == null)
                    {
                        return false;
                    }
                    voiceMessage = message;

                    UpdateVoiceMessagePropertiesByPhoneCall(userPhoneCall, message);

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Completes a transcription. It finds the message by the id that SetTranscriptionId
        /// stored, then saves the text bytes, the confidence level and the Ready state. An unknown
        /// transcriptionId returns false with message null and changes nothing.
        /// </summary>
        public bool SetVoiceMessageTranscription(Guid transcriptionId, byte[] transcription, byte? confidenceLevel, out VoiceMessage message)
        {
            try
            {
                using (var context = CreateContext())
                {
                    message = context.VoiceMessages.FirstOrDefault(x => x.TranscriptionId == transcriptionId);

                    if (message == null)
                    {
                        return false;
                    }

                    message.Transcription = transcription;
                    message.TranscriptionState = VoiceMessageTranscriptionState.Ready;
                    message.ConfidenceLevel = confidenceLevel;

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Records a failed transcription by its transcription id. The caller chooses which failed
        /// state to store, so the same method serves any failure kind the caller distinguishes. An
        /// unknown id returns false with message null.
        /// </summary>
        public bool SetVoiceMessageTranscriptionFailed(
            Guid transcriptionId,
            string errorMessage,
            VoiceMessageTranscriptionState failedState, 
            out VoiceMessage message)
        {
            try
            {
                using (var context = CreateContext())
                {
                    message = context.VoiceMessages.FirstOrDefault(x => x.TranscriptionId == transcriptionId);

                    if (message == null)
                    {
                        return false;
                    }

                    // The error text goes in through SetTranscription. The state assigned on the
                    // next line is set afterwards, and that assignment is the one saved.
                    message.SetTranscription(errorMessage);
                    message.TranscriptionState = failedState;

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Sets the state by call id rather than by transcription id, so it works before a
        /// transcription id exists. The transcription text is overwritten only when textMessage is
        /// non-empty; null or an empty string leaves the stored text as it was.
        /// </summary>
        public bool SetVoiceMessageTranscriptionState(int callId, string textMessage, VoiceMessageTranscriptionState newState, out VoiceMessage message)
        {
            try
            {
                message = null;
                using (var context = CreateContext())
                {
                    message = context.VoiceMessages.FirstOrDefault(x => x.CallId == callId);

                    if (message == null)
                    {
                        return false;
                    }

                    message.TranscriptionState = newState;

                    if (!string.IsNullOrEmpty(textMessage))
                        message.SetTranscription(textMessage);

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Starts a new transcription round. It stores the new id, clears any earlier text and
        /// marks the message Requested. Because later results are looked up by this id, calling it
        /// again replaces the id: results that arrive for the old id match no row, and those calls
        /// return false.
        /// </summary>
        public bool SetTranscriptionId(int callId, Guid transcriptionId, out VoiceMessage message)
        {
            try
            {
                using (var context = CreateContext())
                {
                    message = context.VoiceMessages.FirstOrDefault(x => x.CallId == callId);

                    if (message == null)
                    {
                        return false;
                    }

                    message.TranscriptionId = transcriptionId;
                    message.Transcription = null;
                    message.TranscriptionState = VoiceMessageTranscriptionState.Requested;

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Counts messages in the Requested state. With onlyNew, only messages whose StartTime is
        /// later than one hour before the current local time are counted. For example, at 14:00 a
        /// request for a message that started at 12:30 is left out. A null StartTime never
        /// satisfies the comparison in SQL, so such messages are counted only when onlyNew is
        /// false.
        /// </summary>
        public int GetNumberOfPendingTranscriptions(bool onlyNew = false)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The cutoff is computed into a local first, so EF sends it as a query
                    // parameter instead of translating the DateTime call.
                    var newSince = DateTime.Now.Subtract(TimeSpan.FromHours(1));
                    return onlyNew ?  context.VoiceMessages.Count(x =>
                               x.TranscriptionState == VoiceMessageTranscriptionState.Requested &&
                               x.StartTime > newSince) :
                            context.VoiceMessages.Count(x => x.TranscriptionState == VoiceMessageTranscriptionState.Requested);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Lists messages stuck in ErrorUploadFailed, for example so a caller can retry them. The
        /// entities stay detached once the context is disposed.
        /// </summary>
        public List<VoiceMessage> GetTranscriptionsWithFailedUpload()
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.VoiceMessages.Where(x => x.TranscriptionState == VoiceMessageTranscriptionState.ErrorUploadFailed).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Reads the separate VoiceMessageTranscriptions set, not VoiceMessages. It returns entries
        /// in either error state whose StartTime is strictly after `after`, newest call id first.
        /// </summary>
        public List<VoiceMessageTranscription> GetFailedMessageTranscriptions(DateTime after)
        {

            try
            {
                using (var context = CreateContext())
                {
                    // Rows with a null StartTime fail the comparison and are never returned,
                    // whatever their state.
                    return context.VoiceMessageTranscriptions
                        .Where(x => x.StartTime > after && (x.TranscriptionState == VoiceMessageTranscriptionState.ErrorUploadFailed || x.TranscriptionState == VoiceMessageTranscriptionState.ErrorTranscriptionFailed))
                        .OrderByDescending(x => x.CallId)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes the first message with this call id, whoever owns it. The removed entity comes
        /// back through the out parameter, so the caller still has fields such as FileId after the
        /// row is gone.
        /// </summary>
        public bool DeleteVoiceMessage(int callId, out VoiceMessage voiceMessage)
        {
            try
            {
                using (var context = CreateContext())
                {
                    voiceMessage = context.VoiceMessages.FirstOrDefault(x => x.CallId == callId);

                    if (voiceMessage == null)
                    {
                        return false;
                    }

                    context.VoiceMessages.Remove(voiceMessage);

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Same as DeleteVoiceMessage, but only when the message belongs to userId. A message with
        /// this call id owned by another user or only by a group returns false and stays.
        /// </summary>
        public bool DeleteUserVoiceMessage(int userId, int callId, out VoiceMessage voiceMessage)
        {
            try
            {
                using (var context = CreateContext())
                {
                    voiceMessage = context.VoiceMessages.FirstOrDefault(x => x.CallId == callId && x.UserId == userId);

                    if (voiceMessage == null)
                    {
                        return false;
                    }

                    context.VoiceMessages.Remove(voiceMessage);

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Group variant of the owner check. A message with this call id but a different or null
        /// GroupId returns false and is not removed.
        /// </summary>
        public bool DeleteGroupVoiceMessage(int groupId, int callId, out VoiceMessage voiceMessage)
        {
            try
            {
                using (var context = CreateContext())
                {
                    voiceMessage = context.VoiceMessages.FirstOrDefault(x => x.CallId == callId && x.GroupId == groupId);

                    if (voiceMessage == null)
                    {
                        return false;
                    }

                    context.VoiceMessages.Remove(voiceMessage);

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes every message whose UserId is userId and returns their file ids through the out
        /// parameter. Messages owned only by a group are untouched.
        /// </summary>
        public bool DeleteVoiceMessages(int userId, out IEnumerable<Guid> fileIds)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Initialised before the early return, so the false path hands back an empty
                    // list rather than null.
                    fileIds = new List<Guid>();

                    var voicemessages = context.VoiceMessages.Where(x => x.UserId == userId);

                    // voicemessages is an IQueryable, so each use below runs the query again
                    // against the database: once here for Any, once in RemoveRange and once for
                    // the file ids.
                    if (!voicemessages.Any())
                    {
                        return false;
                    }

                    context.VoiceMessages.RemoveRange(voicemessages);
                    // This query runs before SaveChanges, so the rows marked for removal are still
                    // in the database and their FileIds are returned.
                    fileIds = voicemessages.Select(x => x.FileId).ToList();

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Marks a message viewed or unviewed. The viewer name comes from the caller if given, else
        /// from the owning user's Name, else from the owning group's Name. For example, with
        /// viewedBy empty, UserId 5 whose name is empty, and GroupId 9, the group's name is stored.
        /// </summary>
        public bool SetVoiceMessageViewedAt(int callId, bool viewed, string viewedBy, out VoiceMessage voiceMessage)
        {
            try
            {
                using (var context = CreateContext())
                {
                    voiceMessage = context.VoiceMessages.FirstOrDefault(x => x.CallId == callId);

                    if (voiceMessage == null)
                    {
                        return false;
                    }

                    // The lookup is by the owner's id value; a message with no UserId skips
                    // straight to the group check.
                    if (string.IsNullOrEmpty(viewedBy) && voiceMessage.UserId != null)
                    {
                        var userId = voiceMessage.UserId.Value;
                        
                        viewedBy  = context.Users
                                           .Where(x => x.UserID == userId)
                                           .Select(x => x.Name)
                                           .FirstOrDefault();
                    }

                    // This also runs when the user lookup found no row or an empty name, not only
                    // for group-owned messages.
                    if (string.IsNullOrEmpty(viewedBy) && voiceMessage.GroupId != null )
                    {
                        var groupId = voiceMessage.GroupId.Value;

                        viewedBy = context.Groups.Where(x => x.GroupId == groupId)
                                                 .Select(x => x.Name)
                                                 .FirstOrDefault();
                    }

                    // Nothing is saved when the requested state already holds: viewed with
                    // ViewedAt set, or unviewed with ViewedAt null. So marking a message viewed
                    // twice keeps the first time and viewer and returns false.
                    if (voiceMessage.ViewedAt.HasValue == viewed)
                    {
                        return false;
                    }

                    // Unviewing clears both the timestamp and the viewer, and LastModified moves
                    // to now in either direction.
                    voiceMessage.ViewedAt = viewed ? (DateTime?)DateTime.UtcNow : null;
                    voiceMessage.LastModified = DateTime.UtcNow;

                    voiceMessage.ViewedBy = viewed ? viewedBy : null;

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Copies the call details of a phone-call record onto a message, passing each text through
        /// Shorten with a limit per field: 150 for the called and connected names, 80 for the
        /// calling name, 50 for every number. It does not save; AddVoiceMessage and
        /// UpdateVoiceMessage rely on their own SaveChanges to write the changes.
        /// </summary>
        private static void UpdateVoiceMessagePropertiesByPhoneCall(UserPhoneCall userPhoneCall, VoiceMessage voiceMessage)
        {
            voiceMessage.CalledName = userPhoneCall.CalledName.Shorten(150);
            voiceMessage.CalledNumber = userPhoneCall.CalledNumber.Shorten(50);
            voiceMessage.CalledNumberCanonical = userPhoneCall.CalledNumberCanonical.Shorten(50);
            voiceMessage.CallingName = userPhoneCall.CallingName.Shorten(80);
            voiceMessage.CallingNumber = userPhoneCall.CallingNumber.Shorten(50);
            voiceMessage.CallingNumberCanonical = userPhoneCall.CallingNumberCanonical.Shorten(50);
            voiceMessage.ConnectedName = userPhoneCall.ConnectedName.Shorten(150);
            voiceMessage.ConnectedNumber = userPhoneCall.ConnectedNumber.Shorten(50);
            voiceMessage.ConnectedNumberCanonical = userPhoneCall.ConnectedNumberCanonical.Shorten(50);
            // Start and end times are copied unchanged, so the retention and oldest-message
            // queries work on the phone call's timestamps.
            voiceMessage.EndTime = userPhoneCall.EndTime;
            voiceMessage.StartTime = userPhoneCall.StartTime;
        }

        /// <summary>
        /// Change detection is switched off because this context only reads. The returned entity
        /// outlives the disposed context, so edits to it are not written back.
        /// </summary>
        public VoiceMessage GetVoiceMessage(int callId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.VoiceMessages.FirstOrDefault(x => x.CallId == callId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Looks up by transcription id; it returns null for an id that SetTranscriptionId never
        /// stored or that a later call replaced.
        /// </summary>
        public VoiceMessage GetVoiceMessageByTranscriptionId(Guid transcriptionId)
        {
            try
            {
                using (var context = CreateContext())
                {

                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.VoiceMessages.FirstOrDefault(x => x.TranscriptionId == transcriptionId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Projects only the FileId. With no message under callId, FirstOrDefault returns
        /// default(Guid) instead of null.
        /// </summary>
        public Guid GetVoiceMessageFileId(int callId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.VoiceMessages.Where(x => x.CallId == callId).Select(x => x.FileId).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the user's message with the earliest StartTime, or null if there is none.
        /// Messages without a StartTime are skipped, so they can never be chosen as oldest.
        /// </summary>
        public VoiceMessage GetOldestUserVoiceMessage(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.VoiceMessages.Where(
                        x => x.UserId == userId && x.StartTime.HasValue)
                        .OrderBy(x => x.StartTime)
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Group variant: only messages whose GroupId equals groupId and that have a StartTime are
        /// considered.
        /// </summary>
        public VoiceMessage GetOldestGroupVoiceMessage(int groupId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.VoiceMessages.Where(
                        x => x.GroupId == groupId && x.StartTime.HasValue)
                        .OrderBy(x => x.StartTime)
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The cutoff is the current UTC time minus retentionDays. For example, retentionDays 30
        /// returns every message whose EndTime lies more than 30 days back, and 0 returns every
        /// message that ended before now. A null EndTime fails the comparison, so such messages are
        /// never returned.
        /// </summary>
        public List<VoiceMessage> GetVoiceMessagesWitExceededRetention(int retentionDays)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var retentionDate = DateTime.UtcNow;
                    retentionDate = retentionDate.AddDays(-1 * retentionDays);

                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.VoiceMessages
                        .Where(x => x.EndTime < retentionDate)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Reads the AbandonedVoiceMessages set and returns entries whose LastModification is
        /// strictly earlier than abandonedDateTime.
        /// </summary>
        public List<AbandonedVoiceMessage> GetAbandonedVoiceMessages(DateTime abandonedDateTime)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context
                        .AbandonedVoiceMessages
                        .Where(x => x.LastModification < abandonedDateTime)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the user's own messages plus those of every group the user is a member of,
        /// skipping messages without a CalledNumber. A null GroupId is mapped to 0 in the
        /// membership test, so a group-less message matches only through its UserId unless a
        /// membership row with GroupID 0 exists.
        /// </summary>
        public List<VoiceMessage> GetVoiceMessages(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context
                        .VoiceMessages.Where(x => x.CalledNumber != null &&
                            (x.UserId == userId ||
                                // group matches with user?
                                context
                                    .Memberships
                                    .Where(g => g.UserID == userId)
                                    .Select(g => g.GroupID)
                                    .Contains((x.GroupId ?? 0))))
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Assembles voice messages, call-list entries, callback requests and redial items for one
        /// user, each fetched by a separate query in the same context. Voice messages use the same
        /// user-or-membership rule as GetVoiceMessages but without the CalledNumber filter, so the
        /// journal can hold messages that GetVoiceMessages leaves out.
        /// </summary>
        public CallJournal GetCallJournal(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    var callJournal =
                    new CallJournal
                    {
                        UserId = userId,

                        VoiceMessages = context.VoiceMessages.Where(x => x.UserId == userId ||
                                // group matches with user?
                                context
                                    .Memberships
                                    .Where(g => g.UserID == userId)
                                    .Select(g => g.GroupID)
                                    .Contains((x.GroupId ?? 0))).ToList(),
                        PhoneCalls = context.UserPhoneCallListEntries.Where(x => x.UserId == userId).ToList(),
                        UserPhoneCallbackRequests = context.UserPhoneCallbackRequests.Where(x => x.UserId == userId).ToList(),
                        RedialItems = context.RedialItems.Where(x => x.UserId == userId).ToList()
                    }
                    ;

                    return callJournal;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the call-list view entry for this call as seen by this user, or null when that
        /// user has no entry for the call.
        /// </summary>
        public UserPhoneCallListViewEntry GetCall(int callId, int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.UserPhoneCallListEntries.FirstOrDefault(x => x.IpPbxPhoneCallId == callId && x.UserId == userId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the newest DateTime across all UserPhoneCalls, or null when no call has one. The
        /// Any check handles the empty case before the ordered query runs.
        /// </summary>
        public DateTimeOffset? GetLastIncomingCallTime()
        {
            try
            {
                using (var context = CreateContext())
                {
                    if (!context.UserPhoneCalls.Any(x => x.DateTime != null))
                    {
                        return null;
                    }

                    return context.UserPhoneCalls.Where(x => x.DateTime != null).Select(x => x.DateTime).OrderByDescending(x => x).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Same logic over RedialItems, for the most recent outgoing entry.
        /// </summary>
        public DateTimeOffset? GetLastOutgoingCallTime()
        {
            try
            {
                using (var context = CreateContext())
                {
                    if (!context.RedialItems.Any(x => x.DateTime != null))
                    {
                        return null;
                    }

                    return context.RedialItems.Where(x => x.DateTime != null).Select(x => x.DateTime).OrderByDescending(x => x).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns every call-list view entry of the user, in whatever order the database returns
        /// them.
        /// </summary>
        public List<UserPhoneCallListViewEntry> GetCalls(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.UserPhoneCallListEntries.Where(x => x.UserId == userId).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Matches on both call id and user, so a callback request belonging to another user for
        /// the same call yields null.
        /// </summary>
        public UserPhoneCallbackRequest GetCallbackRequest(int callId, int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.UserPhoneCallbackRequests.FirstOrDefault(x => x.IpPbxPhoneCallId == callId && x.UserId == userId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes the callback request for the call, matched on call id alone whatever its user,
        /// and returns that request's UserId. It returns null without saving when there is none.
        /// </summary>
        public int? DeleteCallbackRequestAndGetOwner(int callId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var callbackRequest = context.UserPhoneCallbackRequests.FirstOrDefault(x => x.IpPbxPhoneCallId == callId);
                    if (callbackRequest == null)
                    {
                        return null;
                    }

                    context.UserPhoneCallbackRequests.Remove(callbackRequest);
                    context.SaveChanges();
                    // The removed entity keeps its property values after SaveChanges, so its
                    // UserId can still be read here.
                    return callbackRequest.UserId;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Looks up the call-list view entry by call id only and hands it to callJournalUpdate.
        /// When several users have entries for the call, only the first returned is added. With no
        /// entry it returns without touching the update.
        /// </summary>
        public void AddCallToCallJournalUpdate(int callId, CallJournalUpdate callJournalUpdate)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    var userPhoneCall = context.UserPhoneCallListEntries.FirstOrDefault(x => x.IpPbxPhoneCallId == callId);
                    if (userPhoneCall == null) return;

                    callJournalUpdate.AddPhoneCall(userPhoneCall);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the redial item with this Id, or null when none exists.
        /// </summary>
        public RedialItem GetRedialItem(int id)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.RedialItems.FirstOrDefault(x => x.Id == id);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns only messages owned directly by the user; unlike GetVoiceMessages, group
        /// memberships are not expanded.
        /// </summary>
        public List<VoiceMessage> GetUserVoiceMessages(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.VoiceMessages.Where(x => x.UserId == userId).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns only messages whose GroupId equals groupId.
        /// </summary>
        public List<VoiceMessage> GetGroupVoiceMessages(int groupId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.VoiceMessages.Where(x => x.GroupId == groupId).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Projects just the owner ids of one message; it returns null when no message has the call
        /// id.
        /// </summary>
        public VoiceMessageOwner GetVoiceMessageOwner(int callId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.VoiceMessages.Where(x => x.CallId == callId).Select(x => new VoiceMessageOwner()
                    {
                        GroupId = x.GroupId,
                        UserId = x.UserId,
                        CallId = x.CallId
                    }).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// callIds becomes an IN list in SQL. Ids with no message are simply absent from the
        /// result, and an empty list gives an empty result.
        /// </summary>
        public List<VoiceMessageOwner> GetVoiceMessageOwners(List<int> callIds)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.VoiceMessages.Where(x => callIds.Contains(x.CallId)).Select(x => new VoiceMessageOwner()
                    {
                        GroupId = x.GroupId,
                        UserId = x.UserId,
                        CallId = x.CallId
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Adds a redial item for its user, first trimming the user's oldest items by Id when the
        /// list is at or over the user's limit. The ids of trimmed items come back in removedIds,
        /// and the new item's Id is the return value.
        /// </summary>
        public int AddRedialItem(RedialItem redialItem, out List<int> removedIds)
        {
            try
            {
                using (var context = CreateContext())
                {

                    // When the user row is missing or MaxRedialListLen is null, the limit becomes
                    // Int32.MaxValue, so nothing is ever trimmed.
                    int maxRedialListLen = context.Users.Where(user => user.UserID == redialItem.UserId)
                        .Select(x => x.MaxRedialListLen)
                        .FirstOrDefault() ?? Int32.MaxValue;

                    int currentRedialListLen = context.RedialItems.Count(x => x.UserId == redialItem.UserId);

                    // The oldest items are removed until one slot is free. For example, a limit of
                    // 10 with 12 stored items removes 12 - 10 + 1 = 3, leaving 9 plus the new one.
                    // With a limit of 0 and no items, Take(1) finds nothing, so the new item is
                    // still added.
                    if (maxRedialListLen <= currentRedialListLen)
                    {
                        // remove old entries to make room for the new one
                        var removed = context.RedialItems.RemoveRange(context.RedialItems
                            .Where(x => x.UserId == redialItem.UserId)
                            .OrderBy(x => x.Id)
                            .Take(currentRedialListLen - maxRedialListLen + 1));
                        
                        // RemoveRange returns the entities it marked, so their ids are read here
                        // before the save deletes the rows.
                        removedIds = removed.Select(x => x.Id).ToList();
                    }
                    else
                    {
                        // Null, not an empty list, signals that nothing was trimmed.
                        removedIds = null;
                    }

                    // The new item is added after the removals, and both are written by one
                    // SaveChanges. The Id is read afterwards, so any value the store assigns is
                    // what gets returned.
                    context.RedialItems.Add(redialItem);
                    context.SaveChanges();
                    return redialItem.Id;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes the redial items whose Id is in removeIds and returns the removed entities. Ids
        /// that match no item are ignored.
        /// </summary>
        public List<RedialItem> DeleteRedialItems(List<int> removeIds)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var redialItems = context.RedialItems.RemoveRange(context.RedialItems.Where(x => removeIds.Contains(x.Id))).ToList();
                    context.SaveChanges();
                    return redialItems;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes every redial item of the user and returns them; a user with none gets an empty
        /// list.
        /// </summary>
        public List<RedialItem> DeleteAllRedialItems(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var redialItems = context.RedialItems.RemoveRange(context.RedialItems.Where(x => x.UserId == userId)).ToList();
                    context.SaveChanges();
                    return redialItems;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
