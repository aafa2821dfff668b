/*
 * Holds plain row types, one property per column, that Entity Framework fills when the web
 * controller queries. The two list types own child collections: FavoriteListEntity holds
 * FavoriteEntity rows linked by FavoriteListId, and LineKeyListEntity holds LineKeyListEntryEntity
 * rows linked by LineKeyListID. Each list constructor starts its collection empty. The collections
 * are virtual so Entity Framework can override them for lazy loading. Nullable columns appear as
 * nullable properties, and callers must handle each missing value.
 */
using System;
using System.Collections.Generic;

namespace IpPbx.Web.Controller.Entities
{
    // The rows the web controller's maps (Mapping/*EntityMap.cs) configure, one property per
    // mapped column.

    public class CtiConfigurationEntity
    {
        public int EntryId { get; set; }
        public int UserId { get; set; }
        public string ControlledNumber { get; set; }
        public bool IsDeliveryTo3pccEnabled { get; set; }
        public bool UseAsSystemPhone { get; set; }
        public bool Use3pccAllowed { get; set; }
    }

    public class FavoriteListEntity
    {
        /// <summary>
        /// Starting with an empty collection lets code add favourites to a new list without a null
        /// check.
        /// </summary>
        public FavoriteListEntity()
        {
            Favorites = new List<FavoriteEntity>();
        }

        public int FavoriteListId { get; set; }
        public int UserId { get; set; }
        public string Name { get; set; }
        public int MaxFavoriteCount { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public virtual ICollection<FavoriteEntity> Favorites { get; set; }
    }

    /// <summary>
    /// One entry of a favourite list (a row of NameKeyListEntry).
    /// </summary>
    public class FavoriteEntity
    {
        public int FavoriteId { get; set; }
        /// <summary>
        /// Links the entry to its list by key only; unlike LineKeyListEntryEntity, there is no
        /// navigation back to the list.
        /// </summary>
        public int FavoriteListId { get; set; }
        public int FavoriteNumber { get; set; }
        public string DialNumber { get; set; }
        public string Label { get; set; }
        public bool DeleteForDial { get; set; }
        public bool DialImmediately { get; set; }
        public bool DirectCall { get; set; }
        /// <summary>
        /// The three Employee fields are nullable, so an entry can hold a DialNumber with no
        /// employee reference.
        /// </summary>
        public int? EmployeeId { get; set; }
        public int? EmployeeEntityType { get; set; }
        public int? EmployeeSiteId { get; set; }
    }

    public class FaxConfigurationEntity
    {
        public int SettingId { get; set; }
        public int UserId { get; set; }
        public string FaxStationId { get; set; }
        public string InternalNumber { get; set; }
        public bool FailedNotificationToPrinterEnabled { get; set; }
        public bool SucceedConfirmationToPrinterEnabled { get; set; }
        public bool FailedNotificationToEmailEnabled { get; set; }
        public bool SucceedConfirmationToEmailEnabled { get; set; }
    }

    public class GlobalConfigEntity
    {
        public int EntryId { get; set; }
        public int MessagingSystem { get; set; }
        public string MailServer { get; set; }
        /// <summary>
        /// This setting is an int column, not a bool.
        /// </summary>
        public int ServerDefaultVoiceTranscriptionEnabled { get; set; }
    }

    public class LineKeyListEntity
    {
        public LineKeyListEntity()
        {
            // Starting with an empty collection lets code add entries to a new list without a null
            // check.
            LineKeyListEntries = new List<LineKeyListEntryEntity>();
        }

        public int LineKeyListID { get; set; }
        public int UserID { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public DateTime? Imported { get; set; }
        public int MaxLineKeyCount { get; set; }
        public byte[] Timestamp { get; set; }
        public virtual ICollection<LineKeyListEntryEntity> LineKeyListEntries { get; set; }
    }

    public class LineKeyListEntryEntity
    {
        public int LineKeyListEntryID { get; set; }
        public int LineKeyListID { get; set; }
        public int LineKeyNumber { get; set; }
        public string ExtensionOutgoing { get; set; }
        public string ExtensionsIncomming { get; set; }
        public string Label { get; set; }
        public bool ExtOutByAdmin { get; set; }
        public bool HideDialNumber { get; set; }
        public bool EnableWrapUpTime { get; set; }
        public int? WrapUpTimeout { get; set; }
        public bool LineDisabled { get; set; }
        public bool DefaultLine { get; set; }
        public byte[] Timestamp { get; set; }
        /// <summary>
        /// This virtual navigation reaches the owning list; LineKeyListID holds the same link as a
        /// key value.
        /// </summary>
        public virtual LineKeyListEntity LineKeyList { get; set; }
    }

    public class MailServerEntity
    {
        public int EntryId { get; set; }
        public string SmtpServer { get; set; }
        public string VoiceMailSenderAddress { get; set; }
        public MailMode MailMode { get; set; }
    }

    public class RemoteInquiryConfigurationEntity
    {
        public int UserId { get; set; }
        /// <summary>
        /// Enabled and UsePIN are nullable, so each has three states; PIN is stored as bytes.
        /// </summary>
        public bool? Enabled { get; set; }
        public byte[] PIN { get; set; }
        public bool? UsePIN { get; set; }
    }

    public class RemoteInquiryCredentialsEntity
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Folder { get; set; }
        public string ServerName { get; set; }
        public bool UseSsl { get; set; }
        public bool UseFromAddress { get; set; }
    }

    /// <summary>
    /// The chat service id of a user, a column of Users.
    /// </summary>
    public class ChatConfigurationEntity
    {
        public int UserId { get; set; }
        public string ChatUserId { get; set; }
    }

    /// <summary>
    /// A user's membership in a group (Membership).
    /// </summary>
    public class MembershipEntity
    {
        public int UserId { get; set; }
        public int GroupId { get; set; }
    }
}
