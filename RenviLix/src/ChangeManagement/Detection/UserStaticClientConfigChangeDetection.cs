using System.Collections.Generic;
using System.Linq;
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement.Logging;

// ReSharper disable once CheckNamespace
namespace RenviLix.ChangeManagement.Detection
{
    /// <summary>
    /// Keeps a snapshot of one user's static client options and records which users had call or
    /// client settings change.
    /// </summary>
    public class UserStaticClientConfigChangeDetection
    {
        private Transport.TUserStaticClient original;
        private UserChangeLog changeLog;


        private HashSet<int> usersWithChangedCallConfiguration = new HashSet<int>();

        private HashSet<int> usersWithChangedClientStaticConfiguration = new HashSet<int>();

        public UserStaticClientConfigChangeDetection(DataSetPhoneClient.UsersRow userRow, UserChangeLog changeLog)
        {
            this.changeLog = changeLog;
            original = getConfig(userRow);
        }

        /// <summary>
        /// Gets a list of IDs of users with changed call configurations. Calls to this property should be made after
        /// changes are applied.
        /// </summary>
        public IReadOnlyList<int> UsersWithChangedCallConfiguration => usersWithChangedCallConfiguration.ToList();

        /// <summary>
        /// Gets a list of IDs of users with changed static client configurations. Calls to this property should be made
        /// after changes are applied.
        /// </summary>
        public IReadOnlyList<int> UsersWithChangedClientStaticConfiguration => usersWithChangedClientStaticConfiguration.ToList();

        public void DetectChanges(DataSetPhoneClient.UsersRow userRow)
        {
            changedUserStaticClientConfig(original, userRow);
        }

        /// <summary>
        /// The two flag columns are copied only when not null, leaving the transport defaults in
        /// place for null values.
        /// </summary>
        internal static Transport.TUserStaticClient getConfig(DataSetPhoneClient.UsersRow userRow)
        {
            Transport.TUserStaticClient tConfig = new Transport.TUserStaticClient();
            applyConfig(tConfig, userRow);

            if (!userRow.IsbRedialImmediatelyNull())
            {
                tConfig.RedialImmediately = userRow.bRedialImmediately;
            }

            if (!userRow.IsbEnablePhoneCallListNull())
            {
                tConfig.EnablePhoneCallList = userRow.bEnablePhoneCallList;
            }

            return tConfig;
        }

        private static void applyConfig(Transport.TUserStaticClient config, DataSetPhoneClient.UsersRow userRow)
        {
            Helper.ApplyPropertyValues(config, userRow);

            if (!userRow.IsbEnablePhoneCallListNull())
            {
                config.EnablePhoneCallList = userRow.bEnablePhoneCallList;
            }

            if (!userRow.IsbRedialImmediatelyNull())
            {
                config.RedialImmediately = userRow.bRedialImmediately;
            }
        }

        /// <summary>
        /// Updates the snapshot in place, so repeated calls compare against the last applied row.
        /// </summary>
        internal bool changedUserStaticClientConfig(Transport.TUserStaticClient config, DataSetPhoneClient.UsersRow userRow)
        {
            // This method detects changes to a Transport.TUserStaticClient
            // It will proces any changes and generate notifications when necessary.


            var tracker = new ChangeTracker(false);

            // Track changes to bRedialImmediately for the user.
            changeLog.CurrentName = string.Empty;
            changeLog.CurrentID = config.UserID;
            config.Log = changeLog;

            // The redial check must run before applyConfig, which would overwrite the value being
            // compared.
            if (!userRow.IsbRedialImmediatelyNull() && userRow.bRedialImmediately != config.RedialImmediately)
            {
                usersWithChangedCallConfiguration.Add(config.UserID);
            }

            config.PropertyChanged += tracker.PropertyChangedEventHandler;
            applyConfig(config, userRow);
            config.PropertyChanged -= tracker.PropertyChangedEventHandler;

            config.StopLog();

            if (tracker.HasBeenChanged)
            {
                // A user lands in this set for any tracked property change, including a redial
                // change already recorded above.
                usersWithChangedClientStaticConfiguration.Add(config.UserID);
            }
            return tracker.HasBeenChanged;
        }


    }
}
