namespace RenviLix.ChangeManagement.Logging
{
    using IpPbx.Configuration.Model.Info;
    using SWConfigDataLib.Datamanager;

    /// <summary>
    /// Thread-safe logger for group config changes.
    /// </summary>
    public class GroupChangeLog : ChangeLog
    {
        /// <summary>
        /// Log a new group added
        /// </summary>
        /// <param name="config">group config</param>
        public bool LogGroupAdded(TGroup config)
        {
			// The group name is both the owner name and the new value. The old value stays null.
			return this.Add(new Change(config.GroupID, config.Name, KindOfChange.GROUP_ADDED, config.Name, (string)null, (object)null, Change.ForeignKeyType.None));
        }

        /// <summary>
        /// Log a group removed
        /// </summary>
        /// <param name="config">removed group config</param>
        public bool LogGroupRemoved(TGroup config)
        {
			// A removal uses empty strings rather than nulls for the new-value slots, and puts the
			// name in the old value.
			return this.Add(new Change(config.GroupID, config.Name, KindOfChange.GROUP_REMOVED, string.Empty, string.Empty, config.Name, Change.ForeignKeyType.None));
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
                case Change.ForeignKeyType.CallingType:
                    // Only boxed ints are turned into GroupCallingType names. Any other type
                    // passes through unchanged.
                    if (change.OldValue != null && change.OldValue is int)
                    {
                        change.OldValue = ((GroupCallingType) (int) change.OldValue).ToString();
                    }

                    if (change.NewValue != null && change.NewValue is int)
                    {
                        change.NewValue = ((GroupCallingType)(int)change.NewValue).ToString();
                    }
                    break;
            }
        }
        /// <summary>
        /// Create a group change log.
        /// </summary>
        public GroupChangeLog()
        {
        }
    }
}
