using System;

namespace RenviLix.Server.UserSync.Entities
{
    /// <summary>
    /// Read-only view of one user record from the external directory during synchronization; it
    /// exposes no setters, so values are fixed by whoever builds the instance. When IsRemoved is
    /// true, the remaining members describe a user to remove rather than update. PublicNumbers is
    /// an array, so callers can change its elements.
    /// </summary>
    internal interface IUserSyncInfo
    {
        /// <summary>
        /// Gets a value indicating whether this instance is removed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is removed; otherwise, <c>false</c>.
        /// </value>
        bool IsRemoved { get; }
                /// <summary>
        /// Gets the id of the user.
        /// </summary>
        /// <value>
        /// The id of the user.
        /// </value>
        String Id { get; }

        /// <summary>
        /// Gets the displayname of the user.
        /// </summary>
        /// <value>
        /// The displayname of the user.
        /// </value>
        String DisplayName { get; }

        /// <summary>
        /// Gets the email-address of the user.
        /// </summary>
        /// <value>
        /// The email-address of the user.
        /// </value>
        String Email { get; }

        /// <summary>
        /// Gets the unique principal name of the user.
        /// </summary>
        /// <value>
        /// The unique principal name of the user.
        /// </value>
        String UniquePrincipalName { get; }

        /// <summary>
        /// Gets the phone numbers of the user.
        /// </summary>
        /// <value>
        /// The phone numbers of the user.
        /// </value>
        String[] PublicNumbers { get; }
    }
}
