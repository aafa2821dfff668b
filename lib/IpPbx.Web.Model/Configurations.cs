using System;
using System.Collections.Generic;

namespace IpPbx.Web.Model
{
    // The per-user settings the mobile and web clients read and write through the user service.

    /// <summary>
    /// Call handling switches of a user; on a put, a null value leaves the stored one unchanged.
    /// </summary>
    public class CallConfiguration
    {
        public bool? IsCallWaitingEnabled { get; set; }
        public bool? IsSecondCallForwarded { get; set; }
        public bool? IsOwnNumberSuppressed { get; set; }
        public bool? IsRedialImmediately { get; set; }
    }

    public enum ForwardingState
    {
        Disabled = 0,
        Enabled = 1,
        Voicemail = 2,
    }

    /// <summary>
    /// One forwarding kind; the number "voicemail" forwards to the voicemail box.
    /// </summary>
    public class Forwarding
    {
        public ForwardingState State { get; set; }
        public string Number { get; set; }
        public int? Timeout { get; set; }
    }

    public class ForwardingConfiguration
    {
        public Forwarding Unconditional { get; set; }
        public Forwarding Busy { get; set; }
        public Forwarding NoReply { get; set; }
        public bool? IsParallelCallsEnabled { get; set; }
        public ICollection<string> ParallelNumbers { get; set; }
        public string AnnouncementFilename { get; set; }
        public int? MaxRecordLengthForVoiceMail { get; set; }
    }

    /// <summary>
    /// Third party call control of a user; Use3pccAllowed is granted by the administrator and is
    /// not written by a put.
    /// </summary>
    public class CtiConfiguration
    {
        public string ControlledNumber { get; set; }
        public bool IsDeliveryTo3pccEnabled { get; set; }
        public bool UseAsSystemPhone { get; set; }
        public bool Use3pccAllowed { get; set; }
    }

    /// <summary>
    /// The user's id at the cloud chat service.
    /// </summary>
    public class ChatConfiguration
    {
        public string ChatUserId { get; set; }
    }

    /// <summary>
    /// Away and do-not-disturb state with their texts and end times; LoginDeviceType is the stored
    /// device the user's calls are delivered to.
    /// </summary>
    public class PresenceConfiguration
    {
        public bool IsAway { get; set; }
        public bool DoNotDisturb { get; set; }
        public string AwayText { get; set; }
        public DateTime? Expiration { get; set; }
        public string AppointmentText { get; set; }
        public DateTime? AppointmentExpiration { get; set; }
        public int? LoginDeviceType { get; set; }
    }

    /// <summary>
    /// Remote inquiry of the voicemail box; Pin is taken on a put and never returned.
    /// </summary>
    public class RemoteInquiryConfiguration
    {
        public bool Enabled { get; set; }
        public bool UsePin { get; set; }
        public string Pin { get; set; }
    }

    /// <summary>
    /// The mailbox the voicemail box is read from.
    /// </summary>
    public class RemoteInquiryCredentials
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Folder { get; set; }
        public string ServerName { get; set; }
        public bool UseSsl { get; set; }
        public bool UseFromAddress { get; set; }
    }

    public class FaxConfiguration
    {
        public string FaxStationId { get; set; }
        public string InternalNumber { get; set; }
        public bool FailedNotificationToPrinterEnabled { get; set; }
        public bool SucceedConfirmationToPrinterEnabled { get; set; }
        public bool FailedNotificationToEmailEnabled { get; set; }
        public bool SucceedConfirmationToEmailEnabled { get; set; }
    }
}
