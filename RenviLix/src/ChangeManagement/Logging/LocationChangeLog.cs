namespace RenviLix.ChangeManagement.Logging
{
	using System.Collections.Generic;
	using System.Diagnostics;
	using IpPbx.Configuration.Controller.Model;
	using SWConfigDataLib.Datamanager;
	using IpPbx.Configuration.Model.Info;

	/// <summary>
	/// Thread-safe change logger class for locations.
	/// </summary>
	public class LocationChangeLog : ChangeLog
	{
		/// <summary>
		/// Ids are mapped to prefix and location names filled in by callers, so Proccess can avoid
		/// database lookups.
		/// </summary>
		private Dictionary<int, string> paps = new Dictionary<int, string>();
		private Dictionary<int, string> locations = new Dictionary<int, string>();
		private List<TPublicAccessPrefix> addedPaps = new List<TPublicAccessPrefix>();
		private List<TPublicAccessPrefix> removedPaps = new List<TPublicAccessPrefix>();

		/// <summary>
		/// Construct an instance of LocationChangeLog.
		/// </summary>
		public LocationChangeLog() : base()
		{
			// These repeat the field initialisers. Each instance starts with empty maps either
			// way.
			this.paps = new Dictionary<int, string>();
			this.locations = new Dictionary<int, string>();
		}

        /// <summary>
        /// Construct an instance of LocationChangeLog with a given admin's username who performed the change.
        /// </summary>
        public LocationChangeLog(string currentUserName) : base(currentUserName)
        {
            this.paps = new Dictionary<int, string>();
            this.locations = new Dictionary<int, string>();
        }
        /// <summary>
        /// Process the onAddPublicAccessPrefix event.
        /// </summary>
        /// <param name="pap"></param>
        public void OnAddPublicAccessPrefix(PublicAccessPrefix pap)
		{
            // A copy is kept so later changes to the passed object do not change what is notified.
            this.addedPaps.Add(new TPublicAccessPrefix
                {
                    LocationID = pap.LocationID,
                    Prefix = pap.Prefix,
                    PublicAccessPrefixID = pap.PublicAccessPrefixID
                });
		}

		/// <summary>
		/// Process the onRemovePublicAccessPrefix event.
		/// </summary>
		/// <param name="pap"></param>
		public void OnRemovedPublicAccessPrefix(PublicAccessPrefix pap)
		{
            this.removedPaps.Add(new TPublicAccessPrefix
                {
                    LocationID = pap.LocationID,
                    Prefix = pap.Prefix,
                    PublicAccessPrefixID = pap.PublicAccessPrefixID
                });
		}

		/// <summary>
		/// Notify all external servers of a PAP change.
		/// </summary>
		public void NotifyPublicAccessPrefixes()
		{
            // Added prefixes are notified before removed ones. The two flags are reversed between
            // the added and removed calls.
            this.addedPaps.ForEach(pap => ChangeManager.NotifyPublicAccessPrefixChanged(pap.PublicAccessPrefixID, pap, false, true));
            this.removedPaps.ForEach(pap => ChangeManager.NotifyPublicAccessPrefixChanged(pap.PublicAccessPrefixID, pap, true, false));
		}

		/// <summary>
		/// Buffers a pap name so it does not need to look it up in the database.
		/// </summary>
		/// <param name="id">The pap id.</param>
		/// <param name="number">The pap number.</param>
		public void AddPublicAccessPrefix(int id, string number)
		{
			this.paps[id] = number;
		}

		/// <summary>
		/// Buffers a location name so we do not need to lookup the name in the database.
		/// </summary>
		/// <param name="id">The location id.</param>
		/// <param name="name">The location name.</param>
		public void AddLocation(int id, string name)
		{
			this.locations[ id ] = name;
		}

		/// <summary>
		/// Log a new location added
		/// </summary>
		/// <param name="config">location config</param>
		public bool LogLocationAdded(TLocation config)
		{
            return this.Add(new Change(config.LocationID, config.Name, KindOfChange.LOCATION_ADDED, config.Name, (string)null, (object)null, Change.ForeignKeyType.None));
		}

		/// <summary>
		/// Log a removed location
		/// </summary>
		/// <param name="config">Removed location</param>
		public bool LogLocationRemoved(TLocation config)
		{
            return this.Add(new Change(config.LocationID, config.Name, KindOfChange.LOCATION_REMOVED, string.Empty, string.Empty, config.Name, Change.ForeignKeyType.None));
		}

		/// <summary>
		/// Log a PAP removed
		/// </summary>
		/// <param name="config">removed PAP</param>
		public bool LogPapRemoved(TPublicAccessPrefix config, string ownerName = null)
		{
			if (string.IsNullOrEmpty(ownerName))
			{
				// If the location was not buffered through AddLocation, the owner name stays null
				// or empty.
				if (this.locations.ContainsKey(config.LocationID))
				{
					ownerName = this.locations[ config.LocationID ];
				}
			}

			// The removed prefix text goes in the old-value slot, with null in both new-value
			// slots.
			return this.Add(new Change(config.LocationID, ownerName, KindOfChange.LOCATION_PAP_REMOVED, null, null, config.Prefix, Change.ForeignKeyType.None));
		}

		/// <summary>
		/// Log a PAP added
		/// </summary>
		/// <param name="config">added PAP</param>
		public bool LogPapAdded(TPublicAccessPrefix config, string ownerName = null)
		{
			if (string.IsNullOrEmpty(ownerName))
			{
				if (this.locations.ContainsKey(config.LocationID))
				{
					ownerName = this.locations[config.LocationID];
				}
			}

			return this.Add(new Change(config.LocationID, ownerName, KindOfChange.LOCATION_PAP_ADDED, config.Prefix, (string)null, (object)null, Change.ForeignKeyType.None));
		}

		/// <summary>
		/// Handles individual change called by WriteChangeLog.
		/// </summary>
		/// <param name="change">The change to process.</param>
		protected override void Proccess(Change change)
		{
			switch (change.ForeignKey)
			{
				case Change.ForeignKeyType.None:
					break;
				case Change.ForeignKeyType.PAP:
					string name;
					// Both values are unboxed as int with no check. A null or non-int value
					// throws. An unknown id keeps its number.
					if (this.paps.TryGetValue((int) change.NewValue, out name))
					{
						change.NewValue = name;
					}

					if (this.paps.TryGetValue((int) change.OldValue, out name))
					{
						change.OldValue = name;
					}
					break;
                case Change.ForeignKeyType.InternalNumber:
                    this.LoadAllInternalNames();

                    // A non-int value is looked up as id 0. A null value is safe here, unlike the
                    // PAP case.
                    if (this.internals.TryGetValue(((change.NewValue is int) ? (int)change.NewValue : 0), out string _name))
                    {
                        change.NewValue = _name;
                    }

                    if (this.internals.TryGetValue(((change.OldValue is int) ? (int)change.OldValue : 0), out _name))
                    {
                        change.OldValue = _name;
                    }
                    break;
            }
		}
	}
}
