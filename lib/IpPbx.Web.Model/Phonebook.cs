using System;
using System.Collections.Generic;
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.Interfaces.PresMgr;

namespace IpPbx.Web.Model
{
    // Phonebook, presence and favourites as the web and mobile clients receive them.

    public enum EmployeeNumberType
    {
        Phone = 0,
        Mobile = 1,
        EMailAddress = 2,
    }

    public class EmployeeNumber
    {
        public string Number { get; set; }
        public EmployeeNumberType NumberType { get; set; }
    }

    /// <summary>
    /// A busy period from the user's calendar; Till is null when it has no end.
    /// </summary>
    public class BusyInfo
    {
        public ShowAs State { get; set; }
        public DateTime? Till { get; set; }
    }

    public class Presence
    {
        public PhonebookStatus Status { get; set; }
        public string StatusText { get; set; }
        public bool IsForwardingEnabled { get; set; }
        public BusyInfo CurrentBusyInfo { get; set; }
        public BusyInfo NextBusyInfo { get; set; }
    }

    /// <summary>
    /// The avatar file of a user.
    /// </summary>
    public class BitmapInfo
    {
        public Guid FileId { get; set; }
        public string FileName { get; set; }
        public bool Compressed { get; set; }
        public DateTime LastModificationTimeUTC { get; set; }
    }

    /// <summary>
    /// A user of the PBX phonebook, identified by site and user id.
    /// </summary>
    public class Employee
    {
        public int SiteId { get; set; }
        public int EmployeeId { get; set; }
        public string Name { get; set; }
        public string ChatUserId { get; set; }
        public Presence Presence { get; set; }
        public BitmapInfo Bitmap { get; set; }
        public ICollection<EmployeeNumber> AllEmployeeNumbers { get; set; }
    }

    /// <summary>
    /// The presence of one phonebook user, sent when it changed.
    /// </summary>
    public class EmployeePresence
    {
        public int SiteId { get; set; }
        public int EmployeeId { get; set; }
        public Presence Presence { get; set; }
    }

    /// <summary>
    /// A changed phonebook status of a user.
    /// </summary>
    public class UserPresence
    {
        public int SiteId { get; set; }
        public int UserId { get; set; }
        public PhonebookStatus PresenceStatus { get; set; }
    }

    /// <summary>
    /// An entry of the editable public phonebook.
    /// </summary>
    public class PhonebookEntry
    {
        public long EntryReference { get; set; }
        public int SiteId { get; set; }
        public int PhonebookId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DisplayNumber { get; set; }
        public string DialNumber { get; set; }
        public bool Hide { get; set; }
    }

    /// <summary>
    /// The public phonebook changes since a client's timestamp: changed entries and the references
    /// of deleted ones.
    /// </summary>
    public class Phonebook
    {
        public long Timestamp { get; set; }
        public long ServerProcessRef { get; set; }
        public ICollection<PhonebookEntry> Entries { get; set; }
        public long[] DeletedEntryReferences { get; set; }
    }

    /// <summary>
    /// A favourite of the user: a number with its label at a position of the favourite list,
    /// optionally bound to a phonebook user.
    /// </summary>
    public class Favorite
    {
        public int FavoriteId { get; set; }
        public int Position { get; set; }
        public string Number { get; set; }
        public string Label { get; set; }
        public Employee Employee { get; set; }
    }

    /// <summary>
    /// A presence publication of a device without SIP registration; the publication lapses after
    /// PeriodInSeconds, and 0 revokes it.
    /// </summary>
    public class PresencePublication
    {
        public string DeviceUuid { get; set; }
        public ERegLessPublicationType Type { get; set; }
        public int PeriodInSeconds { get; set; }
        public bool CannotModifyLoginStatus { get; set; }
    }

    /// <summary>
    /// A presence publication for a given user, sent by a local service in batches.
    /// </summary>
    public class LocalUserPresencePublication : PresencePublication
    {
        public int UserId { get; set; }
    }
}
