/*
 * Holds one group's settings as plain get/set properties with no logic of their own, covering
 * calling behaviour, announcements, voice recording and remote inquiry.
 */
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
   /// <summary>
   /// Row of the Groups table; GroupId is the key and Name must be non-null, both set by
   /// GroupEntryMap.
   /// </summary>
   public class GroupEntry
   {
        public int GroupId
        { get; set; }
        public string Name
        { get; set; }
        public int LocationId { get; set; }
        public int ProfileId { get; set; }
        public string EMailAddr { get; set; }
        public int CallingType { get; set; }
        public int CallingTimeout { get; set; }
        /// <summary>
        /// Nothing here keeps this within the group's member count, so readers should not assume it
        /// is in range.
        /// </summary>
        public int LastCalledPosition { get; set; }
        public bool AllowMemCalls { get; set; }
        public bool IsEveryoneGroup { get; set; }
        public bool PlayAnnouncement { get; set; }
        public bool RecordVoiceMessage { get; set; }
        public string AnnouncementFile { get; set; }
        public int MaxVoiceRecLen { get; set; }
        /// <summary>
        /// Being a byte, it can only hold values from 0 to 255.
        /// </summary>
        public byte RecordingCodec { get; set; }
        public bool RemoteInquiryEnabled { get; set; }
        /// <summary>
        /// Held as text only; no hashing or checking happens in this class.
        /// </summary>
        public string RemoteInquiryPinHash { get; set; }
        public string Salt { get; set; }
        public bool VoiceTranscriptionEnabled { get; set; }

    }
}
