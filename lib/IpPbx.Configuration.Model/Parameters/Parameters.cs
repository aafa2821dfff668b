/*
 * Plain parameter objects that callers fill in and pass on. They cover paged and sorted queries
 * for federation logs, trunk recordings and their log, user views and user devices; lookups of
 * persistent script variables and personal contacts; and the data for a new trunk recording, voice
 * message or voice notice. None of these classes checks its own values, so rules about which
 * fields must be set are kept by the code that reads them.
 */
using System;
using System.Collections.Generic;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using CallDirection = IpPbx.LORVENIA.Provisioning.Model.CallDirection;

namespace IpPbx.Configuration.Model.Parameters
{
    public class FederationLogQuery
    {
        public string Filter { get; set; }
        /// <summary>
        /// Page and PageSize are nullable, so a query can leave either one out, unlike the required
        /// TimeRange object.
        /// </summary>
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public TimeRange TimeRange { get; set; }
    }

    public class NewTrunkRecordingParam
    {
        /// <summary>
        /// The property is typed with the full namespace, so it names the provisioning model's
        /// CallDirection whatever the alias resolves to.
        /// </summary>
        public IpPbx.LORVENIA.Provisioning.Model.CallDirection CallDirection { get; set; }
        public int CallId { get; set; }
        /// <summary>
        /// Both recording times are non-nullable DateTime values in UTC, so a new recording always
        /// carries a start and an end. This differs from the nullable times of a voice notice.
        /// </summary>
        public DateTime EndTimeUtc { get; set; }
        public string FileFullName { get; set; }
        /// <summary>
        /// Each of the three parties (internal, origination, remote) comes as a raw address, its
        /// canonical form and a display name. The canonical fields are separate, so a caller must
        /// fill both forms.
        /// </summary>
        public string InternalAddress { get; set; }
        public string InternalAddressCanonical { get; set; }
        public string InternalName { get; set; }
        public string OriginationAddress { get; set; }
        public string OriginationAddressCanonical { get; set; }
        public string OriginationName { get; set; }
        public string RemoteAddress { get; set; }
        public string RemoteAddressCanonical { get; set; }
        public string RemoteName { get; set; }
        public DateTime StartTimeUtc { get; set; }
        public string TrunkName { get; set; }
    }

    public class NewVoiceMessageParameters
    {
        public int CallId { get; set; }
        public Guid FileId { get; set; }
        /// <summary>
        /// GroupId and UserId are both nullable, so a message can name a user's box, a group's box,
        /// or neither.
        /// </summary>
        public int? GroupId { get; set; }
        public DateTime LastModified { get; set; }
        public string MimeType { get; set; }
        public int Seconds { get; set; }
        public int? UserId { get; set; }
    }

    public class NewVoiceNoticeParameters
    {
        public int CallId { get; set; }
        public string CalledName { get; set; }
        public string CalledNumber { get; set; }
        public string CalledNumberCanonical { get; set; }
        public string CallingName { get; set; }
        public string CallingNumber { get; set; }
        public string CallingNumberCanonical { get; set; }
        public string ConnectedName { get; set; }
        public string ConnectedNumber { get; set; }
        public string ConnectedNumberCanonical { get; set; }
        /// <summary>
        /// Unlike NewVoiceMessageParameters, a notice also carries the calling, called and
        /// connected parties and optional call times.
        /// </summary>
        public DateTime? EndTime { get; set; }
        public Guid FileId { get; set; }
        public int? GroupId { get; set; }
        public DateTime LastModified { get; set; }
        public string MimeType { get; set; }
        public int Seconds { get; set; }
        public DateTime? StartTime { get; set; }
        public int? UserId { get; set; }
    }

    public class PersistentScriptVariableQueryParameters
    {
        public int? GroupId { get; set; }
        public string Name { get; set; }
        public string Namespace { get; set; }
        /// <summary>
        /// Scope is non-nullable, while GroupId and UserId are optional and can narrow the lookup
        /// further.
        /// </summary>
        public PersistentScriptVariableScope Scope { get; set; }
        public int? UserId { get; set; }
    }

    public class PersonalContactQuery
    {
        public PersonalContactSearchFlags SearchFlags { get; set; }
        public string SearchString { get; set; }
        /// <summary>
        /// Take is a plain int with no default other than 0, so a caller that forgets it passes a
        /// limit of zero.
        /// </summary>
        public int Take { get; set; }
        public int UserId { get; set; }
    }

    public class TrunkRecordingLogQueryParameters
    {
        /// <summary>
        /// This log query bounds time with DateTimeOffset, but TrunkRecordingQueryParameters uses
        /// DateTime without an offset. A caller moving between the two must handle time zones
        /// itself.
        /// </summary>
        public DateTimeOffset? After { get; set; }
        public DateTimeOffset? Before { get; set; }
        public bool Descending { get; set; }
        public string NameFilter { get; set; }
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public TrunkRecordingLogSorting SortColumn { get; set; }
        public string UsernameFilter { get; set; }
    }

    public class TrunkRecordingQueryParameters
    {
        public string AddressFilter { get; set; }
        /// <summary>
        /// After and Before are nullable, so either end of the time window can stay open.
        /// </summary>
        public DateTime? After { get; set; }
        public DateTime? Before { get; set; }
        public bool Descending { get; set; }
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        /// <summary>
        /// ReadyForDownload is a plain bool, so this filter always has a value and defaults to
        /// false.
        /// </summary>
        public bool ReadyForDownload { get; set; }
        public TrunkRecordingSorting SortColumn { get; set; }
        public string TrunkName { get; set; }
    }

    public class UpdateLorveniaDeviceParameters
    {
        /// <summary>
        /// The nullable ints and the nullable KeyModule let an update leave those values unset.
        /// FirmwareUpdateEnabled is a plain bool and always carries a value.
        /// </summary>
        public int? ConfiguredKeyModules { get; set; }
        public int? DectSystemId { get; set; }
        public string DeviceName { get; set; }
        public bool FirmwareUpdateEnabled { get; set; }
        public LorveniaKeyModule? KeyModule { get; set; }
        public int? MaxNumberOfKeyModules { get; set; }
        public string PhoneId { get; set; }
        /// <summary>
        /// SupportedKeyModules is a string, not a LorveniaKeyModule value like KeyModule.
        /// </summary>
        public string SupportedKeyModules { get; set; }
    }

    public class UserLorveniaDeviceQueryParameters
    {
        public bool Descending { get; set; }
        public int? DeviceId { get; set; }
        public string Filter { get; set; }
        /// <summary>
        /// FilterColumn and SortColumn are nullable, but LorveniaDeviceType is not, so every query
        /// carries a device type, which defaults to the enum's zero value.
        /// </summary>
        public UserLorveniaDeviceFilterColumn? FilterColumn { get; set; }
        public LorveniaDeviceType LorveniaDeviceType { get; set; }
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public UserLorveniaDeviceColumn? SortColumn { get; set; }
        public int? UserId { get; set; }
    }

    public class UserViewParameters
    {
        public bool Descending { get; set; }
        public string Filter { get; set; }
        /// <summary>
        /// Here FilterColumn is not nullable, unlike in UserLorveniaDeviceQueryParameters.
        /// </summary>
        public UserFilterColumn FilterColumn { get; set; }
        public bool IncludeSystemUsers { get; set; }
        public int? Page { get; set; }
        public int? PageSize { get; set; }
    }

    /// <summary>
    /// Nothing here requires From to be at or before To.
    /// </summary>
    public class TimeRange
    {
        public DateTimeOffset From { get; set; }
        public DateTimeOffset To { get; set; }
    }
}
