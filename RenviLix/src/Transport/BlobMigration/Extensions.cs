/*
 * Converts name-key lists, number-history lists and their entries between the controller model
 * types and the ClientUserData data-manager types, and converts name-key entries to and from
 * NameKeyListEntryDto and to NameKeyListEntryInfo. List converters copy the list's own fields and
 * then send each entry through the matching entry converter, so list and entry mappings must
 * change together. Going away from the model, nullable model values are collapsed to defaults,
 * while the reverse converters copy values straight back. Every converter builds a fresh object
 * and does not touch its source.
 */
using System.Linq;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager.ClientUserData;
using SWConfigDataSharedLib.Enums;

namespace RenviLix.Transport.BlobMigration
{
    internal static class Extensions
    {
        /// <summary>
        /// Builds a ClientUserData NameKeyList from a model list by copying its scalar fields and
        /// then adding every model entry after converting it with the entry ToDto below, in the
        /// same order as the source.
        /// </summary>
        internal static NameKeyList ToDto(this IpPbx.Configuration.Controller.Model.NameKeyList nameKeyList)
        {
            var dtoNameKeyList = new NameKeyList
            {
                UserID = nameKeyList.UserId,
                NameKeyListID = nameKeyList.NameKeyListId,
                Name = nameKeyList.Name,
                DisplayName = nameKeyList.DisplayName,
                Created = nameKeyList.Created,
                MaxNameKeyCount = nameKeyList.MaxNameKeyCount,
                Imported = nameKeyList.Imported,
                Updated = nameKeyList.Updated
            };
            // AddRange needs the new object's NameKeyListEntries collection to exist right after
            // construction, and a null source entry collection throws here.
            dtoNameKeyList.NameKeyListEntries.AddRange(nameKeyList.NameKeyListEntries.Select(x => x.ToDto()));
            return dtoNameKeyList;
        }

        /// <summary>
        /// Copies every entry field, including both entry and list ids, and replaces nullable model
        /// values with defaults because the target receives plain values.
        /// </summary>
        internal static NameKeyListEntry ToDto(this IpPbx.Configuration.Controller.Model.NameKeyListEntry entry)
        {
            // IpPbxEntityType falls back to QualilifiedEntityType.None when the model has none,
            // while SelectedLabelSource, SelectedNumberSource and IpPbxSelectedNumberType fall
            // back to their type's default value.
            return new NameKeyListEntry
            {
                Command = entry.Command,
                DeleteForDial = entry.DeleteForDial,
                DialImmediately = entry.DialImmediately,
                DialNumber = entry.DialNumber,
                DirectCall = entry.DirectCall,
                HotkeyAlt = entry.HotkeyAlt,
                HotkeyCtrl = entry.HotkeyCtrl,
                HotkeyShift = entry.HotkeyShift,
                KeyCode = entry.KeyCode,
                IpPbxEntityID = entry.IpPbxEntityId,
                IpPbxEntityType = entry.IpPbxEntityType.GetValueOrDefault(QualilifiedEntityType.None),
                Label = entry.Label,
                IpPbxSelectedNumberID = entry.IpPbxSelectedNumberId,
                IpPbxSiteID = entry.IpPbxSiteId,
                NameKeyListEntryID = entry.NameKeyListEntryId,
                NameKeyListID = entry.NameKeyListId,
                NameKeyNumber = entry.NameKeyNumber,
                PluginContactID = entry.PluginContactId,
                PluginID = entry.PluginId,
                PluginSelectedNumberID = entry.PluginSelectedNumberId,
                ScanCode = entry.ScanCode,
                SelectedLabelSource = entry.SelectedLabelSource.GetValueOrDefault(),
                SelectedNumberSource = entry.SelectedNumberSource.GetValueOrDefault(),
                UserBitmap = entry.UserBitmap,
                IpPbxSelectedNumberType = entry.IpPbxSelectedNumberType.GetValueOrDefault()
            };
        }
        
        /// <summary>
        /// Reverse of the entry ToDto: fields are copied as they are, with no null handling.
        /// Because ToDto turns a missing IpPbxEntityType into None, a round trip gives a model
        /// entry whose IpPbxEntityType is None, not null; the same holds for the other defaulted
        /// fields.
        /// </summary>
        internal static IpPbx.Configuration.Controller.Model.NameKeyListEntry FromDto(this NameKeyListEntry entry)
        {
            return new IpPbx.Configuration.Controller.Model.NameKeyListEntry
            {
                Command = entry.Command,
                DeleteForDial = entry.DeleteForDial,
                DialImmediately = entry.DialImmediately,
                DialNumber = entry.DialNumber,
                DirectCall = entry.DirectCall,
                HotkeyAlt = entry.HotkeyAlt,
                HotkeyCtrl = entry.HotkeyCtrl,
                HotkeyShift = entry.HotkeyShift,
                KeyCode = entry.KeyCode,
                IpPbxEntityId = entry.IpPbxEntityID,
                IpPbxEntityType = entry.IpPbxEntityType,
                Label = entry.Label,
                IpPbxSelectedNumberId = entry.IpPbxSelectedNumberID,
                IpPbxSiteId = entry.IpPbxSiteID,
                NameKeyListEntryId = entry.NameKeyListEntryID,
                NameKeyListId = entry.NameKeyListID,
                NameKeyNumber = entry.NameKeyNumber,
                PluginContactId = entry.PluginContactID,
                PluginId = entry.PluginID,
                PluginSelectedNumberId = entry.PluginSelectedNumberID,
                ScanCode = entry.ScanCode,
                SelectedLabelSource = entry.SelectedLabelSource,
                SelectedNumberSource = entry.SelectedNumberSource,
                UserBitmap = entry.UserBitmap,
                IpPbxSelectedNumberType = entry.IpPbxSelectedNumberType
            };
        }

