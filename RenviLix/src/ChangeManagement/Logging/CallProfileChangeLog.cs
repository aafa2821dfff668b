/*
 * Records additions and removals of call profiles and call profile entries as Change objects in
 * the inherited ChangeLog. A local map from profile id to profile name, filled through
 * AddCallProfile, supplies the owning profile name for entry changes when the caller passes none.
 * At write time, the Proccess override fills in any owner name that is still empty from the same
 * map, so names registered after an entry was logged are still used.
 */
using IpPbx.Configuration.Model.Info;
using System.Collections.Generic;

namespace RenviLix.ChangeManagement.Logging
{
    public class CallProfileChangeLog : ChangeLog
    {
        /// <summary>
        /// Profile id to name, filled only by AddCallProfile; a repeated id overwrites the earlier
        /// name.
        /// </summary>
        protected Dictionary<int, string> callProfiles = new Dictionary<int, string>(10);

        public void AddCallProfile(int id, string name)
        {
            callProfiles[id] = name;
        }


        public bool LogCallProfileAdded(TProfile config)
        {
            // The four-argument Change constructor gives owner id 0, so the key is
            // "ProfileID.CallProfileAdded" and a second add of the same profile is rejected by
            // Add.
            return Add(new Change(config.ProfileID, config.Name, KindOfChange.CallProfileAdded, config.Name));
        }

        public bool LogCallProfileRemoved(TProfile config)
        {
            return  Add(new Change(config.ProfileID, config.Name, KindOfChange.CallProfileRemoved, string.Empty, string.Empty, config.Name));
        }

        public bool LogCallProfileEntryAdded(TProfileItem config, string ownerName = null)
        {
            // An explicit ownerName wins; otherwise the name is taken from the map, and it stays
            // null when the profile was never registered.
            if (string.IsNullOrEmpty(ownerName) && callProfiles.ContainsKey(config.ProfileID))
            {
                ownerName = callProfiles[config.ProfileID];
            }
            return Add(new Change(config.ProfileID, ownerName, config.ProfileItemID, config.CalledParty, KindOfChange.CallProfileEntryAdded, config.CalledParty));
        }


        public bool LogCallProfileEntryRemoved(TProfileItem config, string ownerName = null)
        {
            if (string.IsNullOrEmpty(ownerName) && callProfiles.ContainsKey(config.ProfileID))
            {
                ownerName = callProfiles[config.ProfileID];
            }
            return Add(new Change(config.ProfileID, ownerName, config.ProfileItemID, config.CalledParty, KindOfChange.CallProfileEntryRemoved, null, null, config.CalledParty));
        }

        /// <summary>
        /// Runs once per change inside WriteChangeLog, and only for owned changes with an empty
        /// owner name; profile-level changes have owner id 0 and are skipped.
        /// </summary>
        protected override void Proccess(Change change)
        {
            if (change.OwnerID > 0) { 
                if (string.IsNullOrEmpty(change.OwnerName))
                {
                    string name;
                    if (callProfiles.TryGetValue(change.OwnerID, out name))
                    {
                        change.OwnerName = name;
                    }
                }
            }
        }
    }
}
