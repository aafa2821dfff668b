/*
 * Detects what changed in a port-bundle configuration between a snapshot and the edited data set,
 * logs each change, and tells ChangeManager which ports were affected. A constructor copies
 * bundle, port, bundle parameter, line-out number replacement, port parameter and number range
 * rows into typed config objects keyed by ID. It also pre-fills per-port "removed" lists with
 * every child entry, and takes deleted bundles and ports from the enum's deleted entries.
 * DetectChanges then walks the current rows: unknown IDs are logged as added, known ones are
 * re-applied onto their snapshot object while a ChangeTracker records changed property names, and
 * each entry still present is struck from the removed lists. notifyChanges logs whatever is left
 * as removed and sends one NotifyPortChanged per port ID with its collected names, so the snapshot
 * must be built before the edits and DetectChanges called afterwards on the same instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Utils.NonDBConfigurationSettings;
using SWConfigDataLib;
using RenviLix.ChangeManagement.Logging;
using SWConfigDataLib.Datamanager;
using RenviLix.Transport.PortBundle;

namespace RenviLix.ChangeManagement.Detection
{
    /// <summary>
    /// Holds all state for detection: the snapshot maps are filled once in a constructor, then
    /// detectChanges prunes the removed lists and notifyChanges reports what is left. Nothing is
    /// reset between calls, so each DetectChanges after the first logs the same leftover removals
    /// again.
    /// </summary>
    public class PortChangeDetection
    {
        /// <summary>
        /// Snapshot of each bundle row by PortBundleID; during comparison these same objects are
        /// passed back to the apply helper, so they are not kept unchanged after DetectChanges.
        /// </summary>
        Dictionary<int, TPortBundle> OriginalsBundleMap;
        /// <summary>
        /// Snapshot of ports by PortID; membership here also decides which ports may receive names
        /// in modifiedProps, so ports created after the snapshot are never notified.
        /// </summary>
        Dictionary<int, TPort> OriginalsPortMap;
        /// <summary>
        /// Snapshot of bundle parameters by their EntryID.
        /// </summary>
        Dictionary<int, TPortBundleParameter> OriginalsPortBundleParameterMap;
        /// <summary>
        /// Snapshot of port parameters by their EntryID.
        /// </summary>
        Dictionary<int, TPortParameter> OriginalsPortParameterMap;
        /// <summary>
        /// Snapshot of line-out number replacements by their EntryID.
        /// </summary>
        Dictionary<int, TPortBundleLineOutNumRepl> OriginalsPortBundleLineOutNumReplMap;
        /// <summary>
        /// Snapshot of number ranges by PortNumberRangeID.
        /// </summary>
        Dictionary<int, TPortNumberRange> OriginalsPortNumberRanges;

        /// <summary>
        /// Shared log sink; the changed* methods overwrite its CurrentID, CurrentName and owner
        /// fields, so they hold the context of the most recent comparison.
        /// </summary>
        PortChangeLog changeLog;

        /// <summary>
        /// Per port ID, the bundle parameters not yet seen in the current rows. A parameter is
        /// listed under every port of its bundle, so a bundle with ports 7 and 8 puts the same
        /// object in both lists; whatever survives detectChanges is reported as removed.
        /// </summary>
        Dictionary<int, List<TPortBundleParameter>> removedPortBundleParameters =
            new Dictionary<int, List<TPortBundleParameter>>();
        /// <summary>
        /// Per port ID, line-out number replacements not yet seen, filled the same way as the
        /// bundle parameter lists.
        /// </summary>
        Dictionary<int, List<TPortBundleLineOutNumRepl>> removedPortBundleLineOutNumRepls =
            new Dictionary<int, List<TPortBundleLineOutNumRepl>>();
        /// <summary>
        /// Per port ID, port parameters not yet seen; each entry sits only under its own port.
        /// </summary>
        Dictionary<int, List<TPortParameter>> removedPortParameters =
            new Dictionary<int, List<TPortParameter>>();
        /// <summary>
        /// Per port ID, number ranges not yet seen; each entry sits only under its own port.
        /// </summary>
        Dictionary<int, List<TPortNumberRange>> removedPortNumberRanges =
            new Dictionary<int, List<TPortNumberRange>>();
        /// <summary>
        /// Bundles named in the enum's deleted entries, keyed by ID; only the data-set constructor
        /// fills this.
        /// </summary>
        Dictionary<int, TPortBundle> removedPortBundles =
            new Dictionary<int, TPortBundle>();
        /// <summary>
        /// Ports named as deleted, either because their whole bundle was deleted or because they
        /// were deleted from a bundle that remains.
        /// </summary>
        Dictionary<int, TPort> removedPorts = 
            new Dictionary<int, TPort>();

        /// <summary>
        /// Snapshots the whole data set. The enum's deleted entries must refer to IDs present in
        /// ds, because they are looked up with the dictionary indexer, which throws
        /// KeyNotFoundException for an unknown key.
        /// </summary>
        public PortChangeDetection(DataSetPortBundle ds, TPortBundleEnum tEnum, PortChangeLog changeLog)
        {
            this.changeLog = changeLog;
            OriginalsBundleMap = new Dictionary<int, TPortBundle>(ds.PortBundle.Count);
            foreach (DataSetPortBundle.PortBundleRow row in ds.PortBundle)
            {
                // Dictionary.Add throws ArgumentException if two rows share a PortBundleID.
                OriginalsBundleMap.Add(row.PortBundleID, getBundleConfig(row));
            }
            foreach (TPortBundleEnum.TPortBundleEntry entry in tEnum.PortBundleDeletedEntries)
            {
                // Takes the snapshot object itself, so the removed entry logged later shows the
                // bundle's values as they were at construction.
                removedPortBundles[entry.m_PortBundleID] = OriginalsBundleMap[entry.m_PortBundleID];
            }

            OriginalsPortMap = new Dictionary<int, TPort>(ds.Port.Count);
            foreach (DataSetPortBundle.PortRow row in ds.Port)
            {
                // Registers each original port's name with the log by ID.
                this.changeLog.AddPortName(row.PortID, row.Name);
                OriginalsPortMap.Add(row.PortID, getPortConfig(row));
            }
            // Every port of a deleted bundle counts as removed; notifyChanges later skips logging
            // these separately from their bundle.
            foreach (TPortBundleEnum.TPortBundleEntry entry in tEnum.PortBundleDeletedEntries)
            {
                foreach (TPortEnum.TPortEntry p in entry.m_TPortEnum.PortEntries)
                {
                    removedPorts[p.m_PortID] = OriginalsPortMap[p.m_PortID];
                }
            }
            // For bundles that remain, ports deleted from them are counted as removed too.
            foreach (TPortBundleEnum.TPortBundleEntry entry in tEnum.PortBundleEntries)
            {
                foreach (TPortEnum.TPortEntry p in entry.m_TPortEnum.PortDeletedEntries)
                {
                    removedPorts[p.m_PortID] = OriginalsPortMap[p.m_PortID];
                }
            }

            OriginalsPortBundleParameterMap = new Dictionary<int, TPortBundleParameter>(ds.PortBundleParameters.Count);
            foreach (DataSetPortBundle.PortBundleParametersRow row in ds.PortBundleParameters)
            {
                // Every bundle parameter starts out as removed under each port of its owning
                // bundle; detectChanges strikes out those still present. A bundle without ports
                // puts the entry in no list, so such an entry can never be reported as removed.
                OriginalsPortBundleParameterMap.Add(row.EntryID, getPortBundleParameterConfig(row));
                // Populate the removedPortXXXX maps.
                foreach (DataSetPortBundle.PortRow p in row.PortBundleRow.GetPortRows())
                {
                    if (!removedPortBundleParameters.ContainsKey(p.PortID))
                    {
                        removedPortBundleParameters[p.PortID] = new List<TPortBundleParameter>();
                    }
                    removedPortBundleParameters[p.PortID].Add(OriginalsPortBundleParameterMap[row.EntryID]);
                }
            }

            // The capacity is only a size hint from the row count.
            OriginalsPortBundleLineOutNumReplMap = new Dictionary<int, TPortBundleLineOutNumRepl>(ds.PortBundleLineOutNumRepls.Count);
            foreach (DataSetPortBundle.PortBundleLineOutNumReplsRow row in ds.PortBundleLineOutNumRepls)
            {
                // Same scheme as bundle parameters: each replacement is listed under every port of
                // its bundle.
                OriginalsPortBundleLineOutNumReplMap.Add(row.EntryID, getPortBundleLineOutNumReplConfig(row));
                // Populate the removedPortXXXX maps.
                foreach (DataSetPortBundle.PortRow p in row.PortBundleRow.GetPortRows())
                {
                    if (!removedPortBundleLineOutNumRepls.ContainsKey(p.PortID))
                    {
                        removedPortBundleLineOutNumRepls[p.PortID] = new List<TPortBundleLineOutNumRepl>();
                    }
                    removedPortBundleLineOutNumRepls[p.PortID].Add(OriginalsPortBundleLineOutNumReplMap[row.EntryID]);
                }
            }

            OriginalsPortParameterMap = new Dictionary<int, TPortParameter>(ds.PortParameters.Count);
            foreach (DataSetPortBundle.PortParametersRow row in ds.PortParameters)
            {
                // Port parameters belong to one port, so each goes into the single list keyed by
                // its own PortID.
                OriginalsPortParameterMap.Add(row.EntryID, getPortParameterConfig(row));
                // Populate the removedPortXXXX maps.
                if (!removedPortParameters.ContainsKey(row.PortID))
                {
                    removedPortParameters[row.PortID] = new List<TPortParameter>();
                }
                removedPortParameters[row.PortID].Add(OriginalsPortParameterMap[row.EntryID]);
            }

            OriginalsPortNumberRanges = new Dictionary<int, TPortNumberRange>(ds.PortNumberRanges.Count);
            foreach (DataSetPortBundle.PortNumberRangesRow row in ds.PortNumberRanges)
            {
                // Ranges are keyed by their own range ID in the map but listed under their PortID
                // in the removed lists.
                OriginalsPortNumberRanges.Add(row.PortNumberRangeID, getPortNumberRangeConfig(row));
                // Populate the removedPortXXXX maps.
                if (!removedPortNumberRanges.ContainsKey(row.PortID))
                {
                    removedPortNumberRanges[row.PortID] = new List<TPortNumberRange>();
                }
                removedPortNumberRanges[row.PortID].Add(OriginalsPortNumberRanges[row.PortNumberRangeID]);
            }
           
        }

        /// <summary>
        /// Snapshots one bundle and its children only; pair it with DetectChanges(PortBundleRow)
        /// for the same bundle. removedPortBundles stays empty here, and deleted port IDs that are
        /// not among this bundle's rows are skipped rather than throwing.
        /// </summary>
        public PortChangeDetection(
            DataSetPortBundle.PortBundleRow bundleRow,
            TPortBundleEnum.TPortBundleEntry tEnumEntry,
            PortChangeLog changeLog)
        {
            this.changeLog = changeLog;
            // A single bundle, so capacity 1.
            OriginalsBundleMap = new Dictionary<int, TPortBundle>(1);
            OriginalsBundleMap.Add(bundleRow.PortBundleID, getBundleConfig(bundleRow));

            OriginalsPortMap = new Dictionary<int, TPort>(bundleRow.GetPortRows().Length);
            // Registers each port's name with the log, as the data-set constructor does.
            foreach (DataSetPortBundle.PortRow row in bundleRow.GetPortRows())
            {
                this.changeLog.AddPortName(row.PortID, row.Name);
                OriginalsPortMap.Add(row.PortID, getPortConfig(row));
            }
            foreach (TPortEnum.TPortEntry entry in tEnumEntry.m_TPortEnum.PortDeletedEntries)
            {
                // Guards the indexer, so a deleted entry with no matching row is ignored instead
                // of throwing.
                if (OriginalsPortMap.ContainsKey(entry.m_PortID))
                {
                    removedPorts[entry.m_PortID] = OriginalsPortMap[entry.m_PortID];
                }
            }

            OriginalsPortBundleParameterMap = new Dictionary<int, TPortBundleParameter>();
            foreach (DataSetPortBundle.PortBundleParametersRow row in bundleRow.GetPortBundleParametersRows())
            {
                // Each parameter is listed as removed under every port of this bundle, as in the
                // data-set constructor.
                OriginalsPortBundleParameterMap.Add(row.EntryID, getPortBundleParameterConfig(row));
                // Populate the removedPortXXXX maps.
                foreach (DataSetPortBundle.PortRow p in row.PortBundleRow.GetPortRows())
                {
                    if (!removedPortBundleParameters.ContainsKey(p.PortID))
                    {
                        removedPortBundleParameters[p.PortID] = new List<TPortBundleParameter>();
                    }
                    removedPortBundleParameters[p.PortID].Add(OriginalsPortBundleParameterMap[row.EntryID]);
                }
            }

            OriginalsPortBundleLineOutNumReplMap = new Dictionary<int, TPortBundleLineOutNumRepl>(bundleRow.GetPortBundleLineOutNumReplsRows().Length);
            foreach (DataSetPortBundle.PortBundleLineOutNumReplsRow row in bundleRow.GetPortBundleLineOutNumReplsRows())
            {
                // Replacements are listed under every port of this bundle until detectChanges sees
                // them.
                OriginalsPortBundleLineOutNumReplMap.Add(row.EntryID, getPortBundleLineOutNumReplConfig(row));
                // Populate the removedPortXXXX maps.
                foreach (DataSetPortBundle.PortRow p in row.PortBundleRow.GetPortRows())
                {
                    if (!removedPortBundleLineOutNumRepls.ContainsKey(p.PortID))
                    {
                        removedPortBundleLineOutNumRepls[p.PortID] = new List<TPortBundleLineOutNumRepl>();
                    }
                    removedPortBundleLineOutNumRepls[p.PortID].Add(OriginalsPortBundleLineOutNumReplMap[row.EntryID]);
                }
            }

            // Capacity assumes about five parameters per port; it is a size hint only and does not
            // limit the count.
            OriginalsPortParameterMap = new Dictionary<int, TPortParameter>(bundleRow.GetPortRows().Length * 5);
            foreach (DataSetPortBundle.PortRow row in bundleRow.GetPortRows())
            {
                foreach (DataSetPortBundle.PortParametersRow parameter in row.GetPortParametersRows())
                {
                    OriginalsPortParameterMap.Add(parameter.EntryID, getPortParameterConfig(parameter));
                    // Populate the removedPortXXXX maps.
                    if (!removedPortParameters.ContainsKey(parameter.PortID))
                    {
                        removedPortParameters[parameter.PortID] = new List<TPortParameter>();
                    }
                    removedPortParameters[parameter.PortID].Add(OriginalsPortParameterMap[parameter.EntryID]);
                }
            }

            // Capacity assumes about two ranges per port, again only a hint.
            OriginalsPortNumberRanges = new Dictionary<int, TPortNumberRange>(bundleRow.GetPortRows().Length * 2);
            foreach (DataSetPortBundle.PortRow row in bundleRow.GetPortRows())
            {
                foreach (DataSetPortBundle.PortNumberRangesRow addr in row.GetPortNumberRangesRows())
                {
                    // Ranges are reached through their port rows, so only ranges of this bundle's
                    // ports are captured.
                    OriginalsPortNumberRanges.Add(addr.PortNumberRangeID, getPortNumberRangeConfig(addr));
                    // Populate the removedPortXXXX maps.
                    if (!removedPortNumberRanges.ContainsKey(addr.PortID))
                    {
                        removedPortNumberRanges[addr.PortID] = new List<TPortNumberRange>();
                    }
                    removedPortNumberRanges[addr.PortID].Add(OriginalsPortNumberRanges[addr.PortNumberRangeID]);
                }
            }
        }

        /// <summary>
        /// Compares one bundle with the snapshot and then notifies; modifiedProps gathers property
        /// names per port ID across all steps of the comparison.
        /// </summary>
        public void DetectChanges(DataSetPortBundle.PortBundleRow bundleRow)
        {
            Dictionary<int, List<string>> modifiedProps = new Dictionary<int, List<string>>();
            detectChanges(bundleRow, modifiedProps);
            notifyChanges(modifiedProps);
        }
        /// <summary>
        /// Compares every bundle row with one shared modifiedProps, so a port gathers all its names
        /// in one list. notifyChanges runs after the loop, once every bundle has pruned the removed
        /// lists. With the single-bundle constructor, every bundle other than the snapshotted one
        /// is treated as added.
        /// </summary>
        public void DetectChanges(DataSetPortBundle ds)
        {
            Dictionary<int, List<string>> modifiedProps = new Dictionary<int, List<string>>();
            foreach (DataSetPortBundle.PortBundleRow bRow in ds.PortBundle)
            {
                detectChanges(bRow, modifiedProps);
            }
            notifyChanges(modifiedProps);
        }
        /// <summary>
        /// Reports removals and then notifies ChangeManager. Removed child entries are merged into
        /// modifiedProps under their port ID, so a port that was both edited and stripped of an
        /// entry gets one notification naming both.
        /// </summary>
        private void notifyChanges(Dictionary<int, List<string>> modifiedProps)
        {
            // Log anything that has been removed.
            foreach (TPortBundle config in removedPortBundles.Values)
            {
                // Deleted bundles are logged from their snapshot objects.
                changeLog.LogPortBundleRemoved(config);
            }
            // The ports of a removed bundle go with the bundle's entry.
            foreach (TPort config in removedPorts.Values)
            {
                // A removed port is logged on its own only when its bundle is still present.
                if (!removedPortBundles.ContainsKey(config.PortBundleID))
                {
                    changeLog.LogPortRemoved(config);
                }
            }
            // Empty lists are skipped: detectChanges struck out the entries it saw and cleared the
            // lists of removed ports.
            foreach (int p in removedPortBundleParameters.Keys)
            {
                if (removedPortBundleParameters[p] != null &&
                    removedPortBundleParameters[p].Count > 0)
                {
                    foreach (TPortBundleParameter config in removedPortBundleParameters[p])
                    {
                        // See if this port was also modified. If so,
                        // merge the modified lists.
                        if (!modifiedProps.ContainsKey(p))
                        {
                            modifiedProps[p] = new List<string>(1);
                        }
                        // A parameter named X adds "TPortBundleParameter.X", the same form used
                        // when a parameter is added or changed.
                        modifiedProps[p].Add("TPortBundleParameter." + config.Name);
                        // null takes the place of the owner name that the matching added call
                        // passes.
                        changeLog.LogPortBundleParameterRemoved(config, null);
                    }
                }
            }
            foreach (int p in removedPortBundleLineOutNumRepls.Keys)
            {
                if (removedPortBundleLineOutNumRepls[p] != null &&
                    removedPortBundleLineOutNumRepls[p].Count > 0)
                {
                    foreach (TPortBundleLineOutNumRepl config in removedPortBundleLineOutNumRepls[p])
                    {
                        // See if this port was also modified. If so,
                        // merge the modified lists.
                        if (!modifiedProps.ContainsKey(p))
                        {
                            modifiedProps[p] = new List<string>(1);
                        }
                        // Identified by ID rather than name, for example entry 42 gives
                        // "TPortBundleLineOutNumRepl.Deleted42".
                        modifiedProps[p].Add("TPortBundleLineOutNumRepl.Deleted" + config.EntryID.ToString());

                        changeLog.LogPortBundleNumReplRemoved(config, null);
                    }
                }
            }
            foreach (int p in removedPortParameters.Keys)
            {
                if (removedPortParameters[p] != null &&
                    removedPortParameters[p].Count > 0)
                {
                    foreach (TPortParameter config in removedPortParameters[p])
                    {
                        // See if this port was also modified. If so,
                        // merge the modified lists.
                        if (!modifiedProps.ContainsKey(p))
                        {
                            modifiedProps[p] = new List<string>(1);
                        }
                        // A removed port parameter named X adds "TPortParameter.X" to its port's
                        // names.
                        modifiedProps[p].Add("TPortParameter." + config.Name);
                        changeLog.LogPortParameterRemoved(config, null);
                    }
                }
            }
            foreach (int p in removedPortNumberRanges.Keys)
            {
                if (removedPortNumberRanges[p] != null && removedPortNumberRanges[p].Count > 0)
                {
                    foreach (TPortNumberRange config in removedPortNumberRanges[p])
                    {
                        // See if this port was also modified. If so,
                        // merge the modified lists.
                        if (!modifiedProps.ContainsKey(p))
                        {
                            modifiedProps[p] = new List<string>(1);
                        }
                        // For example range 5 gives "TPortNumberRange.Deleted5", matching the
                        // "Added" form used in detectChanges.
                        modifiedProps[p].Add("TPortNumberRange.Deleted" + config.PortNumberRangeID.ToString());

                        changeLog.LogPortNumberRangeRemoved(config, null);
                    }
                }
            }

            // Call ChangeManager to have it deal with the changes.
            foreach (int id in modifiedProps.Keys)
            {
                // Each notification gets a list that may hold repeated names, because the
                // per-port bundle entries can add the same name more than once.
                ChangeManager.NotifyPortChanged(id, modifiedProps[id]);
            }
        }
        /// <summary>
        /// Walks one bundle row in order: the bundle itself, its bundle parameters, its ports with
        /// their parameters and ranges, then its line-out replacements. Names go into modifiedProps
        /// only for ports present in the snapshot.
        /// </summary>
        private void detectChanges(
            DataSetPortBundle.PortBundleRow bundleRow,
            Dictionary<int, List<string>> modifiedProps)
        {
            // A bundle missing from the snapshot is logged as added and nothing below runs, so its
            // ports get no notification and its children get no added entries of their own.
            if (!OriginalsBundleMap.ContainsKey(bundleRow.PortBundleID))
            {
                changeLog.AddBundleName(bundleRow.PortBundleID, bundleRow.Name);
                changeLog.LogPortBundleAdded(getBundleConfig(bundleRow));
                return;
            }
            List<string> propertyNames = new List<string>();
            // Bundle-level property changes fan out to every snapshotted port of the bundle.
            if (changedPortBundle(OriginalsBundleMap[bundleRow.PortBundleID], bundleRow, propertyNames))
            {
                foreach (DataSetPortBundle.PortRow p in bundleRow.GetPortRows())
                {
                    if (OriginalsPortMap.ContainsKey(p.PortID))
                    {
                        if (!modifiedProps.ContainsKey(p.PortID))
                        {
                            // Each port gets its own copy of propertyNames, so a later AddRange
                            // into one port's list does not show up in the other ports' lists.
                            modifiedProps.Add(p.PortID, new List<string>(propertyNames));
                        }
                        else
                        {
                            modifiedProps[p.PortID].AddRange(propertyNames);
                        }
                    }
                }
            }
            // names is fresh for each row, so one entry's names do not leak into another's.
            foreach (DataSetPortBundle.PortBundleParametersRow row in bundleRow.GetPortBundleParametersRows())
            {
                List<string> names = new List<string>();
                // An unknown EntryID means the parameter was added; every existing port of the
                // bundle is marked with its name.
                if (!OriginalsPortBundleParameterMap.ContainsKey(row.EntryID))
                {
                    changeLog.LogPortBundleParameterAdded(getPortBundleParameterConfig(row), bundleRow.Name);
                    foreach (DataSetPortBundle.PortRow p in row.PortBundleRow.GetPortRows())
                    {
                        if (OriginalsPortMap.ContainsKey(p.PortID))
                        {
                            if (!modifiedProps.ContainsKey(p.PortID))
                            {
                                modifiedProps.Add(p.PortID, new List<string>());
                            }
                            // For a parameter named X each port gets "TPortBundleParameter.X".
                            modifiedProps[p.PortID].Add("TPortBundleParameter." + row.Name);
                        }
                    }
                }
                else if (changedPortBundleParameter(OriginalsPortBundleParameterMap[row.EntryID], row, names))
                {
                    // A changed parameter adds only its own name, which changedPortBundleParameter
                    // put into names.
                    foreach (DataSetPortBundle.PortRow p in row.PortBundleRow.GetPortRows())
                    {
                        if (OriginalsPortMap.ContainsKey(p.PortID))
                        {
                            if (!modifiedProps.ContainsKey(p.PortID))
                            {
                                modifiedProps.Add(p.PortID, new List<string>(names));
                            }
                            else
                            {
                                modifiedProps[p.PortID].AddRange(names);
                            }
                        }
                    }
                }

                // Only ports that exist...
                foreach (DataSetPortBundle.PortRow p in row.PortBundleRow.GetPortRows())
                {
                    // The stored snapshot object is the same instance the constructor put into the
                    // removed lists, so List.Remove finds it. For an added entry the originals
                    // check fails and nothing is removed.
                    if (removedPortBundleParameters.ContainsKey(p.PortID) &&
                        OriginalsPortBundleParameterMap.ContainsKey(row.EntryID))
                    {
                        removedPortBundleParameters[p.PortID].Remove(OriginalsPortBundleParameterMap[row.EntryID]);
                    }
                }
            }
            // Each current port row of the bundle is examined in turn.
            foreach (DataSetPortBundle.PortRow row in bundleRow.GetPortRows())
            {
                // Registers the current name, also for ports missing from the snapshot, which get
                // no further examination below.
                changeLog.AddPortName(row.PortID, row.Name);

                List<string> names = new List<string>();
                if (OriginalsPortMap.ContainsKey(row.PortID))
                {
                    // The port's own property changes are merged into whatever the bundle steps
                    // already added for it.
                    if (changedPort(OriginalsPortMap[row.PortID], row, names))
                    {
                        if (!modifiedProps.ContainsKey(row.PortID))
                        {
                            // Stores the local list itself; that is safe because names is rebuilt
                            // for every port.
                            modifiedProps.Add(row.PortID, names);
                        }
                        else
                        {
                            modifiedProps[row.PortID].AddRange(names);
                        }
                    }

                    foreach (DataSetPortBundle.PortParametersRow pp in row.GetPortParametersRows())
                    {
                        List<string> names2 = new List<string>();
                        // An unknown EntryID means the parameter was added to this port.
                        if (!OriginalsPortParameterMap.ContainsKey(pp.EntryID))
                        {
                            if (OriginalsPortMap.ContainsKey(row.PortID))
                            {
                                if (!modifiedProps.ContainsKey(row.PortID))
                                {
                                    modifiedProps.Add(row.PortID, new List<string>());
                                }
                                modifiedProps[row.PortID].Add("TPortParameter." + pp.Name);
                            }
                            // The added entry is logged with the port's current name as owner.
                            changeLog.LogPortParameterAdded(getPortParameterConfig(pp), pp.PortRow.Name);
                        }
                        else if (changedPortParameter(OriginalsPortParameterMap[pp.EntryID], pp, names2))
                        {
                            // A changed parameter contributes "TPortParameter." plus its name,
                            // which changedPortParameter put into names2.
                            if (OriginalsPortMap.ContainsKey(row.PortID))
                            {
                                if (!modifiedProps.ContainsKey(row.PortID))
                                {
                                    modifiedProps.Add(row.PortID, names2);
                                }
                                else
                                {
                                    modifiedProps[row.PortID].AddRange(names2);
                                }
                            }
                        }

                        // Only ports that exist...
                        if (removedPortParameters.ContainsKey(row.PortID) &&
                            OriginalsPortParameterMap.ContainsKey(pp.EntryID))
                        {
                            // Strikes the surviving parameter from its port's removed list, by the
                            // same object identity as for bundle parameters.
                            removedPortParameters[row.PortID].Remove(OriginalsPortParameterMap[pp.EntryID]);
                        }
                    }
                    // Number ranges of the port are checked against the snapshot by range ID.
                    foreach (DataSetPortBundle.PortNumberRangesRow pnr in row.GetPortNumberRangesRows())
                    {
                        List<string> names3 = new List<string>();
                        if (!OriginalsPortNumberRanges.ContainsKey(pnr.PortNumberRangeID))
                        {
                            // A range missing from the snapshot is logged as added with the port's
                            // name as owner.
                            changeLog.LogPortNumberRangeAdded(getPortNumberRangeConfig(pnr), pnr.PortRow.Name);
                            if (OriginalsPortMap.ContainsKey(row.PortID))
                            {
                                if (!modifiedProps.ContainsKey(row.PortID))
                                {
                                    modifiedProps.Add(row.PortID, new List<string>());
                                }
                                // For example new range 5 adds "TPortNumberRange.Added5".
                                modifiedProps[row.PortID].Add("TPortNumberRange.Added" + pnr.PortNumberRangeID.ToString());
                            }
                        }
                        else if (changedPortNumberRange(OriginalsPortNumberRanges[pnr.PortNumberRangeID], pnr, names3))
                        {
                            // A changed range contributes the property names its tracker recorded.
                            if (OriginalsPortMap.ContainsKey(row.PortID))
                            {
                                if (!modifiedProps.ContainsKey(row.PortID))
                                {
                                    modifiedProps.Add(row.PortID, names3);
                                }
                                else
                                {
                                    modifiedProps[row.PortID].AddRange(names3);
                                }
                            }
                        }

                        // Only ports that exist...
                        if (removedPortNumberRanges.ContainsKey(row.PortID) &&
                            OriginalsPortNumberRanges.ContainsKey(pnr.PortNumberRangeID))
                        {
                            // Strikes the surviving range from its port's removed list.
                            removedPortNumberRanges[row.PortID].Remove(OriginalsPortNumberRanges[pnr.PortNumberRangeID]);
                        }
                    }
                }
            }
            // Line-out replacements come last and fan out to all snapshotted ports of the bundle,
            // like bundle parameters.
            foreach (DataSetPortBundle.PortBundleLineOutNumReplsRow row in bundleRow.GetPortBundleLineOutNumReplsRows())
            {
                List<string> names = new List<string>();
                if (!OriginalsPortBundleLineOutNumReplMap.ContainsKey(row.EntryID))
                {
                    // An added replacement is logged with the bundle's name as owner.
                    changeLog.LogPortBundleNumReplAdded(getPortBundleLineOutNumReplConfig(row), row.PortBundleRow.Name);
                    foreach (DataSetPortBundle.PortRow p in row.PortBundleRow.GetPortRows())
                    {
                        if (OriginalsPortMap.ContainsKey(p.PortID))
                        {
                            if (!modifiedProps.ContainsKey(p.PortID))
                            {
                                modifiedProps.Add(p.PortID, new List<string>());
                            }
                            // For example new entry 42 adds "TPortBundleLineOutNumRepl.Added42" to
                            // each port.
                            modifiedProps[p.PortID].Add("TPortBundleLineOutNumRepl.Added" + row.EntryID.ToString());
                        }
                    }
                }
                else if (changedPortBundleLineOutNumReplsRow(OriginalsPortBundleLineOutNumReplMap[row.EntryID], row, names))
                {
                    // A changed replacement adds the tracked property names to each snapshotted
                    // port of the bundle.
                    foreach (DataSetPortBundle.PortRow p in row.PortBundleRow.GetPortRows())
                    {
                        if (OriginalsPortMap.ContainsKey(p.PortID))
                        {
                            if (!modifiedProps.ContainsKey(p.PortID))
                            {
                                modifiedProps.Add(p.PortID, new List<string>(names));
                            }
                            else
                            {
                                modifiedProps[p.PortID].AddRange(names);
                            }
                        }
                    }
                }

                // Only ports that exist...
                foreach (DataSetPortBundle.PortRow p in row.PortBundleRow.GetPortRows())
                {
                    // Strikes the surviving replacement from each port's removed list.
                    if (removedPortBundleLineOutNumRepls.ContainsKey(p.PortID) &&
                        OriginalsPortBundleLineOutNumReplMap.ContainsKey(row.EntryID))
                    {
                        removedPortBundleLineOutNumRepls[p.PortID].Remove(OriginalsPortBundleLineOutNumReplMap[row.EntryID]);
                    }
                }
            }
            // Ports listed as removed lose their pending child removals, so their parameters,
            // ranges and bundle entries are not reported one by one; notifyChanges logs the port
            // removal itself. The lists are emptied rather than dropped, so the clearing holds for
            // later calls.
            foreach (int portID in removedPorts.Keys)
            {
                if (removedPortBundleParameters.ContainsKey(portID))
                {
                    removedPortBundleParameters[portID].Clear();
                }
                if (removedPortParameters.ContainsKey(portID))
                {
                    removedPortParameters[portID].Clear();
                }
                if (removedPortNumberRanges.ContainsKey(portID))
                {
                    removedPortNumberRanges[portID].Clear();
                }
                if (removedPortBundleLineOutNumRepls.ContainsKey(portID))
                {
                    removedPortBundleLineOutNumRepls[portID].Clear();
                }
            }
        }
        /// <summary>
        /// Builds a fresh config filled from the row. It is used both for snapshots and for log
        /// entries of added items, so an added entry is never one of the objects held in the maps.
        /// </summary>
        static internal TPortBundle getBundleConfig(DataSetPortBundle.PortBundleRow portBundleRow)
        {
            TPortBundle config = new TPortBundle();
            applyPortBundleConfig(config, portBundleRow);
            return config;
        }

        /// <summary>
        /// Builds a fresh port config from its row.
        /// </summary>
        static internal TPort getPortConfig(DataSetPortBundle.PortRow portRow)
        {
            TPort config = new TPort();
            applyPortConfig(config, portRow);
            return config;
        }
        /// <summary>
        /// Builds a fresh bundle parameter config from its row.
        /// </summary>
        static internal TPortBundleParameter getPortBundleParameterConfig(DataSetPortBundle.PortBundleParametersRow row)
        {
            TPortBundleParameter config = new TPortBundleParameter();
            applyPortBundleParamterConfig(config, row);
            return config;
        }
        /// <summary>
        /// Builds a fresh port parameter config from its row.
        /// </summary>
        static internal TPortParameter getPortParameterConfig(DataSetPortBundle.PortParametersRow row)
        {
            TPortParameter config = new TPortParameter();
            applyPortParamterConfig(config, row);
            return config;
        }
        /// <summary>
        /// Builds a fresh line-out replacement config from its row.
        /// </summary>
        static internal TPortBundleLineOutNumRepl getPortBundleLineOutNumReplConfig(DataSetPortBundle.PortBundleLineOutNumReplsRow row)
        {
            TPortBundleLineOutNumRepl config = new TPortBundleLineOutNumRepl();
            applyPortBundleLineOutNumRepl(config, row);
            return config;
        }
        /// <summary>
        /// Builds a fresh number range config from its row.
        /// </summary>
        static internal TPortNumberRange getPortNumberRangeConfig(DataSetPortBundle.PortNumberRangesRow row)
        {
            TPortNumberRange config = new TPortNumberRange();
            applyPortNumberRange(config, row);
            return config;
        }

        /// <summary>
        /// All apply helpers hand the object and the row to Helper.ApplyPropertyValues. The
        /// changed* methods subscribe to PropertyChanged around this call, so change detection
        /// depends on the events raised during it.
        /// </summary>
        static private void applyPortBundleConfig(TPortBundle config, DataSetPortBundle.PortBundleRow bundleRow)
        {
            Helper.ApplyPropertyValues(config, bundleRow);
        }

        static private void applyPortConfig(TPort config, DataSetPortBundle.PortRow portRow)
        {
            Helper.ApplyPropertyValues(config, portRow);
        }

        static private void applyPortBundleParamterConfig(TPortBundleParameter config, DataSetPortBundle.PortBundleParametersRow row)
        {
            Helper.ApplyPropertyValues(config, row);
        }

        static private void applyPortParamterConfig(TPortParameter config, DataSetPortBundle.PortParametersRow row)
        {
            Helper.ApplyPropertyValues(config, row);
        }

        static private void applyPortBundleLineOutNumRepl(TPortBundleLineOutNumRepl config, DataSetPortBundle.PortBundleLineOutNumReplsRow row)
        {
            Helper.ApplyPropertyValues(config, row);
        }

        static private void applyPortNumberRange(TPortNumberRange config, DataSetPortBundle.PortNumberRangesRow row)
        {
            Helper.ApplyPropertyValues(config, row);
        }

        #region Detect and Push
        /// <summary>
        /// Re-applies the row onto the snapshot with a tracker subscribed, appends the changed
        /// property names and returns whether anything changed.
        /// </summary>
        internal bool changedPortBundle(
            TPortBundle config,
            DataSetPortBundle.PortBundleRow portBundleRow, List<string> propertyNames)
        {
            ChangeTracker tracker = new ChangeTracker(true);
            // The context is read from the snapshot before the apply, so a renamed bundle is
            // logged under its old name.
            changeLog.CurrentID = config.PortBundleID;
            changeLog.CurrentName = config.Name;

            config.Log = changeLog;
            // Subscribing just before the apply and unsubscribing right after counts only this
            // apply's events, and leaves the long-lived snapshot holding no reference to the
            // tracker.
            config.PropertyChanged += tracker.PropertyChangedEventHandler;
            applyPortBundleConfig(config, portBundleRow);
            config.PropertyChanged -= tracker.PropertyChangedEventHandler;
            propertyNames.AddRange(tracker.ModifiedProperties);
            // StopLog ends the logging that began when Log was assigned above.
            config.StopLog();
            return tracker.HasBeenChanged;
        }

        /// <summary>
        /// Same pattern as changedPortBundle, with the bundle recorded as owner.
        /// </summary>
        internal bool changedPort(
            TPort config,
            DataSetPortBundle.PortRow portRow, List<string> propertyNames)
        {
            ChangeTracker tracker = new ChangeTracker(true);
            // Set the current ID and Name...
            config.Log = changeLog;
            changeLog.CurrentID = config.PortID;
            changeLog.CurrentName = config.Name;
            changeLog.CurrentOwnerID = config.PortBundleID;
            // The port name comes from the snapshot, but the owner name comes from the current
            // bundle row.
            changeLog.CurrentOwnerName = portRow.PortBundleRow.Name;

            config.PropertyChanged += tracker.PropertyChangedEventHandler;
            applyPortConfig(config, portRow);
            config.PropertyChanged -= tracker.PropertyChangedEventHandler;
            propertyNames.AddRange(tracker.ModifiedProperties);
            config.StopLog();
            return tracker.HasBeenChanged;
        }

        /// <summary>
        /// No log context is set and no Log is attached here. propertyNames always gets
        /// "TPortBundleParameter." plus the name read after the apply, whether or not anything
        /// changed; callers use it only when this returns true.
        /// </summary>
        internal bool changedPortBundleParameter(TPortBundleParameter config,
            DataSetPortBundle.PortBundleParametersRow row, List<string> propertyNames)
        {
            ChangeTracker tracker = new ChangeTracker(false);

            config.PropertyChanged += tracker.PropertyChangedEventHandler;
            applyPortBundleParamterConfig(config, row);
            config.PropertyChanged -= tracker.PropertyChangedEventHandler;
            propertyNames.Add("TPortBundleParameter." + config.Name);
            return tracker.HasBeenChanged;
        }
        /// <summary>
        /// Sets owner context and a readable name for the entry, then applies the row with a
        /// tracker subscribed, as changedPortBundle does.
        /// </summary>
        internal bool changedPortBundleLineOutNumReplsRow(TPortBundleLineOutNumRepl config,
            DataSetPortBundle.PortBundleLineOutNumReplsRow row, List<string> propertyNames)
        {
            ChangeTracker tracker = new ChangeTracker(true);
            changeLog.CurrentOwnerID = config.PortBundleID;
            changeLog.CurrentOwnerName = row.PortBundleRow.Name;
            // Yields "Number: replacement, party"; each enum value prints as its member name, or
            // as its number when no member has that value.
            changeLog.CurrentName = string.Format("{0}: {1}, {2}",
                row.Number,
                ((ReplacementType)row.ReplacementType).ToString(),
                ((PartyType)row.PartyType).ToString());

            config.Log = changeLog;
            config.PropertyChanged += tracker.PropertyChangedEventHandler;
            applyPortBundleLineOutNumRepl(config, row);
            config.PropertyChanged -= tracker.PropertyChangedEventHandler;

            propertyNames.AddRange(tracker.ModifiedProperties);
            config.StopLog();

            return tracker.HasBeenChanged;
        }

        /// <summary>
        /// Like changedPortBundleParameter: no log context, and the "TPortParameter." plus name
        /// entry is added whatever the outcome.
        /// </summary>
        internal bool changedPortParameter(TPortParameter config,
            DataSetPortBundle.PortParametersRow row, List<string> propertyNames)
        {
            ChangeTracker tracker = new ChangeTracker(false);
            config.PropertyChanged += tracker.PropertyChangedEventHandler;
            applyPortParamterConfig(config, row);
            config.PropertyChanged -= tracker.PropertyChangedEventHandler;
            propertyNames.Add("TPortParameter." + config.Name);
            return tracker.HasBeenChanged;
        }
        /// <summary>
        /// Applies a range row with its port recorded as owner and the range tracked for changes.
        /// </summary>
        internal bool changedPortNumberRange(
            TPortNumberRange config,
            DataSetPortBundle.PortNumberRangesRow row, List<string> propertyNames)
        {
            ChangeTracker tracker = new ChangeTracker(true);
            changeLog.CurrentOwnerName = row.PortRow.Name;
            changeLog.CurrentOwnerID = config.PortID;
            // Value is read before the apply, so the log names the range by its old value.
            changeLog.CurrentName = config.Value;
            changeLog.CurrentID = config.PortNumberRangeID;

            config.Log = changeLog;
            config.PropertyChanged += tracker.PropertyChangedEventHandler;
            applyPortNumberRange(config, row);
            config.PropertyChanged -= tracker.PropertyChangedEventHandler;

            propertyNames.AddRange(tracker.ModifiedProperties);
            config.StopLog();

            return tracker.HasBeenChanged;
        }                  
        #endregion
    }
}
