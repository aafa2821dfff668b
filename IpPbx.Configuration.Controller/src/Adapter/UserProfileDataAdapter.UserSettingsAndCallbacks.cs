/*
 * Converts a user's client settings between one serialized binary blob and the separate profile
 * lists stored per user, and stores the user's callback-on-busy requests. GetUserSettings reads
 * every section from its "default" list (the key-value pairs from the Main list), fills a
 * UserSettings object and serializes it. UpdateUserSettings deserializes a blob and writes each
 * section back through the update helpers, which record changes in the two out update objects. The
 * callback-on-busy methods load or replace the items of the user's default list within a single
 * context, and the web variants map to and from web DTOs around them.
 */
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Info;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using IpPbxBLOB;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Xml.Linq;

namespace IpPbx.Configuration.Controller.Adapter
{
	public partial class UserProfileDataAdapter : Common.Controller
	{
		/// <summary>
		/// Each section is converted to the blob model and assigned to its UserSettings field; the
		/// counts come from the helpers' out values or from the resulting array lengths.
		/// </summary>
		public byte[] GetUserSettings(STraceInfo trace, int userId)
		{
			byte[] retValue;

			try
			{ 
				var settings = new UserSettings();
				var hotkeyList = GetHotKeyList(userId, HotKeyListName.@default.ToString());
				settings.m_HotkeySettings = hotkeyList.HotKeyListEntries.Select(x => new HotKeyStruct
				{
					Key = x.KeyCode,
					Command = x.Command,
					ScanCode = x.ScanCode,
					Alt = x.HotkeyAlt ? 1 : 0,
					Ctrl = x.HotkeyCtrl ? 1 : 0,
					Dirty = false,
					IsRegistered = false,
					Shift = x.HotkeyShift ? 1 : 0
				}).ToArray();

				var tabList = GetTabList(userId, TabListName.@default.ToString());
				settings.m_Tabs = tabList.Tabs.Select(x => new CTab()
				{
					GroupID = x.GroupId,
					PageNumber = x.PageNumber,
					Title = x.Title
				}).ToArray();

				var phoneSettings = this.GetPhoneSettings(userId);
				settings.m_PhoneSettings = phoneSettings.Select(x => x.ToCPhoneSettings()).ToArray();

				var lineKeys = GetLineKeyConfiguration(userId, LineKeyListName.@default);
				settings.m_iNumberOfLineKeys = lineKeys.Count;
				settings.m_LineKeySettings = lineKeys.Select(x => x.ToBlobModel()).ToArray();

				// The stored keys come back as the result, and the slot count comes back through
				// the out value.
				var urlKeys = GetUrlKeys(userId, UrlKeyListName.@default.ToString(), out var number);
				settings.m_iNumberOfUrlKeys = number;

				// Keyed by slot number, so if two stored keys share a number, the later one
				// replaces the earlier one.
				var urlKeyMaps = new Dictionary<int, UrlKeyInfo>();
				urlKeys.ToList().ForEach(x => urlKeyMaps[x.UrlKeyNumber] = x);

				// Fills every missing slot 0..number-1 with an empty entry so each slot is
				// present; e.g. number 4 with stored keys 0 and 2 gives four entries, with 1 and 3
				// empty. Stored keys numbered at or above number stay in the map.
				for (var i = 0; i < number; i++)
				{
					if (!urlKeyMaps.ContainsKey(i))
					{
						urlKeyMaps[i] = new UrlKeyInfo()
						{
							UrlKeyNumber = i,
							CommandLine = string.Empty,
							CurrentDirectory = string.Empty,
							Label = string.Empty,
							UserBitmap = string.Empty,
						};
					}
				}

				// Sorting is needed because Dictionary enumeration order is not guaranteed, and
				// the array position must follow the slot number.
				settings.m_UrlKeySettings = urlKeyMaps.Values.OrderBy(x => x.UrlKeyNumber)
					.Select(x => x.ToCUrlSetting()).ToArray();

				var hotKeys = GetHotKeys(userId, HotKeyListName.@default.ToString(), out var hotKeysNumber);
				settings.m_iNumberOfHotkeys = hotKeysNumber;

				// Same gap filling as for URL keys: absent hot key numbers below hotKeysNumber get
				// an entry that sets only the number.
				var hotKeyMaps = new Dictionary<int, HotKeyInfo>();
				hotKeys.ToList().ForEach(x => hotKeyMaps[x.HotKeyNumber] = x);

				for (var i = 0; i < hotKeysNumber; i++)
				{
					if (!hotKeyMaps.ContainsKey(i))
					{
						hotKeyMaps[i] = new HotKeyInfo()
						{
							HotKeyNumber = i,
						};
					}
				}

				var callbackOnBusyRequests = this.GetCallbackOnBusyRequests(userId);
				settings.m_CallbackOnBusyItems = callbackOnBusyRequests.Select(x => x.ToBlobModel()).ToArray();
				// The count is taken from the converted array, so it always matches what is
				// written to the blob.
				settings.m_iNumberOfCallbackOnBusyItems = settings.m_CallbackOnBusyItems.Length;

				settings.m_HotkeySettings = hotKeyMaps.Values.OrderBy(x => x.HotKeyNumber).Select(x => x.ToHotKeyStruct()).ToArray();
				var keyValuePairs = GetClientKeyValuePairs(userId, KeyValuePairListName.Main).ToList();
				// The extension writes the key-value pairs into fields of settings, so it must run
				// before GetBLOB.
				keyValuePairs.ToBlobUserSettings(settings);

				var ringingSoundInfos = GetRingingSoundInfos(userId);
				settings.m_RingingSoundArray = ringingSoundInfos.Select(x => x.ToBlobModel()).ToArray();

				settings.m_SpecialRelation = GetSpecialRelations(userId);

				// Serialization runs only after every section is filled; a failure in any helper
				// means no blob is returned.
				retValue = settings.GetBLOB();
			}
			catch (Exception e)
			{
				throw HandleException(e);
			}
			return retValue;
		}

