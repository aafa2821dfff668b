/*
 * Reads user-related database views, admin and call-access profiles and single user records for
 * the controller, and writes admin profiles. Each method opens its own context (user-view,
 * security or main), runs one or two LINQ queries inside a using block and disposes the context
 * before returning, so no state is kept between calls. Any exception is passed to HandleException
 * and whatever that returns is thrown. The paged readers report the total number of matching rows
 * through an out parameter, apart from the page they return.
 */
namespace IpPbx.Configuration.Controller
{
    using IpPbx.Configuration.Controller.Common;
    using IpPbx.Configuration.Controller.Model;
    using IpPbx.Configuration.Model;
    using IpPbx.Configuration.Model.ECLInfo;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Enumerations;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.Configuration.Model.TMMInfo;
    using IpPbx.Configuration.Model.TTSInfo;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IpPbx.Configuration.Model.Cti;
    using static IpPbx.Configuration.Model.Enumerations.UserCtiFeatures;

    public partial class UserDataAdapter : Common.Controller
	{
        /// <summary>
        /// Counts web view rows whose Name contains the given text and whose Shortname is null or
        /// exactly "admin". When onlyAdmins is true, only rows with RequiredSecurityLevel of 2 or
        /// more are counted. When it is false, the level is ignored.
        /// </summary>
        public int GetUserWebAdminViewCount(string name, bool onlyAdmins)
        {
            int result;
            try
            {
                using (var uvContext = this.CreateUserViewContext())
                    result = uvContext.UserWebView
                        .Count(x => x.Name.Contains(name)
                                    &&
                                (x.Shortname == null || x.Shortname == "admin")
                                    &&
                                (!onlyAdmins || x.RequiredSecurityLevel >= 2));
            }
            catch (Exception ex)
            {
                // Every method in this class wraps its work the same way: the caught exception
                // goes to HandleException, and the exception it returns is what the caller sees.
                throw this.HandleException(ex);
            }
            return result;
        }
        /// <summary>
        /// Pages only when both page and pageSize are given. Then count is the number of members in
        /// the whole group, not the size of the returned page. Page numbers start at 1, so page 3
        /// with pageSize 20 skips 40 rows and takes up to 20. If either value is missing, every
        /// member is returned and count is the list length.
        /// </summary>
        public ICollection<GroupMemberWebInfo> GetGroupMemberWebView(int groupId, out int count, int? page, int? pageSize)
        {
            try
            {
                using (var uvContext = this.CreateUserViewContext())
                {
                    if (page.HasValue && pageSize.HasValue)
                    {
                        // The count and the page are fetched in two separate queries. If rows
                        // change between them, count can differ from what paging shows.
                        count = uvContext.GroupMemberWebView.Where(x => x.GroupID == groupId).Count();
                        // Ordering by Username gives stable page boundaries, and Entity Framework
                        // needs a sorted query before Skip.
                        return uvContext.GroupMemberWebView.Where(x => x.GroupID == groupId).OrderBy(x => x.Username).Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value).ToList();
                    }

                    // The unpaged path applies no ordering, so rows come back in whatever order
                    // the database returns them.
                    var lst = uvContext.GroupMemberWebView.Where(x => x.GroupID == groupId)
                        .ToList();
                    count = lst.Count;
                    return lst;
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
        /// <summary>
        /// Both queries run on the same context. groupCounts always receives a list, which is empty
        /// when the user has no group rows. The returned value is null when the user has no row in
        /// MessageCounts. AsNoTracking keeps the entities out of the context's change tracker
        /// because they are only read.
        /// </summary>
        public UserMessageCount GetUserMessageCount(int userId, out List<GroupMessageCount> groupCounts)
        {
            try
            {
                using (var uvContext = this.CreateUserViewContext())
                {
                    groupCounts = uvContext.GroupMessageCounts.AsNoTracking().Where(x => x.UserId == userId).ToList();
                    return uvContext.MessageCounts.AsNoTracking().FirstOrDefault(x => x.UserId == userId);
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
        public List<UserMessageCount> GetAllUserMessageCounts()
        {
            try
            {
                using (var uvContext = this.CreateUserViewContext())
                {
                    // Turning off automatic change detection only affects this short-lived
                    // context. Together with AsNoTracking, it avoids tracking overhead when every
                    // row is loaded.
                    uvContext.Configuration.AutoDetectChangesEnabled = false;
                    return uvContext.MessageCounts.AsNoTracking().ToList();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
        /// <summary>
        /// Returns the per-user message counts of one group, read-only. The list is empty when no
        /// rows match.
        /// </summary>
        public List<GroupMessageCount> GetGroupMessageCountByGroupId(int groupId)
        {
            try
            {
                using (var uvContext = this.CreateUserViewContext())
                {
                    return uvContext.GroupMessageCounts.AsNoTracking().Where(x => x.GroupId == groupId).ToList();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
        /// <summary>
        /// Returns every group count row for one user, the same rows GetUserMessageCount returns
        /// through its out parameter.
        /// </summary>
        public List<GroupMessageCount> GetGroupMessageCountByUserId(int userId)
        {
            try
            {
                using (var uvContext = this.CreateUserViewContext())
                {
                    return uvContext.GroupMessageCounts.AsNoTracking().Where(x => x.UserId == userId).ToList();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
        public List<GroupMessageCount> GetAllGroupMessageCounts()
        {
            try
            {
                using (var uvContext = this.CreateUserViewContext())
                {
                    uvContext.Configuration.AutoDetectChangesEnabled = false;
                    // Loads the entire GroupMessageCounts set, untracked, with no filter.
                    return uvContext.GroupMessageCounts.AsNoTracking().ToList();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
        /// <summary>
        /// Selects signal relations in one of three modes. userId wins over groupId. A given id
        /// matches a relation on either side: its own side at localSiteId, or its target side at
        /// localSiteId. With neither id, every relation with either side at the local site is
        /// taken. A null or empty filter disables name filtering. Otherwise a row matches if any of
        /// the four name columns starts with the filter.
        /// </summary>
        public ICollection<SignalRelationWebInfo> GetSignalRelationsView(int localSiteId, int? userId, int? groupId, string filter, out int count, int? page, int? pageSize)
        {
            try
            {
                using (var uvContext = this.CreateUserViewContext())
                {
                    if (page.HasValue && pageSize.HasValue)
                    {
                        if (userId.HasValue)
                        {
                            // Example: with userId 5 and localSiteId 1, a row with UserId 5 at
                            // SiteId 2 but SignalToUserId 5 at SignalToSiteId 1 is still counted,
                            // through its target side.
                            count = uvContext.SignalRelationsView.Count(x => ((x.UserId == userId.Value && x.SiteId == localSiteId) || (x.SignalToUserId == userId.Value && x.SignalToSiteId == localSiteId))
                                    && (string.IsNullOrEmpty(filter) || x.FromUserName.StartsWith(filter) || x.FromGroupsName.StartsWith(filter) || x.ToGroupsName.StartsWith(filter) || x.ToUserName.StartsWith(filter)));
                        }
                        else if (groupId.HasValue)
                        {
                            count = uvContext.SignalRelationsView.Count(x => ((x.GroupId == groupId.Value && x.SiteId == localSiteId) || (x.SignalToGroupId == groupId.Value && x.SignalToSiteId == localSiteId))
                                    && (string.IsNullOrEmpty(filter) || x.FromUserName.StartsWith(filter) || x.FromGroupsName.StartsWith(filter) || x.ToGroupsName.StartsWith(filter) || x.ToUserName.StartsWith(filter)));
                        }
                        else
                        {
                            count = uvContext.SignalRelationsView.Count(x => (string.IsNullOrEmpty(filter) || x.FromUserName.StartsWith(filter) || x.FromGroupsName.StartsWith(filter) || x.ToGroupsName.StartsWith(filter) || x.ToUserName.StartsWith(filter))
                                    && ((x.SiteId == localSiteId) || (x.SignalToSiteId == localSiteId)));
                        }

                        // The page query repeats the predicate of the count branch above for the
                        // same mode. A change to one filter must be made in both places, or count
                        // and page disagree.
                        if (userId.HasValue)
                        {
                            // Pages are ordered by SigRelID. Page 2 with pageSize 50 returns
                            // relations 51 to 100 of that order.
                            return uvContext.SignalRelationsView.Where(x => ((x.UserId == userId.Value && x.SiteId == localSiteId) || (x.SignalToUserId == userId.Value && x.SignalToSiteId == localSiteId))
                                    && (string.IsNullOrEmpty(filter) || x.FromUserName.StartsWith(filter) || x.FromGroupsName.StartsWith(filter) || x.ToGroupsName.StartsWith(filter) || x.ToUserName.StartsWith(filter)))
                                    .OrderBy(x => x.SigRelID)
                                    .Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value).ToList();
                        }

                        if (groupId.HasValue)
                        {
                            return uvContext.SignalRelationsView.Where(x => ((x.GroupId == groupId.Value && x.SiteId == localSiteId) || (x.SignalToGroupId == groupId.Value && x.SignalToSiteId == localSiteId))
                                    && (string.IsNullOrEmpty(filter) || x.FromUserName.StartsWith(filter) || x.FromGroupsName.StartsWith(filter) || x.ToGroupsName.StartsWith(filter) || x.ToUserName.StartsWith(filter)))
                                    .OrderBy(x => x.SigRelID)
                                    .Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value).ToList();
                        }

                        return uvContext.SignalRelationsView.Where(x => (string.IsNullOrEmpty(filter) || x.FromUserName.StartsWith(filter) || x.FromGroupsName.StartsWith(filter) || x.ToGroupsName.StartsWith(filter) || x.ToUserName.StartsWith(filter))
                                    && ((x.SiteId == localSiteId) || (x.SignalToSiteId == localSiteId)))
                                    .OrderBy(x => x.SigRelID)
                                    .Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value).ToList();
                    }
                    else
                    {
                        // Without full paging values, the whole filtered set is loaded unordered,
                        // and count is its length.
                        if (userId.HasValue)
                        {
                            var lst = uvContext.SignalRelationsView.Where(x => ((x.UserId == userId.Value && x.SiteId == localSiteId) || (x.SignalToUserId == userId.Value && x.SignalToSiteId == localSiteId))
                                    && (string.IsNullOrEmpty(filter) || x.FromUserName.StartsWith(filter) || x.FromGroupsName.StartsWith(filter) || x.ToGroupsName.StartsWith(filter) || x.ToUserName.StartsWith(filter)))
                                    .ToList();
                            count = lst.Count;
                            return lst;
                        }

                        if (groupId.HasValue)
                        {
                            var lst = uvContext.SignalRelationsView.Where(x => ((x.GroupId == groupId.Value && x.SiteId == localSiteId) || (x.SignalToGroupId == groupId.Value && x.SignalToSiteId == localSiteId))
                                    && (string.IsNullOrEmpty(filter) || x.FromUserName.StartsWith(filter) || x.FromGroupsName.StartsWith(filter) || x.ToGroupsName.StartsWith(filter) || x.ToUserName.StartsWith(filter)))
                                    .ToList();
                            count = lst.Count;
                            return lst;
                        }

                        {
                            // This block runs only when neither userId nor groupId is set, because
                            // both earlier branches return.
                            var lst = uvContext.SignalRelationsView.Where(x => (string.IsNullOrEmpty(filter) || x.FromUserName.StartsWith(filter) || x.FromGroupsName.StartsWith(filter) || x.ToGroupsName.StartsWith(filter) || x.ToUserName.StartsWith(filter))
                                    && ((x.SiteId == localSiteId) || (x.SignalToSiteId == localSiteId)))
                                    .ToList();
                            count = lst.Count;
                            return lst;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
        /// <summary>
        /// Returns string.Empty when no user has the id. Otherwise the stored thumbprint is
        /// returned as it is, so a caller cannot tell a missing user from an empty stored value.
        /// </summary>
        public string GetUserCertificateThumbprint(int userId)
        {
            try
            {
                using (var ctxt = this.CreateContext())
                {
                    var user = ctxt.Users.Where(x => x.UserID == userId).FirstOrDefault();
                    if (user != null)
                    {
                        return user.CertificateThumbprint;
                    }

                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

	    #region AdminProfiles

        /// <summary>
        /// Adds the given admin profiles, or updates the stored profile of the same name, and gives each the API roles
        /// of the given one. Profiles not in the list stay (administrators may use them). Returns the number of rows written.
        /// </summary>
        public int PutAdminProfiles(ICollection<AdminProfile> profiles)
        {
            try
            {
                using (var sContext = this.CreateSecurityContext())
                {
                    foreach (var profile in profiles)
                    {
                        // Profiles are matched by Name. Including AdminProfileEntries loads the
                        // stored roles, so the comparison below sees them. When no profile
                        // matches, a new one is added to the set and then filled like an existing
                        // one.
                        var stored = sContext.AdminProfiles.Include("AdminProfileEntries").FirstOrDefault(x => x.Name == profile.Name)
                                     ?? sContext.AdminProfiles.Add(new AdminProfile { Name = profile.Name });
                        stored.DisplayName = profile.DisplayName;
                        stored.Description = profile.Description;
                        stored.Hidden = profile.Hidden;
                        stored.SystemProfile = profile.SystemProfile;
                        stored.Type = profile.Type;
                        stored.RequiredSecurityLevel = profile.RequiredSecurityLevel;
                        // Duplicate role names in the input collapse to one. Example: input roles
                        // A, B, B against stored A, C: C is removed, B is added once and A is
                        // kept.
                        var roles = profile.AdminProfileEntries.Select(x => x.APIRoleName).Distinct().ToList();
                        // The entries to remove are copied to a list first, so the navigation
                        // collection is not changed while it is being enumerated.
                        sContext.AdminProfileEntries.RemoveRange(stored.AdminProfileEntries.Where(x => !roles.Contains(x.APIRoleName)).ToList());
                        foreach (var role in roles.Where(r => stored.AdminProfileEntries.All(x => x.APIRoleName != r)).ToList())
                            stored.AdminProfileEntries.Add(new AdminProfileEntry { APIRoleName = role });
                    }
                    // A single SaveChanges writes all profiles and entries together. Its result
                    // counts every inserted, updated and deleted row, not the number of profiles.
                    return sContext.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        public int GetAdministratorProfileId(string name)
        {
            try
            {
                using (var sContext = this.CreateSecurityContext())
                {
                    // Returns the id of the first matching profile, or 0 when none matches,
                    // because FirstOrDefault on an int projection yields 0.
                    return (from x in sContext.AdminProfiles
                        where x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)
                        select x.AdminProfileID).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        public string GetAdministratorProfileName(int adminProfileId)
        {
            try
            {
                using (var sContext = this.CreateSecurityContext())
                {
                    // Returns the display name, not the internal Name. It returns null when no
                    // profile has this id.
                    return (from x in sContext.AdminProfiles
                            where x.AdminProfileID == adminProfileId
                            select x.DisplayName).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        public string GetAdministratorProfileName(string internalName)
        {
            try
            {
                using (var sContext = this.CreateSecurityContext())
                {
                    // Unlike GetAdministratorProfileId, this matches Name with a plain equality
                    // and passes no comparison option.
                    return (from x in sContext.AdminProfiles
                            where x.Name == internalName
                            select x.DisplayName).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        #endregion

        #region CallAccessProfiles

        public int GetCallAccessProfileId(string name)
        {
            try
            {
                using (var ctxt = this.CreateContext())
                {
                    // Follows the same lookup as GetAdministratorProfileId, against
                    // CallingRightsProfiles. It returns 0 when no profile matches.
                    return (from x in ctxt.CallingRightsProfiles
                        where x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)
                        select x.ProfileID).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        #endregion

	    #region UserProfileInfo
	    public ProfileInfo GetUserProfileInfo(int UserId)
	    {
	        try
	        {
	            using (var context = CreateContext())
	            {
	                // The projection runs inside the query, so only these columns are read.
	                // CallRightsId comes from the user's ProfileID, and the result is null when
	                // the user does not exist.
	                return context.Users
	                    .Where(x => x.UserID == UserId)
	                    .Select(x => new ProfileInfo
	                    {
	                        LocationId = x.LocationID,
	                        CallRightsId = x.ProfileID,
	                        FeatureId = x.FeatureProfileID,
	                        UserId = x.UserID,
                            AdminProfileId = x.AdminProfileID
	                    }).FirstOrDefault();
	            }
	        }
	        catch (Exception ex)
	        {
                throw this.HandleException(ex);
	        }
	    }
	    #endregion

        public UserInfo GetUserInfoByUserId(int userId)
        {
            try
            {
                using (var ctxt = this.CreateContext())
                {
                    // Builds the UserInfo in the query itself. CallAccessProfileId is taken from
                    // ProfileID and UserPin from LanPhonePin. It returns null when no user has the
                    // id.
                    return ctxt.Users
                        .Where(x=>x.UserID == userId)
                        .Select(user => new UserInfo()
                        {
                            UserId = user.UserID,
                            Name = user.Name,
                            AdminProfileId = user.AdminProfileID,
                            CallAccessProfileId = user.ProfileID,
                            FeatureProfileId = user.FeatureProfileID,
                            LocationId = user.LocationID,
                            ShortName = user.ShortName,
                            Locked = user.Locked,
                            UserPin = user.LanPhonePin
                        }).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
    }
}