        /// <summary>
        /// Same field mapping and null fallbacks as the entry ToDto, but the target is
        /// NameKeyListEntryInfo, whose id properties use the Id spelling; the ?? None here has the
        /// same effect as GetValueOrDefault(None) there.
        /// </summary>
        internal static NameKeyListEntryInfo ToDtoInfo(this IpPbx.Configuration.Controller.Model.NameKeyListEntry entry)
        {
            return new NameKeyListEntryInfo
            {
                Command = entry.Command,
                DeleteForDial = entry.DeleteForDial,
                DialImmediately = entry.DialImmediately,
                DialNumber = entry.DialNumber,
                DirectCall = entry.DirectCall,
                HotkeyAlt = entry.HotkeyAlt,
                HotkeyCtrl = entry.HotkeyCtrl,
                HotkeyShift = entry.HotkeyShift,
                KeyCode = entry.KeyCode,
                IpPbxEntityId = entry.IpPbxEntityId,
                IpPbxEntityType = entry.IpPbxEntityType ?? QualilifiedEntityType.None,
                Label = entry.Label,
                IpPbxSelectedNumberId = entry.IpPbxSelectedNumberId,
                IpPbxSiteId = entry.IpPbxSiteId,
                NameKeyListEntryId = entry.NameKeyListEntryId,
                NameKeyListId = entry.NameKeyListId,
                NameKeyNumber = entry.NameKeyNumber,
                PluginContactId = entry.PluginContactId,
                PluginId = entry.PluginId,
                PluginSelectedNumberId = entry.PluginSelectedNumberId,
                ScanCode = entry.ScanCode,
                SelectedLabelSource = entry.SelectedLabelSource.GetValueOrDefault(),
                SelectedNumberSource = entry.SelectedNumberSource.GetValueOrDefault(),
                UserBitmap = entry.UserBitmap,
                IpPbxSelectedNumberType = entry.IpPbxSelectedNumberType.GetValueOrDefault()
            };
        }

        /// <summary>
        /// Builds a model entry from a NameKeyListEntryDto. NameKeyListEntryId and NameKeyListId
        /// are not assigned, so they keep whatever value the new model object starts with, and a
        /// caller has to set them to tie the entry to a stored list.
        /// </summary>
        internal static IpPbx.Configuration.Controller.Model.NameKeyListEntry ToModel(this NameKeyListEntryDto entry)
        {
            return new IpPbx.Configuration.Controller.Model.NameKeyListEntry
            {
                Command = entry.Command,
                DeleteForDial = entry.DeleteForDial,
                DialImmediately = entry.DialImmediately,
                DialNumber = entry.DialNumber,
                DirectCall = entry.DirectCall,
                HotkeyAlt = entry.HotkeyAlt,
                HotkeyCtrl = entry.HotkeyCtrl,
                HotkeyShift = entry.HotkeyShift,
                KeyCode = entry.KeyCode,
                IpPbxEntityId = entry.IpPbxEntityID,
                IpPbxEntityType = entry.IpPbxEntityType,
                Label = entry.Label,
                IpPbxSelectedNumberId = entry.IpPbxSelectedNumberID,
                IpPbxSiteId = entry.IpPbxSiteID,
                NameKeyNumber = entry.NameKeyNumber,
                PluginContactId = entry.PluginContactID,
                PluginId = entry.PluginID,
                PluginSelectedNumberId = entry.PluginSelectedNumberID,
                ScanCode = entry.ScanCode,
                SelectedLabelSource = entry.SelectedLabelSource,
                SelectedNumberSource = entry.SelectedNumberSource,
                UserBitmap = entry.UserBitmap,
                IpPbxSelectedNumberType = entry.IpPbxSelectedNumberType
            };
        }