		/// <summary>
		/// update collects line key, hot key, tab, callback, URL key, ringing sound and key-value
		/// changes, while phoneSettingUpdate receives only the phone settings; onChange is passed
		/// only to the key-value pair update.
		/// </summary>
		public void UpdateUserSettings(STraceInfo trace, int userId, byte[] blob, out UserClientDataUpdate update, out PhoneSettingUpdate phoneSettingUpdate, Action<ChangeInfo> onChange)
		{
			try
			{
				var settings = new UserSettings();
				settings.SetBLOB(blob);

				// Created before the helpers run because each helper adds its changes to this same
				// object.
				update = new UserClientDataUpdate()
				{
					UserId = userId,
					ListName = HotKeyListName.@default.ToString()
				};

				phoneSettingUpdate = new PhoneSettingUpdate();

				trace.Trace(nameof(UpdateUserSettings), $"NumberOfLineKeys: {settings.m_iNumberOfLineKeys}, UserId: {userId}");
				UpdateLineKeyList(userId, nameof(LineKeyListName.@default), settings.m_iNumberOfLineKeys, settings.m_LineKeySettings, update);

				UpdateHotKeyList(userId, nameof(HotKeyListName.@default), settings.m_HotkeySettings, update);

				UpdateTabList(userId, nameof(TabListName.@default), settings.m_Tabs, update);

				trace.Trace(nameof(UpdateUserSettings), $"NumberOfPhoneSettings: {settings.m_iNumberOfPhoneSettings}/{settings.m_PhoneSettings.Length}, UserId: {userId}");
				UpdatePhoneSettings(userId, settings.m_PhoneSettings, phoneSettingUpdate);

				trace.Trace(nameof(UpdateUserSettings), $"NumberOfCallbackOnBusyItems: {settings.m_iNumberOfCallbackOnBusyItems}/{settings.m_CallbackOnBusyItems.Length}, UserId: {userId}");
				UpdateCallbackOnBusyList(userId, nameof(CallbackOnBusyListName.@default), settings.m_CallbackOnBusyItems, update);

				// nameof yields "default", so special relations are stored under the same list
				// name as the other sections.
				UpdateSpecialRelationList(userId, nameof(HotKeyListName.@default), settings.m_SpecialRelation);

				// The lambda increments the shared counter and ToList runs it at once, so entries
				// get positions 0, 1, 2… in blob order.
				var index = 0;
				PutUrlKeys(userId, settings.m_iNumberOfUrlKeys, UrlKeyListName.@default.ToString(), 
					settings.m_UrlKeySettings.Select(x => x.ToInfoModel(index++)).ToList(), update);

				// Reset so the ringing sounds are numbered from 0 again.
				index = 0;
				PutRingingSounds(userId, settings.m_RingingSoundArray.Select(x => x.ToInfoModel(index++)).ToList(), 
					settings.m_RingingSoundArray.Length, update);

				var updatedKeyValuePairs = UpdateKeyValuePairs(userId, KeyValuePairListName.Main, settings, onChange);
				// The KeyValuePairs flag and list are set only when at least one pair changed.
				if (updatedKeyValuePairs.Count > 0)
				{
					update.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.KeyValuePairs;
					update.KeyValuePairs = updatedKeyValuePairs;
				}
			}
			catch (Exception e)
			{
				throw HandleException(e);
			}
		}

