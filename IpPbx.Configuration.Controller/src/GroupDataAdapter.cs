/*
 * Reads and edits group rows and group membership rows through a context from CreateContext,
 * opening a fresh context per call and disposing it before returning. Read methods switch off
 * change detection and use AsNoTracking, so they return detached snapshots. Writes load the
 * tracked row, copy fields onto it and call SaveChanges. PutVoiceMessageSettings also reports each
 * changed column to a caller-supplied callback before saving. Every method passes any exception to
 * HandleException and throws what it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller
{
    public class GroupDataAdapter : Common.Controller
    {
        #region Constructor
        /// <summary>
        /// Leaves the connection string to whatever the base class's parameterless constructor
        /// sets.
        /// </summary>
        public GroupDataAdapter()
        {

        }

        public GroupDataAdapter(string connectionString)
            : base(connectionString)
        {
            // Stored on this instance as well, after the base constructor has already received the
            // same string.
            ConnectionString = connectionString;
        }

        public bool IsGroup(Int32 groupId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Any is translated into an existence query, so no group row is loaded; the
                    // result is true only when a group with this id exists.
                    return context.Groups.Any(x => x.GroupId == groupId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        public List<GroupEntry> GetAllGroups()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Nothing is saved on this context, so tracking is skipped; edits to the
                    // returned entities are not persisted by this adapter.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.Groups.AsNoTracking().ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public List<GroupEntry> GetAllGroupsWithVoiceTranscriptionEnabled()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // The filter runs in the database, so only groups with
                    // VoiceTranscriptionEnabled set come back, or an empty list when there are
                    // none.
                    return context.Groups.AsNoTracking().Where(x => x.VoiceTranscriptionEnabled).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public GroupEntry GetGroup(Int32 groupId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Returns null when no group has this id.
                    return context.Groups.AsNoTracking().FirstOrDefault(x => x.GroupId == groupId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// Copies the nine voice-message fields of groupEdit onto the stored group, reports each
        /// column whose value really changed through onChange, then saves. When no group matches
        /// groupEdit.GroupId it returns null without saving or calling onChange.
        /// </summary>
        public GroupEntry PutVoiceMessageSettings(GroupEntry groupEdit, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Loaded with tracking so the assignments below can be detected and written by
                    // SaveChanges.
                    var group = context.Groups.FirstOrDefault(x => x.GroupId == groupEdit.GroupId);
                    // The is operator binds tighter than ==, so this reads as (group is null) ==
                    // false, meaning a group was found.
                    if (group is null == false)
                    {
                        group.RemoteInquiryPinHash = groupEdit.RemoteInquiryPinHash;
                        group.AnnouncementFile = groupEdit.AnnouncementFile;
                        group.EMailAddr = groupEdit.EMailAddr;
                        group.MaxVoiceRecLen = groupEdit.MaxVoiceRecLen;
                        group.PlayAnnouncement = groupEdit.PlayAnnouncement;
                        group.RecordVoiceMessage = groupEdit.RecordVoiceMessage;
                        group.Salt = groupEdit.Salt;
                        group.RemoteInquiryEnabled = groupEdit.RemoteInquiryEnabled;
                        group.VoiceTranscriptionEnabled = groupEdit.VoiceTranscriptionEnabled;
                        // With automatic change detection on, Entries compares each property with
                        // its value at load time, and assigning a value equal to the stored one
                        // leaves that property unmodified. Only the group loaded above is queried
                        // into this context, so this normally yields just that entry.
                        var changes = context.ChangeTracker.Entries<GroupEntry>().Where(x => x.State == EntityState.Added || x.State == EntityState.Modified);
                        foreach (var change in changes)
                        {
                            // Every property of an added entry and each changed property of a
                            // modified entry is reported.
                            foreach (var property in change.CurrentValues.PropertyNames)
                            {
                                // For example, if MaxVoiceRecLen goes from 60 to 120 and nothing
                                // else differs, only MaxVoiceRecLen passes this check, and one
                                // ChangeInfo is sent with OldValue "60" and NewValue "120".
                                if (change.State == EntityState.Modified && !change.Property(property).IsModified)
                                    continue;

                                // OldValue stays null for added entries, which have no original
                                // values, and null column values become null strings through the
                                // ?. operator.
                                onChange(new ChangeInfo { ItemId = group.GroupId, Type = KindOfChange.Edited, ItemName = group.Name, ItemAttributeName = property, ParentName = String.Empty, NewValue = change.CurrentValues[property]?.ToString(), OldValue = change.State == EntityState.Modified ? change.OriginalValues[property]?.ToString() : null });
                            }
                        }

                        // onChange has already run for every change by this point, so callbacks
                        // are not undone if saving throws. When nothing differs, SaveChanges
                        // writes no rows.
                        context.SaveChanges();
                    }
                    return group;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// Returns false when no membership joins groupId and userId. It also returns false when
        /// the flag already held value, because SaveChanges then writes no rows and returns 0.
        /// </summary>
        public bool SetGroupCallDeliveryDisabledFlag(Int32 groupId, Int32 userId, Boolean value)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var membership = context.Memberships.FirstOrDefault(x => x.GroupID == groupId && x.UserID == userId);
                    if (membership is null)
                    {
                        return false;
                    }

                    membership.CallDeliveryDisabled = value;
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public List<Membership> ResetGroupCallDeliveryDisabledFlag(int? groupId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // A null groupId clears the flag across all groups, otherwise only that
                    // group's memberships are touched. Only rows with the flag set are loaded, so
                    // the result lists exactly those that get reset.
                    var memberships = groupId is null
                        ? context.Memberships.Where(x => x.CallDeliveryDisabled == true).ToList()
                        : context.Memberships.Where(x => x.GroupID == groupId && x.CallDeliveryDisabled == true).ToList();

                    memberships.ForEach(x => x.CallDeliveryDisabled = false);
                    context.SaveChanges();
                    // The returned memberships already show CallDeliveryDisabled as false.
                    return memberships;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public List<Membership> GetAllMemberships()
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.Memberships.AsQueryable().AsNoTracking().ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public List<Membership> GetMemberships(Int32 groupId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Returns an empty list both when the group has no members and when it does
                    // not exist; the two cases are not told apart.
                    return context.Memberships.Where(x => x.GroupID == groupId).AsNoTracking().ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// Overwrites eighteen fields of the stored group with those of groupEntry and saves.
        /// GroupId serves only as the lookup key, and properties not assigned below keep their
        /// stored values. A missing group is ignored without error, and unlike
        /// PutVoiceMessageSettings no change is reported.
        /// </summary>
        public void UpdateGroup(GroupEntry groupEntry)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var group = context.Groups.FirstOrDefault(x => x.GroupId == groupEntry.GroupId);
                    if (group is null)
                    {
                        return;
                    }

                    group.Name = groupEntry.Name;
                    group.LocationId = groupEntry.LocationId;
                    group.ProfileId = groupEntry.ProfileId;
                    group.RecordVoiceMessage = groupEntry.RecordVoiceMessage;
                    group.PlayAnnouncement = groupEntry.PlayAnnouncement;
                    group.MaxVoiceRecLen = groupEntry.MaxVoiceRecLen;
                    group.EMailAddr = groupEntry.EMailAddr;
                    group.AnnouncementFile = groupEntry.AnnouncementFile;
                    group.RemoteInquiryEnabled = groupEntry.RemoteInquiryEnabled;
                    group.RemoteInquiryPinHash = groupEntry.RemoteInquiryPinHash;
                    group.Salt = groupEntry.Salt;
                    group.CallingType = groupEntry.CallingType;
                    group.CallingTimeout = groupEntry.CallingTimeout;
                    group.LastCalledPosition = groupEntry.LastCalledPosition;
                    group.AllowMemCalls = groupEntry.AllowMemCalls;
                    group.RecordingCodec = groupEntry.RecordingCodec;
                    group.IsEveryoneGroup = groupEntry.IsEveryoneGroup;
                    group.VoiceTranscriptionEnabled = groupEntry.VoiceTranscriptionEnabled;
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        #endregion
    }
}
