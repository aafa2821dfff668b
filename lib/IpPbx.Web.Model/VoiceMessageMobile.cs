/*
 * A flat, transfer-ready record of one voice message. It combines the call's parties, the stored
 * file's id, type and length, any viewing record and any transcription.
 */
using System;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Web.Model
{
    /// <summary>
    /// A voice message of the user's or a group's voicemail box with its call parties, its file
    /// and its transcription.
    /// </summary>
    public class VoiceMessageMobile
    {
        public int CallId { get; set; }
        /// <summary>
        /// UserId and GroupId are both nullable, which matches a box owned either by a user or by a
        /// group.
        /// </summary>
        public int? UserId { get; set; }
        public int? GroupId { get; set; }
        /// <summary>
        /// Each party comes as a name, the number as given and its canonical form.
        /// </summary>
        public string CallingName { get; set; }
        public string CallingNumber { get; set; }
        public string CallingNumberCanonical { get; set; }
        public string CalledName { get; set; }
        public string CalledNumber { get; set; }
        public string CalledNumberCanonical { get; set; }
        public string ConnectedName { get; set; }
        public string ConnectedNumber { get; set; }
        public string ConnectedNumberCanonical { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public Guid FileId { get; set; }
        public string MimeType { get; set; }
        public int Seconds { get; set; }
        public DateTime LastModified { get; set; }
        /// <summary>
        /// ViewedAt and ViewedBy are both optional. ViewedBy is a string, not a numeric id like
        /// UserId.
        /// </summary>
        public DateTime? ViewedAt { get; set; }
        public string ViewedBy { get; set; }
        /// <summary>
        /// TranscriptionId is nullable and Transcription holds raw bytes. TranscriptionState is a
        /// separate value, so read the state rather than guess it from a null.
        /// </summary>
        public Guid? TranscriptionId { get; set; }
        public VoiceMessageTranscriptionState TranscriptionState { get; set; }
        public byte[] Transcription { get; set; }
    }
}
