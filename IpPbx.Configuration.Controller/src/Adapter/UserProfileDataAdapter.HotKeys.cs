using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Adapter
{
	/// <summary>
	/// The adapter class for the user profile data.
	/// </summary>
	public partial class UserProfileDataAdapter : Common.Controller
    {
		/// <summary>
		/// Update tablist.
		/// </summary>
		/// <param name="userId">
		/// Identification number of the user.
		/// </param>		
		/// <param name="name">
		/// Name of the tab list.
		/// </param>
		/// <param name="updateTabList">
		/// An array containing all tab elements. 
		/// </param>
		/// <param name="userClientDataUpdate">
		/// Defines which details have changed for a particular user client.
		/// The relevant bit into the ContainedClientDataUpdateTypes field is 
		/// set if there is a change for the client.
		/// In addition the updated data is put to this class to send to the client.
		/// </param>
		/// <returns>
		/// True if the function succeeds.
		/// </returns>
		public bool UpdateTabList(int userId, string name, CTab[] updateTabList, UserClientDataUpdate userClientDataUpdate)
		{
			// The index counter gives each tab its position in the array as its tab number. ToList
			// runs the query once so the counter is not advanced again by a later enumeration.
			int idx = 0;
			// For example, an array of three tabs yields the numbers 0, 1 and 2.
			var tabList = updateTabList
				.Select(x => new { Number = idx++, Tab = x })
				.ToList();

			try
			{
				using (var ctx = CreateUserProfileContext())
				{
					var list = ctx.TabLists
						.Where(x => x.UserId == userId && x.Name == name)
						.Include(x => x.Tabs)
						.FirstOrDefault();

					if (list == null)
					{
						list = ctx.TabLists.Add(new TabList
						{
							UserId = userId,
							Created = DateTime.UtcNow,
							Updated = DateTime.UtcNow,
							Name = name
						});
					}

					// The list length always follows the array length. An empty array sets it to
					// 0, and the removal step below then deletes every stored tab.
					list.MaxCount = tabList.Count;

					// Tabs are matched by number only. A position with no stored tab gets a new
					// one.
					var newTabs = tabList
						.Where(x => list.Tabs.All(y => x.Number != y.TabNumber))
						.ToList();

					newTabs.ForEach(x =>
					{
						list.Tabs.Add(x.Tab.ToModel(list, x.Number));
					});

					// This list also holds the tabs added just above, because their numbers come
					// from the array.
					var tabsToUpdate = list.Tabs
						.Where(x => tabList.Any(y => x.TabNumber == y.Number))
						.ToList();

					tabsToUpdate.ForEach(x =>
					{
						var t = tabList.FirstOrDefault(y => y.Number == x.TabNumber);

						// This cannot happen for tabs chosen by the filter above; the check only
						// guards the lookup.
						if (t == null)
						{
							return;
						}

						x.ApplyToModel(t.Tab);
					});

					// These are stored tabs whose number is at or past the array length. ToList
					// takes a snapshot so the collection is not changed while it is being read.
					var tabsToRemove = list.Tabs
						.Where(x => tabList.All(y => x.TabNumber != y.Number))
						.ToList();

					ctx.Tabs.RemoveRange(tabsToRemove);

					// Other clients are told only when the save wrote at least one row. The
					// Updated stamp is set after that save and written by a second one, so the
					// stamp alone never triggers a notification.
					if (ctx.SaveChanges() > 0)
					{
						// send the update also to other user clients
						userClientDataUpdate.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.DATA_CONTAINED_TABS;

						userClientDataUpdate.Tabs = list
							.Tabs.Select(x => x.ToWebModel())
							.ToList();

						list.Updated = DateTime.UtcNow;
						ctx.SaveChanges();
					}

					return true;
				}
			}
			catch (Exception ex)
			{
				throw HandleException(ex);
			}
		}

		/// <summary>
		/// Gets the hot keys.
		/// </summary>
		/// <returns>The hot keys.</returns>
		/// <param name="userId">User identifier.</param>
		/// <param name="name">Name.</param>
		public HotKeyList GetHotKeyList(int userId, string name)
		{
			try
			{
				using (var ctx = CreateUserProfileContext())
				{
					// Change detection is turned off because this method only reads. Add still
					// tracks the new list explicitly.
					ctx.Configuration.AutoDetectChangesEnabled = false;

					var hotkeys = ctx.HotKeyLists
						.Where(x => x.UserId == userId && x.Name == name)
						.Include(x => x.HotKeyListEntries)
						.FirstOrDefault();

					if (hotkeys != null)
					{
						return hotkeys;
					}

					// A missing list is created and saved, so later calls find an empty list with
					// a count of 0 instead of nothing.
					hotkeys = new HotKeyList
					{
						UserId = userId,
						Name = name,
						Created = DateTime.UtcNow,
						Updated = DateTime.UtcNow,
						MaxHotKeyCount = 0,
						HotKeyListEntries = new List<HotKeyListEntry>()
					};
					ctx.HotKeyLists.Add(hotkeys);
					ctx.SaveChanges();

					return hotkeys;
				}
			}
			catch (Exception ex)
			{
				throw HandleException(ex);
			}
		}

		/// <summary>
		/// Gets the hot keys.
		/// </summary>
		/// <returns>
		/// The hot keys.
		/// </returns>
		/// <param name="userId">
		/// User identifier.
		/// </param>
		/// <param name="name">
		/// Name.
		/// </param>
		/// <param name="numberOfKeys">
		/// Number of keys.
		/// </param>
		public List<HotKeyInfo> GetHotKeys(int userId, string name, out int numberOfKeys)
		{
			try
			{
				using (var ctx = CreateUserProfileContext())
				{
					// Change detection is turned off because this method only reads.
					ctx.Configuration.AutoDetectChangesEnabled = false;

					var hotkeys = ctx.HotKeyLists
						.Where(x => x.UserId == userId && x.Name == name)
						.Include(x => x.HotKeyListEntries)
						.FirstOrDefault();

					if (hotkeys != null)
					{
						// The count is the configured list length and can differ from the number
						// of stored entries.
						numberOfKeys = hotkeys.MaxHotKeyCount;
						return hotkeys.HotKeyListEntries.Select(x => x.ToClientModel()).ToList();
					}

					// The new list is saved before the out value is set, so callers see 0 and an
					// empty list.
					hotkeys = new HotKeyList
					{
						UserId = userId,
						Name = name,
						Created = DateTime.UtcNow,
						Updated = DateTime.UtcNow,
						MaxHotKeyCount = 0,
						HotKeyListEntries = new List<HotKeyListEntry>()
					};
					ctx.HotKeyLists.Add(hotkeys);
					ctx.SaveChanges();

					numberOfKeys = hotkeys.MaxHotKeyCount;
					return new List<HotKeyInfo>();
				}
			}
			catch (Exception ex)
			{
				throw HandleException(ex);
			}
		}


		/// <summary>
		/// Updates hotkey list.
		/// </summary>
		/// <returns>
		/// True if the function succeeds.
		/// </returns>
		/// <param name="userId">User identifier.</param>
		/// <param name="name">Name of the hotkey list.</param>
		/// <param name="hotKeyUpdateList">Hot keys.</param>
		/// <param name="userClientDataUpdate">User client data update.</param>
		public bool UpdateHotKeyList(int userId, string name, HotKeyStruct[] hotKeyUpdateList, UserClientDataUpdate userClientDataUpdate)
		{
			try
			{
				// The position in the array becomes the hot key number, as in UpdateTabList.
				// ToList fixes the numbers in place.
				int idx = 0;
				var hotKeys = hotKeyUpdateList
					.Select(x => new { Number = idx++, HoteKey = x })
					.ToList();

				using (var ctx = CreateUserProfileContext())
				{
					var list = ctx.HotKeyLists
						.Where(x => x.UserId == userId && x.Name == name)
						.Include(x => x.HotKeyListEntries)
						.FirstOrDefault();

					if (list == null)
					{
						list = ctx.HotKeyLists.Add(new HotKeyList
						{
							UserId = userId,
							Created = DateTime.UtcNow,
							Updated = DateTime.UtcNow,
							Name = name
						});
					}

					// An empty array sets the length to 0 and removes all entries.
					list.MaxHotKeyCount = hotKeys.Count;

					var newHotKeys = hotKeys
						.Where(x => !list.HotKeyListEntries.Any(y => y.HotKeyNumber == x.Number))
						.ToList();

					newHotKeys.ForEach(x =>
					{
						list.HotKeyListEntries.Add(x.HoteKey.ToModel(list, x.Number));
					});

					var HotKeysToUpdate = list.HotKeyListEntries
						.Where(x => hotKeys.Any(y => x.HotKeyNumber == y.Number))
						.ToList();

					HotKeysToUpdate
						.ForEach(x => x.ApplyToModel(hotKeys.FirstOrDefault(y => y.Number == x.HotKeyNumber)?.HoteKey));

					var hotKeysToRemove = list.HotKeyListEntries
						.Where(x => hotKeys.All(y => x.HotKeyNumber != y.Number))
						.ToList();

					ctx.HotKeyListEntries.RemoveRange(hotKeysToRemove);


					// Clients get the full entry list and the length only after a save that
					// changed rows.
					if (ctx.SaveChanges() > 0)
					{
						// send the update also to other user clients
						userClientDataUpdate.ContainedClientDataUpdateTypes |= UserClientDataUpdateType.DATA_CONTAINED_HOT_KEY;

						userClientDataUpdate.HotKeys = list.HotKeyListEntries
							.Select(x => x.ToClientModel())
							.ToList();
						userClientDataUpdate.HotKeyListLength = list.MaxHotKeyCount;

						list.Updated = DateTime.UtcNow;
						ctx.SaveChanges();
					}

					return true;
				}
			}
			catch (Exception ex)
			{
				throw HandleException(ex);
			}
		}

		/// <summary>
		/// Puts the hot keys.
		/// </summary>
		/// <returns>
		/// The hot keys.
		/// </returns>
		/// <param name="userId">
		/// User identifier.
		/// </param>
		/// <param name="name">
		/// Name of the hotkeys.
		/// </param>
		/// <param name="entries">
		/// Entries.
		/// </param>
		/// <param name="maxCount">
		/// Max count.
		/// </param>
		/// <param name="isUpdated">
		/// Is updated.
		/// </param>
		public List<HotKeyInfo> PutHotKeys(int userId, string name, ICollection<HotKeyInfo> entries, int maxCount, out bool isUpdated)
		{
			try
			{
				// The flag stays false unless the first save writes at least one row.
				isUpdated = false;

				using (var ctx = CreateUserProfileContext())
				{
					var list = ctx.HotKeyLists
						.Where(x => x.UserId == userId && x.Name == name)
						.Include(x => x.HotKeyListEntries)
						.FirstOrDefault();

					if (list == null)
					{
						list = ctx.HotKeyLists.Add(new HotKeyList
						{
							UserId = userId,
							Created = DateTime.Now,
							Name = name,
							MaxHotKeyCount = maxCount
						});
					}

					// Unlike the positional updates, this method takes the length from the caller
					// and keys entries by their own HotKeyNumber.
					list.MaxHotKeyCount = maxCount;

					var newEntries = entries
						.Where(x => list.HotKeyListEntries.All(y => x.HotKeyNumber != y.HotKeyNumber))
						.ToList();

					newEntries.ForEach(x =>
					{
						list.HotKeyListEntries.Add(x.ToModel(list));
					});

					var entriesToUpdate = list.HotKeyListEntries
						.Where(x => entries.Any(y => x.HotKeyNumber == y.HotKeyNumber))
						.ToList();

					entriesToUpdate.ForEach(x =>
					{
						// If several entries share a number, only the first one is applied.
						x.ApplyToModel(entries.FirstOrDefault(y => y.HotKeyNumber == x.HotKeyNumber));
					});

					// Any stored entry whose number is absent from the input is deleted, so an
					// empty collection clears the list.
					var entriesToRemove = list.HotKeyListEntries
						.Where(x => entries.All(y => x.HotKeyNumber != y.HotKeyNumber))
						.ToList();

					ctx.HotKeyListEntries.RemoveRange(entriesToRemove);

					if (ctx.SaveChanges() > 0)
					{
						list.Updated = DateTime.UtcNow;
						ctx.SaveChanges();
						isUpdated = true;
					}

					// The stored entries are returned even when nothing changed.
					return list.HotKeyListEntries
						.Select(x => x.ToClientModel()).ToList();
				}
			}
			catch (Exception ex)
			{
				throw HandleException(ex);
			}
		}
	}
}
