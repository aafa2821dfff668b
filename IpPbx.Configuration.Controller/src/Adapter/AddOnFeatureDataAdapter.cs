/*
 * Reads and changes which licensed add-on features are assigned to which users, stored as
 * user/feature rows in UserAddOnFeatures. Each method opens its own context from CreateContext, so
 * no state is kept between calls, and any exception is passed through HandleException. Licence
 * limits are left to the caller: AssignAddOnFeature asks a canAssign callback with the current use
 * count, AssignFeatureToUsers expects the check to be done already, and
 * DeleteAddOnFeatureOnDefinedAmountOfUsers trims holders when there are too few licences. The
 * three methods that take onChange call it only after SaveChanges has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Config;

namespace IpPbx.Configuration.Controller.Adapter
{
    /// <summary>
    /// The licensed add-on features assigned to single users (UserAddOnFeatures).
    /// </summary>
    public class AddOnFeatureDataAdapter : Common.Controller
    {
        public AddOnFeatureDataAdapter()
        {
        }

        public AddOnFeatureDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// The number of users each add-on feature is assigned to.
        /// </summary>
        public Dictionary<Guid, int> GetUserAddOnFeatureUsages()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The grouping runs in the database, and ToList loads the feature/count pairs
                    // before ToDictionary builds the result. A feature no user holds has no key,
                    // so callers must read a missing key as zero. Example: rows (u1,A), (u2,A),
                    // (u1,B) give {A:2, B:1}.
                    return context.UserAddOnFeatures.GroupBy(x => x.FeatureId)
                        .Select(x => new { FeatureId = x.Key, Count = x.Count() })
                        .ToList()
                        .ToDictionary(x => x.FeatureId, x => x.Count);
                }
            }
            catch (Exception ex)
            {
                // The caller receives the exception that HandleException returns, not the original
                // one; every method in this class does the same.
                throw HandleException(ex);
            }
        }

        public List<Guid> GetAddOnFeatures(int userId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Returns only the feature ids. An unknown user, or one without features,
                    // gives an empty list, not null.
                    return context.UserAddOnFeatures.Where(x => x.UserId == userId).Select(x => x.FeatureId).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public List<UserAddOnFeature> GetUserAddOnFeatures(int userId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Returns the whole rows rather than just the ids; this is also empty for an
                    // unknown user.
                    return context.UserAddOnFeatures.Where(x => x.UserId == userId).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Assigns an add-on feature to a user. canAssign gets the feature and the number of users
        /// that already have it and decides whether a licence is left; a user who already has the
        /// feature keeps it without a check. False for an unknown user or when no licence is left.
        /// </summary>
        public bool AssignAddOnFeature(int userId, Guid featureId, Func<Guid, int, bool> canAssign, Action<ChangeInfo> onChange)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The user row is loaded only to check that the user exists and to put its
                    // name into the change record.
                    var user = context.Users.FirstOrDefault(x => x.UserID == userId);
                    if (user == null)
                    {
                        return false;
                    }

                    // A feature the user already holds counts as success. It skips canAssign, so
                    // reassigning never fails for lack of licences, and it does not call onChange.
                    if (context.UserAddOnFeatures.Any(x => x.UserId == userId && x.FeatureId == featureId))
                    {
                        return true;
                    }

                    // The count is taken before the new row is added, so canAssign sees the
                    // holders without this user. Example: with 9 holders the callback gets 9, and
                    // the new user would be the tenth.
                    int alreadyInUse = context.UserAddOnFeatures.Count(x => x.FeatureId == featureId);
                    if (!canAssign(featureId, alreadyInUse))
                    {
                        return false;
                    }

                    context.UserAddOnFeatures.Add(new UserAddOnFeature { UserId = userId, FeatureId = featureId });
                    context.SaveChanges();

                    // onChange runs only after the row is saved. If it throws, the exception still
                    // goes through HandleException, but the assignment stays stored.
                    onChange(new ChangeInfo
                    {
                        ItemId = userId,
                        ItemName = user.Name,
                        ItemAttributeName = string.Empty,
                        OldValue = string.Empty,
                        NewValue = new Feature(featureId).NameLocalized,
                        Type = KindOfChange.AddUserAddonFeature
                    });
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public List<int> GetUsersWithAddOnFeature(Guid featureId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Returns one user id per assignment row, in the order the database returns
                    // them.
                    return context.UserAddOnFeatures.Where(x => x.FeatureId == featureId).Select(x => x.UserId).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Assigns an add-on feature to every listed user that exists and does not have it yet; the
        /// caller has checked the licences.
        /// </summary>
        public bool AssignFeatureToUsers(Guid featureId, List<int> userIds, Action<ChangeInfo> onChange)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // These are listed users who already hold the feature. They are excluded
                    // below, so no duplicate row is added and no change is reported for them.
                    var assigned = context.UserAddOnFeatures.Where(x => x.FeatureId == featureId && userIds.Contains(x.UserId)).Select(x => x.UserId).ToList();
                    // Querying Users drops listed ids that have no user row and turns duplicate
                    // ids in userIds into one row each.
                    var users = context.Users.Where(x => userIds.Contains(x.UserID) && !assigned.Contains(x.UserID))
                        .Select(x => new { x.UserID, x.Name }).ToList();
                    users.ForEach(x => context.UserAddOnFeatures.Add(new UserAddOnFeature { UserId = x.UserID, FeatureId = featureId }));
                    // A single SaveChanges stores all new rows together: either all are stored or,
                    // on failure, none are and no onChange is called.
                    context.SaveChanges();

                    // The feature name is resolved once and shared by all change records.
                    string featureName = new Feature(featureId).NameLocalized;
                    users.ForEach(x => onChange(new ChangeInfo
                    {
                        ItemId = x.UserID,
                        ItemName = x.Name,
                        ItemAttributeName = string.Empty,
                        OldValue = string.Empty,
                        NewValue = featureName,
                        Type = KindOfChange.AddUserAddonFeature
                    }));
                    // Returns true even when no listed user needed the feature.
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Removes the listed add-on features from a user and returns how many were removed.
        /// </summary>
        public int DeleteAddOnFeatures(int userId, List<Guid> featureIds, Action<ChangeInfo> onChange)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Feature ids the user does not hold are ignored, so the returned count can be
                    // smaller than featureIds.Count.
                    var removed = context.UserAddOnFeatures.Where(x => x.UserId == userId && featureIds.Contains(x.FeatureId)).ToList();
                    if (removed.Count == 0)
                    {
                        // Nothing matched, so there is no save and no onChange call.
                        return 0;
                    }

                    // The name is read for the change records and is null if the user row no
                    // longer exists.
                    string userName = context.Users.Where(x => x.UserID == userId).Select(x => x.Name).FirstOrDefault();
                    context.UserAddOnFeatures.RemoveRange(removed);
                    context.SaveChanges();

                    removed.ForEach(x => onChange(new ChangeInfo
                    {
                        ItemId = userId,
                        ItemName = userName,
                        ItemAttributeName = string.Empty,
                        OldValue = new Feature(x.FeatureId).NameLocalized,
                        NewValue = string.Empty,
                        Type = KindOfChange.RemoveFeature
                    }));
                    return removed.Count;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Takes an add-on feature away from the given number of users when its licences run
        /// short; the users added last (highest ids) lose it first. Returns those users.
        /// </summary>
        public List<UserInfo> DeleteAddOnFeatureOnDefinedAmountOfUsers(Guid featureId, int amount)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Highest user ids lose the feature first. Example: holders 3, 7 and 12 with
                    // amount 2 means users 12 and 7 lose it. An amount of 0 gives an empty list
                    // and removes nothing.
                    var removed = context.UserAddOnFeatures.Where(x => x.FeatureId == featureId)
                        .OrderByDescending(x => x.UserId)
                        .Take(amount)
                        .ToList();
                    var userIds = removed.Select(x => x.UserId).ToList();
                    // Users are read before the removal. A holder without a matching user row is
                    // removed but not returned, so the list can be shorter than the removed rows.
                    var users = context.Users.Where(x => userIds.Contains(x.UserID))
                        .Select(x => new UserInfo
                        {
                            UserId = x.UserID,
                            Name = x.Name,
                            ShortName = x.ShortName,
                            Locked = x.Locked,
                            LocationId = x.LocationID,
                            FeatureProfileId = x.FeatureProfileID,
                            AdminProfileId = x.AdminProfileID,
                            CallAccessProfileId = x.ProfileID
                        })
                        .ToList();

                    // There is no onChange here; the returned UserInfo list is the only report of
                    // who lost the feature.
                    context.UserAddOnFeatures.RemoveRange(removed);
                    context.SaveChanges();
                    return users;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
