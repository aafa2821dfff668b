/*
 * Seeds a user's profile with default settings. One adapter instance is created per call and
 * passed to six steps that run in a fixed order: client key/value settings, line keys, tabs, name
 * keys, URL keys and hot keys. The key/value step adds only the keys the user lacks and writes the
 * whole list back. The tab, name key and hot key steps write only when the stored list is empty or
 * absent, and otherwise log a warning. The line key and URL key steps only read their lists. Every
 * step works on the default or Main list of the given user id.
 */
using SWConfigDataSharedLib.Cfg;
using SWConfigDataSharedLib.Tracing;
using System.Collections.Generic;
using System.Linq;
using static IpPbx.Configuration.Controller.Adapter.UserProfileDataAdapter;

namespace RenviLix.Defaults
{
    /// <summary>
    /// Has no instance state, so one instance can be reused for any number of users; each call to
    /// CreateUserProfileDefaultValues builds its own adapter.
    /// </summary>
    class UserProfileDefaults
    {
        /// <summary>
        /// Static and shared by all instances. It records the completion message and the warnings
        /// raised whenever a default is skipped because a value or list already exists.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.CONFIG_DATA_WS_LIB, typeof(UserProfileDefaults));

        /// <summary>
        /// Runs every default step for one user against a single adapter. Steps that find existing
        /// data log a warning and move on rather than failing, so repeating the call for the same
        /// user does not add duplicates through these paths. The "done" trace is written only if
        /// none of the adapter calls throws.
        /// </summary>
        public void CreateUserProfileDefaultValues(int userId)
        {

            IpPbx.Configuration.Controller.Adapter.UserProfileDataAdapter da = new IpPbx.Configuration.Controller.Adapter.UserProfileDataAdapter();

            // Key/value defaults are applied first. Each later step reads and writes its own list
            // independently of the others.
            CreateKeyValueDefaults(userId, da);
            CreateDefaultLineKeys(userId, da);
            CreateDefaultTabs(userId, da);
            CreateDefaultNameKeys(userId, da);
            CreateDefaultUrlKeys(userId, da);
            CreateDefaultHotKeys(userId, da);

            ClassTrace.Trace(nameof(CreateUserProfileDefaultValues), $"UserId: {userId} done");

        }

