/*
 * Copies name key lists, URL key lists and phone settings from one user to another, replaces a
 * numbered range of a user's name keys, and writes or reads a user's special relation list. The
 * static copy helpers only add to a context the caller supplies and never save, so the caller must
 * call SaveChanges. They do nothing when the source is missing or the target already has one, and
 * can report the copied data on an update event. The public methods open and dispose their own
 * context, save, and rethrow through HandleException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Data.Entity;
using IpPbx.Configuration.Controller.Common;
using System.Security.Cryptography;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Controller.Model; using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model.Entities; using IpPbx.Configuration.Model.Info; 




namespace IpPbx.Configuration.Controller.Adapter
{
    public partial class UserProfileDataAdapter : Common.Controller
    {
        #region private helpers

        /// <summary>
        /// Does nothing if the source user lacks the named list, or if the target already has one,
        /// so an existing target list is never overwritten.
        /// </summary>
        static void CopyNameKeys(UserProfileContext context, UserClientDataUpdate updateEvent, int sourceUserId, int targetUserId, string name)
        {
            var sourceList = context.NameKeyLists.Include(x => x.NameKeyListEntries)
                .FirstOrDefault(x => x.UserId == sourceUserId && x.Name == name);

            if (sourceList == null)
                return;

            var targetList = context.NameKeyLists.Include(x => x.NameKeyListEntries)
                .FirstOrDefault(x => x.UserId == targetUserId && x.Name == name);

            if (targetList != null)
                return;

            targetList = new Model.NameKeyList
            {
                UserId = targetUserId,
                Created = DateTime.UtcNow,
                Imported = DateTime.UtcNow,
                Updated = DateTime.UtcNow,
                Name = name,
                DisplayName = sourceList.DisplayName,
                MaxNameKeyCount = sourceList.MaxNameKeyCount
            };
            // Each source entry is passed to CopyEntry with the new list, so the copies hang off
            // targetList rather than the source.
            targetList.NameKeyListEntries = sourceList.NameKeyListEntries.Select(
                x => x.CopyEntry(targetList)
            ).ToList();

            // Only added to the context; nothing reaches the database until the caller saves.
            context.NameKeyLists.Add(targetList);

            // With a null updateEvent the copy still happens but nothing is reported.
            if (updateEvent != null)
            {
                updateEvent.NameKeyListEntries = targetList.NameKeyListEntries.Select(x => x.ToDtoInfo()).ToList();
                // The flag is ORed in, so flags set by other copy helpers on the same event are
                // kept.
                updateEvent.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.AddressBook;
                updateEvent.NameKeyListLength = targetList.MaxNameKeyCount;
            
            }

        }


        /// <summary>
        /// Replaces the target user's keys numbered startNumber to stopNumber of the named list by
        /// the source user's: a key the source has is copied, a key it lacks is cleared. A missing
        /// target list is created like the source's. Returns one entry per number of the range, an
        /// empty one (number only) for each cleared key.
        /// </summary>
        public List<Model.NameKeyListEntry> ReplaceNameKeyRange(int sourceUserId, int targetUserId, string name, int startNumber, int stopNumber)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var sourceList = context.NameKeyLists.Include(x => x.NameKeyListEntries)
                        .FirstOrDefault(x => x.UserId == sourceUserId && x.Name == name);
                    var targetList = context.NameKeyLists.Include(x => x.NameKeyListEntries)
                        .FirstOrDefault(x => x.UserId == targetUserId && x.Name == name);
                    // The source list may be missing too; then the new list gets a null
                    // DisplayName and DefaultMaxNameKeyCount.
                    if (targetList == null)
                    {
                        targetList = context.NameKeyLists.Add(new Model.NameKeyList
                        {
                            UserId = targetUserId,
                            Created = DateTime.UtcNow,
                            Name = name,
                            DisplayName = sourceList?.DisplayName,
                            MaxNameKeyCount = sourceList?.MaxNameKeyCount ?? DefaultMaxNameKeyCount,
                            NameKeyListEntries = new List<Model.NameKeyListEntry>()
                        });
                    }

                    // Both bounds are inclusive. With startNumber greater than stopNumber nothing
                    // is removed or copied, and the result is empty.
                    bool InRange(Model.NameKeyListEntry entry) => entry.NameKeyNumber >= startNumber && entry.NameKeyNumber <= stopNumber;
                    // ToList materializes the matches first, so the entry collection is not being
                    // enumerated while the entries are removed.
                    context.NameKeyEntries.RemoveRange(targetList.NameKeyListEntries.Where(InRange).ToList());
                    // Without a source list nothing is copied, so every key in the range ends up
                    // cleared.
                    var copies = (sourceList?.NameKeyListEntries ?? new List<Model.NameKeyListEntry>()).Where(InRange).Select(x => x.CopyEntry(targetList)).ToList();
                    copies.ForEach(x => targetList.NameKeyListEntries.Add(x));
                    targetList.Updated = DateTime.UtcNow;
                    // One SaveChanges commits the removals, the copies and the new Updated time
                    // together.
                    context.SaveChanges();

                    var result = new List<Model.NameKeyListEntry>();
                    // For start 3 and stop 5 with a source that has only key 4, the result is an
                    // empty entry for 3, the copy for 4, and an empty entry for 5.
                    for (int number = startNumber; number <= stopNumber; number++)
                    {
                        // An empty entry gets Command = number + 37001; for example, key 3 gives
                        // 37004.
                        result.Add(copies.FirstOrDefault(x => x.NameKeyNumber == number)
                                   ?? new Model.NameKeyListEntry { NameKeyNumber = number, Command = number + 37001 });
                    }
                    return result;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Same pattern as CopyNameKeys for URL key lists: it skips when the source is missing or
        /// the target exists, and only adds to the context.
        /// </summary>
        static void CopyUrlKeys(UserProfileContext context, UserClientDataUpdate updateEvent, int sourceUserId, int targetUserId, string name)
        {
            var sourceList = context.UrlKeyLists.Include(x => x.UrlKeyListEntries)
                .FirstOrDefault(x => x.UserId == sourceUserId && x.Name == name);

            if (sourceList == null)
                return;

            var targetList = context.UrlKeyLists.Include(x => x.UrlKeyListEntries)
                .FirstOrDefault(x => x.UserId == targetUserId && x.Name == name);

            if (targetList != null)
                return;

            targetList = new Model.UrlKeyList
            {
                UserId = targetUserId,
                Created = DateTime.UtcNow,
                Imported = DateTime.UtcNow,
                Updated = DateTime.UtcNow,
                Name = name,
                DisplayName = sourceList.DisplayName,
                MaxUrlKeyCount = sourceList.MaxUrlKeyCount
            };
            targetList.UrlKeyListEntries = sourceList.UrlKeyListEntries.Select(
                x => x.CopyEntry(targetList)
            ).ToList();

            context.UrlKeyLists.Add(targetList);

            if (updateEvent != null)
            {
                updateEvent.UrlKeys= targetList.UrlKeyListEntries.Select(x => x.ToClientModel()).ToList();
                // The UrlKeys flag is ORed in, keeping any flags already on the event.
                updateEvent.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.UrlKeys;
                updateEvent.UrlKeyListLength = targetList.MaxUrlKeyCount;

            }

        }


        /// <summary>
        /// Clones the source's phone setting with its prog keys via Copy(targetUserId). It keeps an
        /// existing target setting and reports nothing on any event.
        /// </summary>
        static void CopyPhoneSettings(UserProfileContext context, int sourceUserId, int targetUserId)
        {
            var sourceSetting = context.PhoneSettings.Include(x => x.PhoneSettingProgKeys)
                .FirstOrDefault(x => x.UserId == sourceUserId);

            if (sourceSetting == null)
                return;

            var targetSetting = context.PhoneSettings.Include(x => x.PhoneSettingProgKeys)
                .FirstOrDefault(x => x.UserId == targetUserId);

            if (targetSetting != null)
                return;

            targetSetting = sourceSetting.Copy(targetUserId);
            context.PhoneSettings.Add(targetSetting);

        }


        #endregion

        public enum TabListName
        {
            @default,
        }



        public bool UpdateSpecialRelationList(int userId, string name, CSpecialRelation[] updateList)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    var list = context.SpecialRelationLists
                        .Where(x => x.UserId == userId && x.Name == name)
                        .Include(x => x.SpecialRelations)
                        .FirstOrDefault();


                    // With no stored list and nothing to store, returns true without creating an
                    // empty list.
                    if (list == null && updateList.Length == 0)
                    {
                        return true;
                    }


                    if (list == null)
                    {
                        list = context.SpecialRelationLists.Add(
                            new Model.SpecialRelationList
                            {
                                UserId = userId,
                                Created = DateTime.UtcNow,
                                Updated = DateTime.UtcNow,
                                Name = name
                            }
                         );
                    }

                    // delete missing ones
                    {
                        // MaxCount becomes the number of entries passed in.
                        list.MaxCount = updateList.Length;

                        // Adds a relation for each partner not yet in the list; existing partners
                        // are matched by PartnerUserId, not replaced.
                        var listAddSpecialRelations = updateList.Where(x => list.SpecialRelations.All(y => x.PartnerUserId != y.PartnerUserId)).ToList();
                        listAddSpecialRelations.ForEach(x =>
                        {
                            list.SpecialRelations.Add(x.ToModel(list));
                        });


                        // update partner values.
                        var updatedRelations = list.SpecialRelations.Where(x => updateList.Any(y => x.PartnerUserId == y.PartnerUserId)).ToList();
                        updatedRelations.ForEach(x =>
                        {
                            var curSpecialRelation = updateList.FirstOrDefault(y => y.PartnerUserId == x.PartnerUserId);
                            if (curSpecialRelation == null)
                                return;

                            x.ApplyToModel(curSpecialRelation);
                        });                       

                        // Anything whose partner is absent from updateList is deleted.
                        var deleteSpecialRelations = list.SpecialRelations.Where(x => !updatedRelations.Any(y => x.PartnerUserId == y.PartnerUserId)).ToList();
                        context.SpecialRelations.RemoveRange(deleteSpecialRelations);
                        // Removed from both the context and the navigation collection, so the
                        // renumbering below skips deleted relations.
                        deleteSpecialRelations.ForEach(x => list.SpecialRelations.Remove(x));                        

                        // Renumbers from 0 in PartnerUserId order. For partners 42, 7 and 19,
                        // partner 7 gets 0, 19 gets 1 and 42 gets 2.
                        var i = 0;
                        foreach (var curSpecialRelation in list.SpecialRelations.OrderBy(x => x.PartnerUserId).ToList())
                        {
                            curSpecialRelation.SpecialRelationNumber = i++;
                        }

                    }


                    // Updated is stamped, with a second save, only when the first save changed
                    // rows; an unchanged list keeps its old timestamp.
                    if (context.SaveChanges() > 0)
                    {
                        list.Updated = DateTime.UtcNow;
                        context.SaveChanges();
                    }

                    // Success always returns true; failures surface as the exception from
                    // HandleException.
                    return true;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }


        public CSpecialRelation[] GetSpecialRelations(int userId)
        {
            try
            {
                using (var context = CreateUserProfileContext())
                {
                    // Reads only the list whose Name is "default", the ToString of @default; lists
                    // stored under other names are not returned here.
                    var list = context.SpecialRelationLists
                        .Where(x => x.UserId == userId && x.Name == SpecialRelationsListName.@default.ToString())
                        .Include(x => x.SpecialRelations)
                        .FirstOrDefault();

                    if (list == null)
                    {
                        // A user without the list gets an empty array, never null.
                        return new CSpecialRelation[] { };
                    }

                    // Relations come back in the order the collection loaded them, not sorted by
                    // SpecialRelationNumber.
                    return list.SpecialRelations.Select(x => x.ToBlobModel()).ToArray();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }


        /// <summary>
        /// The @ lets the keyword default serve as a member name; its ToString is "default".
        /// </summary>
        public enum SpecialRelationsListName
        {
            @default,
        }



        public enum KeyValuePairListName
        {
            Main,
            Mobile,
            Mac
        }

        public enum LineKeyListName
        {
            @default,
            Mobile,
            Mac
        }





        public enum HotKeyListName { @default };

        public enum CallbackOnBusyListName { @default };



        public enum UrlKeyListName { @default };

        public enum RingingSoundListName { @default };
    }
}