        /// <summary>
        /// Counterpart of ToModel, with the null fallbacks of the entry ToDto; entry and list ids
        /// are not carried over, so the result holds only the key's content and placement.
        /// </summary>
        internal static NameKeyListEntryDto ToDto2(this IpPbx.Configuration.Controller.Model.NameKeyListEntry entry)
        {
            return new NameKeyListEntryDto
            {
                Command = entry.Command,
                DeleteForDial = entry.DeleteForDial,
                DialImmediately = entry.DialImmediately,
                DialNumber = entry.DialNumber,
                DirectCall = entry.DirectCall,
                HotkeyAlt = entry.HotkeyAlt,
                HotkeyCtrl = entry.HotkeyCtrl,
                HotkeyShift = entry.HotkeyShift,
                KeyCode = entry.KeyCode,
                IpPbxEntityID = entry.IpPbxEntityId,
                IpPbxEntityType = entry.IpPbxEntityType ?? QualilifiedEntityType.None,
                Label = entry.Label,
                IpPbxSelectedNumberID = entry.IpPbxSelectedNumberId,
                IpPbxSiteID = entry.IpPbxSiteId,
                NameKeyNumber = entry.NameKeyNumber,
                PluginContactID = entry.PluginContactId,
                PluginID = entry.PluginId,
                PluginSelectedNumberID = entry.PluginSelectedNumberId,
                ScanCode = entry.ScanCode,
                SelectedLabelSource = entry.SelectedLabelSource.GetValueOrDefault(),
                SelectedNumberSource = entry.SelectedNumberSource.GetValueOrDefault(),
                UserBitmap = entry.UserBitmap,
                IpPbxSelectedNumberType = entry.IpPbxSelectedNumberType.GetValueOrDefault()
            };
        }

        /// <summary>
        /// Same pattern as the NameKeyList ToDto: scalar fields first, then each model entry
        /// converted through the NumberHistoryListEntry ToDto below and appended.
        /// </summary>
        internal static SWConfigDataLib.Datamanager.ClientUserData.NumberHistoryList ToDto(this IpPbx.Configuration.Controller.Model.NumberHistoryList numberHistoryList)
        {
            var dto = new SWConfigDataLib.Datamanager.ClientUserData.NumberHistoryList
            {
                UserID = numberHistoryList.UserId,
                NumberHistoryListID = numberHistoryList.NumberHistoryListId,
                Name = numberHistoryList.Name,
                DisplayName = numberHistoryList.DisplayName,
                Created = numberHistoryList.Created,
                Imported = numberHistoryList.Imported,
                Updated = numberHistoryList.Updated,
                MaxHistoryCount = numberHistoryList.MaxHistoryCount
            };
            // As with name-key lists, this relies on the new object's entry collection existing
            // already; a null source collection throws.
            dto.NumberHistoryListEntries.AddRange(numberHistoryList.NumberHistoryListEntries.Select(x => x.ToDto()));
            return dto;
        }

        internal static SWConfigDataLib.Datamanager.ClientUserData.NumberHistoryListEntry ToDto(this IpPbx.Configuration.Controller.Model.NumberHistoryListEntry entry)
        {
            return new SWConfigDataLib.Datamanager.ClientUserData.NumberHistoryListEntry
            {
                DialNumber = entry.DialNumber,
                NumberHistoryListID = entry.NumberHistoryListId,
                HistoryNumber = entry.HistoryNumber,
                NumberHistoryListEntryID = entry.NumberHistoryListEntryId
            };
        }

        /// <summary>
        /// Unlike the DTO direction, the entry list is assigned rather than filled, with ToList
        /// creating a new list, so the model does not share a collection with the source object.
        /// </summary>
        internal static IpPbx.Configuration.Controller.Model.NumberHistoryList FromDto(this SWConfigDataLib.Datamanager.ClientUserData.NumberHistoryList numberHistoryList)
        {
            return new IpPbx.Configuration.Controller.Model.NumberHistoryList
            {
                UserId = numberHistoryList.UserID,
                NumberHistoryListId = numberHistoryList.NumberHistoryListID,
                Name = numberHistoryList.Name,
                DisplayName = numberHistoryList.DisplayName,
                Created = numberHistoryList.Created,
                Imported = numberHistoryList.Imported,
                Updated = numberHistoryList.Updated,
                MaxHistoryCount = numberHistoryList.MaxHistoryCount,
                NumberHistoryListEntries = numberHistoryList.NumberHistoryListEntries.Select(x => x.FromDto()).ToList()
            };
        }

        /// <summary>
        /// Copies the four entry fields, including both ids, so the entry ToDto followed by this
        /// conversion gives back equal values.
        /// </summary>
        internal static IpPbx.Configuration.Controller.Model.NumberHistoryListEntry FromDto(this SWConfigDataLib.Datamanager.ClientUserData.NumberHistoryListEntry entry)
        {
            return new IpPbx.Configuration.Controller.Model.NumberHistoryListEntry
            {
                DialNumber = entry.DialNumber,
                NumberHistoryListId = entry.NumberHistoryListID,
                HistoryNumber = entry.HistoryNumber,
                NumberHistoryListEntryId = entry.NumberHistoryListEntryID
            };
        }
    }
}
