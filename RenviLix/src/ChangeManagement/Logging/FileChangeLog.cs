namespace RenviLix.ChangeManagement.Logging
{
	using IpPbx.Configuration.Model.Info;
	using RenviLix.Transport;

	/// <summary>
	/// Thread-safe logger for file config changes.
	/// </summary>
	public class FileChangeLog : ChangeLog
	{
		/// <summary>
		/// Log a new javascript file added
		/// </summary>
		/// <param name="config">file config</param>
		public bool LogScriptAdded(TFile config)
		{
			// A UserID of zero counts as no user, so the change is logged as an automatic one with
			// no admin attached.
			if (config.UserID.HasValue && config.UserID.Value != 0)
			{
				// The name comes from the shared ObjectNames cache. An unknown id yields "Id: n"
				// rather than an empty string.
				string admin = ObjectNames.GetUserName(config.UserID.Value);
				return this.Add(new Change(config.UserID.Value, admin, 1, config.Name, KindOfChange.USER_SCRIPT_ADDED, config.Name, (string)null, (object)null, Change.ForeignKeyType.None));
			}

			// This overload carries no user id or admin name. The kind AUTO_SCRIPT_ADDED marks it
			// as not made by a user.
			return this.Add(new Change(1, config.Name, KindOfChange.AUTO_SCRIPT_ADDED, config.Name, (string)null, (object)null, Change.ForeignKeyType.None));
		}

		/// <summary>
		/// Log a javascript file removed
		/// </summary>
		/// <param name="config">file config</param>
		public bool LogScriptFileRemoved(TFile config)
		{
			if (config.UserID.HasValue && config.UserID.Value != 0)
			{
				string admin = ObjectNames.GetUserName(config.UserID.Value);
				// A removal puts the file name in the old-value slot and leaves the new value
				// null. This mirrors the added case.
				return this.Add(new Change(config.UserID.Value, admin, 1, config.Name, KindOfChange.USER_SCRIPT_REMOVED, (object)null, (string)null, config.Name, Change.ForeignKeyType.None));
			}

			return this.Add(new Change(1, config.Name, KindOfChange.AUTO_SCRIPT_REMOVED, (object)null, (string)null, config.Name, Change.ForeignKeyType.None));
		}

		/// <summary>
		/// Log a javascript file changed
		/// </summary>
		/// <param name="config">file config</param>
		public bool LogScriptFileChanged(TFile config)
		{
			if (config.UserID.HasValue && config.UserID.Value != 0)
			{
				string admin = ObjectNames.GetUserName(config.UserID.Value);
				// The name goes in both the old and new slots, so the entry records only that this
				// file changed, not what changed in it.
				return this.Add(new Change(config.UserID.Value, admin, 1, config.Name, KindOfChange.USER_SCRIPT_CHANGED, config.Name, (string)null, config.Name, Change.ForeignKeyType.None));
			}

			return this.Add(new Change(1, config.Name, KindOfChange.AUTO_SCRIPT_CHANGED, config.Name, (string)null, config.Name, Change.ForeignKeyType.None));
		}

        /// <summary>
        /// Constructor for a file change log without an admin username.
        /// </summary>
        public FileChangeLog()
        {}

        /// <summary>
        /// Constructor for a file change log having the admin username.
        /// </summary>
        /// <param name="currentUserName">The admin username.</param>
        public FileChangeLog(string currentUserName)
            : base(currentUserName)
        {
        }
	}
}
