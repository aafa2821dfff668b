/*
 * Property-only classes carry rows and results between the configuration database and the
 * controller; none of them validates or copies what it is given. Only two types hold logic.
 * LorveniaDeviceInfo derives the id a device reports, and whether it is the master base, from its
 * stored addresses. CallJournalUpdate gathers one user's journal additions and removed ids,
 * creating each list on its first add. It copies its lists when cloned, and it offers one factory
 * per kind of deletion that fills only that removal list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SWConfigDataSharedLib.Common;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.DataAnnotations;

namespace IpPbx.Configuration.Model.Info
{
    // Views of the configuration database that maps in Mapping configure, and the results that
    // carry the controller's entities.

    public class FileCategoryDataGroupUsage
    {
        /// <summary>
        /// FileUsage is nullable, so code that sums these rows must treat null as well as zero as
        /// no usage.
        /// </summary>
        public int GroupId { get; set; }
        public string Category { get; set; }
        public FileDataLocationInfo FileDataLocation { get; set; }
        public long? FileUsage { get; set; }
    }

    /// <summary>
    /// Holds the same per-category usage with no group or user key, plus a file count; both numbers
    /// can be null.
    /// </summary>
    public class FileCategoryDataUsage
    {
        public string Category { get; set; }
        public FileDataLocationInfo FileDataLocation { get; set; }
        public long? FileUsage { get; set; }
        public int? FileCount { get; set; }
    }

    /// <summary>
    /// The per-user counterpart of FileCategoryDataGroupUsage, keyed by UserId instead of GroupId.
    /// </summary>
    public class FileCategoryDataUserUsage
    {
        public int UserId { get; set; }
        public string Category { get; set; }
        public FileDataLocationInfo FileDataLocation { get; set; }
        public long? FileUsage { get; set; }
    }

    /// <summary>
    /// IsSubstituteNumber is a nullable bool, so a row can hold neither true nor false; compare it
    /// with true rather than casting it.
    /// </summary>
    public class GroupNumberViewEntry
    {
        public int GroupId { get; set; }
        public string Name { get; set; }
        public string InternalNumber { get; set; }
        public string PublicNumber { get; set; }
        public bool? IsSubstituteNumber { get; set; }
    }

    /// <summary>
    /// HardwareId falls back to Ipei whenever MacAddress is null or empty, so a row with neither
    /// address gives Ipei's own value, which may be null. MasterBase is false if either MacAddress
    /// or DectSystemMasterMacAddress is null or empty. Otherwise it compares the two NormalizeMac
    /// results, ignoring case and discarding NormalizeMac's out value. Two spellings that
    /// NormalizeMac turns into the same text, differing at most in letter case, therefore count as
    /// one address.
    /// </summary>
    public class LorveniaDeviceInfo
    {
        public string BaseProvisioningUrl { get; set; }
        public bool SupportsOpenVpn { get; set; }
        public int DeviceId { get; set; }
        public string SipUserId { get; set; }
        public string SipDeviceId { get; set; }
        public int UserId { get; set; }
        public string PhoneID { get; set; }
        public LorveniaDeviceType LorveniaDeviceType { get; set; }
        public string DeviceName { get; set; }
        public string Ipei { get; set; }
        public int? DectSystemId { get; set; }
        public int VendorType { get; set; }
        public string MacAddress { get; set; }
        public string DeviceTypeId { get; set; }
        public string LocalProxyAddressEncoded { get; set; }
        public ProvisioningEventType? ProvisioningEvent { get; set; }
        public string Pin { get; set; }
        public string CurrentFirmwareVersion { get; set; }
        public bool FirmwareUpdateEnabled { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public int? KeyModule { get; set; }
        public int? ConfiguredKeyModules { get; set; }
        public int? MaxNumberOfKeyModules { get; set; }
        public string SupportedKeyModules { get; set; }
        public int ActionOnNextConnect { get; set; }
        public string ConfiguredFirmwareVersion { get; set; }
        public bool? ConfiguredFirmwareUpdateEnabled { get; set; }
        public bool Unassigned { get; set; }
        public int ProvisioningProtocol { get; set; }
        public OpenVpnDeviceState OpenVpnConfigState { get; set; }
        public string DectSystemName { get; set; }
        public string DectSystemMasterMacAddress { get; set; }
        public bool CheckFirmwareOnRegister { get; set; }
        public string SipUserAgentStringRegEx { get; set; }
        public int AddressFormat { get; set; }
        public string Sari { get; set; }
        public bool? IsSariRequired { get; set; }
        public int? MaxBaseStations { get; set; }
        public int? MaxHandsets { get; set; }
        public string CanBeMixedWith { get; set; }
        public byte[] Timestamp { get; set; }

        /// <summary>The id the device reports itself with: its MAC address, or the IPEI of a DECT handset.</summary>
        public string HardwareId => !string.IsNullOrEmpty(MacAddress) ? MacAddress : Ipei;

        /// <summary>Whether the device is the master base of its DECT system.</summary>
        public bool MasterBase => !string.IsNullOrEmpty(MacAddress) && !string.IsNullOrEmpty(DectSystemMasterMacAddress)
            && string.Equals(MacAddressAttribute.NormalizeMac(MacAddress, out _), MacAddressAttribute.NormalizeMac(DectSystemMasterMacAddress, out _), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins a user's public number with its provisioning task; every task column is nullable, so
    /// code reading a row must allow a number with no task values.
    /// </summary>
    public class PublicNumberProvisioningViewEntry
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Oid { get; set; }
        public string UniquePrincipalName { get; set; }
        public Guid? FeatureId { get; set; }
        public int PublicNumberId { get; set; }
        public string Number { get; set; }
        public bool IsTeamsNumber { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public int? ProvisioningTasksId { get; set; }
        public DateTimeOffset? FinishedAt { get; set; }
        public DateTimeOffset? SentAt { get; set; }
        public ProvTaskResult? TaskResult { get; set; }
        public ProvTaskState? TaskState { get; set; }
        public ProvTaskType? TaskType { get; set; }
    }

    /// <summary>
    /// Each party's address comes both raw and in a Canonical form. FileId, OriginalFileSize and
    /// LastDownloadedAt are nullable, so they can be absent for a recording row.
    /// </summary>
    public class TrunkRecordingViewEntry
    {
        public int TrunkRecordingId { get; set; }
        public int CallDirection { get; set; }
        public string TrunkName { get; set; }
        public DateTime StartTimeUtc { get; set; }
        public DateTime EndTimeUtc { get; set; }
        public int DurationInSeconds { get; set; }
        public string InternalAddress { get; set; }
        public string InternalAddressCanonical { get; set; }
        public string InternalName { get; set; }
        public string OriginationAddress { get; set; }
        public string OriginationAddressCanonical { get; set; }
        public string OriginationName { get; set; }
        public string RemoteAddress { get; set; }
        public string RemoteAddressCanonical { get; set; }
        public string RemoteName { get; set; }
        public Guid? FileId { get; set; }
        public string Name { get; set; }
        public int? OriginalFileSize { get; set; }
        public DateTimeOffset? LastDownloadedAt { get; set; }
    }

    /// <summary>
    /// Holds one number of a federated contact in three forms: OrigNumber, CanonicalNumber and
    /// SearchNumber.
    /// </summary>
    public class UserFederatedContactNumber
    {
        public int NumberId { get; set; }
        public int UserId { get; set; }
        public string ContactName { get; set; }
        public string Source { get; set; }
        public string CanonicalNumber { get; set; }
        public string OrigNumber { get; set; }
        public string SearchNumber { get; set; }
        public string NumberType { get; set; }
        public int LocationId { get; set; }
    }

    /// <summary>
    /// Unlike GroupNumberViewEntry, the owner id here is nullable, and GroupNumber is a nullable
    /// flag rather than a key.
    /// </summary>
    public class UserNumberViewEntry
    {
        public int? UserId { get; set; }
        public bool? GroupNumber { get; set; }
        public string Name { get; set; }
        public string InternalNumber { get; set; }
        public string PublicNumber { get; set; }
        public bool? IsSubstituteNumber { get; set; }
    }

    public class WebExtensionUserAssignment
    {
        public int UserId { get; set; }
        public int WebExtensionId { get; set; }
        public string Name { get; set; }
        public int? AssignmentType { get; set; }
    }

    /// <summary>
    /// Carries a user's whole journal, unlike CallJournalUpdate, which carries changes. None of its
    /// lists has an initializer, so each stays null until set.
    /// </summary>
    public class CallJournal
    {
        public List<UserPhoneCallListViewEntry> PhoneCalls { get; set; }
        public List<RedialItem> RedialItems { get; set; }
        public int UserId { get; set; }
        public List<UserPhoneCallbackRequest> UserPhoneCallbackRequests { get; set; }
        public List<VoiceMessage> VoiceMessages { get; set; }
    }

    public class PersonalContactResult
    {
        public List<UserFederatedContactNumber> FederatedContacts { get; set; }
        public long ServerProcessId { get; set; }
        public long Timestamp { get; set; }
        public FederationEndpointType FederationEndpointType { get; set; }
    }

    /// <summary>
    /// Nothing here ties SuccessDelete to the two removed objects; each of those references is null
    /// unless set.
    /// </summary>
    public class DeleteLorveniaDeviceResult
    {
        public SipCredentials RemovedSipCredentials { get; set; }
        public UserLorveniaDevice RemovedUserLorveniaDevice { get; set; }
        public bool SuccessDelete { get; set; }
    }

    public class FileDataLocationConfiguration
    {
        public List<FileCategory> Categories { get; set; }
        public FileDataLocationMoveRatio LocationMoveRatioOnPremises { get; set; }
        public FileDataLocationMoveRatio LocationMoveRatioPowerCloud { get; set; }
    }

    /// <summary>
    /// The changes of a user's call journal that one operation made, for the notification of the
    /// user's clients. PhoneCalls starts empty (the call actions clear it); VoiceMessages stays null
    /// until a message is added (the voice-message actions test for that).
    /// </summary>
    public class CallJournalUpdate
    {
        public int UserId { get; set; }
        public List<VoiceMessage> VoiceMessages { get; set; }
        /// <summary>
        /// Because of this initializer, updates built by the Create…JournalUpdate factories also
        /// carry an empty, not null, PhoneCalls.
        /// </summary>
        public List<UserPhoneCallListViewEntry> PhoneCalls { get; set; } = new List<UserPhoneCallListViewEntry>();

        /// <summary>
        /// The assignment inside ?? returns the new list, which then takes the item. On a fresh
        /// update, the first call leaves a one-element list and a second call adds to that same
        /// list. A null argument is added as an element.
        /// </summary>
        public void AddVoiceMessage(VoiceMessage voiceMessage)
        {
            (VoiceMessages ?? (VoiceMessages = new List<VoiceMessage>())).Add(voiceMessage);
        }

        /// <summary>
        /// These lists, like VoiceMessages and the removal id lists below, start null; code reading
        /// an update must treat null as no entries.
        /// </summary>
        public List<UserPhoneCallbackRequest> CallbackRequests { get; set; }
        public List<RedialItem> RedialItems { get; set; }
        public List<int> RemovedPhoneCalls { get; set; }
        public List<int> RemovedVoiceMessages { get; set; }
        public List<int> RemovedCallbackRequests { get; set; }
        public List<int> RemovedRedialItems { get; set; }
        public List<int> RemovedFromGroups { get; set; }

        /// <summary>
        /// PhoneCalls already starts non-null, so the ?? branch only runs after a caller has set
        /// PhoneCalls to null.
        /// </summary>
        public void AddPhoneCall(UserPhoneCallListViewEntry phoneCall)
        {
            (PhoneCalls ?? (PhoneCalls = new List<UserPhoneCallListViewEntry>())).Add(phoneCall);
        }

        public void AddCallbackRequest(UserPhoneCallbackRequest callbackRequest)
        {
            (CallbackRequests ?? (CallbackRequests = new List<UserPhoneCallbackRequest>())).Add(callbackRequest);
        }

        public void AddRedialItem(RedialItem redialItem)
        {
            (RedialItems ?? (RedialItems = new List<RedialItem>())).Add(redialItem);
        }

        /// <summary>A copy whose lists can change without changing this update's lists.</summary>
        public CallJournalUpdate Clone()
        {
            // MemberwiseClone copies UserId and the list references; the lines below then replace
            // every list reference, so the clone shares no list with this update.
            var clone = (CallJournalUpdate)MemberwiseClone();
            // ToList makes a new list of the same elements and leaves null as null, so the clone
            // keeps the original's distinction between null and empty. The elements themselves are
            // shared, so changing a VoiceMessage object changes it in both updates.
            clone.VoiceMessages = VoiceMessages?.ToList();
            clone.PhoneCalls = PhoneCalls?.ToList();
            clone.CallbackRequests = CallbackRequests?.ToList();
            clone.RedialItems = RedialItems?.ToList();
            clone.RemovedPhoneCalls = RemovedPhoneCalls?.ToList();
            clone.RemovedVoiceMessages = RemovedVoiceMessages?.ToList();
            clone.RemovedCallbackRequests = RemovedCallbackRequests?.ToList();
            clone.RemovedRedialItems = RemovedRedialItems?.ToList();
            clone.RemovedFromGroups = RemovedFromGroups?.ToList();
            return clone;
        }

        /// <summary>
        /// Stores callIds itself, not a copy, so later changes to the caller's list show in the
        /// update. Every other list stays null except PhoneCalls, which is empty.
        /// </summary>
        public static CallJournalUpdate CreateDeletePhoneCallJournalUpdate(List<int> callIds, int userId)
        {
            return new CallJournalUpdate { UserId = userId, RemovedPhoneCalls = callIds };
        }

        /// <summary>
        /// Follows the same pattern; the parameter is named callIds but fills
        /// RemovedCallbackRequests.
        /// </summary>
        public static CallJournalUpdate CreateDeleteCallbackRequestJournalUpdate(List<int> callIds, int userId)
        {
            return new CallJournalUpdate { UserId = userId, RemovedCallbackRequests = callIds };
        }

        /// <summary>
        /// Stores redialItemIds without copying it.
        /// </summary>
        public static CallJournalUpdate CreateDeleteRedialItemJournalUpdate(List<int> redialItemIds, int userId)
        {
            return new CallJournalUpdate { UserId = userId, RemovedRedialItems = redialItemIds };
        }

        /// <summary>
        /// Stores groupIds without copying it; only RemovedFromGroups is set.
        /// </summary>
        public static CallJournalUpdate CreateDeleteFromGroupJournalUpdate(List<int> groupIds, int userId)
        {
            return new CallJournalUpdate { UserId = userId, RemovedFromGroups = groupIds };
        }
    }
}
