/*
 * Reads users, groups, internal numbers and per-user phone configuration from a database context,
 * and keeps a per-user count of failed phone PIN attempts. Each method opens its own context from
 * CreateContext, runs one query or one small update, and disposes the context before returning, so
 * no state carries over between calls. Lookups take the first matching row and fall back to null
 * or 0 when nothing matches. Any exception is passed to HandleException, and whatever that returns
 * is thrown in its place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller
{
    public partial class UserDataAdapter : Common.Controller
    {
        /// <summary>
        /// Returns null when no user has exactly this name; if several match, the first row the
        /// query yields wins. The projection runs inside the query, so only the listed columns are
        /// read, including the lock flag and the LAN phone PIN.
        /// </summary>
        public UserInfo GetUserInfoByName(string name)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var oUserInfo = context.Users.Where(x => x.Name == name).Select(x => new UserInfo
                    {
                        UserId = x.UserID,
                        Name = x.Name,
                        AdminProfileId = x.AdminProfileID,
                        CallAccessProfileId = x.ProfileID,
                        FeatureProfileId = x.FeatureProfileID,
                        LocationId = x.LocationID,
                        ShortName = x.ShortName,
                        Locked = x.Locked,
                        UserPin = x.LanPhonePin
                    }).FirstOrDefault();

                    return oUserInfo;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Resolves the number in two steps: first the owning user ID from the internal number
        /// table, then the phone configuration and the user row for that ID.
        /// </summary>
        public UserInfo GetUserInfoByInternalNumber(string internalNumber, out UserPhoneConfig phoneConfig)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The out parameter must be assigned before the early return below, so it
                    // starts as null.
                    phoneConfig = null;

                    var userId = context.InternalNumbers.Where(x => x.Number == internalNumber).Select(x => x.UserID).FirstOrDefault();

                    // UserID is nullable, so an unknown number and a number with no owning user
                    // both return null here.
                    if (!userId.HasValue)
                    {
                        return null;
                    }

                    // Get the phone config
                    phoneConfig = context.UserPhones.FirstOrDefault(x => x.UserId == userId.Value);

                    // This projection leaves Locked and UserPin at their defaults, unlike
                    // GetUserInfoByName. The phone configuration above can still be null when the
                    // user has no phone row.
                    var oUserInfo = context.Users.Where(x => x.UserID == userId.Value).Select(x => new UserInfo
                    {
                        UserId = x.UserID,
                        Name = x.Name,
                        AdminProfileId = x.AdminProfileID,
                        CallAccessProfileId = x.ProfileID,
                        FeatureProfileId = x.FeatureProfileID,
                        LocationId = x.LocationID,
                        ShortName = x.ShortName
                    }).FirstOrDefault();

                    return oUserInfo;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public List<UserPhoneConfig> GetAllUserPhoneConfigEntries()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // With change detection off and AsNoTracking below, the returned entities are
                    // not tracked by the context. Edits to the list are not saved through it, and
                    // the context is disposed on return anyway.
                    context.Configuration.AutoDetectChangesEnabled = false;

                    var userPhones = context.UserPhones.AsNoTracking().ToList();

                    return userPhones;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Adds one to the user's failed-PIN counter, saves it, and returns the new count. If the
        /// user has no phone row, it returns 0 and writes nothing.
        /// </summary>
        public int IncreasePhonePinAuthFailedCount(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var userPhoneConfig = context.UserPhones.FirstOrDefault(x => x.UserId == userId);

                    if (userPhoneConfig == null)
                    {
                        return 0;
                    }

                    // A null counter counts as zero, so the first failure stores 1. A stored 2
                    // becomes 3.
                    if (!userPhoneConfig.NumFailedPinAuth.HasValue)
                    {
                        userPhoneConfig.NumFailedPinAuth = 1;
                    }
                    else
                    {
                        userPhoneConfig.NumFailedPinAuth = userPhoneConfig.NumFailedPinAuth.Value + 1;
                    }

                    // The counter is read, incremented in memory and then written back, so the
                    // returned value is the one this save stored.
                    context.SaveChanges();

                    return userPhoneConfig.NumFailedPinAuth.Value;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Sets the failed-PIN counter back to zero. A user with no phone row is ignored.
        /// </summary>
        public void ResetPhonePinAuthFailedCount(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var userPhoneConfig = context.UserPhones.FirstOrDefault(x => x.UserId == userId);
                    if (userPhoneConfig == null)
                    {
                        return;
                    }

                    // Only a positive counter is written. A null or zero counter causes no save,
                    // so a null stays null.
                    if (userPhoneConfig.NumFailedPinAuth.HasValue && userPhoneConfig.NumFailedPinAuth.Value > 0)
                    {
                        userPhoneConfig.NumFailedPinAuth = 0;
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
        /// When no user has this login, FirstOrDefault on the int column yields 0.
        /// </summary>
        public int GetUserIdByLogin(string login)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var userId = context.Users.Where(x => x.Login == login).Select(x => x.UserID).FirstOrDefault();
                    return userId;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Uses the same pattern on Name: the first match's ID, or 0 when no user has that name.
        /// </summary>
        public int GetUserIdByName(string name)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var userId = context.Users.Where(x => x.Name == name).Select(x => x.UserID).FirstOrDefault();
                    return userId;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Matches ShortName exactly and returns 0 when nothing matches.
        /// </summary>
        public int GetUserIdByShortname(string shortname)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var userId = context.Users.Where(x => x.ShortName == shortname).Select(x => x.UserID).FirstOrDefault();
                    return userId;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// For an unknown user ID the query yields a null PIN, so the result is false, the same as
        /// for a user whose PIN is empty.
        /// </summary>
        public bool UserHasLanPhonePin(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var userPin = context.Users.AsNoTracking().Where(x => x.UserID == userId).Select(x => x.LanPhonePin).FirstOrDefault();
                    return !string.IsNullOrEmpty(userPin);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the first matching group's ID, or 0 when no group has this name.
        /// </summary>
        public int GetGroupIdByName(string name)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var groupId = context.Groups.Where(x => x.Name == name).Select(x => x.GroupId).FirstOrDefault();
                    return groupId;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public IEnumerable<InternalNumberInfo> GetUsersInternalNumbers()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Produces one row per internal number, paired with its user. A user with no
                    // numbers adds nothing, and a user with two numbers adds two rows. ToList runs
                    // the query while the context is still open; returning the deferred query
                    // would run it only after disposal.
                    return context.Users.SelectMany(u =>
                        u.InternalNumbers.Select(n => new InternalNumberInfo
                        {
                            InternalNumberId = n.InternalNumberID,
                            InternalNumber = n.Number,
                            PrincipalId = u.UserID,
                            PrincipalName = u.Name
                        }))
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
