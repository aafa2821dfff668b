/*
 * Reads and updates feature profile data through an IpPbxContext, opening a fresh context in each
 * method and passing any exception through HandleException before rethrowing the result. The two
 * cleanup methods delete profile entries first and feature list rows second, saving after each
 * stage. The licence check weighs the user's current assignment, two profile names, the profile's
 * global id and a caller-supplied map of licensed counts. Assignment merges the requested users
 * with the profile's current members, rejects the whole batch if that total exceeds the licensed
 * amount, and reports each real move through a callback only after saving.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Handler;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class FeatureProfileDataAdapter : Common.Controller
    {
        #region --------------------------- constructor ------------------------------
        public FeatureProfileDataAdapter()
        {
        }
        public FeatureProfileDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }
        #endregion --------------------- constructor ------------------------------

        public void RemoveFeaturesFromListAndProfiles(ICollection<Guid> obsoleteFeatureGuids)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    foreach (Guid featureGuid in obsoleteFeatureGuids)
                    {
                        // Every profile entry for the listed features is queued for deletion, and
                        // the first SaveChanges commits them. Only then are the feature list rows
                        // removed in a second save, so a failure in that second save leaves the
                        // entries already gone. An empty collection makes both saves do nothing.
                        context.FeatureProfileEntries.RemoveRange(
                            context.FeatureProfileEntries.Where(x => x.FeatureID == featureGuid));
                    }
                    context.SaveChanges();

                    foreach (Guid featureGuid in obsoleteFeatureGuids)
                    {
                        context.FeatureList.RemoveRange(
                            context.FeatureList.Where(x => x.FeatureID == featureGuid));
                    }
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public void RemoveUnknownFeaturesFromListAndProfiles(ICollection<Guid> knownFeatureGuids)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Any row whose FeatureID is not in knownFeatureGuids is removed. If
                    // knownFeatureGuids is empty, every entry and every feature list row is
                    // deleted.
                    context.FeatureProfileEntries.RemoveRange(
                        context.FeatureProfileEntries.Where(x => !knownFeatureGuids.Contains(x.FeatureID)));
                    context.SaveChanges();

                    context.FeatureList.RemoveRange(context.FeatureList.Where(x => !knownFeatureGuids.Contains(x.FeatureID)));
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        
        public List<FeatureProfile> GetAllFeatureProfiles()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.FeatureProfiles.Include(x => x.FeatureProfileEntries).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        
        public List<FeatureProfileUsage> GetFeatureProfileUsage()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.FeatureProfileUsages.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public int GetFeatureProfileId(string name)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The usage view is searched by exact name, and the first match's id is
                    // returned. If nothing matches, FirstOrDefault yields 0.
                    return context.FeatureProfileUsages.Where(x => x.Name == name).Select(x => x.FeatureProfileID).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool CanAssignUserOnFeatureProfile(int userId,
            int featureProfileId,
            Dictionary<Guid, int> licensedMap,
            bool isServiceUser)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // A user already on this profile holds one of its seats already, so the answer
                    // is yes without any count check.
                    if (context.Users.Any(x => x.UserID == userId && x.FeatureProfileID == featureProfileId))
                    {
                        return true;
                    }

                    // This is null when the profile has no usage row. The null is handled by the
                    // global id check further down.
                    var featureProfileUsage = context.FeatureProfileUsages.FirstOrDefault(x => x.FeatureProfileID == featureProfileId);
                    // The names "Deactivated" and "Empty" are matched without regard to case.
                    // Deactivated accepts anyone.
                    if (context.FeatureProfiles.Any(x => x.FeatureProfileID == featureProfileId &&
                                                         x.Name.Equals("Deactivated", StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }

                    if (context.FeatureProfiles.Any(x => x.FeatureProfileID == featureProfileId &&
                                                         x.Name.Equals("Empty", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (isServiceUser)
                        {
                            return true;
                        }
                        // The Empty profile only accepts service users. When the caller does not
                        // vouch for this through isServiceUser, the user's record is checked
                        // through the same context.
                        return UserDataAdapter.IsServiceUserUser(context, userId);
                    }

                    // A missing usage row, or a missing or empty global id, marks the profile as
                    // unlicensed, so it accepts any user.
                    if (featureProfileUsage?.GlobalId == null || featureProfileUsage.GlobalId == Guid.Empty)
                    {
                        return true;
                    }

                    if (licensedMap.TryGetValue(featureProfileUsage.GlobalId.Value, out var limit))
                    {
                        // The ?? applies to the whole difference, so a null UserCount gives 0,
                        // which means false. For example, a limit of 10 with 9 users gives 1,
                        // which means true, and with 10 users it gives 0, which means false.
                        return (limit - featureProfileUsage.UserCount ?? 0) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }

            // This is reached only when the profile's global id has no entry in licensedMap, so
            // that profile cannot be assigned.
            return false;
        }

        public List<int> GetUsersWithFeatureProfile(int featureProfileId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    return context.Users.Where(x => x.FeatureProfileID == featureProfileId).Select(x => x.UserID).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool AssignUsersToFeatureProfile(int featureProfileId,
            List<int> userIds,
            int amountLicensed,
            Action<ChangeInfo> onChange)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    var changes = new List<ChangeInfo>();

                    // AddRange changes the list the caller passed in, so that list also gains the
                    // current members before the local variable is replaced by its distinct copy.
                    var usersWithFeatureProfile = context.Users.Where(x => x.FeatureProfileID == featureProfileId).Select(x => x.UserID).ToList();
                    userIds.AddRange(usersWithFeatureProfile);
                    userIds = userIds.Distinct().ToList();
                    
                    // The limit counts the members the profile would end up with, not only the
                    // requested ones. For example, with 5 licensed, 3 current members and 3
                    // requested users of whom one is already a member, the result is 5 distinct
                    // users, which is accepted. With 6 distinct users the method returns false and
                    // nothing is changed.
                    if (userIds.Count > amountLicensed)
                    {
                        return false;
                    }

                    foreach (var userId in userIds)
                    {
                        var user = context.Users.FirstOrDefault(x => x.UserID == userId);
                        // Users that are not found, and users already on the profile, get neither
                        // a change record nor an update.
                        if (user == null ||
                            user.FeatureProfileID == featureProfileId)
                            continue;
                        
                        // The old value is the display name of the user's current profile, or null
                        // when no profile row matches. Both names are looked up once for each
                        // moved user.
                        changes.Add(new ChangeInfo()
                        {
                            ItemAttributeName = "FeatureProfile",
                            OldValue = context.FeatureProfiles.Where(x => x.FeatureProfileID == user.FeatureProfileID).Select(x => x.DisplayName).FirstOrDefault(),
                            NewValue = context.FeatureProfiles.Where(x => x.FeatureProfileID == featureProfileId).Select(x => x.DisplayName).FirstOrDefault(),
                            ItemName = user.Name,
                            ItemId = user.UserID,
                            Type = KindOfChange.Update
                        });

                        user.FeatureProfileID = featureProfileId;
                    }
                    context.SaveChanges();

                    // Callbacks run only after a successful save. If SaveChanges throws, no change
                    // is reported.
                    changes.ForEach(onChange);
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public Guid? GetGlobalId(int featureProfileId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The result is null both when no profile has this id and when the profile has
                    // no global id.
                    return context.FeatureProfiles.Where(x => x.FeatureProfileID == featureProfileId).Select(x => x.GlobalId).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public int GetGlobalId(Guid globalId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // This overload maps a global id back to the profile's FeatureProfileID and
                    // returns 0 when no profile carries that global id.
                    return context.FeatureProfiles.Where(x => x.GlobalId == globalId).Select(x => x.FeatureProfileID).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