        /// <summary>
        /// Loads the user's Main key/value list and adds a default for each predefined key that has
        /// no entry yet. Entries already present keep their stored values. The list is then written
        /// back in full with an empty callback, even if no key was added.
        /// </summary>
        private void CreateKeyValueDefaults(int userId, IpPbx.Configuration.Controller.Adapter.UserProfileDataAdapter da)
        {
            // The returned collection must be non-null and must accept Add, because
            // SetDefaultValue appends to it in place.
            ICollection<IpPbx.Configuration.Model.Info.KeyValuePairInfo> listResult = da.GetClientKeyValuePairs(userId, KeyValuePairListName.Main);

            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.InitialListTab, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.AutoAddAllListKeys, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.AutoAnswerEnabled, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.AutoMuteZeroVolumeEnabled, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.AutoRegisterTabs, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.AutoStartRecordingEnabled, 0);
            // Apart from the 0/1 switches, a few keys get larger integers: 15 here, 60 for
            // CallTimeoutTimer, 3 for both extension filters and 50 for both conference
            // participant limits.
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.SavedCallDuration, 15);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.AlwaysOnTopEnabled, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.EndOnSecondHangupEnabled, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.AlwaysFlashIntercom, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.MotifUiEnabled, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.CallTimeoutTimer, 60);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.TooltipMode, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.DisableBackground, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.DisableCallLogRefreshButton, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.DisableHoverEffectForButtons, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.EnableMainLogoLinkToMainView, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.EnableMainLogoLinkToPhoneView, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.EnableMainLogoLinkToPreferencesView, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.EnableMainLogoLinkToRecentView, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.EnableMainLogoLinkToContactsView, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.Theme, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.UseComboBoxInPhoneView, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.UseLargeFontOnFlashcall, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.UseTiledButtonsInViews, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.UserDndServiceEnabled, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ShowCallInformationInRecentWindow, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ShowHuntGroupName, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ShowExtension, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ShowExtensionPopup, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ShowVoiceMessageIndicator, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ShowPhonesWithoutDefaultLocation, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ShowPreviousDay, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ShowTooltipsOnMouseOver, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ShowMyPhoneInSimpleView, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ShowUserIdAtTop, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.FilterExtensionRanges, 3);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.FilterExtensionSpecific, 3);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.MaxParticipantsInSwConferenceMain, 50);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.MaxParticipantsInSwConferenceNotBridgeManager, 50);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.AttendedTransferConfType, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ConsultationTransfer, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.TransferType, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.CallForwardingAlwaysActive, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.CallForwardingBusyActive, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.MaxBufferedCalls, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.ReturnVmHotKeyEnabled, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.UseBuiltInResolving, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.BlfPollTimer, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.DoNotDisturbFromSwa, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.MaxCallLogs, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.BradTabInitiallyVisible, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.IgnorePresenceFromCc, 0);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.FlashGui, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.EnableParallelIncomingCallAlerting, 1);
            SetDefaultValue(listResult, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey.HideVoiceMail, 1);

            // Writes the complete list, holding both the stored entries and the newly added
            // defaults, back to the Main list.
            da.PutClientKeyValuePairs(userId, KeyValuePairListName.Main, listResult, info => { });
        }

        /// <summary>
        /// Appends an entry only when no item in the list already has this PredefinedKey. On an
        /// empty list, All returns true, so the entry is always added. The entry's Key is the enum
        /// member's name, and ValueString is null unless a string is passed; all callers here pass
        /// only an int. An existing key is left unchanged and produces a warning. For example, a
        /// stored TooltipMode of 0 stays 0 rather than becoming 1.
        /// </summary>
        private static void SetDefaultValue(ICollection<IpPbx.Configuration.Model.Info.KeyValuePairInfo> list, IpPbx.Configuration.Model.Info.KeyValuePairInfo.PredefinedClientDataKey key,
            int? intValue, string stringValue = null)
        {
            // Matching is on PredefinedKey alone, so an existing entry with a null int value still
            // counts as present and is not overwritten.
            if (list.All(x => x.PredefinedKey != key))
            {
                list.Add(new IpPbx.Configuration.Model.Info.KeyValuePairInfo()
                {
                    PredefinedKey = key,
                    ValueInt = intValue,
                    Key = key.ToString(),
                    ValueString = stringValue
                });
            }
            else
            {
                ClassTrace.TraceWarning("SetDefaultValue", $"Key: {key} has already a value");
            }

        }

        /// <summary>
        /// Reads the user's default line key list and discards the result; nothing is written back
        /// in this method.
        /// </summary>
        private void CreateDefaultLineKeys(int userId, IpPbx.Configuration.Controller.Adapter.UserProfileDataAdapter da)
        {
            da.GetLineKeyConfiguration(userId, LineKeyListName.@default);
        }

        /// <summary>
        /// Checks the default tab list. When it is empty, that same empty list is written back with
        /// a count of 0. When it already has tabs, nothing is written and a warning is logged.
        /// </summary>
        private void CreateDefaultTabs(int userId, IpPbx.Configuration.Controller.Adapter.UserProfileDataAdapter da)
        {
            ICollection<IpPbx.Configuration.Model.Info.TabInfo> tl = da.GetTabConfiguration(userId, TabListName.@default);
            // Uses the collection's own Count. An empty list and a non-empty list are the only two
            // cases handled, so the list returned must not be null.
            if (tl.Count == 0)
                da.PutTabConfiguration(userId, tl, tl.Count, TabListName.@default, out bool _);
            else
                ClassTrace.TraceWarning(nameof(CreateDefaultTabs), $"Tab key list already exists");
        }

        /// <summary>
        /// Creates the default name key list only when the adapter returns null for it. The list is
        /// replaced with an empty entry list, a null fourth argument, and both out values
        /// discarded. A list that exists but is empty counts as existing, so it is left alone and
        /// only a warning is logged.
        /// </summary>
        private void CreateDefaultNameKeys(int userId, IpPbx.Configuration.Controller.Adapter.UserProfileDataAdapter da)
        {
            var l = da.GetNameKeyList(userId, IpPbx.Configuration.Controller.Model.NameKeyListListName.@default);
            if (l == null)
                da.ReplaceNameKeys(userId, IpPbx.Configuration.Controller.Model.NameKeyListListName.@default, new List<IpPbx.Configuration.Controller.Model.NameKeyListEntry>(), null, out var _, out var _);
            else
                ClassTrace.TraceWarning(nameof(CreateDefaultNameKeys), $"Name key list already exists");
        }

        /// <summary>
        /// Reads the default URL key list, passing the list name as the enum's string form. The
        /// result and the out value are both discarded, so nothing is written here.
        /// </summary>
        private void CreateDefaultUrlKeys(int userId, IpPbx.Configuration.Controller.Adapter.UserProfileDataAdapter da)
        {
            da.GetUrlKeys(userId, UrlKeyListName.@default.ToString(), out _);
        }

        /// <summary>
        /// Builds one hot key holding only a slot number and a command id and appends it to the
        /// given list. Modifier flags and key codes stay at the type's defaults unless they are set
        /// later, as CreateDefaultHotKeys does for slot 25.
        /// </summary>
        private void AddHotKey(int index, int command, ICollection<IpPbx.Configuration.Model.Info.HotKeyInfo> list)
        {
            var hk = new IpPbx.Configuration.Model.Info.HotKeyInfo
            {
                HotKeyNumber = index,
                Command = command,
            };
            list.Add(hk);
        }

        /// <summary>
        /// Fills the default hot key list only when the adapter reports a count of 0. It appends 56
        /// entries, numbered 0 to 55, each with a fixed command id, then gives slot 25 an explicit
        /// key binding and writes the list back. If any hot keys exist, nothing is written and a
        /// warning is logged.
        /// </summary>
        private void CreateDefaultHotKeys(int userId, IpPbx.Configuration.Controller.Adapter.UserProfileDataAdapter da)
        {
            List<IpPbx.Configuration.Model.Info.HotKeyInfo> cfgHotKey = da.GetHotKeys(userId, HotKeyListName.@default.ToString(), out int count);
            // The decision rests on the out count rather than on cfgHotKey.Count. The returned
            // list must still be non-null, because the new entries are appended to it.
            if (count == 0)
            {
                // Slot numbers run consecutively from 0 to 55. Command ids are not in order and
                // several are close together, so any change should keep each slot paired with its
                // own id.
                AddHotKey(0, 32808, cfgHotKey);
                AddHotKey(1, 35200, cfgHotKey);
                AddHotKey(2, 35100, cfgHotKey);
                AddHotKey(3, 35101, cfgHotKey);
                AddHotKey(4, 35102, cfgHotKey);
                AddHotKey(5, 35103, cfgHotKey);
                AddHotKey(6, 35104, cfgHotKey);
                AddHotKey(7, 35105, cfgHotKey);
                AddHotKey(8, 35106, cfgHotKey);
                AddHotKey(9, 35107, cfgHotKey);
                AddHotKey(10, 35108, cfgHotKey);
                AddHotKey(11, 35109, cfgHotKey);
                AddHotKey(12, 35110, cfgHotKey);
                AddHotKey(13, 35111, cfgHotKey);
                AddHotKey(14, 35112, cfgHotKey);
                AddHotKey(15, 36401, cfgHotKey);
                AddHotKey(16, 35222, cfgHotKey);
                AddHotKey(17, 35223, cfgHotKey);
                AddHotKey(18, 35210, cfgHotKey);
                AddHotKey(19, 35211, cfgHotKey);
                AddHotKey(20, 32825, cfgHotKey);
                AddHotKey(21, 35212, cfgHotKey);
                AddHotKey(22, 35203, cfgHotKey);
                AddHotKey(23, 32827, cfgHotKey);
                AddHotKey(24, 32828, cfgHotKey);
                AddHotKey(25, 32809, cfgHotKey);
                AddHotKey(26, 35235, cfgHotKey);
                AddHotKey(27, 35238, cfgHotKey);
                AddHotKey(28, 35239, cfgHotKey);
                AddHotKey(29, 35240, cfgHotKey);
                AddHotKey(30, 35241, cfgHotKey);
                AddHotKey(31, 35230, cfgHotKey);
                AddHotKey(32, 32826, cfgHotKey);
                AddHotKey(33, 35229, cfgHotKey);
                AddHotKey(34, 35217, cfgHotKey);
                AddHotKey(35, 35234, cfgHotKey);
                AddHotKey(36, 32829, cfgHotKey);
                AddHotKey(37, 35206, cfgHotKey);
                AddHotKey(38, 35227, cfgHotKey);
                AddHotKey(39, 35228, cfgHotKey);
                AddHotKey(40, 32817, cfgHotKey);
                AddHotKey(41, 35204, cfgHotKey);
                AddHotKey(42, 35218, cfgHotKey);
                AddHotKey(43, 35219, cfgHotKey);
                AddHotKey(44, 35220, cfgHotKey);
                AddHotKey(45, 35215, cfgHotKey);
                AddHotKey(46, 35214, cfgHotKey);
                AddHotKey(47, 32902, cfgHotKey);
                AddHotKey(48, 32789, cfgHotKey);
                AddHotKey(49, 32790, cfgHotKey);
                AddHotKey(50, 57665, cfgHotKey);
                AddHotKey(51, 32932, cfgHotKey);
                AddHotKey(52, 32962, cfgHotKey);
                AddHotKey(53, 32963, cfgHotKey);
                AddHotKey(54, 32964, cfgHotKey);
                AddHotKey(55, 32965, cfgHotKey);

                // Looks up slot 25 after the list is built, because AddHotKey sets only the slot
                // number and command. If the list already held an entry numbered 25,
                // FirstOrDefault returns the earliest one, and that is the entry that receives the
                // binding.
                var hkKna = cfgHotKey.FirstOrDefault(x => x.HotKeyNumber == 25);
                if (hkKna != null)
                {
                    // Clears all three modifier flags so that the binding below relies only on the
                    // scan code and key code.
                    hkKna.HotkeyAlt = false;
                    hkKna.HotkeyCtrl = false;
                    hkKna.HotkeyShift = false;
                    hkKna.ScanCode = 0x08570001;
                    hkKna.KeyCode = 0x7A;
                }

                // Passes the list's current length as the count. For an empty list returned by the
                // adapter this is 56, matching slots 0 to 55. The out flag from the write is
                // ignored.
                da.PutHotKeys(userId, HotKeyListName.@default.ToString(), cfgHotKey, cfgHotKey.Count, out bool _);
            }
            else
                ClassTrace.TraceWarning(nameof(CreateDefaultHotKeys), $"Hot key list already exists");

        }

    }

}
