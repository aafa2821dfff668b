/*
 * Manages web extensions and their user and group assignments through Entity Framework, and reads
 * and writes the content an extension holds. Each public method opens and disposes its own
 * context, queries or edits WebExtension rows, and maps results to DTOs through ToWebExtensionDto,
 * ToFullDto and ToAssignmentsDto. Write methods take an onChange callback and call it with a
 * ChangeInfo before SaveChanges, so a callback that throws stops the save. A missing extension is
 * reported by returning null or false rather than by throwing. Any exception is passed to
 * HandleException, and its result is thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Model.Extensions;
using UserDbException = SWConfigDataSharedLib.Exceptions.UserDbException;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class WebExtensionDataAdapter : Common.Controller
    {
        #region ctor

        public WebExtensionDataAdapter()
        {

        }

        public WebExtensionDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        #endregion ctor

        // components

        public ICollection<WebExtensionDto> GetWebExtensions()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Rows are materialised with ToList before Select because the DTO mapping is
                    // an ordinary method that LINQ to Entities cannot translate into SQL.
                    return context.WebExtensions.ToList().Select(x => x.ToWebExtensionDto()).ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public WebExtensionFullDto GetWebExtension(int webExtensionId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Include loads the user and group links in the same query as the extension,
                    // so ToFullDto gets them without further round trips. The result is null when
                    // no extension has that id.
                    var webExtension = context.WebExtensions.Where(x => x.WebExtensionId == webExtensionId).Include(x => x.WebExtensionUsers).Include(x => x.WebExtensionGroups)
                        .FirstOrDefault();
                    return webExtension?.ToFullDto();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public WebExtensionDto PutWebExtension(WebExtensionDto webExtensionDto, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Only Name and Description are copied, and Content and assignments are left
                    // untouched. An unknown id returns null without calling onChange or saving.
                    var webExtension = context.WebExtensions
                        .Where(x => x.WebExtensionId == webExtensionDto.WebExtensionId).Include(x => x.WebExtensionUsers).Include(x => x.WebExtensionGroups)
                        .FirstOrDefault();
                    if (webExtension != null)
                    {
                        webExtension.Name = webExtensionDto.Name;
                        webExtension.Description = webExtensionDto.Description;
                        // The notification fires only when the change tracker reports a modified
                        // WebExtension. Writing back the same Name and Description therefore
                        // leaves the entity unchanged and sends no ChangeInfo.
                        if (context.ChangeTracker.Entries<WebExtension>().Any(x => x.State == EntityState.Modified)) 
                        { 

                            onChange(new ChangeInfo()
                            {
                                Type = KindOfChange.Modified,
                                ItemName = webExtension.Name,
                                ItemAttributeName = string.Empty,
                                NewValue = string.Empty,
                                OldValue = string.Empty
                            }); 
                        }

                        context.SaveChanges();
                    }

                    return webExtension?.ToWebExtensionDto();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Replaces the stored assignment sets with the incoming id lists. It diffs the lists
        /// against the loaded links and then saves once.
        /// </summary>
        public WebExtensionAssignmentsDto PutWebExtensionAssignments(WebExtensionAssignmentsDto webExtensionDto, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var webExtension = context.WebExtensions
                        .Where(x => x.WebExtensionId == webExtensionDto.WebExtensionId).Include(x => x.WebExtensionUsers).Include(x => x.WebExtensionGroups)
                        .FirstOrDefault();
                    // For example, stored users {1, 2} with incoming {2, 3} add user 3 and remove
                    // user 1, while user 2 is kept; groups follow the same rule. All four lists
                    // are built with ToList before any edit, so the later adds and removals cannot
                    // change what is being compared or enumerated. Removals go through the
                    // context's link sets, so those rows are marked for deletion. A null incoming
                    // id list makes Where throw.
                    if (webExtension != null)
                    {
                        // get users to be added
                        var addUserIds = webExtensionDto.WebExtensionUserIds.Where(incomingUserId => webExtension.WebExtensionUsers.All(x => x.UserId != incomingUserId)).ToList();
                        // get groups to be added
                        var addGroupIds = webExtensionDto.WebExtensionGroupIds.Where(incomingGroupId => webExtension.WebExtensionGroups.All(x => x.GroupId != incomingGroupId)).ToList();
                        // get users to be removed
                        var removeUsers = webExtension.WebExtensionUsers.Where(user => webExtensionDto.WebExtensionUserIds.All(x => x != user.UserId)).ToList();
                        // get groups to be removed
                        var removeGroups = webExtension.WebExtensionGroups.Where(group => webExtensionDto.WebExtensionGroupIds.All(x => x != group.GroupId)).ToList();
                        // add users
                        addUserIds.ForEach(userId => webExtension.WebExtensionUsers.Add(new WebExtensionUser() { UserId = userId }));
                        // add groups
                        addGroupIds.ForEach(groupId => webExtension.WebExtensionGroups.Add(new WebExtensionGroup() { GroupId = groupId }));
                        // remove users
                        removeUsers.ForEach(user => context.WebExtensionUsers.Remove(user));
                        // remove groups
                        removeGroups.ForEach(group => context.WebExtensionGroups.Remove(group));

                        // The callback fires only when at least one link is added or removed. An
                        // identical set still calls SaveChanges, which then has nothing to write.
                        if (addUserIds.Any() || addGroupIds.Any() || removeGroups.Any() || removeUsers.Any()) 
                        { 

                            onChange(new ChangeInfo()
                            {
                                Type = KindOfChange.AssignmentsModified,
                                ItemName = webExtension.Name,
                                ItemAttributeName = string.Empty,
                                NewValue = string.Empty,
                                OldValue = string.Empty
                            }); 
                        }

                        context.SaveChanges();
                    }

                    // Returns the assignments as they stand on the entity after the save, or null
                    // for an unknown id.
                    return webExtension?.ToAssignmentsDto();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public WebExtensionDto AddWebExtension(WebExtensionDto webExtensionDto, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Names must be unique. An existing extension with the same name raises
                    // UserDbException with DuplicateEntry, which still passes through
                    // HandleException. A new extension always starts with empty Content, which
                    // PutWebExtensionContent can fill later.
                    if (context.WebExtensions.Any(x => x.Name == webExtensionDto.Name))
                    {
                        throw new UserDbException(UserDbException.Err.DuplicateEntry, $"WebExtension with name {webExtensionDto.Name} already exists.");
                    }
                    var webExtension = context.WebExtensions.Add(new WebExtension
                    {
                        Name = webExtensionDto.Name,
                        Content = string.Empty,
                        Description = webExtensionDto.Description
                    });
                    // The callback runs after Add but before SaveChanges, so it carries only the
                    // name. The returned DTO is mapped after the save.
                    onChange(new ChangeInfo()
                    {
                        Type = KindOfChange.Added,
                        ItemName = webExtension.Name,
                        ItemAttributeName = string.Empty,
                        NewValue = string.Empty,
                        OldValue = string.Empty
                    });
                    context.SaveChanges();
                    return webExtension.ToWebExtensionDto();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public WebExtensionDto RemoveWebExtension(int webExtensionId, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Returns the removed extension as a DTO. When the id is unknown it returns
                    // null without calling onChange or saving.
                    var webExtension = context.WebExtensions.FirstOrDefault(x => x.WebExtensionId == webExtensionId);
                    if (webExtension != null)
                    {
                        context.WebExtensions.Remove(webExtension);
                        onChange(new ChangeInfo()
                        {
                            Type = KindOfChange.Removed,
                            ItemName = webExtension.Name,
                            ItemAttributeName = string.Empty,
                            NewValue = string.Empty,
                            OldValue = string.Empty
                        });
                        context.SaveChanges();
                    }
                    return webExtension?.ToWebExtensionDto();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        // assignments

        public List<WebExtensionUserAssignment> GetWebExtensionUserAssignments(int? userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // With a user id, only that user's assignment rows are returned; with null,
                    // every assignment row is returned.
                    return userId.HasValue ? context.WebExtensionAssignments.Where(x => x.UserId == userId.Value).ToList() : context.WebExtensionAssignments.ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public string GetWebExtensionContent(int userId, int webExtensionId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Content is returned only when an assignment row links this user to this
                    // extension. Without one the result is null, the same as for an unknown
                    // extension, so callers cannot tell the two cases apart.
                    var valid = context.WebExtensionAssignments.Any(x => ((x.UserId == userId) && (x.WebExtensionId == webExtensionId)));
                    return valid ? context.WebExtensions.FirstOrDefault(x => x.WebExtensionId == webExtensionId)?.Content : null;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Reads content with no assignment check, unlike the overload that takes a user id.
        /// Returns null for an unknown id.
        /// </summary>
        public string GetWebExtensionContent(int webExtensionId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.WebExtensions.FirstOrDefault(x => x.WebExtensionId == webExtensionId)?.Content;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public bool PutWebExtensionContent(int webExtensionId, string content, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var webExtension = context.WebExtensions.FirstOrDefault(x => x.WebExtensionId == webExtensionId);
                    if (webExtension != null)
                    {
                        // With ordinal comparison, any character difference, including case,
                        // counts as a change. Identical content skips both the callback and the
                        // save.
                        if (string.Compare(webExtension.Content, content, StringComparison.Ordinal) != 0)
                        {
                            webExtension.Content = content;
                            onChange(new ChangeInfo()
                            {
                                Type = KindOfChange.Modified,
                                ItemName = webExtension.Name,
                                ItemAttributeName = "ContentJson",
                                NewValue = string.Empty,
                                OldValue = string.Empty
                            });
                            // Returns true only when SaveChanges reports at least one written row.
                            return context.SaveChanges() > 0;
                        }
                    }
                    return false; // Leave the caller know nothing was changed
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
    }
}
