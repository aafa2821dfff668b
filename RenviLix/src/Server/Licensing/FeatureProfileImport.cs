/*
 * Synchronises the FeatureProfile and FeatureProfileEntry tables with a licence document. All
 * profiles and their features are loaded into one data set, and each document profile is matched
 * by GlobalId or added. Its display name is updated, its feature rows are made equal to the
 * document's list, and the whole set is written back in one updateDataSet call. Any exception is
 * traced and reported as false. The global ids of two named profiles are looked up once and kept
 * in static fields.
 */
using System;
using System.Data;
using System.Linq;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Configuration.Controller.Adapter;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server.Licensing
{
    /// <summary>
    /// The feature profiles of the licence document in the database: each profile of the document (by its
    /// global id) is created or updated with its display name and features. The built-in profiles
    /// "Deactivated" (users without licence) and "Empty" (service users) are never licensed.
    /// </summary>
    public static class FeatureProfileImport
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.ConfigService, typeof(FeatureProfileImport));
        private static Guid? _deactivatedProfileId;
        private static Guid? _emptyProfileId;

        /// <summary>Global id of the built-in profile "Deactivated".</summary>
        public static Guid DeactivatedPofileId => _deactivatedProfileId ?? (_deactivatedProfileId = GlobalIdOf("Deactivated")).Value;

        /// <summary>Global id of the built-in profile "Empty".</summary>
        public static Guid EmptyPofileId => _emptyProfileId ?? (_emptyProfileId = GlobalIdOf("Empty")).Value;

        /// <summary>
        /// Runs once per profile name; whatever it returns stays in the static field, found or not.
        /// </summary>
        private static Guid GlobalIdOf(string profileName)
        {
            var adapter = new FeatureProfileDataAdapter();
            return adapter.GetGlobalId(adapter.GetFeatureProfileId(profileName)) ?? Guid.Empty;
        }

        public static bool ImportProfiles(LicenseDocument licenseDocument)
        {
            try
            {
                var dm = new DMFeatureProfiles();
                var ds = new DataSetFeatureProfile();
                dm.fillDataSetAll(ref ds, DMFeatureProfiles.SubtableNames.Features);
                DataTable profiles = ds.FeatureProfile;
                DataTable entries = ds.FeatureProfileEntry;

                foreach (var profile in licenseDocument.FeatureProfiles)
                {
                    // Rows are matched only by GlobalId, so a row whose GlobalId is not a Guid
                    // never matches.
                    DataRow row = profiles.Rows.Cast<DataRow>().FirstOrDefault(r => r["GlobalId"] is Guid id && id == profile.GlobalProfileId);
                    if (row == null)
                    {
                        row = profiles.NewRow();
                        // Name is set only for a new profile; for existing ones only DisplayName
                        // follows the document.
                        row["Name"] = profile.DisplayName;
                        row["GlobalId"] = profile.GlobalProfileId;
                        profiles.Rows.Add(row);
                        ClassTrace.TraceInfo("ImportProfiles", "New profile {0} ({1})", profile.DisplayName, profile.GlobalProfileId);
                    }
                    if (!Equals(row["DisplayName"], profile.DisplayName))
                    {
                        row["DisplayName"] = profile.DisplayName;
                    }

                    // New entries take this value as their profile id; for a newly added profile
                    // it is the id the row holds before the update.
                    object profileId = row["FeatureProfileID"];
                    // Deleted rows are skipped because reading the fields of a deleted DataRow
                    // throws.
                    var current = entries.Rows.Cast<DataRow>().Where(e => e.RowState != DataRowState.Deleted && Equals(e["FeatureProfileID"], profileId)).ToList();
                    // Entries missing from the document are deleted and new ones added, while
                    // features in both stay untouched; for example, current {A,B} and document
                    // {B,C} delete A and add C.
                    foreach (DataRow entry in current.Where(e => !profile.FeatureProfileEntries.Contains((Guid)e["FeatureID"])))
                    {
                        entry.Delete();
                    }
                    foreach (Guid feature in profile.FeatureProfileEntries.Where(f => !current.Any(e => (Guid)e["FeatureID"] == f)))
                    {
                        DataRow entry = entries.NewRow();
                        entry["FeatureProfileID"] = profileId;
                        entry["FeatureID"] = feature;
                        entries.Rows.Add(entry);
                    }
                }

                // Nothing is written before this call, so a failure inside the loop saves no
                // change.
                dm.updateDataSet(ds);
                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("ImportProfiles", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                return false;
            }
        }
    }
}
