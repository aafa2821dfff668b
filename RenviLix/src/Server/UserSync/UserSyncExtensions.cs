/*
 * Converts deserialized Graph entities into the sync model's UserEvent, LoadedContact and
 * LoadedContactFolder. Each converter checks IsRemoved first. For a removed item it returns only
 * the deletion flag and an id cut to at most 250 characters, and live items get the full field
 * mapping. Event start and end strings become DateTimeOffset values through ToDateTimeOffSet, and
 * string enums are parsed case-insensitively with a fixed fallback for unknown text.
 */
using System;
using System.Linq;
using IpPbx.Configuration.Model.Info;
using RenviLix.Server.UserSync.Entities;

namespace RenviLix.Server.UserSync
{
    internal static class UserSyncExtensions
    {
        /// <summary>
        /// All-day events use the machine's local zone and ignore TimeZone. Other events look up
        /// TimeZone as a system zone id, which throws when the id is unknown here. DateTime.Parse
        /// uses the current culture, and a string that already holds an offset parses to a Local
        /// time, which the constructor rejects unless the offsets agree.
        /// </summary>
        internal static DateTimeOffset ToDateTimeOffSet(this MsGraphDateTimeZone dateTimeZone, bool isAllDay)
        {
            var dateTime = DateTime.Parse(dateTimeZone.DateTime);
            var timeZone = isAllDay ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(dateTimeZone.TimeZone);

            // For example, "09:00" with zone "UTC" gives an offset of zero, so the result is
            // 09:00+00:00, and a zone one hour ahead would give 09:00+01:00 for the same
            // wall-clock time.
            return new DateTimeOffset(dateTime, timeZone.GetUtcOffset(dateTime));
        }

        /// <summary>
        /// Keeps at most the first 250 characters: a 300-character id yields its first 250, and a
        /// 40-character id comes back unchanged. A null id throws on Length.
        /// </summary>
        private static string GetId(MsGraphEvent evt)
        {
            var id = evt.Id;
            return id.Length > 250 ? id.Substring(0, 250) : id;
        }
        
        internal static UserEvent ToUserEvent(this MsGraphEvent msGraphEvent)
        {
            // A removed event carries only the flag and the id, and all other UserEvent fields
            // keep their defaults.
            if (msGraphEvent.IsRemoved)
            {
                return new UserEvent
                {
                    IsRemovedOrCancelled = true,
                    Id = GetId(msGraphEvent),
                };
            }

            return new UserEvent
            {
                IsRemovedOrCancelled = msGraphEvent.IsRemoved || msGraphEvent.IsCancelled.GetValueOrDefault(),
                StartDate = msGraphEvent.Start.ToDateTimeOffSet(msGraphEvent.IsAllDay.GetValueOrDefault()),
                EndDate = msGraphEvent.End.ToDateTimeOffSet(msGraphEvent.IsAllDay.GetValueOrDefault()),
                Subject = msGraphEvent.Subject,
                Id = GetId(msGraphEvent),
                ShowAs = Enum.TryParse( msGraphEvent.ShowAs, true, out ShowAs showAs) ? showAs : ShowAs.Busy,
                Sensitivity = Enum.TryParse(msGraphEvent.Sensitivity, true, out Sensitivity sensitivity) ? sensitivity : Sensitivity.Normal,
                SeriesMasterId = msGraphEvent.SeriesMasterId,
                Type = Enum.TryParse(msGraphEvent.Type, true, out EventType evtTp) ? evtTp : EventType.SingleInstance,
            };
        }

        internal static LoadedContact ToLoadedContact(this MsGraphContact msGraphContact)
        {
            // Same removed-first pattern as events. The id is cut inline to 250 characters instead
            // of going through GetId.
            if (msGraphContact.IsRemoved)
            {
                return new LoadedContact
                {
                    IsRemoved = true, 
                    Id = msGraphContact.Id.Length <= 250 ? msGraphContact.Id : msGraphContact.Id.Substring(0, 250),
                };
            }
           
            return new LoadedContact
            {
                IsRemoved = msGraphContact.IsRemoved,
                Id = msGraphContact.Id.Length <= 250 ? msGraphContact.Id : msGraphContact.Id.Substring(0, 250),
                DisplayName = msGraphContact.DisplayName.Trim(),
                HomePhones = msGraphContact.HomePhones,
                LastModifiedAt = msGraphContact.LastModifiedAt,
                BusinessPhones = msGraphContact.BusinessPhones,
                MobilePhone = msGraphContact.MobilePhone
            };
        }

        internal static LoadedContact ToLoadedContact(this MsGraphPeople msGraphPeople)
        {
            if (msGraphPeople.IsRemoved)
            {
                return new LoadedContact
                {
                    IsRemoved = true,
                    Id = msGraphPeople.Id.Length <= 250 ? msGraphPeople.Id : msGraphPeople.Id.Substring(0, 250)
                };
            }
            
            return new LoadedContact()
            {
                IsRemoved = msGraphPeople.IsRemoved,
                Id = msGraphPeople.Id.Length <= 250 ? msGraphPeople.Id : msGraphPeople.Id.Substring(0, 250),
                DisplayName = msGraphPeople.DisplayName.Trim(),
                HomePhones = new string[0],
                LastModifiedAt = null,
                BusinessPhones = msGraphPeople.Phones.Select(x=> x.PhoneNumber).ToArray(),
                MobilePhone = null
            };
        }
        
        internal static LoadedContactFolder ToLoadedContactFolder(this MsGraphContactFolder msGraphContactFolder)
        {
            if (msGraphContactFolder.IsRemoved)
            {
                return new LoadedContactFolder
                {
                    IsRemoved = true,
                    Id = msGraphContactFolder.Id.Length <= 250 ? msGraphContactFolder.Id : msGraphContactFolder.Id.Substring(0, 250),
                };
            }
           
            return new LoadedContactFolder
            {
                IsRemoved = msGraphContactFolder.IsRemoved,
                Id = msGraphContactFolder.Id.Length <= 250 ? msGraphContactFolder.Id : msGraphContactFolder.Id.Substring(0, 250),
                DisplayName = msGraphContactFolder.DisplayName,
                ParentFolderId = msGraphContactFolder.ParentFolderId
            };
        }
    }
}
