/*
 * Tracks which trace-level files have been applied, and applies, resets or exports them through
 * TraceLevelSet. The applied list lives in the TraceToolSettings object passed in. Load appends an
 * entry and ResetToDefault replaces the list with one Default entry, and both write the list back
 * through SaveAppliedTraceLevel. The constructor checks a Default list against the current levels
 * and clears it when they no longer match. Enumerating the object as key/value pairs yields the
 * name and file of each entry except Default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace TraceTool.Classes
{
    internal class TraceLevel : IEnumerable<KeyValuePair<string, string>>
    {
        private static readonly string NameDefaultLevel = "Default";
        /// <summary>
        /// Starts false for each instance, so the constructor check runs whenever the loaded list
        /// is the Default one.
        /// </summary>
        private bool isValidatedDefaultTraceLevel;
        private List<AppliedTraceLevel> appliedTraceLevels = new List<AppliedTraceLevel>();
        private readonly TraceToolSettings traceToolSettings;

        /// <summary>
        /// The settings document is the one the clean-up settings are kept in too, so neither saves
        /// a stale copy over the other.
        /// </summary>
        public TraceLevel(TraceToolSettings traceToolSettings)
        {
            this.traceToolSettings = traceToolSettings;
            // The list from the settings replaces the field's initial empty list, and later Add
            // and Clear calls work on it.
            appliedTraceLevels = traceToolSettings.AppliedTraceLevels;

            // Es ist Default und wurde noch nicht validiert
            if (IsDefault && !isValidatedDefaultTraceLevel)
            {
                // Both sets start from the default file, but only fromDefaultTraceLevel then gets
                // Load() on top; any difference this introduces means the Default record no longer
                // holds, so the list is emptied and saved.
                var fromDefaultTraceLevel = new TraceLevelSet(Properties.Settings.Default.OemName);
                var fromSystem = new TraceLevelSet(Properties.Settings.Default.OemName);
                fromDefaultTraceLevel.LoadXML(DefaultTraceLevelFile);
                fromDefaultTraceLevel.Load();
                fromSystem.LoadXML(DefaultTraceLevelFile);
                if (!fromSystem.Equals(fromDefaultTraceLevel))
                {
                    appliedTraceLevels = new List<AppliedTraceLevel>();
                    traceToolSettings.AppliedTraceLevels = appliedTraceLevels;
                    traceToolSettings.Save();
                }
                isValidatedDefaultTraceLevel = true;
            }
        }

        public string DefaultTraceLevelFile => Path.Combine(Application.StartupPath, "TraceLevelDefault.xml");

        public bool IsDefault
        {
            get
            {
                // Only a list of exactly one entry named Default counts; a Default entry followed
                // by loaded files does not.
                if (appliedTraceLevels.Count != 1)
                {
                    return false;
                }
                return (appliedTraceLevels[0].name == NameDefaultLevel);
            }
        }

        /// <summary>
        /// The non-generic enumerator yields the AppliedTraceLevel objects themselves, the Default
        /// entry included, rather than key/value pairs.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return (appliedTraceLevels.GetEnumerator());
        }

        IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator()
        {
            foreach (var traceLevel in appliedTraceLevels)
            {
                if (traceLevel.name == NameDefaultLevel)
                {
                    continue;
                }
                yield return (new KeyValuePair<string, string>(traceLevel.name, traceLevel.file));
            }
        }

        public void ResetToDefault()
        {
            var traceLevelSet = new TraceLevelSet(Properties.Settings.Default.OemName);
            traceLevelSet.LoadXML(DefaultTraceLevelFile);
            // SaveReset applies the default file before the list is rewritten to a single Default
            // entry marked Set.
            traceLevelSet.SaveReset();

            var defaultTraceLevel = new AppliedTraceLevel(NameDefaultLevel, DefaultTraceLevelFile)
            {
                applied = AppliedTraceLevel.Applied.Set
            };
            appliedTraceLevels.Clear();
            appliedTraceLevels.Add(defaultTraceLevel);
            SaveAppliedTraceLevel();
            isValidatedDefaultTraceLevel = true;
        }

        public string Load(string filename)
        {
            var traceLevelSet = new TraceLevelSet(Properties.Settings.Default.OemName);
            traceLevelSet.LoadXML(filename);
            traceLevelSet.Save();

            // The entry's applied field stays Add, and the name recorded and returned is the set's
            // Name after LoadXML.
            var traceLevel = new AppliedTraceLevel(traceLevelSet.Name, filename);
            appliedTraceLevels.Add(traceLevel);
            SaveAppliedTraceLevel();
            return (traceLevelSet.Name);
        }

        public void Save(string filename, string name)
        {
            // Exports the current levels under the given name and leaves the applied list
            // untouched.
            var traceLevelSet = new TraceLevelSet(Properties.Settings.Default.OemName) {Name = name};
            traceLevelSet.Load();
            traceLevelSet.SaveXML(filename);
        }

        public void SaveDifferentToDefault(string filename, string name)
        {
            var current = new TraceLevelSet(Properties.Settings.Default.OemName);
            var standard = new TraceLevelSet(Properties.Settings.Default.OemName);
            current.LoadXML(DefaultTraceLevelFile);
            current.Load();
            standard.LoadXML(DefaultTraceLevelFile);
            // diff compares the default file alone with the default file plus Load(), and is saved
            // under the given name instead of the full set.
            var diff = standard.GetDifference(current);
            diff.Name = name;
            diff.SaveXML(filename);
        }

        private void SaveAppliedTraceLevel()
        {
            traceToolSettings.AppliedTraceLevels = appliedTraceLevels;
            traceToolSettings.Save();
        }
    }
}
