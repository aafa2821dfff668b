/*
 * Tracks when each object ID was last synchronized and hands out batches of entries that are due.
 * GetNext removes what it returns, so an entry is scheduled again only after AddSync is called
 * with its new time. SpeedUp makes every remaining entry due one interval earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenviLix.Server.UserSync
{
	internal class SortedSyncListEntry : IComparable<SortedSyncListEntry>
	{
		internal string Oid { get; set; }

		internal DateTimeOffset LastSyncAt { get; set; }

		public int CompareTo(SortedSyncListEntry other)
		{
			int num = LastSyncAt.CompareTo(other.LastSyncAt);
			if (num == 0)
			{
				return string.CompareOrdinal(Oid, other.Oid);
			}
			return num;
		}
	}

	internal class SortedSyncList
	{
		private readonly SortedList<string, SortedSyncListEntry> _list = new SortedList<string, SortedSyncListEntry>();

		public List<SortedSyncListEntry> GetNext(int importIntervalInMinutes, int amount)
		{
			// An entry is due when its last sync is older than the interval: with 60 minutes, one
			// synced 61 minutes ago qualifies. Entries come in key order rather than time order,
			// at most 100 per call.
			List<SortedSyncListEntry> res = (from x in _list.Values
											 where x.LastSyncAt < DateTimeOffset.Now.AddMinutes(-1 * importIntervalInMinutes)
											 select x).Take(100).ToList();
			res.ForEach(delegate (SortedSyncListEntry x)
			{
				_list.Remove(x.Oid);
			});
			return res;
		}

		public void AddSync(string oid, DateTimeOffset lastSyncAt)
		{
			_list[oid] = new SortedSyncListEntry
			{
				LastSyncAt = lastSyncAt,
				Oid = oid
			};
		}

		public void SpeedUp(int importIntervalInMinutes)
		{
			foreach (SortedSyncListEntry value in _list.Values)
			{
				value.LastSyncAt = value.LastSyncAt.Subtract(TimeSpan.FromMinutes(importIntervalInMinutes));
			}
		}

		public void Clear()
		{
			_list.Clear();
		}

		public bool Remove(string oid)
		{
			return _list.Remove(oid);
		}
	}
}
