/*
 * Reads and writes user-related configuration through Entity Framework. Each public method opens
 * its own context from CreateContext or CreateUserViewContext, runs one query or one batch of
 * changes, and disposes the context before returning. Calls share no state beyond
 * ConnectionString, so they can be made in any order. Returned entities are no longer attached to
 * a context, so editing them saves nothing. Every failure is passed to HandleException, and
 * whatever that returns is thrown. The SIP credential methods key endpoints by user, device type
 * and device id. The web view methods filter, count and page the user list.
 */
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Interfaces;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Parameters;

namespace IpPbx.Configuration.Controller
{
    public partial class UserDataAdapter: Common.Controller
    {
        public UserDataAdapter()
        {
        }
        public UserDataAdapter(string connectionString)
            : base(connectionString)
        {
            // Also stores the connection string on the ConnectionString property after the base
            // constructor has received it.
            ConnectionString = connectionString;
        }

        public bool SetRemoteInquiryConfiguration(int userId, UserRemoteInquiryConfig config)
        {
            try
            {
                using (var context = CreateContext())
                {

                    var entry = context.UserRemoteInquiry
                        .FirstOrDefault(x => x.UserId == userId);

                    // This method only updates an existing row and never creates one, so a user
                    // without a remote inquiry row gets false.
                    if (entry == null)
                        return false;

                    entry.Enabled = config.Enabled;
                    entry.PIN = config.PIN;
                    entry.UsePIN = config.UsePIN;

                    // Returns true only if the save wrote at least one row, so false can also mean
                    // nothing was written.
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public UserRemoteInquiryConfig GetRemoteInquiryConfiguration(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Returns null when the user has no row, and it is the only way a caller
                    // learns that.
                    return context.UserRemoteInquiry
                       .FirstOrDefault(x => x.UserId == userId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<int> GetAllUserIds()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // A raw SQL query against dbo.Users that returns only the id column, without
                    // loading user entities.
                    return context.Database.SqlQuery<int>("Select UserID from dbo.Users").ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public User CreateUser(User user)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // DbSet.Add returns the entity it was given. After SaveChanges, any
                    // store-generated key is set on that object, so the returned user carries it.
                    user = context.Users.Add(user);
                    context.SaveChanges();

                    return user;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<SipCredentials> GetSipCredentials()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The results are only read and never saved, so change detection is switched
                    // off for this context.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Rows from the stored procedure are mapped to SipCredentials by column name
                    // and are not tracked by the context.
                    return context.Database.SqlQuery<SipCredentials>("exec [dbo].[ixtenex_CreateSipCredentialsView]").ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public SipCredentials GetSipCredentials(int userId, DeviceConfigType type, string deviceId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Matches on the same three-part key (user, device type, device id) that
                    // PutSipCredentials and RemoveSipCredentials use. Returns null when no row
                    // matches.
                    return context.SipCredentials.FirstOrDefault(x => x.UserID == userId && x.DeviceConfigType == type && x.DeviceID == deviceId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public SipCredentials GetSipCredentials(string sipUserId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The comparison is translated to SQL equality, so case sensitivity follows
                    // the database collation. Returns null when no row matches.
                    return context.SipCredentials.FirstOrDefault(x => x.SIPUserID.Equals(sipUserId));
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<SipCredentials> GetUserSipCredentials(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Returns an empty list, not null, when the user has no credentials.
                    return context.SipCredentials
                        .Where(x => x.UserID == userId)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public SipCredentials RemoveSipCredentials(int userId, DeviceConfigType type, string deviceId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Looks up the row by the same three-part key used in PutSipCredentials.
                    var item = context.SipCredentials.FirstOrDefault(x => x.UserID == userId && x.DeviceConfigType == type && x.DeviceID == deviceId);
                    if (item != null)
                    {
                        context.SipCredentials.Remove(item);
                        context.SaveChanges();
                    }
                    // Returns the removed entity, or null when nothing matched and nothing was
                    // saved.
                    return item;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<SipCredentials> ResetPasswordInAllThirdPartySipCredentials(Action<SipCredentials> resetPassowrd)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // This stays an unexecuted query. Any() runs it once, the foreach runs it
                    // again, and ToList runs it a third time after the save. Only GenericSipDevice
                    // and MicrosoftLync rows are selected.
                    var thirdPartyCredentials = context.SipCredentials.Where(x => x.DeviceConfigType == DeviceConfigType.GenericSipDevice || x.DeviceConfigType == DeviceConfigType.MicrosoftLync);
                    if (!thirdPartyCredentials.Any())
                        return new List<SipCredentials>();

                    // The callback is expected to change each tracked entity in place. Automatic
                    // change detection picks those edits up in SaveChanges.
                    foreach (var sipCredentials in thirdPartyCredentials)
                        resetPassowrd(sipCredentials);

                    context.SaveChanges();

                    // Re-running the query returns the same tracked instances, so the list shows
                    // the values set by the callback.
                    return thirdPartyCredentials.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<SipCredentials> RemoveAllLorveniaSipCredentials()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Materialised before any removal, so the list can be looped over while
                    // entities are deleted and still be returned afterwards.
                    var lorveniaCredentials = context.SipCredentials.Where(x => x.DeviceConfigType == DeviceConfigType.LorveniaPhone || x.DeviceConfigType == DeviceConfigType.LorveniaOpenApp).ToList();
                    if (!lorveniaCredentials.Any())
                        return new List<SipCredentials>();

                    foreach (var sipCredentials in lorveniaCredentials)
                        context.SipCredentials.Remove(sipCredentials);
                    context.SaveChanges();

                    // These entities are already deleted in the database, so the caller gets them
                    // only as a record of what was removed.
                    return lorveniaCredentials;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool PutSipCredentials(SipCredentials credentials)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Check for a SIP endpoint with the same SIP user id but another device type.
                    var existingEndpoint = context.SipCredentials.FirstOrDefault(x => x.SIPUserID == credentials.SIPUserID && x.DeviceConfigType != credentials.DeviceConfigType);
                    
                    // Only a row with the same SIPUserID but a different device type counts here.
                    // A MicrosoftLync row is removed in the same save as the put. Any other type
                    // refuses the put with false before anything is saved. Example: a
                    // GenericSipDevice put whose SIPUserID is held by a LorveniaPhone row returns
                    // false.
                    if(existingEndpoint != null)
                    {
                        if (existingEndpoint.DeviceConfigType == DeviceConfigType.MicrosoftLync)
                            context.SipCredentials.Remove(existingEndpoint);
                        else
                            return false;
                    }

                    // Finds the row by user, device type and device id. If none exists the
                    // credentials are inserted; otherwise the existing row is updated.
                    var item = context.SipCredentials.FirstOrDefault(x => x.UserID == credentials.UserID && x.DeviceConfigType == credentials.DeviceConfigType && x.DeviceID == credentials.DeviceID);
                    if (item == null)
                    {
                        context.SipCredentials.Add(credentials);
                    }
                    else
                    {
                        // On update, only SIPUserID, SipPasswordHash and SIPUserName are copied,
                        // and every other value on the incoming object is ignored.
                        item.SIPUserID = credentials.SIPUserID;
                        item.SipPasswordHash = credentials.SipPasswordHash;
                        item.SIPUserName = credentials.SIPUserName;
                        // Writes the existing row's key back into the caller's object, so after an
                        // update the caller holds the same EntryID as the database.
                        credentials.EntryID = item.EntryID;
                    }

                    // When a MicrosoftLync row was removed, that deletion and the insert or update
                    // are written in this one SaveChanges. A result of false means no row was
                    // written.
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool DeleteSipCredentials(int userId, DeviceConfigType deviceConfigType)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // RemoveRange takes the filtered query, so matching rows are loaded and then
                    // deleted. Returns false when the user had no credentials of that type.
                    context.SipCredentials.RemoveRange(context.SipCredentials.Where(x => x.UserID == userId && x.DeviceConfigType == deviceConfigType));
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<IpPbx.Configuration.Model.Entities.UserSoftwareDevice> GetUserSoftwareDevices(int? userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // A null userId returns every user's software devices, untracked. Otherwise
                    // only that user's devices are returned. Either way the result is read-only.
                    return userId == null ? context.UserSoftwareDevices.AsNoTracking().ToList() : context.UserSoftwareDevices.Where(x => x.UserId == userId.Value).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool PutUserSoftwareDevice(IpPbx.Configuration.Model.Entities.UserSoftwareDevice device)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Devices are keyed by user and device id. A match is updated and no match is
                    // inserted.
                    var item = context.UserSoftwareDevices.FirstOrDefault(x => x.UserId == device.UserId && x.DeviceId == device.DeviceId);
                    if (item == null)
                    {
                        context.UserSoftwareDevices.Add(device);
                    }
                    else
                    {
                        // The tracked item and the incoming device go to
                        // EntityOperations.ApplyPropertyValues. Whatever that changes on item is
                        // written by the save below.
                        EntityOperations.ApplyPropertyValues(item, device);
                    }

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<UserEntryUaCsta> GetUaCstaInfos()
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.UserUaCstaInfo.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// A userId of 0 means all users. A call with no argument binds to the parameterless
        /// overload above, because C# prefers a candidate that needs no default filled in.
        /// </summary>
        public ICollection<UserEntryUaCsta> GetUaCstaInfos(int userId = 0)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    if (userId == 0)
                    {
                        return context.UserUaCstaInfo
                            .ToList();
                    }
                    else
                    {
                        return context.UserUaCstaInfo
                            .Where(x => x.UserID == userId)
                            .ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public UserWebInfo GetUserWebAdminViewEntry(int userId)
        {
            try
            {
                // User web entries come from a separate view context rather than the main
                // configuration context.
                using (var context = CreateUserViewContext())
                {
                    return context.UserWebView
                        .FirstOrDefault(x => x.UserID == userId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public User GetUser(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.Users
                        .FirstOrDefault(x => x.UserID == userId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public string GetUserName(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                   // Returns null when no user has that id.
                   return context.Users
                    .Where(user => user.UserID == userId)
                    .Select(user => user.Name).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }

        }

        public int GetUserLocation(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Returns 0 when no user has that id, which a caller cannot tell apart from a
                    // real location id of 0.
                    return context.Users
                        .Where(user => user.UserID == userId)
                        .Select(user => user.LocationID).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the first user web view entry with full authorisation.
        /// </summary>
        public UserWebInfo GetFirstAdminUserWebViewEntry()
        {
            try
            {
                using (var context = CreateUserViewContext())
                {
                    // The query has no ordering, so when several entries qualify, the database
                    // decides which one comes first. Returns null when none qualify.
                    return context.UserWebView
                        .FirstOrDefault(x => (x.Shortname == null || x.Shortname == "admin") && x.RequiredSecurityLevel >= (int)SecurityLevels.FullAuthorisation);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<UserWebInfo> GetUserWebAdminView(bool onlyAdmins, int? page, int? pageSize)
        {
            try
            {
                using (var context = CreateUserViewContext())
                {
                    // Paging applies only when both page and pageSize are given. The page number
                    // is 1-based: page 3 with size 20 skips 40 rows and takes 20.
                    if (page != null && pageSize != null)
                    {
                        // The OrderBy must come before Skip, because Entity Framework 6 does not
                        // translate Skip on an unordered query.
                        return (context.UserWebView
                            .Where(x => (x.Shortname == null || x.Shortname == "admin") && (!onlyAdmins || x.RequiredSecurityLevel >= (int)SecurityLevels.FullAuthorisation)))
                            .OrderBy(x => x.Name)
                            .Skip((page.Value - 1) * pageSize.Value)
                            .Take(pageSize.Value)
                            .ToList();
                    }
                    // Without paging values, every matching entry is returned, ordered by name.
                    return (context.UserWebView
                        .Where(x => (x.Shortname == null || x.Shortname == "admin") && (!onlyAdmins || x.RequiredSecurityLevel >= (int)SecurityLevels.FullAuthorisation)))
                        .OrderBy(x => x.Name)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets a collection of user view entries.
        /// </summary>
        /// <param name="parameters">Filtering, sorting and paging parameters.</param>
        /// <param name="totalCount">Total number of results prior to paging being applied</param>
        public ICollection<UserWebInfo> GetUserWebAdminView(UserViewParameters parameters, out int totalCount)
        {
            try
            {
                using (var context = CreateUserViewContext())
                {
                    // Filters are composed onto this query and it runs only at Count and ToList,
                    // so each call makes two database round trips.
                    var query = context.UserWebView as IQueryable<UserWebInfo>;
                    if (!string.IsNullOrEmpty(parameters.Filter))
                    {
                        // A FilterColumn other than these three cases applies no filter at all.
                        switch (parameters.FilterColumn)
                        {
                            case UserFilterColumn.Id:
                                // The Id column filters by an exact match on Name.
                                query = query.Where(x => x.Name.Equals(parameters.Filter));
                                break;
                            case UserFilterColumn.Username:
                                // The Username column is a prefix match on the e-mail address.
                                query = query.Where(x => x.UserEmailAddress.StartsWith(parameters.Filter));
                                break;
                            case UserFilterColumn.DisabledAccount:
                                int intValue;
                                bool boolValue;
                                // A number is read as a flag: above zero means locked, so "1"
                                // selects locked accounts and "0" or "-3" select unlocked ones.
                                // Otherwise "true" or "false" is accepted, ignoring case. Any
                                // other text matches nothing.
                                if (int.TryParse(parameters.Filter, out intValue))
                                {
                                    query = query.Where(x => x.Locked == (intValue > 0 ? true : false));
                                }
                                else if (bool.TryParse(parameters.Filter, out boolValue))
                                {
                                    query = query.Where(x => x.Locked == boolValue);
                                }
                                else
                                {
                                    query = query.Where(x => false);
                                }
                                break;
                        }
                    }
                    if (!parameters.IncludeSystemUsers)
                    {
                        // Hiding system users keeps only entries whose Shortname is null, "admin"
                        // or "routing".
                        query = query.Where(x => (x.Shortname == null || x.Shortname == "admin" || x.Shortname == "routing"));
                    }

                    // Counted after filtering but before ordering and paging, so totalCount is the
                    // size of the whole filtered list.
                    totalCount = query.Count();

                    // Sorting by name must happen before paging, so that each page is taken from a
                    // stable order.
                    query = parameters.Descending ? query.OrderByDescending(x => x.Name) : query.OrderBy(x => x.Name);

                    if (parameters.PageSize.HasValue && parameters.Page.HasValue)
                    {
                        // A 1-based page: Page 2 with PageSize 25 skips 25 rows and takes the next
                        // 25. Paging is applied only when both values are set.
                        query = query.Skip((parameters.Page.Value - 1) * parameters.PageSize.Value).Take(parameters.PageSize.Value);
                    }

                    var result = query.ToList();

                    return result;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public int GetUserWebAdminViewCount(bool onlyAdmins)
        {
            try
            {
                using (var context = CreateUserViewContext())
                {
                    // Uses the same predicate as the GetUserWebAdminView overload that takes
                    // onlyAdmins, so this count equals that method's unpaged result length.
                    return context.UserWebView
                        .Count(x => (x.Shortname == null || x.Shortname == "admin") && (!onlyAdmins || x.RequiredSecurityLevel >= (int)SecurityLevels.FullAuthorisation));
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
