/*
 * Logs feature profile additions and removals, and permissions granted or removed within a
 * profile, as Change objects. Entry changes are owned by the profile; the profile's name comes
 * from the inherited featureProfiles cache when the caller passes none, and the feature name from
 * the shared FeatureListNames list. At write time, Proccess moves the profile name into the item
 * name and clears the owner name for entry changes, after their keys were already fixed.
 */
using IpPbx.Configuration.Model.Info;
using RenviLix.Transport;

namespace RenviLix.ChangeManagement.Logging
{
    public class FeatureProfileChangeLog : ChangeLog
    {
        public bool LogFeatureProfileAdded(TFeatureProfile config)
        {
            return Add(new Change(config.FeatureProfileID, config.Name, KindOfChange.FeatureProfileAdded, config.Name));
        }

        public bool LogFeatureProfileRemoved(TFeatureProfile config)
        {
            return Add(new Change(config.FeatureProfileID, config.Name, KindOfChange.FeatureProfileRemoved, string.Empty, string.Empty, config.Name));
        }

        /// <summary>
        /// The owner name stays null if the profile was never registered through AddFeatureProfile;
        /// the entry is keyed by profile id, entry id and kind.
        /// </summary>
        public bool LogFeatureProfileEntryAdded(TFeatureProfileEntry config, string ownerName = null)
        {
            if (string.IsNullOrEmpty(ownerName) && featureProfiles.ContainsKey(config.FeatureProfileID))
            {
                ownerName = featureProfiles[config.FeatureProfileID];
            }
            // The localized feature name is both the item name and the new value; a feature id
            // missing from FeatureListNames fails here, not at write time.
            return Add(new Change(config.FeatureProfileID, ownerName, config.EntryID, FeatureListNames[config.FeatureID].NameLocalized, KindOfChange.FeatureProfileEntryPermissionGranted, FeatureListNames[config.FeatureID].NameLocalized));
        }

        public bool LogFeatureProfileEntryRemoved(TFeatureProfileEntry config, string ownerName = null)
        {
            if (string.IsNullOrEmpty(ownerName) && featureProfiles.ContainsKey(config.FeatureProfileID))
            {
                ownerName = featureProfiles[config.FeatureProfileID];
            }
            // For a removal the feature name goes into the old value only.
            return Add(new Change(config.FeatureProfileID, ownerName, config.EntryID, FeatureListNames[config.FeatureID].NameLocalized, KindOfChange.FeatureProfileEntryPermissionRemoved, null, null, FeatureListNames[config.FeatureID].NameLocalized));
        }

        /// <summary>
        /// Written entries show the profile name as the item and no owner; the feature name stays
        /// in the old or new value.
        /// </summary>
        protected override void Proccess(Change change)
        {
            KindOfChange kind = change.KindOfChange;
            if (kind == KindOfChange.FeatureProfileEntryPermissionGranted || kind == KindOfChange.FeatureProfileEntryPermissionRemoved)
            {
                change.ItemName = change.OwnerName;
                change.OwnerName = string.Empty;
            } 
        }
    }
}
