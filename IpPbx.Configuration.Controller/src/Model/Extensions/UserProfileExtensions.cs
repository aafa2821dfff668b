/*
 * Static extension methods translate user-profile data between three shapes: entity objects
 * tracked by an Entity Framework context, info and DTO objects exchanged with clients or the web,
 * and the C-prefixed structures and UserSettings fields of the profile blob. Most methods are flat
 * field copies. The real work is in the conversions they make on the way: integer flags become
 * bools (any value above zero is true, and true is written back as 1), nullable values collapse
 * through GetValueOrDefault, and command numbers and positions are derived. The two PhoneSetting
 * apply methods merge programmable-key child rows by key code against a UserProfileContext. The
 * private SetValue overloads serve both directions of the predefined key/value client settings.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;
using IpPbx.Cloud.RegistrationApi;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Request;
using IpPbx.Web.Model;
using IpPbxBLOB;
using SWCDSXMLDATA;
using SWConfigDataSharedLib.Cryptography;
using SWConfigDataSharedLib.Enums;
using SWSharedServices;
using user = IpPbx.Cloud.RegistrationApi.Model.user;
using SW_WebServices;
using SWCustomObjects;
using SWSharedServices.Settings;
using LineKey = IpPbx.Configuration.Model.Info.LineKey;

namespace IpPbx.Configuration.Controller.Model.Extensions
{
    /// <summary>
    /// Holds only stateless extension methods. None of them calls SaveChanges, so callers that pass
    /// a UserProfileContext still decide when the merged changes are persisted.
    /// </summary>
    internal static class UserProfileExtensions
    {
        /// <summary>
        /// Treats an entry as empty when it has no label, no dial number and no plugin contact, and
        /// its IpPbxEntityId is null or 0. GetValueOrDefault makes a null id and an id of 0 count
        /// the same. Hotkey, flag and plugin id fields are not checked, so an entry with only a
        /// hotkey set still reports empty.
        /// </summary>
        internal static bool IsEmpty(this NameKeyListEntry entry)
        {
            return string.IsNullOrEmpty(entry.Label) && string.IsNullOrEmpty(entry.DialNumber) && entry.IpPbxEntityId.GetValueOrDefault() == 0 && string.IsNullOrEmpty(entry.PluginContactId);
        }

        /// <summary>
        /// Overwrites this entry in place with the contents of values. Command is recomputed from
        /// values.NameKeyNumber rather than copied. This entry keeps its own NameKeyNumber, its
        /// ids, its SelectedNumberSource and its IpPbxSelectedNumberType.
        /// </summary>
        internal static void ApplyValues(this NameKeyListEntry entry, NameKeyListEntry values)
        {
            // Command is always the key number plus 37001, so key number 5 yields 37006. CopyEntry
            // and ToDtoInfo use the same rule, and all three must change together or commands stop
            // agreeing.
            entry.Command = values.NameKeyNumber + 37001;
            entry.DeleteForDial = values.DeleteForDial;
            entry.DialImmediately = values.DialImmediately;
            entry.DialNumber = values.DialNumber;
            entry.DirectCall = values.DirectCall;
            entry.HotkeyAlt = values.HotkeyAlt;
            entry.HotkeyCtrl = values.HotkeyCtrl;
            entry.HotkeyShift = values.HotkeyShift;
            entry.IpPbxEntityId = values.IpPbxEntityId;
            entry.IpPbxEntityType = values.IpPbxEntityType;
            entry.IpPbxSelectedNumberId = values.IpPbxSelectedNumberId;
            entry.IpPbxSiteId = values.IpPbxSiteId;
            entry.KeyCode = values.KeyCode;
            entry.Label = values.Label;
            entry.PluginContactId = values.PluginContactId;
            entry.PluginId = values.PluginId;
            entry.PluginSelectedNumberId = values.PluginSelectedNumberId;
            entry.UserBitmap = values.UserBitmap;
            entry.ScanCode = values.ScanCode;
            entry.SelectedLabelSource = values.SelectedLabelSource;
        }

        /// <summary>
        /// Builds a new entry with the same key number and settings, attached to the given list
        /// through the NameKeyList navigation. NameKeyListEntryId and NameKeyListId are not copied,
        /// so the copy carries none of the source row's keys. SelectedNumberSource and
        /// IpPbxSelectedNumberType are not carried over either.
        /// </summary>
        internal static NameKeyListEntry CopyEntry(this NameKeyListEntry entry, NameKeyList list)
        {
            return new NameKeyListEntry
            {
                NameKeyNumber = entry.NameKeyNumber,
                Command = entry.NameKeyNumber + 37001,
                DeleteForDial = entry.DeleteForDial,
                DialImmediately = entry.DialImmediately,
                DialNumber = entry.DialNumber,
                DirectCall = entry.DirectCall,
                HotkeyAlt = entry.HotkeyAlt,
                HotkeyCtrl = entry.HotkeyCtrl,
                HotkeyShift = entry.HotkeyShift,
                IpPbxEntityId = entry.IpPbxEntityId,
                IpPbxEntityType = entry.IpPbxEntityType,
                IpPbxSelectedNumberId = entry.IpPbxSelectedNumberId,
                IpPbxSiteId = entry.IpPbxSiteId,
                KeyCode = entry.KeyCode,
                Label = entry.Label,
                PluginContactId = entry.PluginContactId,
                PluginId = entry.PluginId,
                PluginSelectedNumberId = entry.PluginSelectedNumberId,
                UserBitmap = entry.UserBitmap,
                ScanCode = entry.ScanCode,
                SelectedLabelSource = entry.SelectedLabelSource,
                NameKeyList = list,
            };
        }

        /// <summary>
        /// Produces the client info for an entry. Command is recomputed as NameKeyNumber + 37001
        /// instead of being read from the stored Command. Nullable fields are collapsed: a missing
        /// IpPbxEntityType becomes QualilifiedEntityType.Unknown, and the selected label source,
        /// number source and number type fall back to their type defaults.
        /// </summary>
        internal static NameKeyListEntryInfo ToDtoInfo(this NameKeyListEntry entry)
        {
            return new NameKeyListEntryInfo
            {
                Command = entry.NameKeyNumber + 37001,
                DeleteForDial = entry.DeleteForDial,
                DialImmediately = entry.DialImmediately,
                DialNumber = entry.DialNumber,
                DirectCall = entry.DirectCall,
                HotkeyAlt = entry.HotkeyAlt,
                HotkeyCtrl = entry.HotkeyCtrl,
                HotkeyShift = entry.HotkeyShift,
                KeyCode = entry.KeyCode,
                IpPbxEntityId = entry.IpPbxEntityId,
                IpPbxEntityType = entry.IpPbxEntityType ?? QualilifiedEntityType.Unknown,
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
                IpPbxSelectedNumberType = entry.IpPbxSelectedNumberType.GetValueOrDefault(),
            };
        }

        /// <summary>
        /// Converts a blob hotkey into an entity row for the given list and position. Each modifier
        /// field is an integer, and any value above zero becomes true, while 0 or a negative value
        /// becomes false.
        /// </summary>
        public static HotKeyListEntry ToModel(this HotKeyStruct hotKey, HotKeyList hotKeyList, int number)
        {
            return new HotKeyListEntry
            {
                Command = hotKey.Command,
                HotKeyList = hotKeyList,
                HotkeyAlt = hotKey.Alt > 0,
                HotKeyNumber = number,
                HotkeyCtrl = hotKey.Ctrl > 0,
                HotkeyShift = hotKey.Shift > 0,
                KeyCode = hotKey.Key,
                ScanCode = hotKey.ScanCode,
            };
        }

        /// <summary>
        /// Copies the entity's key binding and position number into client info; the list link and
        /// ids are left behind.
        /// </summary>
        public static HotKeyInfo ToClientModel(this HotKeyListEntry entry)
        {
            return new HotKeyInfo
            {
                Command = entry.Command,
                HotkeyAlt = entry.HotkeyAlt,
                HotkeyCtrl = entry.HotkeyCtrl,
                HotkeyShift = entry.HotkeyShift,
                KeyCode = entry.KeyCode,
                ScanCode = entry.ScanCode,
                HotKeyNumber = entry.HotKeyNumber,
            };
        }

        /// <summary>
        /// Duplicates a hotkey entry under another list, keeping its number and key binding but not
        /// its entry id.
        /// </summary>
        public static HotKeyListEntry CopyEntry(this HotKeyListEntry entry, HotKeyList list)
        {
            return new HotKeyListEntry
            {
                Command = entry.Command,
                HotkeyAlt = entry.HotkeyAlt,
                HotkeyCtrl = entry.HotkeyCtrl,
                HotkeyShift = entry.HotkeyShift,
                KeyCode = entry.KeyCode,
                ScanCode = entry.ScanCode,
                HotKeyNumber = entry.HotKeyNumber,
                HotKeyList = list
            };
        }

        /// <summary>
        /// Creates an entity from client info for the given list. Unlike the ApplyToModel
        /// overloads, this also takes HotKeyNumber from its source.
        /// </summary>
        public static HotKeyListEntry ToModel(this HotKeyInfo entry, HotKeyList list)
        {
            return new HotKeyListEntry
            {
                Command = entry.Command,
                HotkeyAlt = entry.HotkeyAlt,
                HotkeyCtrl = entry.HotkeyCtrl,
                HotkeyShift = entry.HotkeyShift,
                KeyCode = entry.KeyCode,
                ScanCode = entry.ScanCode,
                HotKeyNumber = entry.HotKeyNumber,
                HotKeyList = list
            };
        }


        /// <summary>
        /// Updates an existing row in place from a blob hotkey, leaving its number and list
        /// unchanged. Modifiers above zero become true.
        /// </summary>
        public static void ApplyToModel(this HotKeyListEntry entry, HotKeyStruct hotKey)
        {
            entry.Command = hotKey.Command;
            entry.HotkeyAlt = hotKey.Alt > 0;
            entry.HotkeyCtrl = hotKey.Ctrl > 0;
            entry.HotkeyShift = hotKey.Shift > 0;
            entry.KeyCode = hotKey.Key;
            entry.ScanCode = hotKey.ScanCode;
        }

        /// <summary>
        /// Returns without changes when hotKey is null, so a missing client entry leaves the stored
        /// row as it was. HotKeyNumber is never updated here.
        /// </summary>
        public static void ApplyToModel(this HotKeyListEntry entry, HotKeyInfo hotKey)
        {
            if (hotKey == null)
                return;
            entry.Command = hotKey.Command;
            entry.HotkeyAlt = hotKey.HotkeyAlt;
            entry.HotkeyCtrl = hotKey.HotkeyCtrl;
            entry.HotkeyShift = hotKey.HotkeyShift;
            entry.KeyCode = hotKey.KeyCode;
            entry.ScanCode = hotKey.ScanCode;
        }

        /// <summary>
        /// Turns client info into the blob structure, writing 1 or 0 for each modifier. Only true
        /// or false survives a round trip: a blob Alt of 2 read through ToModel comes back here as
        /// 1.
        /// </summary>
        public static HotKeyStruct ToHotKeyStruct(this HotKeyInfo entry)
        {
            return new HotKeyStruct
            {
                Command = entry.Command,
                ScanCode = entry.ScanCode,
                Key = entry.KeyCode,
                Alt = entry.HotkeyAlt ? 1 : 0,
                Shift = entry.HotkeyShift ? 1 : 0,
                Ctrl = entry.HotkeyCtrl ? 1 : 0,
            };
        }

        /// <summary>
        /// Builds a line key entity from a blob setting at the given position. Each integer flag is
        /// true when above zero. WrapUpTimeout and both extension strings are copied as they are.
        /// </summary>
        public static LineKeyListEntry ToModel(this CLineKeySetting lineKey, LineKeyList lineKeyList, int number)
        {
            return new LineKeyListEntry
            {
                LineKeyNumber = number,
                LineKeyList = lineKeyList,
                Label = lineKey.Title,
                ExtensionOutgoing = lineKey.ExtensionOutGoing,
                DefaultLine = lineKey.DefaultLine > 0,
                ExtOutByAdmin = lineKey.ExtOutByAdmin > 0,
                HideDialNumber = lineKey.HideDialNumber > 0,
                EnableWrapUpTime = lineKey.EnableWrapUpTime > 0,
                WrapUpTimeout = lineKey.WrapUpTimeout,
                LineDisabled = lineKey.LineDisabled > 0,
                ExtensionsIncomming = lineKey.ExtensionInComing
            };
        }

        /// <summary>
        /// Maps the web model to a blob setting, writing 1 or 0 for each flag. A null WrapUpTimeout
        /// is written as 0. The web model's Index is not part of the blob setting, so the position
        /// does not travel with it.
        /// </summary>
        public static CLineKeySetting ToBlobModel(this LineKey lineKey)
        {
            return new CLineKeySetting
            {
                Title = lineKey.Label,
                ExtensionOutGoing = lineKey.ExtensionOutgoing,
                DefaultLine = lineKey.IsDefault ? 1 : 0,
                ExtOutByAdmin = lineKey.ExtOutByAdmin ? 1 : 0,
                HideDialNumber = lineKey.IsDialNumberHidden ? 1 : 0,
                EnableWrapUpTime = lineKey.IsWrapUpTimeEnabled ? 1 : 0,
                WrapUpTimeout = lineKey.WrapUpTimeout.GetValueOrDefault(),
                LineDisabled = lineKey.Disabled ? 1 : 0,
                ExtensionInComing = lineKey.ExtensionsIncoming
            };
        }

        /// <summary>
        /// Updates an entity in place from a blob setting, using the same above-zero flag rule as
        /// ToModel. The line number and list are left unchanged.
        /// </summary>
        public static void ApplyToModel(this LineKeyListEntry entry, CLineKeySetting setting)
        {
            entry.Label = setting.Title;
            entry.ExtensionOutgoing = setting.ExtensionOutGoing;
            entry.DefaultLine = setting.DefaultLine > 0 ;
            entry.ExtOutByAdmin = setting.ExtOutByAdmin > 0;
            entry.HideDialNumber = setting.HideDialNumber > 0;
            entry.EnableWrapUpTime = setting.EnableWrapUpTime > 0 ;
            entry.WrapUpTimeout = setting.WrapUpTimeout;
            entry.LineDisabled = setting.LineDisabled > 0;
            entry.ExtensionsIncomming = setting.ExtensionInComing;
        }

        /// <summary>
        /// Uses the same mapping as ToBlobModel but starts from the entity, so an entity and a web
        /// model with equal values yield identical blob settings.
        /// </summary>
        public static CLineKeySetting ToCLineKeySetting(this LineKeyListEntry entry)
        {
            return new CLineKeySetting
            {
                Title = entry.Label,
                ExtensionOutGoing = entry.ExtensionOutgoing,
                DefaultLine = entry.DefaultLine ? 1 : 0,
                ExtOutByAdmin = entry.ExtOutByAdmin ? 1 : 0,
                HideDialNumber = entry.HideDialNumber ? 1 : 0,
                EnableWrapUpTime = entry.EnableWrapUpTime ? 1 : 0,
                WrapUpTimeout = entry.WrapUpTimeout.GetValueOrDefault(),
                LineDisabled = entry.LineDisabled ? 1 : 0,
                ExtensionInComing = entry.ExtensionsIncomming
            };
        }

        /// <summary>
        /// Builds the web model. Index carries the entity's LineKeyNumber, so the client sees the
        /// key's position.
        /// </summary>
        public static LineKey ToWebModel(this LineKeyListEntry entry)
        {
            return new LineKey
            {
                Label = entry.Label,
                ExtensionOutgoing = entry.ExtensionOutgoing,
                IsDefault = entry.DefaultLine,
                ExtOutByAdmin = entry.ExtOutByAdmin,
                IsDialNumberHidden = entry.HideDialNumber,
                IsWrapUpTimeEnabled = entry.EnableWrapUpTime,
                WrapUpTimeout = entry.WrapUpTimeout,
                Disabled = entry.LineDisabled,
                ExtensionsIncoming = entry.ExtensionsIncomming,
                Index = entry.LineKeyNumber
            };
        }

        /// <summary>
        /// Builds the web model straight from a blob setting. The blob setting holds no position
        /// here, so Index comes from lineKeyNumber.
        /// </summary>
        public static LineKey ToWebModel(this CLineKeySetting entry, int lineKeyNumber)
        {
            return new LineKey
            {
                Label = entry.Title,
                ExtensionOutgoing = entry.ExtensionOutGoing,
                IsDefault = entry.DefaultLine > 0,
                ExtOutByAdmin = entry.ExtOutByAdmin > 0,
                IsDialNumberHidden = entry.HideDialNumber > 0,
                IsWrapUpTimeEnabled = entry.EnableWrapUpTime > 0,
                WrapUpTimeout = entry.WrapUpTimeout,
                Disabled = entry.LineDisabled > 0,
                ExtensionsIncoming = entry.ExtensionInComing,
                Index = lineKeyNumber
            };
        }

        /// <summary>
        /// Duplicates the entry under another list, keeping its number and settings but not its id.
        /// </summary>
        public static LineKeyListEntry CopyEntry(this LineKeyListEntry entry, LineKeyList list)
        {
            return new LineKeyListEntry
            {
                Label = entry.Label,
                ExtensionOutgoing = entry.ExtensionOutgoing,
                DefaultLine = entry.DefaultLine,
                ExtOutByAdmin = entry.ExtOutByAdmin,
                HideDialNumber = entry.HideDialNumber,
                EnableWrapUpTime = entry.EnableWrapUpTime,
                WrapUpTimeout = entry.WrapUpTimeout,
                LineDisabled = entry.LineDisabled,
                ExtensionsIncomming = entry.ExtensionsIncomming,
                LineKeyNumber = entry.LineKeyNumber,
                LineKeyList = list,
            };
        }


        /// <summary>
        /// Creates a tab entity from a blob tab. TabNumber comes from the caller's number, not from
        /// the blob tab; page number, title and group are copied.
        /// </summary>
        public static Tab ToModel(this CTab tab, TabList tabList, int number)
        {
            return new Tab
            {

                PageNumber = tab.PageNumber,
                Title = tab.Title,
                GroupId = tab.GroupID,
                TabList = tabList,
                TabNumber = number,
            };
        }

        /// <summary>
        /// Updates page, title and group in place. TabNumber and the list are kept, so the tab
        /// keeps its position.
        /// </summary>
        public static void ApplyToModel(this Tab entry, CTab tab)
        {
            entry.GroupId = tab.GroupID;
            entry.PageNumber = tab.PageNumber;
            entry.Title = tab.Title;
        }

        /// <summary>
        /// Creates a phone setting entity for userId from the blob structure, with Created and
        /// Updated both set to the current local time. MaxProgKeyCount is the length of the prog
        /// key array, or 0 when the array is null, and in that case PhoneSettingProgKeys stays
        /// null. The child rows are linked only through the parent's collection, because their
        /// PhoneSetting property is not set here.
        /// </summary>
        public static PhoneSetting ToModel(this CPhoneSettings setting, int userId)
        {
            return new PhoneSetting
            {
                UserId = userId,
                PhoneType = setting.PhoneType,
                Created = DateTime.Now,
                Updated = DateTime.Now,
                LabelContrastValue = setting.LabelContrastValue,
                LcdContrastValue = setting.LcdContrastValue,
                MaxProgKeyCount = setting.m_ProgKeySettings?.Length ?? 0,
                OptionLabelContrastValue1 = setting.OptionLabelContrastValue1,
                OptionLabelContrastValue2 = setting.OptionLabelContrastValue2,
                OptionLabelContrastValue3 = setting.OptionLabelContrastValue3,
                OptionLabelContrastValue4 = setting.OptionLabelContrastValue4,
                RingingToneExternal = setting.RingingToneExternal,
                VolumeOfRingingToneExternal = setting.VolumeOfRingingToneExternal,
                VolumeOfHandsfreeSpeaker = setting.VolumeOfHandsfreeSpeaker,
                VolumeOfHandsetSpeaker = setting.VolumeOfHandsetSpeaker,
                VolumeOfHeadsetSpeaker = setting.VolumeOfHeadsetSpeaker,
                VolumeOfHandsfreeMicrophone = setting.VolumeOfHandsfreeMicrophone,
                SelfLabelingFlags = (int)setting.SelfLabelingFlags,
                RingingToneInternal = setting.RingingToneInternal,
                VolumeOfRingingToneInternal = setting.VolumeOfRingingToneInternal,
                PhoneSettingProgKeys = setting.m_ProgKeySettings?.Select(p => new PhoneSettingProgKey
                {
                    ItspKeyCode = p.ItspKeyCode,
                    Mapping = p.Mapping,
                    SortOfKey = p.SortOfKey
                }).ToList()

            };
        }

        /// <summary>
        /// Clones a phone setting for another user with fresh Created and Updated times and new
        /// child prog key rows. SelfLabelingFlags is read through Value, which throws
        /// InvalidOperationException when the nullable has no value. PhoneSettingProgKeys must not
        /// be null.
        /// </summary>
        public static PhoneSetting Copy(this PhoneSetting setting, int userId)
        {
            var targetSettings = new PhoneSetting
            {
                UserId = userId,
                PhoneType = setting.PhoneType,
                Created = DateTime.Now,
                Updated = DateTime.Now,
                LabelContrastValue = setting.LabelContrastValue,
                LcdContrastValue = setting.LcdContrastValue,
                MaxProgKeyCount = setting.MaxProgKeyCount,
                OptionLabelContrastValue1 = setting.OptionLabelContrastValue1,
                OptionLabelContrastValue2 = setting.OptionLabelContrastValue2,
                OptionLabelContrastValue3 = setting.OptionLabelContrastValue3,
                OptionLabelContrastValue4 = setting.OptionLabelContrastValue4,
                RingingToneExternal = setting.RingingToneExternal,
                VolumeOfRingingToneExternal = setting.VolumeOfRingingToneExternal,
                VolumeOfHandsfreeSpeaker = setting.VolumeOfHandsfreeSpeaker,
                VolumeOfHandsetSpeaker = setting.VolumeOfHandsetSpeaker,
                VolumeOfHeadsetSpeaker = setting.VolumeOfHeadsetSpeaker,
                VolumeOfHandsfreeMicrophone = setting.VolumeOfHandsfreeMicrophone,
                SelfLabelingFlags = setting.SelfLabelingFlags.Value,
                RingingToneInternal = setting.RingingToneInternal,
                VolumeOfRingingToneInternal = setting.VolumeOfRingingToneInternal,
            };

            // The children are built after the parent exists so that each can reference
            // targetSettings. An object initializer cannot refer to the object it is still
            // creating.
            targetSettings.PhoneSettingProgKeys = setting.PhoneSettingProgKeys.Select(p => new PhoneSettingProgKey
            {
                ItspKeyCode = p.ItspKeyCode,
                Mapping = p.Mapping,
                SortOfKey = p.SortOfKey,
                PhoneSetting = targetSettings
            }).ToList();

            return targetSettings;
        }

        /// <summary>
        /// Merges a blob phone setting into a tracked entity. Scalar fields are overwritten first.
        /// The prog key rows are then reconciled by ItspKeyCode: rows whose code is absent from the
        /// blob are removed through the context, rows whose code is present take Mapping and
        /// SortOfKey from the first blob item with that code, and codes not yet stored become new
        /// rows. PhoneType, UserId and Created are not touched.
        /// </summary>
        public static void ApplyToModel(this PhoneSetting entry, UserProfileContext context, CPhoneSettings phoneSetting)
        {
            entry.RingingToneInternal = phoneSetting.RingingToneInternal;
            entry.VolumeOfRingingToneInternal = phoneSetting.VolumeOfRingingToneInternal;
            entry.RingingToneExternal = phoneSetting.RingingToneExternal;
            entry.VolumeOfRingingToneExternal = phoneSetting.VolumeOfRingingToneExternal;
            entry.VolumeOfHandsfreeSpeaker = phoneSetting.VolumeOfHandsfreeSpeaker;
            entry.VolumeOfHandsetSpeaker = phoneSetting.VolumeOfHandsetSpeaker;
            entry.VolumeOfHeadsetSpeaker = phoneSetting.VolumeOfHeadsetSpeaker;
            entry.VolumeOfHandsfreeMicrophone = phoneSetting.VolumeOfHandsfreeMicrophone;
            entry.LabelContrastValue = phoneSetting.LabelContrastValue;
            entry.LcdContrastValue = phoneSetting.LcdContrastValue;
            // MaxProgKeyCount follows the incoming array length, and a null array gives 0.
            entry.MaxProgKeyCount = phoneSetting.m_ProgKeySettings?.Length ?? 0;
            entry.OptionLabelContrastValue1 = phoneSetting.OptionLabelContrastValue1;
            entry.OptionLabelContrastValue2 = phoneSetting.OptionLabelContrastValue2;
            entry.OptionLabelContrastValue3 = phoneSetting.OptionLabelContrastValue3;
            entry.OptionLabelContrastValue4 = phoneSetting.OptionLabelContrastValue4;
            // The blob flags are cast to int. In an unchecked context, values above int.MaxValue
            // keep their bit pattern and come out negative. The uint cast in ToCPhoneSettings
            // restores them.
            entry.SelfLabelingFlags = (int)phoneSetting.SelfLabelingFlags;

            // A null array is treated as empty, so every stored key row becomes obsolete and is
            // removed.
            var progKeySettings = phoneSetting.m_ProgKeySettings ?? new CProgKeySetting[0];
            // Both code lists are captured before any change, so the removals and additions below
            // are decided from the state on entry.
            var incomingCodes = progKeySettings.Select(x => x.ItspKeyCode).ToList();
            var existingCodes = entry.PhoneSettingProgKeys.Select(x => x.ItspKeyCode).ToList();

            // Example: stored codes {1, 2} and incoming {2, 3} make row 1 obsolete, update row 2
            // and add code 3. If the incoming array holds code 3 twice, both items land in
            // newCodes and two rows are added.
            var obsoleteEntities = entry.PhoneSettingProgKeys.Where(x => !incomingCodes.Contains(x.ItspKeyCode)).ToList();
            var newCodes = progKeySettings.Where(x => !existingCodes.Contains(x.ItspKeyCode)).ToList();

            //Remove not existing codes
            context.PhoneSettingProgKeys.RemoveRange(obsoleteEntities);

            //Update existing Codes
            foreach (var entryPhoneSettingProgKey in entry.PhoneSettingProgKeys)
            {
                // Obsolete rows may still be in the collection during this loop. They find no
                // match and are skipped by the null check.
                var matchedCode = progKeySettings.FirstOrDefault(x => x.ItspKeyCode == entryPhoneSettingProgKey.ItspKeyCode);
                if (matchedCode == null)
                    continue;

                // ItspKeyCode is rewritten with the value it already matched, so only Mapping and
                // SortOfKey can actually change.
                entryPhoneSettingProgKey.ItspKeyCode = matchedCode.ItspKeyCode;
                entryPhoneSettingProgKey.Mapping = matchedCode.Mapping;
                entryPhoneSettingProgKey.SortOfKey = matchedCode.SortOfKey;

            }

            //Add new codes
            foreach (var newCode in newCodes)
            {
                // New rows are added in a separate loop after the updates, so the collection is
                // not changed while the loop over it runs. Each new row points back to entry.
                entry.PhoneSettingProgKeys.Add(new PhoneSettingProgKey()
                {
                    Mapping = newCode.Mapping,
                    ItspKeyCode = newCode.ItspKeyCode,
                    SortOfKey = newCode.SortOfKey,
                    PhoneSetting = entry
                });

            }

            // The tracker is queried only after all assignments so that it sees them. Only the
            // Modified state counts here: removed rows are Deleted and new rows are Added. A merge
            // that only adds or removes keys therefore does not refresh Updated through these
            // checks.
            if (context.ChangeTracker.Entries<PhoneSetting>().Any(x => x.State == EntityState.Modified && x.Entity.PhoneSettingId == entry.PhoneSettingId))
                entry.Updated = DateTime.UtcNow;

            if (context.ChangeTracker.Entries<PhoneSettingProgKey>().Any(x => x.State == EntityState.Modified && x.Entity.PhoneSettingId == entry.PhoneSettingId))
                entry.Updated = DateTime.UtcNow;
        }


        /// <summary>
        /// Copies an entity into the DTO, including UserId and PhoneType. Created and Updated are
        /// set to the current local time instead of the entity's stored times. A null prog key
        /// collection stays null in the DTO.
        /// </summary>
        public static PhoneSettingDto ToModelDto(this PhoneSetting setting)
        {
            return new PhoneSettingDto
            {
                UserId = setting.UserId,
                PhoneType = setting.PhoneType,
                Created = DateTime.Now,
                Updated = DateTime.Now,
                LabelContrastValue = setting.LabelContrastValue,
                LcdContrastValue = setting.LcdContrastValue,
                MaxProgKeyCount = setting.MaxProgKeyCount,
                OptionLabelContrastValue1 = setting.OptionLabelContrastValue1,
                OptionLabelContrastValue2 = setting.OptionLabelContrastValue2,
                OptionLabelContrastValue3 = setting.OptionLabelContrastValue3,
                OptionLabelContrastValue4 = setting.OptionLabelContrastValue4,
                RingingToneExternal = setting.RingingToneExternal,
                VolumeOfRingingToneExternal = setting.VolumeOfRingingToneExternal,
                VolumeOfHandsfreeSpeaker = setting.VolumeOfHandsfreeSpeaker,
                VolumeOfHandsetSpeaker = setting.VolumeOfHandsetSpeaker,
                VolumeOfHeadsetSpeaker = setting.VolumeOfHeadsetSpeaker,
                VolumeOfHandsfreeMicrophone = setting.VolumeOfHandsfreeMicrophone,
                SelfLabelingFlags = setting.SelfLabelingFlags,
                RingingToneInternal = setting.RingingToneInternal,
                VolumeOfRingingToneInternal = setting.VolumeOfRingingToneInternal,
                PhoneSettingProgKeys = setting.PhoneSettingProgKeys?.Select(p => new PhoneSettingProgKeyDto
                {
                    ItspKeyCode = p.ItspKeyCode,
                    Mapping = p.Mapping,
                    SortOfKey = p.SortOfKey
                }).ToList()

            };

        }

        /// <summary>
        /// Builds a new entity for userId from a DTO, with fresh timestamps. MaxProgKeyCount is
        /// taken from the DTO as given, not from the number of keys.
        /// </summary>
        public static PhoneSetting ToModel(this PhoneSettingDto setting, int userId)
        {
            var item =  new PhoneSetting
            {
                UserId = userId,
                PhoneType = setting.PhoneType,
                Created = DateTime.Now,
                Updated = DateTime.Now,
                LabelContrastValue = setting.LabelContrastValue,
                LcdContrastValue = setting.LcdContrastValue,
                MaxProgKeyCount = setting.MaxProgKeyCount,
                OptionLabelContrastValue1 = setting.OptionLabelContrastValue1,
                OptionLabelContrastValue2 = setting.OptionLabelContrastValue2,
                OptionLabelContrastValue3 = setting.OptionLabelContrastValue3,
                OptionLabelContrastValue4 = setting.OptionLabelContrastValue4,
                RingingToneExternal = setting.RingingToneExternal,
                VolumeOfRingingToneExternal = setting.VolumeOfRingingToneExternal,
                VolumeOfHandsfreeSpeaker = setting.VolumeOfHandsfreeSpeaker,
                VolumeOfHandsetSpeaker = setting.VolumeOfHandsetSpeaker,
                VolumeOfHeadsetSpeaker = setting.VolumeOfHeadsetSpeaker,
                VolumeOfHandsfreeMicrophone = setting.VolumeOfHandsfreeMicrophone,
                SelfLabelingFlags = setting.SelfLabelingFlags,
                RingingToneInternal = setting.RingingToneInternal,
                VolumeOfRingingToneInternal = setting.VolumeOfRingingToneInternal,
                PhoneSettingProgKeys = setting.PhoneSettingProgKeys?.Select(p => new PhoneSettingProgKey
                {
                    ItspKeyCode = p.ItspKeyCode,
                    Mapping = p.Mapping,
                    SortOfKey = p.SortOfKey
                }).ToList()

            };

            // Each child needs its PhoneSetting reference set to the new parent. The projection in
            // the initializer cannot do that because item does not exist yet. A null key list is
            // skipped.
            if (item.PhoneSettingProgKeys != null)
            {
                foreach (var phoneSettingProgKey in item.PhoneSettingProgKeys)
                {
                    phoneSettingProgKey.PhoneSetting = item;
                }
            }

            return item;
        }


        /// <summary>
        /// Performs the same merge as ApplyToModel, but from a DTO: scalar values are copied, key
        /// rows are reconciled by ItspKeyCode, and MaxProgKeyCount becomes the incoming key count.
        /// It never touches Updated, PhoneType or UserId. setting.PhoneSettingProgKeys must not be
        /// null; an empty list removes every stored row.
        /// </summary>
        public static void ApplyToModelFromDto(this PhoneSetting entry, UserProfileContext context, PhoneSettingDto setting)
        {
            entry.RingingToneInternal = setting.RingingToneInternal;
            entry.VolumeOfRingingToneInternal = setting.VolumeOfRingingToneInternal;
            entry.RingingToneExternal = setting.RingingToneExternal;
            entry.VolumeOfRingingToneExternal = setting.VolumeOfRingingToneExternal;
            entry.VolumeOfHandsfreeSpeaker = setting.VolumeOfHandsfreeSpeaker;
            entry.VolumeOfHandsetSpeaker = setting.VolumeOfHandsetSpeaker;
            entry.VolumeOfHeadsetSpeaker = setting.VolumeOfHeadsetSpeaker;
            entry.VolumeOfHandsfreeMicrophone = setting.VolumeOfHandsfreeMicrophone;
            entry.LabelContrastValue = setting.LabelContrastValue;
            entry.LcdContrastValue = setting.LcdContrastValue;
            entry.OptionLabelContrastValue1 = setting.OptionLabelContrastValue1;
            entry.OptionLabelContrastValue2 = setting.OptionLabelContrastValue2;
            entry.OptionLabelContrastValue3 = setting.OptionLabelContrastValue3;
            entry.OptionLabelContrastValue4 = setting.OptionLabelContrastValue4;
            entry.SelfLabelingFlags = setting.SelfLabelingFlags;

            // Example: stored codes {10, 11} and DTO codes {11} remove row 10 and give row 11 the
            // DTO's Mapping and SortOfKey; nothing is added.
            var incomingCodes = setting.PhoneSettingProgKeys.Select(x => x.ItspKeyCode).ToList();
            var existingCodes = entry.PhoneSettingProgKeys.Select(x => x.ItspKeyCode).ToList();

            var obsoleteEntities = entry.PhoneSettingProgKeys.Where(x => !incomingCodes.Contains(x.ItspKeyCode)).ToList();
            var newCodes = setting.PhoneSettingProgKeys.Where(x => !existingCodes.Contains(x.ItspKeyCode)).ToList();

            //Remove not existing codes
            context.PhoneSettingProgKeys.RemoveRange(obsoleteEntities);

            //Update existing Codes
            foreach (var entryPhoneSettingProgKey in entry.PhoneSettingProgKeys)
            {
                // Rows whose code is not in the DTO get null here and are left alone, since they
                // were already handed to RemoveRange.
                var matchedCode = setting.PhoneSettingProgKeys.FirstOrDefault(x => x.ItspKeyCode == entryPhoneSettingProgKey.ItspKeyCode);
                if (matchedCode == null)
                    continue;

                entryPhoneSettingProgKey.ItspKeyCode = matchedCode.ItspKeyCode;
                entryPhoneSettingProgKey.Mapping = matchedCode.Mapping;
                entryPhoneSettingProgKey.SortOfKey = matchedCode.SortOfKey;

            }

            //Add new codes
            foreach (var newCode in newCodes)
            {
                // New rows point back to entry. As in the blob merge, they are added only after
                // the update loop has finished.
                entry.PhoneSettingProgKeys.Add(new PhoneSettingProgKey()
                {
                    Mapping = newCode.Mapping,
                    ItspKeyCode = newCode.ItspKeyCode,
                    SortOfKey = newCode.SortOfKey,
                    PhoneSetting = entry
                });

            }

            // Set last, from the number of incoming keys rather than the number of rows the entity
            // now holds. With duplicate codes the two can differ: stored {3} and DTO {3, 3} leave
            // one row but a count of 2.
            entry.MaxProgKeyCount = setting.PhoneSettingProgKeys?.Count ?? 0;
        }

        /// <summary>
        /// Builds the blob structure from a DTO. Missing tone and volume values become 0, and
        /// SelfLabelingFlags is cast to uint. NumberOfProgKeys comes from MaxProgKeyCount, not the
        /// list size. The key array is sorted by ItspKeyCode, so codes {7, 2, 5} are written as 2,
        /// 5, 7, and a null key list gives a null array.
        /// </summary>
        public static CPhoneSettings ToCPhoneSettings(this PhoneSettingDto setting)
        {
            return new CPhoneSettings
            {
                PhoneType = setting.PhoneType,
                LabelContrastValue = setting.LabelContrastValue,
                LcdContrastValue = setting.LcdContrastValue,
                NumberOfProgKeys = setting.MaxProgKeyCount,
                OptionLabelContrastValue1 = setting.OptionLabelContrastValue1,
                OptionLabelContrastValue2 = setting.OptionLabelContrastValue2,
                OptionLabelContrastValue3 = setting.OptionLabelContrastValue3,
                OptionLabelContrastValue4 = setting.OptionLabelContrastValue4,
                RingingToneExternal = setting.RingingToneExternal.GetValueOrDefault(),
                VolumeOfRingingToneExternal = setting.VolumeOfRingingToneExternal.GetValueOrDefault(),
                VolumeOfHandsfreeSpeaker = setting.VolumeOfHandsfreeSpeaker.GetValueOrDefault(),
                VolumeOfHandsetSpeaker = setting.VolumeOfHandsetSpeaker.GetValueOrDefault(),
                VolumeOfHeadsetSpeaker = setting.VolumeOfHeadsetSpeaker.GetValueOrDefault(),
                VolumeOfHandsfreeMicrophone = setting.VolumeOfHandsfreeMicrophone.GetValueOrDefault(),
                SelfLabelingFlags = (uint)setting.SelfLabelingFlags.GetValueOrDefault(),
                RingingToneInternal = setting.RingingToneInternal.GetValueOrDefault(),
                VolumeOfRingingToneInternal = setting.VolumeOfRingingToneInternal.GetValueOrDefault(),
                m_ProgKeySettings = setting.PhoneSettingProgKeys?.OrderBy(x => x.ItspKeyCode).Select(x => new CProgKeySetting { ItspKeyCode = x.ItspKeyCode, Mapping = x.Mapping, SortOfKey = x.SortOfKey }).ToArray()
            };
        }

        /// <summary>
        /// Copies a stored callback item to the request shape unchanged, Time included.
        /// </summary>
        public static CallbackOnBusyRequest ToClientModel(this CallbackOnBusyItem entry)
        {
            return new CallbackOnBusyRequest
            {
                ItemId = entry.ItemId,
                Time = entry.Time,
                PeersNumber = entry.PeersNumber,
                PeersPbxUserName = entry.PeersPbxUserName,
                PeerUserId = entry.PeerUserId,
                OwnExtension = entry.OwnExtension,
                Singaled = entry.Singaled,
                OwnLine = entry.OwnLine,
            };
        }

        /// <summary>
        /// Writes Time in the round-trip "o" format, which keeps the fractional seconds and the
        /// DateTimeKind: Z for UTC, an offset for local, and nothing for unspecified. This lets the
        /// ToClientModel overload below restore the same value.
        /// </summary>
        public static CallbackOnBusyRequestWebDto ToWebDtoModel(this CallbackOnBusyRequest entry)
        {
            return new CallbackOnBusyRequestWebDto
            {
                ItemId = entry.ItemId,
                Time = entry.Time.ToString("o"),
                PeersNumber = entry.PeersNumber,
                PeersPbxUserName = entry.PeersPbxUserName,
                PeerUserId = entry.PeerUserId,
                OwnExtension = entry.OwnExtension,
                Singaled = entry.Singaled,
                OwnLine = entry.OwnLine,
            };
        }

        /// <summary>
        /// Parses Time with RoundtripKind, so a string produced by ToWebDtoModel comes back with
        /// its original Kind. A null string throws ArgumentNullException, and a malformed one
        /// throws FormatException.
        /// </summary>
        public static CallbackOnBusyRequest ToClientModel(this CallbackOnBusyRequestWebDto entry)
        {
            return new CallbackOnBusyRequest
            {
                ItemId = entry.ItemId,
                Time = DateTime.Parse(entry.Time, null, System.Globalization.DateTimeStyles.RoundtripKind),
                PeersNumber = entry.PeersNumber,
                PeersPbxUserName = entry.PeersPbxUserName,
                PeerUserId = entry.PeerUserId,
                OwnExtension = entry.OwnExtension,
                Singaled = entry.Singaled,
                OwnLine = entry.OwnLine,
            };
        }


        /// <summary>
        /// Updates a stored item in place from a request. ItemId and the list link are kept.
        /// </summary>
        public static void ApplyToModel(this CallbackOnBusyItem entry, CallbackOnBusyRequest request)
        {
            entry.OwnExtension = request.OwnExtension;
            entry.OwnLine = request.OwnLine;
            entry.PeerUserId = request.PeerUserId;
            entry.PeersNumber = request.PeersNumber;
            entry.PeersPbxUserName = request.PeersPbxUserName;
            entry.Singaled = request.Singaled;
            entry.Time = request.Time;
        }

        /// <summary>
        /// Updates a stored item from a blob item. Signaled above zero means true. Time is rebuilt
        /// from separate fields with zero milliseconds, and an out-of-range part such as month 0
        /// makes the DateTime constructor throw ArgumentOutOfRangeException.
        /// </summary>
        public static void ApplyToModel(this CallbackOnBusyItem entry, CCallbackOnBusyItem request)
        {
            entry.OwnExtension = request.OwnExtension;
            entry.OwnLine = request.OwnLine;
            entry.PeerUserId = request.PeerUserId;
            entry.PeersNumber = request.PeersNumber;
            entry.PeersPbxUserName = request.PeersPbxUserName;
            entry.Singaled = request.Signaled > 0;
            entry.Time = new DateTime(request.Year, request.Month, request.Day, request.Hour, request.Minute, request.Second, 0);
        }

        /// <summary>
        /// Splits Time into its date and time parts to whole seconds. Milliseconds and DateTimeKind
        /// are lost, so 10:15:30.750 is stored as 10:15:30. A null PeerUserId becomes 0.
        /// </summary>
        public static CCallbackOnBusyItem ToBlobModel(this CallbackOnBusyRequest request)
        {
            return new CCallbackOnBusyItem
            {
                ItemId = request.ItemId,
                OwnExtension = request.OwnExtension,
                OwnLine = request.OwnLine,
                PeerUserId = request.PeerUserId.GetValueOrDefault(),
                PeersNumber = request.PeersNumber,
                PeersPbxUserName = request.PeersPbxUserName,
                Signaled = request.Singaled ? 1 : 0,
                Day = request.Time.Day,
                Month = request.Time.Month,
                Year = request.Time.Year,
                Hour = request.Time.Hour,
                Minute = request.Time.Minute,
                Second = request.Time.Second,
            };
        }

        /// <summary>
        /// Creates a stored item from a request under the given list. Both the navigation and
        /// CallbackOnBusyListId are set, so list must not be null.
        /// </summary>
        public static CallbackOnBusyItem ToModel(this CallbackOnBusyRequest request, CallbackOnBusyList list)
        {
            return new CallbackOnBusyItem
            {
                OwnExtension = request.OwnExtension,
                OwnLine = request.OwnLine,
                PeerUserId = request.PeerUserId,
                PeersNumber = request.PeersNumber,
                PeersPbxUserName = request.PeersPbxUserName,
                Singaled = request.Singaled,
                Time = request.Time,
                CallbackOnBusyList = list,
                CallbackOnBusyListId = list.CallbackOnBusyListId,
                ItemId = request.ItemId,
            };
        }

        /// <summary>
        /// Creates a stored item from a blob item, using the same Signaled and Time rules as the
        /// blob ApplyToModel overload. CallbackOnBusyItemNumber starts at 0, and list must not be
        /// null.
        /// </summary>
        public static CallbackOnBusyItem ToModel(this CCallbackOnBusyItem request, CallbackOnBusyList list)
        {
            return new CallbackOnBusyItem
            {
                OwnExtension = request.OwnExtension,
                CallbackOnBusyItemNumber = 0,
                OwnLine = request.OwnLine,
                PeerUserId = request.PeerUserId,
                PeersNumber = request.PeersNumber,
                PeersPbxUserName = request.PeersPbxUserName,
                Singaled = request.Signaled > 0,
                Time = new DateTime(request.Year, request.Month, request.Day, request.Hour, request.Minute, request.Second, 0),
                CallbackOnBusyList = list,
                CallbackOnBusyListId = list.CallbackOnBusyListId,
                ItemId = request.ItemId,
            };
        }

        /// <summary>
        /// Copies a tab entity to its web model, including its TabNumber position.
        /// </summary>
        public static TabInfo ToWebModel(this Tab entry)
        {
            return new TabInfo
            {
                GroupId = entry.GroupId,
                PageNumber = entry.PageNumber,
                TabNumber = entry.TabNumber,
                Title = entry.Title,
            };
        }

        /// <summary>
        /// Unlike the blob overload, this one also moves the tab to request.TabNumber.
        /// </summary>
        public static void ApplyToModel(this Tab entry, TabInfo request)
        {
            entry.TabNumber = request.TabNumber;
            entry.GroupId = request.GroupId;
            entry.PageNumber = request.PageNumber;
            entry.Title = request.Title;
        }

        /// <summary>
        /// Creates a tab under list, setting both the navigation and TabListId, so list must not be
        /// null.
        /// </summary>
        public static Tab ToModel(this TabInfo request, TabList list)
        {
            return new Tab
            {
                TabList = list,
                TabNumber = request.TabNumber,
                GroupId = request.GroupId,
                PageNumber = request.PageNumber,
                Title = request.Title,
                TabListId = list.TabListId,
            };
        }

        /// <summary>
        /// Maps a profile entry to a key/value pair in which a string value wins. ValueInt is
        /// passed on only when ValueString is null, so ValueString "abc" with ValueInt 4 yields
        /// only "abc".
        /// </summary>
        public static KeyValuePairInfo ToClientModel(this ProfileEntry entry)
        {
            var clientEntry = new KeyValuePairInfo
            {
                Key = entry.Key,
                ValueInt = entry.ValueString == null ? entry.ValueInt : null,
                ValueString = entry.ValueString,
            };

            clientEntry.HandlePredefinedKey();

            return clientEntry;
        }

        /// <summary>
        /// Applies the same string-over-int rule to client user data. The key name is read through
        /// ClientUserDataKey, so that navigation must be loaded or loadable, or reading Name fails.
        /// </summary>
        public static KeyValuePairInfo ToClientModel(this ClientUserDataListEntry entry)
        {
            var clientEntry = new KeyValuePairInfo
            {
                Key = entry.ClientUserDataKey.Name,
                ValueInt = entry.ValueString == null ? entry.ValueInt : (int?)null,
                ValueString = entry.ValueString,
            };

            clientEntry.HandlePredefinedKey();

            return clientEntry;
        }

        /// <summary>
        /// Duplicates the entry under another list, copying UserDataKey and both values but not the
        /// ClientUserDataKey navigation.
        /// </summary>
        public static ClientUserDataListEntry CopyEntry(this ClientUserDataListEntry entry, ClientUserDataList list)
        {
            return new ClientUserDataListEntry
            {
                ValueString = entry.ValueString,
                ValueInt = entry.ValueInt,
                UserDataKey = entry.UserDataKey,
                ClientUserDataList = list
            };
        }

        /// <summary>
        /// Copies a URL key entry to client info, including its ids and number.
        /// </summary>
        public static UrlKeyInfo ToClientModel(this UrlKeyListEntry entry)
        {
            var item = new UrlKeyInfo
            {
                CommandLine = entry.CommandLine,
                CurrentDirectory = entry.CurrentDirectory,
                Label = entry.Label,
                UrlKeyListEntryId = entry.UrlKeyListEntryId,
                UrlKeyListId = entry.UrlKeyListId,
                UrlKeyNumber = entry.UrlKeyNumber,
                UserBitmap = entry.UserBitmap
            };

            return item;
        }

        /// <summary>
        /// Duplicates the entry under list, but keeps the source's UrlKeyListEntryId and
        /// UrlKeyListId alongside the new UrlKeyList navigation.
        /// </summary>
        public static UrlKeyListEntry CopyEntry(this UrlKeyListEntry entry, UrlKeyList list)
        {
            var model = new UrlKeyListEntry
            {
                CommandLine = entry.CommandLine,
                CurrentDirectory = entry.CurrentDirectory,
                Label = entry.Label,
                UrlKeyListEntryId = entry.UrlKeyListEntryId,
                UrlKeyListId = entry.UrlKeyListId,
                UrlKeyNumber = entry.UrlKeyNumber,
                UserBitmap = entry.UserBitmap,
                UrlKeyList = list
            };

            return model;
        }

        /// <summary>
        /// Updates the entry in place from client info, including UrlKeyNumber. The ids are left as
        /// they are.
        /// </summary>
        public static void ApplyToModel(this UrlKeyListEntry entry, UrlKeyInfo info)
        {
            entry.CommandLine = info.CommandLine;
            entry.CurrentDirectory = info.CurrentDirectory;
            entry.Label = info.Label;
            entry.UrlKeyNumber = info.UrlKeyNumber;
            entry.UserBitmap = info.UserBitmap;
        }

        /// <summary>
        /// An entry is empty when its command line, directory, label and bitmap are all null or
        /// empty. UrlKeyNumber is ignored, so a numbered slot with no content counts as empty.
        /// </summary>
        public static bool IsEmpty(this UrlKeyListEntry entry)
        {
            return string.IsNullOrEmpty(entry.CommandLine) &&
                   string.IsNullOrEmpty(entry.CurrentDirectory) &&
                   string.IsNullOrEmpty(entry.Label) &&
                   string.IsNullOrEmpty(entry.UserBitmap);
        }

        /// <summary>
        /// Applies the same rule to client info, so an entry and the info built from it agree on
        /// emptiness.
        /// </summary>
        public static bool IsEmpty(this UrlKeyInfo entry)
        {
            return string.IsNullOrEmpty(entry.CommandLine) &&
                   string.IsNullOrEmpty(entry.CurrentDirectory) &&
                   string.IsNullOrEmpty(entry.Label) &&
                   string.IsNullOrEmpty(entry.UserBitmap);
        }

        /// <summary>
        /// Builds an entity from client info, taking the info's ids and number together with the
        /// list navigation.
        /// </summary>
        public static UrlKeyListEntry ToModel(this UrlKeyInfo entry, UrlKeyList list)
        {
            var item = new UrlKeyListEntry
            {
                CommandLine = entry.CommandLine,
                CurrentDirectory = entry.CurrentDirectory,
                Label = entry.Label,
                UrlKeyListEntryId = entry.UrlKeyListEntryId,
                UrlKeyListId = entry.UrlKeyListId,
                UrlKeyNumber = entry.UrlKeyNumber,
                UserBitmap = entry.UserBitmap,
                UrlKeyList = list
            };

            return item;
        }

        /// <summary>
        /// Produces the blob setting, with Label becoming Title. The ids and key number are not
        /// carried.
        /// </summary>
        public static CUrlSetting ToCUrlSetting(this UrlKeyInfo entry)
        {
            return new CUrlSetting
            {
                CommandLine = entry.CommandLine,
                CurrentDirectory = entry.CurrentDirectory,
                Title = entry.Label,
                UserBitmap = entry.UserBitmap,
            };
        }

        /// <summary>
        /// Reads a blob setting into client info. The key number comes from keyNumber, and the ids
        /// stay at their defaults.
        /// </summary>
        public static UrlKeyInfo ToInfoModel(this CUrlSetting entry, int keyNumber)
        {
            return new UrlKeyInfo
            {
                CommandLine = entry.CommandLine,
                CurrentDirectory = entry.CurrentDirectory,
                Label = entry.Title,
                UserBitmap = entry.UserBitmap,
                UrlKeyNumber = keyNumber,
            };
        }




        /// <summary>
        /// Copies a ringing sound entity to client info unchanged, including its setting number.
        /// </summary>
        public static RingingSoundInfo ToClientModel(this RingingSoundSetting entry)
        {
            return new RingingSoundInfo
            {
                Name = entry.Name,
                Number = entry.Number,
                FileName = entry.FileName,
                RingingInterval = entry.RingingInterval,
                RingingLevel = entry.RingingLevel,
                RingingSoundSettingNumber = entry.RingingSoundSettingNumber,
            };
        }

        /// <summary>
        /// Creates an entity for list. RingingSoundSettingNumber comes from ringingSoundNumber, not
        /// from entry.
        /// </summary>
        public static RingingSoundSetting ToModel(this RingingSoundInfo entry, RingingSoundSettingList list, int ringingSoundNumber)
        {
            return new RingingSoundSetting
            {
                Name = entry.Name,
                Number = entry.Number,
                FileName = entry.FileName,
                RingingInterval = entry.RingingInterval,
                RingingLevel = entry.RingingLevel,
                RingingSoundSettingNumber = ringingSoundNumber,
                RingingSoundSettingList = list
            };
        }


        /// <summary>
        /// Note the direction: the info is the source and modelEntry is the target. The setting's
        /// number and list are left unchanged.
        /// </summary>
        public static void ApplyToModel(this RingingSoundInfo entry, RingingSoundSetting modelEntry)
        {
            modelEntry.Name = entry.Name;
            modelEntry.Number = entry.Number;
            modelEntry.FileName = entry.FileName;
            modelEntry.RingingInterval = entry.RingingInterval;
            modelEntry.RingingLevel = entry.RingingLevel;
        }

        /// <summary>
        /// Converts a blob ringing sound, casting its ringing level field to int. The number comes
        /// from ringingSoundNumber.
        /// </summary>
        public static RingingSoundInfo ToInfoModel(this CRingingSoundSetting setting, int ringingSoundNumber)
        {
            return new RingingSoundInfo
            {
                Name = setting.Name,
                FileName = setting.FileName,
                Number = setting.Number,
                RingingInterval = setting.RingingInterval,
                RingingLevel = (int)setting.SWWaveEndpoingRingingLevel,
                RingingSoundSettingNumber = ringingSoundNumber,
            };
        }

        /// <summary>
        /// Reverses ToInfoModel by casting the level back to uint. In an unchecked context a
        /// negative level keeps its bit pattern, so -1 becomes 4294967295.
        /// </summary>
        public static CRingingSoundSetting ToBlobModel(this RingingSoundInfo setting)
        {
            return new CRingingSoundSetting
            {
                Name = setting.Name,
                FileName = setting.FileName,
                Number = setting.Number,
                RingingInterval = setting.RingingInterval,
                SWWaveEndpoingRingingLevel = (uint)setting.RingingLevel
            };
        }

        /// <summary>
        /// Looks up the first pair with the predefined key. It returns false with value 0 when
        /// there is no such pair or its ValueInt is null, for instance when the pair carries a
        /// string.
        /// </summary>
        private static bool TryGetIntValue(List<KeyValuePairInfo> infos, KeyValuePairInfo.PredefinedClientDataKey predefinedKey, out int value)
        {
            value = 0;
            var entry = infos.FirstOrDefault(x => x.PredefinedKey == predefinedKey);
            if (entry?.ValueInt == null)
                return false;

            value = entry.ValueInt.Value;
            return true;
        }

        /// <summary>
        /// The string counterpart returns false with value string.Empty when the pair is missing or
        /// its ValueString is null. An empty string is a valid, found value.
        /// </summary>
        private static bool TryGetStringValue(List<KeyValuePairInfo> infos, KeyValuePairInfo.PredefinedClientDataKey predefinedKey, out string value)
        {
            value = string.Empty;
            var entry = infos.FirstOrDefault(x => x.PredefinedKey == predefinedKey);
            if (entry?.ValueString == null)
                return false;
            value = entry.ValueString;
            return true;
        }


        /// <summary>
        /// Overwrites the referenced field only when an int value exists. Missing keys leave the
        /// current field intact, so a partial list updates only the fields it names.
        /// </summary>
        private static void SetValue(List<KeyValuePairInfo> infos, KeyValuePairInfo.PredefinedClientDataKey predefinedKey, ref int value)
        {
            if (TryGetIntValue(infos, predefinedKey, out var parsedValue))
                value = parsedValue;
        }

        /// <summary>
        /// Works as above for uint fields. The int is cast, so in an unchecked context -1 is stored
        /// as 4294967295.
        /// </summary>
        private static void SetValue(List<KeyValuePairInfo> infos, KeyValuePairInfo.PredefinedClientDataKey predefinedKey, ref uint value)
        {
            if (TryGetIntValue(infos, predefinedKey, out var parsedValue))
                value = (uint)parsedValue;
        }

        /// <summary>
        /// Works as above for string fields. A found empty string does overwrite the field.
        /// </summary>
        private static void SetValue(List<KeyValuePairInfo> infos, KeyValuePairInfo.PredefinedClientDataKey predefinedKey, ref string value)
        {
            if (TryGetStringValue(infos, predefinedKey, out var parsedValue))
                value = parsedValue;
        }

        /// <summary>
        /// Upserts an int value: it finds the pair for the key or appends a new one whose Key is
        /// the enum member's name, then stores the value. Any ValueString already on an existing
        /// pair is left in place.
        /// </summary>
        private static void SetValue(List<KeyValuePairInfo> infos, KeyValuePairInfo.PredefinedClientDataKey predefinedKey, int value)
        {
            var entry = infos.FirstOrDefault(x => x.PredefinedKey == predefinedKey);
            if (entry == null)
            {
                entry = new KeyValuePairInfo
                {
                    PredefinedKey = predefinedKey,
                    Key = predefinedKey.ToString(),
                };
                infos.Add(entry);
            }

            entry.ValueInt = value;
        }

        /// <summary>
        /// Performs the same upsert for uint values, which are stored as int. In an unchecked
        /// context values above int.MaxValue come out negative, and the uint ref overload of
        /// SetValue restores them.
        /// </summary>
        private static void SetValue(List<KeyValuePairInfo> infos, KeyValuePairInfo.PredefinedClientDataKey predefinedKey, uint value)
        {
            var entry = infos.FirstOrDefault(x => x.PredefinedKey == predefinedKey);
            if (entry == null)
            {
                entry = new KeyValuePairInfo
                {
                    PredefinedKey = predefinedKey,
                    Key = predefinedKey.ToString(),
                };
                infos.Add(entry);
            }

            entry.ValueInt = (int)value;
        }

        /// <summary>
        /// Upserts a string value. ValueInt is cleared so the pair holds only the string, which
        /// matches the string-wins rule in ToClientModel.
        /// </summary>
        private static void SetValue(List<KeyValuePairInfo> infos, KeyValuePairInfo.PredefinedClientDataKey predefinedKey, string value)
        {
            var entry = infos.FirstOrDefault(x => x.PredefinedKey == predefinedKey);
            if (entry == null)
            {
                entry = new KeyValuePairInfo
                {
                    PredefinedKey = predefinedKey,
                    Key = predefinedKey.ToString(),
                };
                infos.Add(entry);
            }

            entry.ValueString = value;
            entry.ValueInt = null;
        }


        /// <summary>
        /// Writes the client key/value list into a UserSettings blob. Each call passes a field by
        /// ref, so the overload picked by that field's type reads the matching int, uint or string
        /// value. The field is overwritten only when the list holds that value, and keys absent
        /// from infos leave the field as it was.
        /// </summary>
        public static void ToBlobUserSettings(this List<KeyValuePairInfo> infos, UserSettings userSettings)
        {
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.PhoneControl, ref userSettings.m_bPhoneControl);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.DefaultForwardImmediately, ref userSettings.m_bDefaultForwardImmediately);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.DefaultForwardImmediatelyDialNumber, ref userSettings.m_sDefaultForwardImmediatelyDialNumber);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.DefaultForwardImmediatelyToVoicemail, ref userSettings.m_bDefaultForwardImmediatelyToVoicemail);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.TemporaryForwardImmediately, ref userSettings.m_bTemporaryForwardImmediately);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.TemporaryForwardImmediatelyDialNumber, ref userSettings.m_sTemporaryForwardImmediatelyDialNumber);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.TemporaryForwardImmediatelyToVoicemail, ref userSettings.m_bTemporaryForwardImmediatelyToVoicemail);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardDelayed, ref userSettings.m_bForwardDelayed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardDelayedTimeout, ref userSettings.m_iForwardDelayedTimeout);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardDelayedDialnumber, ref userSettings.m_sForwardDelayedDialnumber);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardDelayedToVoicemail, ref userSettings.m_bForwardDelayedToVoicemail);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardOnBusy, ref userSettings.m_bForwardOnBusy);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardOnBusyDialnumber, ref userSettings.m_sForwardOnBusyDialnumber);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardOnBusyToVoicemail, ref userSettings.m_bForwardOnBusyToVoicemail);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AlwaysAutoredial, ref userSettings.m_bAlwaysAutoredial);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AutoredialTimeout, ref userSettings.m_iAutoredialTimeout);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.RecordingEnabled, ref userSettings.m_bRecordingEnabled);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.RecordAllCalls, ref userSettings.m_bRecordAllCalls);
            // The key name and field name differ here, but FromBlobUserSettings uses the same
            // pairing, which keeps a round trip consistent.
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.StoreRecordsToSeparateDirectory, ref userSettings.m_bStoreCallbackToSeparateFile);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.RecordedCallsFolder, ref userSettings.m_szRecordedCallsFolder);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AppSharingAllowed, ref userSettings.m_bAppSharingAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AppSharingEnabled, ref userSettings.m_bAppSharingEnabled);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.UseVanityNumbers, ref userSettings.m_bUseVanityNumbers);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.UseIMClient, ref userSettings.m_bUseIMClientAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.UploadOwnUserPicture, ref userSettings.m_bUploadOwnUserPictureAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ChangeOwnUserPicture, ref userSettings.m_bChangeOwnUserPictureAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableSkinEditor, ref userSettings.m_bEditSkinModeAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableSkinChange, ref userSettings.m_bSkinChangeAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.MaximizeOnSecondCall, ref userSettings.m_bMaximizeOnSecondCall);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.DontShowTransferDlg, ref userSettings.m_bDontShowEnterEditDlg);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ShowInSystray, ref userSettings.m_bCallNotificationInTray);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ShowNumberOnSystray, ref userSettings.m_bCallNotificationInTrayN);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AcceptCallsWithReturn, ref userSettings.m_bAcceptCallsWithReturn);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableNumlock, ref userSettings.m_bEnableNumLock);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.TransferViaHookon, ref userSettings.m_bTransferViaHookOn);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.PopupOnCall, ref userSettings.m_bPopUpOnIncomingCall);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.PopupWhenActive, ref userSettings.m_bPopUpWhenActive);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.MinimizeWhenInactive, ref userSettings.m_bMinimizeWhenInactive);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.MinimizeToTray, ref userSettings.m_bMinimizeToTrayIcon);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.SkinName, ref userSettings.m_szSkinName);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AlwaysOnTop, ref userSettings.m_bAlwaysOnTop);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.InternalRingingSound, ref userSettings.m_szRingingSoundInternal);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ExternalRingingSound, ref userSettings.m_szRingingSoundExternal);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.InternalRingingSoundInterval, ref userSettings.m_iRingingInternalInterval);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ExternalRingingSoundInterval, ref userSettings.m_iRingingExternalInterval);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.InternalRingingLevel, ref userSettings.m_iRingingInternalLevel);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ExternalRingingLevel, ref userSettings.m_iRingingExternalLevel);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.SignalGroupNotificationCall, ref userSettings.m_bSignalGroupNotificationCall);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableKnockingSound, ref userSettings.m_bEnableKnockingSound);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.CtiRingingMode, ref userSettings.m_iCtiRingingMode);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.UsePhoneHeadset, ref userSettings.m_bUsePhoneHeadset);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableCrmObjects, ref userSettings.m_bEnableCallRoutingManager);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableSCriptEditor, ref userSettings.m_bEnableGraphicalScriptEditor);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableLocalSettings, ref userSettings.m_bEnableLocalSettings);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableUserProfile, ref userSettings.m_bEnableUserProfile);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableForwardings, ref userSettings.m_bEnableForwardings);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ImUserDefinedEncryptionAllowed, ref userSettings.m_bUserDefinedEncryptionAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.CallUserDefinedVideo, ref userSettings.m_bUserVideoAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ChangeLineNumbersAllowed, ref userSettings.m_bChangeLineNumbersAllowed);
        }

        /// <summary>
        /// Copies every listed UserSettings field into infos by value in the reverse direction,
        /// adding any missing pair and overwriting existing ones. After the call every key in this
        /// list is present. The pairs mirror ToBlobUserSettings line for line, so a key added to
        /// one method needs the same line in the other to round-trip.
        /// </summary>
        public static void FromBlobUserSettings(this List<KeyValuePairInfo> infos, UserSettings userSettings)
        {
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.PhoneControl, userSettings.m_bPhoneControl);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.DefaultForwardImmediately, userSettings.m_bDefaultForwardImmediately);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.DefaultForwardImmediatelyDialNumber, userSettings.m_sDefaultForwardImmediatelyDialNumber);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.DefaultForwardImmediatelyToVoicemail, userSettings.m_bDefaultForwardImmediatelyToVoicemail);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.TemporaryForwardImmediately, userSettings.m_bTemporaryForwardImmediately);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.TemporaryForwardImmediatelyDialNumber, userSettings.m_sTemporaryForwardImmediatelyDialNumber);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.TemporaryForwardImmediatelyToVoicemail, userSettings.m_bTemporaryForwardImmediatelyToVoicemail);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardDelayed, userSettings.m_bForwardDelayed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardDelayedTimeout, userSettings.m_iForwardDelayedTimeout);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardDelayedDialnumber, userSettings.m_sForwardDelayedDialnumber);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardDelayedToVoicemail, userSettings.m_bForwardDelayedToVoicemail);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardOnBusy, userSettings.m_bForwardOnBusy);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardOnBusyDialnumber, userSettings.m_sForwardOnBusyDialnumber);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ForwardOnBusyToVoicemail, userSettings.m_bForwardOnBusyToVoicemail);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AlwaysAutoredial, userSettings.m_bAlwaysAutoredial);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AutoredialTimeout, userSettings.m_iAutoredialTimeout);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.RecordingEnabled, userSettings.m_bRecordingEnabled);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.RecordAllCalls, userSettings.m_bRecordAllCalls);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.StoreRecordsToSeparateDirectory, userSettings.m_bStoreCallbackToSeparateFile);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.RecordedCallsFolder, userSettings.m_szRecordedCallsFolder);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AppSharingAllowed, userSettings.m_bAppSharingAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AppSharingEnabled, userSettings.m_bAppSharingEnabled);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.UseVanityNumbers, userSettings.m_bUseVanityNumbers);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.UseIMClient, userSettings.m_bUseIMClientAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.UploadOwnUserPicture, userSettings.m_bUploadOwnUserPictureAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ChangeOwnUserPicture, userSettings.m_bChangeOwnUserPictureAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableSkinEditor, userSettings.m_bEditSkinModeAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableSkinChange, userSettings.m_bSkinChangeAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.MaximizeOnSecondCall, userSettings.m_bMaximizeOnSecondCall);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.DontShowTransferDlg, userSettings.m_bDontShowEnterEditDlg);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ShowInSystray, userSettings.m_bCallNotificationInTray);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ShowNumberOnSystray, userSettings.m_bCallNotificationInTrayN);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AcceptCallsWithReturn, userSettings.m_bAcceptCallsWithReturn);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableNumlock, userSettings.m_bEnableNumLock);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.TransferViaHookon, userSettings.m_bTransferViaHookOn);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.PopupOnCall, userSettings.m_bPopUpOnIncomingCall);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.PopupWhenActive, userSettings.m_bPopUpWhenActive);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.MinimizeWhenInactive, userSettings.m_bMinimizeWhenInactive);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.MinimizeToTray, userSettings.m_bMinimizeToTrayIcon);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.SkinName, userSettings.m_szSkinName);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.AlwaysOnTop, userSettings.m_bAlwaysOnTop);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.InternalRingingSound, userSettings.m_szRingingSoundInternal);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ExternalRingingSound, userSettings.m_szRingingSoundExternal);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.InternalRingingSoundInterval, userSettings.m_iRingingInternalInterval);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ExternalRingingSoundInterval, userSettings.m_iRingingExternalInterval);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.InternalRingingLevel, userSettings.m_iRingingInternalLevel);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ExternalRingingLevel, userSettings.m_iRingingExternalLevel);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.SignalGroupNotificationCall, userSettings.m_bSignalGroupNotificationCall);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableKnockingSound, userSettings.m_bEnableKnockingSound);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.CtiRingingMode, userSettings.m_iCtiRingingMode);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.UsePhoneHeadset, userSettings.m_bUsePhoneHeadset);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableCrmObjects, userSettings.m_bEnableCallRoutingManager);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableSCriptEditor, userSettings.m_bEnableGraphicalScriptEditor);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableLocalSettings, userSettings.m_bEnableLocalSettings);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableUserProfile, userSettings.m_bEnableUserProfile);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.EnableForwardings, userSettings.m_bEnableForwardings);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ImUserDefinedEncryptionAllowed, userSettings.m_bUserDefinedEncryptionAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.CallUserDefinedVideo, userSettings.m_bUserVideoAllowed);
            SetValue(infos, KeyValuePairInfo.PredefinedClientDataKey.ChangeLineNumbersAllowed, userSettings.m_bChangeLineNumbersAllowed);
        }

        /// <summary>
        /// Creates a relation row under list, casting the blob's PartnerUserId and RelationType to
        /// int. list must not be null because its id is read.
        /// </summary>
        public static SpecialRelation ToModel(this CSpecialRelation relation, SpecialRelationList list)
        {
            return new SpecialRelation()
            {
                PartnerUserId = (int)relation.PartnerUserId,
                RelationType = (int)relation.RelationType,
                SpecialRelationList = list,
                SpecialRelationListId = list.SpecialRelationListId,
            };
        }

        /// <summary>
        /// Updates partner and type in place with the same casts, keeping the list link.
        /// </summary>
        public static void ApplyToModel(this SpecialRelation relation, CSpecialRelation inRelation)
        {
            relation.PartnerUserId = (int)inRelation.PartnerUserId;
            relation.RelationType = (int)inRelation.RelationType;
        }

        /// <summary>
        /// Casts back to uint. In an unchecked context the int and uint conversions keep the 32-bit
        /// pattern, so a value survives ToModel followed by ToBlobModel.
        /// </summary>
        public static CSpecialRelation ToBlobModel(this SpecialRelation relation)
        {
            return new CSpecialRelation()
            {
                PartnerUserId = (uint)relation.PartnerUserId,
                RelationType = (uint)relation.RelationType,
            };
        }
    }
}
