/*
 * Holds one application's trace levels as a map from module name to level, and defines what each
 * configuration format must do: load the levels from disk, save them back, and compute a
 * difference against another instance. Subclasses fill Modules in LoadSystemSettings through
 * SetModuleTraceLevel and write it out in SaveSystemSettings. Their GetDifferences overrides
 * create an empty instance of their own type and hand it to the protected GetDifferences here,
 * which fills it. Enumerating an instance yields the module entries directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace TraceTool.Classes
{
    public abstract class TraceApplication : IEnumerable<KeyValuePair<string, uint>>
    {
        /// <summary>
        /// Chooses which level the difference keeps for a module that both instances have with
        /// unequal levels; modules present in only one instance are copied whatever the mode.
        /// </summary>
        public enum Differences
        {
            HigherLevel,
            LowerLevel,
            UseThisLevel,
            UseArgumentLevel
        };

        // These values are copied from AdwTrace API trace levels.
        //
        // From IpPbx_CM.cs (these values are also used by the other trace tools)
        //
        public enum Level : byte
        {
            /// <summary>
            /// Numeric values run from Off = 0 to Debug4 = 10; Unlabeled = 11 is the bound ToString
            /// uses to decide whether a stored level prints as a name or as a number.
            /// </summary>
            Off = 0,
            Fatal,
            Error,
            Warn,
            Info,
            Info2,
            Info3,
            Debug1,
            Debug2,
            Debug3,
            Debug4,
            Unlabeled
        }

        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsInstalled { get; set; }
        public bool Is64Bit { get; protected set; }

        /// <summary>
        /// Keys are module names compared with the dictionary's default case-sensitive comparer;
        /// values are trace levels, which are not limited to the Level range.
        /// </summary>
        protected Dictionary<string, uint> Modules = new Dictionary<string, uint>();

        public int ModuleCount => Modules.Count;

        public virtual string TraceFilePath { get; set; }
        public virtual string MemoryDumpFilePath { get; set; }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Modules.GetEnumerator();
        }

        /// <summary>
        /// Iterates Modules lazily, so changing levels while a caller is still enumerating makes
        /// the dictionary enumerator throw.
        /// </summary>
        IEnumerator<KeyValuePair<string, uint>> IEnumerable<KeyValuePair<string, uint>>.GetEnumerator()
        {
            foreach (KeyValuePair<string, uint> module in Modules)
            {
                yield return module;
            }
        }

        /// <summary>
        /// Inserts or overwrites, so if the same module is loaded twice the last level read is
        /// kept.
        /// </summary>
        public void SetModuleTraceLevel(string moduleName, uint traceLevel)
        {
            if (Modules.ContainsKey(moduleName))
            {
                Modules[moduleName] = traceLevel;
            }
            else
            {
                Modules.Add(moduleName, traceLevel);
            }
        }

        /// <summary>
        /// Returns null rather than 0 for an absent module, so callers can tell a missing module
        /// from one set to Off.
        /// </summary>
        public uint? GetModuleTraceLevel(string moduleName)
        {
            return Modules.ContainsKey(moduleName) ? (uint?)(Modules[moduleName]) : null;
        }

        public abstract void LoadSystemSettings();

        public abstract void SaveSystemSettings(bool deleteBeforeSave);

        public abstract TraceApplication GetDifferences(TraceApplication traceApplication, Differences diffMode);

        public override string ToString()
        {
            StringBuilder strbuf = new StringBuilder(Name + ":");

            foreach (KeyValuePair<string, uint> module in Modules)
            {
                strbuf.Append(' ').Append(module.Key).Append('=');
                // Example: {A=4, B=12} with Name "Svc" gives "Svc: A=Info B=12", because 4 is
                // below 11 and 12 is not.
                strbuf.Append((module.Value < (uint)Level.Unlabeled) ? ((Level)(byte)module.Value).ToString() : module.Value.ToString());
            }

            return strbuf.ToString();
        }

        /// <summary>
        /// Fills traceApplicationDiff without clearing it first and leaves both compared instances
        /// unchanged. Example with HigherLevel: this {A=2, B=4} and argument {B=6, C=1} give A=2
        /// (only here), C=1 (only there) and B=6 (the larger of 4 and 6).
        /// </summary>
        protected void GetDifferences(TraceApplication traceApplicationDiff, TraceApplication traceApplication, Differences diffMode)
        {
            // Both sides must describe the same configuration file; the ordinal comparison is
            // case-sensitive, so paths that differ only in letter case are rejected too.
            if ((string.CompareOrdinal(traceApplication.Name, Name) != 0) ||
                (string.CompareOrdinal(traceApplication.FullPath, FullPath) != 0))
            {
                throw new ArgumentException("Name or path are different.");
            }

            // Get differences:
            //
            // 1. All modules that are in Modules but not in traceApplication
            //
            foreach (KeyValuePair<string, uint> module in Modules)
            {
                uint? tlc2 = traceApplication.GetModuleTraceLevel(module.Key);
                if (!tlc2.HasValue)
                {
                    traceApplicationDiff.SetModuleTraceLevel(module.Key, module.Value);
                }
            }

            // 2. All modules that are in traceApplication but not in Modules
            //
            foreach (KeyValuePair<string, uint> module in traceApplication.Modules)
            {
                uint? tlc2 = GetModuleTraceLevel(module.Key);
                if (!tlc2.HasValue)
                {
                    traceApplicationDiff.SetModuleTraceLevel(module.Key, module.Value);
                }
            }

            // 3. All modules that are in both Modules and traceApplication
            //
            foreach (KeyValuePair<string, uint> module in Modules)
            {
                uint? tlc2 = traceApplication.GetModuleTraceLevel(module.Key);
                if (tlc2.HasValue)
                {
                    uint traceLevel1 = module.Value;
                    uint traceLevel2 = tlc2.Value;

                    // Modules whose levels match are left out of the result entirely.
                    if (traceLevel1 != traceLevel2)
                    {
                        // Stays 0 (Off) if diffMode holds a value outside the four named cases.
                        uint traceLevel = 0;

                        switch (diffMode)
                        {
                            case Differences.HigherLevel:
                                traceLevel = Math.Max(traceLevel1, traceLevel2);
                                break;
                            case Differences.LowerLevel:
                                traceLevel = Math.Min(traceLevel1, traceLevel2);
                                break;
                            case Differences.UseThisLevel:
                                traceLevel = traceLevel1;
                                break;
                            case Differences.UseArgumentLevel:
                                traceLevel = traceLevel2;
                                break;
                        }

                        traceApplicationDiff.SetModuleTraceLevel(module.Key, traceLevel);
                    }
                }
            }
        }
    }
}