		public List<CallbackOnBusyRequestWebDto> GetWebCallbackOnBusyRequests(int userId)
		{
			var data = GetCallbackOnBusyRequests(userId);
			return data.Select(x => x.ToWebDtoModel()).ToList();
		}

		/// <summary>
		/// Include loads the items in the same query; a user with no default list gets an empty
		/// list rather than null.
		/// </summary>
		public List<CallbackOnBusyRequest> GetCallbackOnBusyRequests(int userId)
		{
			List<CallbackOnBusyRequest> data;
			try
			{
				using (var context = CreateUserProfileContext())
				{
					var callbackOnBusyItemsList = context.CallbackOnBusyLists
						.Where(x => x.UserId == userId && x.Name == CallbackOnBusyListName.@default.ToString())
						.Include(x => x.CallbackOnBusyItems)
						.FirstOrDefault();

					if (callbackOnBusyItemsList == null)
					{
						data = new List<CallbackOnBusyRequest>();
					}
					else
					{
						data = callbackOnBusyItemsList.CallbackOnBusyItems
							.Select(x => x.ToClientModel())
							.ToList();
					}
				}
			}
			catch (Exception e)
			{
				throw HandleException(e);
			}

			return data;
		}

		/// <summary>
		/// The out list holds the saved client models, and the return value is the same items
		/// converted back to web DTOs.
		/// </summary>
		public List<CallbackOnBusyRequestWebDto> PutWebCallbackOnBusyRequests(int userId, ICollection<CallbackOnBusyRequestWebDto> incomingBusyRequests, out List<CallbackOnBusyRequest> updatedClientModelList)
		{
			updatedClientModelList = PutCallbackOnBusyRequests(userId, incomingBusyRequests.Select(x => x.ToClientModel()).ToList());
			return updatedClientModelList.Select(x => x.ToWebDtoModel()).ToList();
		}

		/// <summary>
		/// Replaces the items of the user's default list with the incoming set, matched by ItemId,
		/// and creates the list if it does not exist. All changes are saved with a single
		/// SaveChanges call.
		/// </summary>
		public List<CallbackOnBusyRequest> PutCallbackOnBusyRequests(int userId, ICollection<CallbackOnBusyRequest> incomingBusyRequests)
		{
			List<CallbackOnBusyRequest> data;

			try
			{
				using (var context = CreateUserProfileContext())
				{
					var list = context.CallbackOnBusyLists
						.Where(x => x.UserId == userId && x.Name == CallbackOnBusyListName.@default.ToString())
						.Include(x => x.CallbackOnBusyItems)
						.FirstOrDefault();

					if (list == null)
					{
						list = context.CallbackOnBusyLists.Add(new CallbackOnBusyList
						{
							UserId = userId,
							Name = CallbackOnBusyListName.@default.ToString(),
							Created = DateTime.UtcNow,
							Updated = DateTime.UtcNow,
						});
					}
					else
					{
						list.Updated = DateTime.UtcNow;
					}

					// Existing items with a matching ItemId are updated in place, and the others
					// are added with a reference to the list.
					foreach (var callbackOnBusyRequest in incomingBusyRequests.OrderBy(x => x.ItemId))
					{
						var item = list.CallbackOnBusyItems.FirstOrDefault(x => x.ItemId == callbackOnBusyRequest.ItemId);

						if (item != null)
						{
							item.ApplyToModel(callbackOnBusyRequest);
						}
						else
						{
							context.CallbackOnBusyItems.Add(callbackOnBusyRequest.ToModel(list));
						}
					}

					// Items whose ItemId is absent from the incoming set are deleted; an empty
					// incoming set deletes them all.
					var notExisting = list.CallbackOnBusyItems.Where(
						x => incomingBusyRequests.All(y => x.ItemId != y.ItemId)).ToList();

					// Removing the items from both the set and the navigation collection keeps
					// them out of the renumbering and out of the returned data.
					context.CallbackOnBusyItems.RemoveRange(notExisting);
					notExisting.ForEach(x => list.CallbackOnBusyItems.Remove(x));

					// Numbers the remaining items consecutively by ItemId; e.g. ItemIds 5, 9 and
					// 12 get numbers 0, 1 and 2.
					var index = 0;
					foreach (var item in list.CallbackOnBusyItems.OrderBy(x => x.ItemId).ToList())
					{
						item.CallbackOnBusyItemNumber = index++;
					}

					context.SaveChanges();


					// Read after the save, so the result reflects the stored state in collection
					// order.
					data = list.CallbackOnBusyItems
						.Select(x => x.ToClientModel()).ToList();
				}
			}
			catch (Exception e)
			{
				throw HandleException(e);
			}

			return data;
		}
	}
}
