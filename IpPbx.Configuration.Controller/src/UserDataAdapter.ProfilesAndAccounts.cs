/*
 * Reads and changes per-user settings: application mode, feature profile assignment and counts, NT
 * account names, two-factor keys, identities and admin profiles. Each method opens its own context
 * through CreateContext or CreateSecurityContext inside a using block, so no state carries over
 * between calls and each change is committed by that method's own SaveChanges. Service users are
 * found in four methods by the same predicate, ConferenceUser or one of seven fixed ShortName
 * values, so changing the list in only some of them makes their counts and moves disagree.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller
{
    public partial class UserDataAdapter : IpPbx.Configuration.Controller.Common.Controller
    {
        /// <summary>
        ///     Sets the application mode a user should have when logging on to a PBX administration.
        /// </summary>
        /// <param name="userId">Id of the user to change the mode.</param>
        /// <param name="appMode">New value of the application mode.</param>
        /// <param name="onChange">Action to pass on detecting a change represented as a ChangeInfo.</param>
        public void PutAppMode(Int32 userId, UserAppMode appMode, Action<ChangeInfo> onChange)
        {
            // Any failure from the lookup or the save goes to HandleException, and the exception
            // it returns is thrown in place of the original.
            try
            {
                using (var context = CreateContext())
                {
                    var user = context.Users.FirstOrDefault(x => x.UserID == userId);

                    // An unknown user id and an unchanged mode both return without calling
                    // onChange or saving, so the callback only fires for a real change.
                    if (user == null || user.AppMode == appMode)
                        return;

                    // onChange runs before SaveChanges, so if the save throws, the caller has
                    // already been told of a change that was not stored. The old value is read
                    // here, before the assignment below overwrites it.
                    onChange?.Invoke(new ChangeInfo
                    {
                        ItemAttributeName = "AppMode",
                        ItemId = userId,
                        ItemName = user.Name,
                        NewValue = appMode.ToString(),
                        OldValue = user.AppMode.ToString(),
                        Type = KindOfChange.FeatureSetting
                    });

                    user.AppMode = appMode;

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        ///     Gets the application mode a user should have when logging on to a PBX administration.
        /// </summary>
        /// <param name="userId">Id of the user to get the mode from.</param>
        public UserAppMode GetAppMode(Int32 userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var user = context.Users.FirstOrDefault(x => x.UserID == userId);

                    // When no row matches, user is null and the result is UseServerDefault rather
                    // than an error.
                    return user?.AppMode ?? UserAppMode.UseServerDefault;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// ToList runs the query while the context is still open and returns every
        /// FeatureProfileUsages row as a list.
        /// </summary>
        public ICollection<FeatureProfileUsage> GetFeatureProfileUsage()
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.FeatureProfileUsages
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Sets every user on the source profile to the destination id and returns the moved rows.
        /// Example: with users 4 and 7 on profile 2, ReplaceFeatureProfile(2, 5) sets both to 5 and
        /// returns those two entries, already showing 5.
        /// </summary>
        public ICollection<UserProfileInfo> ReplaceFeatureProfile(int sourceFeatureProfileId, int destiantionFeatureProfileId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var profileUsers = context.UserProfileInfos
                        .Where(x => x.FeatureProfileID == sourceFeatureProfileId)
                        .ToList();

                    foreach (var u in profileUsers)
                    {
                        u.FeatureProfileID = destiantionFeatureProfileId;
                    }

                    // SaveChanges runs even when no user matched; with an empty list it has
                    // nothing to write.
                    context.SaveChanges();

                    // ToList copies the already loaded list; no further query is made.
                    return profileUsers.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        
        /// <summary>
        /// The count is translated into the database query, so no user rows are loaded.
        /// </summary>
        public int CountUsersWithFeatureProfile(int featrueProfileId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.UserProfileInfos.Count(x => x.FeatureProfileID == featrueProfileId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Works like CountUsersWithFeatureProfile, but matches AdminProfileID.
        /// </summary>
        public int CountUsersWithAdminProfile(int adminProfileId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.UserProfileInfos.Count(x => x.AdminProfileID == adminProfileId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// A user counts here when ConferenceUser is set or ShortName equals one of the seven fixed
        /// names below.
        /// </summary>
        public int CountServiceUsers()
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.UserProfileInfos
                        .Count(x => x.ConferenceUser
                                    || x.ShortName.Equals("FAX")
                                    || x.ShortName.Equals("3pcc")
                                    || x.ShortName.Equals("MEMU")
                                    || x.ShortName.Equals("visgroup")
                                    || x.ShortName.Equals("lorveniaPool")
                                    || x.ShortName.Equals("genSrv")
                                    || x.ShortName.Equals("routing"));
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The predicate is the logical negation of the one in CountServiceUsers. A user is left
        /// out when ConferenceUser is set or ShortName matches any of the seven names.
        /// </summary>
        public int CountNonServiceUsers()
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.UserProfileInfos
                        .Count(x => !x.ConferenceUser
									&& !x.ShortName.Equals("FAX")
									&& !x.ShortName.Equals("3pcc")
									&& !x.ShortName.Equals("MEMU")
									&& !x.ShortName.Equals("visgroup")
									&& !x.ShortName.Equals("lorveniaPool")
									&& !x.ShortName.Equals("genSrv")
									&& !x.ShortName.Equals("routing"));
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Assigns featureProfileId to every service user not already on it, and returns only those
        /// changed users. Example: if FAX is on profile 3 and MEMU on profile 8, calling with 8
        /// moves only FAX and returns a one-element list.
        /// </summary>
        public List<UserProfileInfo> MoveSystemUsersToProfile(Int32 featureProfileId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Leaving out users already on the target keeps the result to real changes. It
                    // also matches what CountSystemUsersNotInProfile reports for the same id.
                    var profileUsers = context.UserProfileInfos
                        .Where(x => x.FeatureProfileID != featureProfileId
                                    && (x.ConferenceUser
                                        || x.ShortName.Equals("FAX")
                                        || x.ShortName.Equals("3pcc")
                                        || x.ShortName.Equals("MEMU")
                                        || x.ShortName.Equals("visgroup")
                                        || x.ShortName.Equals("lorveniaPool")
                                        || x.ShortName.Equals("genSrv")
									    || x.ShortName.Equals("routing"))
                        ).ToList();

                    foreach (var u in profileUsers)
                    {
                        u.FeatureProfileID = featureProfileId;
                    }

                    // Skips the save when nothing was moved.
                    if (profileUsers.Any())
                    {
                        context.SaveChanges();
                    }

                    return profileUsers.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Both arguments are GlobalIds, and each is first turned into a FeatureProfileID. Users on
        /// the first profile that IsServiceUserUser does not report as service users move to the
        /// second, and only the moved users are returned.
        /// </summary>
        public List<UserProfileInfo> MoveNonSystemUsersFromProfileToProfile(Guid systemUserProfile, Guid deactivatedGlobalId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var updated = new List<UserProfileInfo>();

                    // FirstOrDefault on an int projection gives 0 when no profile has this
                    // GlobalId. The user query below then matches FeatureProfileID 0.
                    var systemUserProfileId = context.FeatureProfiles
                        .Where(x => x.GlobalId == systemUserProfile)
                        .Select(x => x.FeatureProfileID)
                        .FirstOrDefault();

                    // This also gives 0 when the GlobalId is unknown, and that 0 is what gets
                    // assigned to the moved users.
                    var deactivatedProfileId = context.FeatureProfiles
                        .Where(x => x.GlobalId == deactivatedGlobalId)
                        .Select(x => x.FeatureProfileID)
                        .FirstOrDefault();

                    var profileUsers = context.UserProfileInfos
                        .Where(x => x.FeatureProfileID == systemUserProfileId).ToList();

                    foreach (var u in profileUsers)
                    {
                        // IsServiceUserUser is called once for each loaded user, with the same
                        // open context.
                        if (!IsServiceUserUser(context, u.UserID))
                        {
                            u.FeatureProfileID = deactivatedProfileId;

                            updated.Add(u);
                        }
                    }

                    // The save depends on updated, not profileUsers, because service users stay in
                    // profileUsers unchanged.
                    if (updated.Count > 0)
                    {
                        context.SaveChanges();
                    }

                    return updated;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        
        /// <summary>
        /// Picks one of three profiles for the user. It uses the plainProfileId profile when
        /// IsServiceUserUser is true, defaultProfileId when canAddToDefaultProfile is true, and the
        /// deactivatedProfileID profile otherwise. defaultProfileId is used directly as a numeric
        /// id, while the other two are GlobalIds looked up in FeatureProfiles.
        /// </summary>
        public void ApplyFeatureProfile(Int32 userId, Int32 defaultProfileId, Guid plainProfileId, Guid deactivatedProfileID, Boolean canAddToDefaultProfile)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var user = context.Users.FirstOrDefault(x => x.UserID == userId);
                    // An unknown user id returns without changing anything.
                    if (user == null)
                        return;

                    // The service check comes before canAddToDefaultProfile, so a service user
                    // never gets the default profile.
                    if (IsServiceUserUser(context, userId))
                    {
                        // Gives 0 when no profile has plainProfileId, and that 0 is assigned as it
                        // is.
                        var profileId = context.FeatureProfiles
                            .Where(x => x.GlobalId == plainProfileId)
                            .Select(x => x.FeatureProfileID)
                            .FirstOrDefault();

                        user.FeatureProfileID = profileId;
                        context.SaveChanges();
                    }
                    else if (canAddToDefaultProfile)
                    {
                        user.FeatureProfileID = defaultProfileId;
                        context.SaveChanges();
                    }
                    else
                    {
                        // As in the first branch, an unknown GlobalId gives 0, and 0 is assigned.
                        var profileId = context.FeatureProfiles
                            .Where(x => x.GlobalId == deactivatedProfileID)
                            .Select(x => x.FeatureProfileID)
                            .FirstOrDefault();

                        user.FeatureProfileID = profileId;
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Moves at most amount users from the source profile to the destination, highest UserIDs
        /// first, and returns them through ToInfo. Example: with source users 5, 9, 12 and 20 and
        /// amount 3, users 20, 12 and 9 move and 5 stays.
        /// </summary>
        public List<UserInfo> ChangeFeatureProfileOnDefinedAmountOfUsers(Guid sourceProfileId, Guid destinationProfileId, int amount)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Zero or negative amounts return an empty list before any query is made.
                    if (amount <= 0)
                    {
                        return new List<UserInfo>();
                    }

                    var profileId = context.FeatureProfiles
                        .Where(x => x.GlobalId == destinationProfileId)
                        .Select(x => x.FeatureProfileID)
                        .FirstOrDefault();

                    // 0 means no profile has the destination GlobalId, so nothing changes and an
                    // empty list is returned.
                    if (profileId == 0)
                    {
                        return new List<UserInfo>();
                    }

                    // The source is matched through the GlobalId of the FeatureProfile navigation.
                    // An unknown source GlobalId therefore selects no users.
                    var users = context.Users
                        .Where(x => x.FeatureProfile.GlobalId == sourceProfileId)
                        .OrderByDescending(x => x.UserID)
                        .Take(amount)
                        .ToList();

                    foreach (var u in users)
                    {
                        u.FeatureProfileID = profileId;
                    }

                    // With no users selected, SaveChanges has nothing to write.
                    context.SaveChanges();

                    // ToInfo runs in memory on the loaded entities, after the save.
                    return users.Select(x => x.ToInfo()).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Counts service users, by the same predicate as CountServiceUsers, whose FeatureProfileID
        /// differs from the given id. If nothing changes in between, this is how many users
        /// MoveSystemUsersToProfile would move for the same id.
        /// </summary>
        public int CountSystemUsersNotInProfile(int featrueProfileId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.UserProfileInfos
                        .Count(x => x.FeatureProfileID != featrueProfileId
                                    && (x.ConferenceUser
                                        || x.ShortName.Equals("FAX")
                                        || x.ShortName.Equals("3pcc")
                                        || x.ShortName.Equals("MEMU")
                                        || x.ShortName.Equals("visgroup")
                                        || x.ShortName.Equals("lorveniaPool")
                                        || x.ShortName.Equals("genSrv")
                                        || x.ShortName.Equals("routing"))
                        );
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Adds one UserID and NTAccount row and returns true when SaveChanges reports at least one
        /// written entry.
        /// </summary>
        public Boolean AddNtAccount(Int32 userId, String ntAccount)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var ntEntry = new UserNTAccount
                    {
                        UserID = userId,
                        NTAccount = ntAccount
                    };

                    context.UserNTAccounts.Add(ntEntry);

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public Boolean RemoveNtAccounts(Int32 userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Find
                    var ntEntries = context.UserNTAccounts
                        .Where(u => u.UserID == userId)
                        .ToList();

                    // With no entries the method returns true without saving. Callers cannot tell
                    // "nothing to remove" apart from "removed".
                    if (ntEntries.Any())
                    {
                        // Remove
                        context.UserNTAccounts.RemoveRange(ntEntries);

                        // Save changes
                        return context.SaveChanges() > 0;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the user's account names as an array, which is empty when the user has none.
        /// </summary>
        public String[] GetNtAccounts(Int32 userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.UserNTAccounts
                        .Where(u => u.UserID == userId)
                        .Select(s => s.NTAccount)
                        .ToArray();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the user's key row, or null when the user has none.
        /// </summary>
        public UserTwoFactorAuthKey GetTwoFactorAuthKey(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.UserTwoFactorAuthKeys.FirstOrDefault(x => x.UserId == userId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// True only when a key exists and its LastUsedAt is set. A key added or replaced through
        /// AddTwoFactorAuthKey has LastUsedAt cleared, so it reads as false until
        /// TwoFactorAuthKeyUserd stamps it.
        /// </summary>
        public bool HasTwoFactorAuthKey(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return
                        context.UserTwoFactorAuthKeys.Any(
                            x => x.UserId == userId && x.LastUsedAt.HasValue);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Stamps the current UTC time on the user's key and returns true. Returns false without
        /// writing when the user has no key.
        /// </summary>
        public bool TwoFactorAuthKeyUserd(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var key = context.UserTwoFactorAuthKeys.FirstOrDefault(x => x.UserId == userId);
                    if (key != null)
                    {
                        key.LastUsedAt = DateTimeOffset.UtcNow;
                        context.SaveChanges();
                        return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Removes the user's key if there is one, and returns the removed entity, or null when
        /// there was nothing to delete.
        /// </summary>
        public UserTwoFactorAuthKey DeleteTwoFactorAuthKey(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var userTwoFactorAuthKey = context.UserTwoFactorAuthKeys.FirstOrDefault(x => x.UserId == userId);
                    if (userTwoFactorAuthKey != null)
                    {
                        context.UserTwoFactorAuthKeys.Remove(userTwoFactorAuthKey);
                        context.SaveChanges();
                    }
                    
                    return userTwoFactorAuthKey;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public UserTwoFactorAuthKey AddTwoFactorAuthKey(UserTwoFactorAuthKey entry)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // An existing row for the same UserId is updated in place, so this method
                    // never adds a second key row for a user.
                    var existingEntry = context.UserTwoFactorAuthKeys.FirstOrDefault(x => x.UserId == entry.UserId);

                    if (existingEntry != null)
                    {
                        // Replacing resets the key to unused: a new encrypted key, a cleared
                        // LastUsedAt and a fresh CreatedAt. No other fields of entry are copied,
                        // and the returned object is the stored row, not entry.
                        existingEntry.PresharedKeyEncrypted = entry.PresharedKeyEncrypted;
                        existingEntry.LastUsedAt = null;
                        existingEntry.CreatedAt = DateTimeOffset.UtcNow;
                        context.SaveChanges();
                        return existingEntry;
                    }
                    else
                    {
                        // DbSet.Add returns the entity it is given, so key is the same object as
                        // entry, now saved.
                        var key = context.UserTwoFactorAuthKeys.Add(entry);
                        context.SaveChanges();
                        return key;
                    }
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Reads from the context returned by CreateSecurityContext instead of CreateContext.
        /// Returns null when no identity matches.
        /// </summary>
        public UserIdentity GetUserIdentity(Int32 userId)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    return context.UserIdentities
                        .FirstOrDefault(x => x.UserId == userId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<AdminProfile> GetAdministratorProfiles(Boolean includeRoles = false)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    // Turns off automatic change detection, because these profiles are only read
                    // and never saved through this context.
                    context.Configuration.AutoDetectChangesEnabled = false;

                    // With includeRoles, the AdminProfileEntries collection is loaded eagerly in
                    // the same query. Without it, only the profile rows are loaded.
                    return includeRoles
                        ? context.AdminProfiles
                              .AsQueryable()
                              .Include(x => x.AdminProfileEntries)
                              .ToList()
                        : context.AdminProfiles
                              .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the default media encryption type a user should have when login to the PBX admin
        /// </summary>
        /// <param name="userId">Id of the user to get the media encryption type from</param>
        /// <returns>Media encryption type</returns>
        public int GetDefaultMediaEncryptionType(Int32 userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var user = context.Users.FirstOrDefault(x => x.UserID == userId);

                    if (user != null)
                    {
                        return user.MediaEncryptionType;
                    }

                    // Unknown users get 0.
                    return 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
