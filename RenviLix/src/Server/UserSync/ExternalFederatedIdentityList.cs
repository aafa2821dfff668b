/*
 * Keeps an in-memory view of synchronized users, indexed by lower-cased ID and by lower-cased
 * principal name, plus a separate set of removed users keyed by ID. Batches passed to OnLoadUsers
 * add, replace or retire entries one at a time and then publish the principal-name count as a
 * performance counter. The getters read the current state, and GetUser searches all three maps.
 */
using IpPbx.Configuration.Model.Interfaces;
using SWConfigDataSharedLib.Config;
using System.Collections.Generic;
using System.Linq;

namespace RenviLix.Server.UserSync
{
	public class ExternalFederatedIdentityList
	{
		private readonly Dictionary<string, IUserSyncInfo> _usersById = new Dictionary<string, IUserSyncInfo>();
		private readonly Dictionary<string, IUserSyncInfo> _usersByUpn = new Dictionary<string, IUserSyncInfo>();
		private readonly Dictionary<string, IUserSyncInfo> _removedUsers = new Dictionary<string, IUserSyncInfo>();

		private void OnLoadUser(IUserSyncInfo user)
		{
			if (user == null)
			{
				return;
			}
			if (user.IsRemoved)
			{
				// The principal-name entry is found through the stored record rather than the
				// incoming one, so it is dropped even if the removed record carries a different
				// name.
				if (_usersById.TryGetValue(user.Id.ToLowerInvariant(), out var value))
				{
					_usersByUpn.Remove(value.UniquePrincipalName.ToLowerInvariant());
				}
				_usersById.Remove(user.Id.ToLowerInvariant());
				_removedUsers[user.Id.ToLowerInvariant()] = user;
				return;
			}
			_usersById[user.Id.ToLowerInvariant()] = user;
			_usersByUpn[user.UniquePrincipalName.ToLowerInvariant()] = user;
			// A user that reappears leaves the removed set, so GetRemovedUsers stops reporting it.
			_removedUsers.Remove(user.Id.ToLowerInvariant());
		}

		public void OnLoadUsers(IEnumerable<IUserSyncInfo> users)
		{
			if (users == null)
			{
				return;
			}
			foreach (IUserSyncInfo user in users)
			{
				OnLoadUser(user);
			}
			FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedImportedUsers, _usersByUpn.Count);
		}

		public List<IUserSyncInfo> GetUsers()
		{
			return _usersById.Values.ToList();
		}

		public List<IUserSyncInfo> GetRemovedUsers()
		{
			return _removedUsers.Values.ToList();
		}

		public int GetUsersCount()
		{
			return _usersById.Count;
		}

		public IUserSyncInfo GetUser(string key)
		{
			if (_usersById.TryGetValue(key.ToLowerInvariant(), out var value))
			{
				return value;
			}
			if (_usersByUpn.TryGetValue(key.ToLowerInvariant(), out value))
			{
				return value;
			}
			if (_removedUsers.TryGetValue(key.ToLowerInvariant(), out value))
			{
				return value;
			}
			return null;
		}
	}
}
