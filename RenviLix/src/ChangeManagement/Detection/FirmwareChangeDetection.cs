/*
 * Takes snapshots of firmware rows as TFirmware objects keyed by EntryID, compares later rows with
 * those snapshots and reports the differences to ChangeManager. The dataset constructor also
 * records the snapshots of entries that tEnum lists as deleted. DetectChanges must be called after
 * construction on the same rows. A row is compared by copying its values onto the stored snapshot
 * and watching for PropertyChanged events, so each snapshot is updated in place while it is
 * compared.
 */
using System;
using System.Collections.Generic;

using SWConfigDataLib.Datamanager;
using RenviLix;

using RenviLix.Transport.Firmware;

namespace RenviLix.ChangeManagement.Detection
{
	public class FirmwareChangeDetection
	{
		private Dictionary<int, TFirmware> originalsMap;
		private List<TFirmware> removedEntries = new List<TFirmware>();
		private List<TFirmware> newEntries = new List<TFirmware>();
		private Dictionary<int, TFirmware> modifiedEntries = new Dictionary<int, TFirmware>();

		public FirmwareChangeDetection(DataSetFirmware ds, TFirmwareEnum tEnum)
		{
			originalsMap = new Dictionary<int,TFirmware>(ds.Firmware.Count);

			foreach(DataSetFirmware.FirmwareRow row in ds.Firmware)
			{
				// Dictionary.Add throws if two rows share an EntryID.
				originalsMap.Add(row.EntryID, getConfig(row));
			}
			foreach (TFirmwareEnum.TFirmwareEntry entry in tEnum.FirmwareDeletedEntries)
			{
				// A deleted entry with no matching row in the dataset is ignored.
				if (originalsMap.ContainsKey(entry.m_EntryID))
				{
					this.removedEntries.Add(originalsMap[entry.m_EntryID]);
				}
			}
		}

		/// <summary>
		/// Holds a single snapshot and leaves removedEntries empty, so only the per-row
		/// DetectChanges fits this instance.
		/// </summary>
		public FirmwareChangeDetection(DataSetFirmware.FirmwareRow row, TFirmwareEnum.TFirmwareEntry tEntry)
		{
			originalsMap = new Dictionary<int, TFirmware>(1);
			originalsMap.Add(row.EntryID, getConfig(row));
		}

		public void DetectChanges(DataSetFirmware.FirmwareRow row)
		{
			// The indexer throws if the row's EntryID was never snapshotted. The object that is
			// notified is the snapshot, which by now holds the row's new values.
			if (this.changedConfig(originalsMap[row.EntryID], row))
			{
				ChangeManager.NotifyFirmwareChanged(row.EntryID, this.originalsMap[row.EntryID], false, false);
			}
		}

		public void DetectChanges(DataSetFirmware ds)
		{
			// Reports go out in a fixed order: changed entries, then removed entries, then new
			// entries.
			List<TFirmware> ChangedEntriesList = new List<TFirmware>();
			foreach(DataSetFirmware.FirmwareRow row in ds.Firmware)
			{
				if(!originalsMap.ContainsKey(row.EntryID))
				{
					this.newEntries.Add(getConfig(row));
				}
				else if (this.changedConfig(originalsMap[row.EntryID], row))
				{
					ChangedEntriesList.Add(this.originalsMap[row.EntryID]);
				}
			}
			foreach (TFirmware entry in ChangedEntriesList)
			{
				ChangeManager.NotifyFirmwareChanged(entry.EntryID, entry, false, false);
			}
			ChangedEntriesList.Clear();

			foreach (TFirmware entry in this.removedEntries)
			{
				ChangeManager.NotifyFirmwareChanged(entry.EntryID, entry, true, false);
			}
			// The removed and new lists are cleared, so calling DetectChanges again does not
			// report the same entries twice.
			this.removedEntries.Clear();
			foreach (TFirmware entry in this.newEntries)
			{
				ChangeManager.NotifyFirmwareChanged(entry.EntryID, entry, false, true);
			}
			this.newEntries.Clear();
		}

		internal static TFirmware getConfig(DataSetFirmware.FirmwareRow row)
		{
			TFirmware config = new TFirmware();
            applyConfig(config, row);
			return config;
		}

        private static void applyConfig(TFirmware config, DataSetFirmware.FirmwareRow row)
        {
            Helper.ApplyPropertyValues(config, row);
        }

        /// <summary>
        /// Reports true if applying the row raised at least one PropertyChanged event. Because
        /// config is changed in place, a second call with the same row returns false. The handler
        /// is detached afterwards so the tracker does not keep watching later edits.
        /// </summary>
        internal bool changedConfig(TFirmware config, DataSetFirmware.FirmwareRow row)
		{
            var tracker = new ChangeTracker();
			config.PropertyChanged += tracker.PropertyChangedEventHandler;
            applyConfig(config, row);
			config.PropertyChanged -= tracker.PropertyChangedEventHandler;
			return tracker.HasBeenChanged;
		}
    }
}
