/*
 * Adds user email address entries to the inherited change log, with the user as owner and the
 * address entry as the item.
 */
namespace RenviLix.ChangeManagement.Logging
{
    using IpPbx.Configuration.Model.Info;

    /// <summary>
    /// Change log of user configuration changes; the name of the changing administrator defaults to the
    /// calling principal.
    /// </summary>
    public class UserChangeLog : ChangeLog
    {
        public UserChangeLog()
        {
        }

        /// <summary>
        /// The given name becomes the acting user of the entries; UserServiceChangeDetection passes
        /// its actor here.
        /// </summary>
        public UserChangeLog(string currentUserName)
            : base(currentUserName)
        {
        }

        public bool LogUserEmailAddressAdded(Transport.TUserEmailAddress config)
        {
            return Add(new Change(config.UserID, ObjectNames.GetUserName(config.UserID), config.EntryID, config.Address, KindOfChange.UserEmailAddressAdded, config.Address));
        }

        public bool LogUserEmailAddressRemoved(Transport.TUserEmailAddress config)
        {
            // Unlike the added entry, the address is passed as the last argument, after two empty
            // strings.
            return Add(new Change(config.UserID, ObjectNames.GetUserName(config.UserID), config.EntryID, config.Address, KindOfChange.UserEmailAddressRemoved, string.Empty, string.Empty, config.Address));
        }
    }
}
