/*
 * Keeps two static tables under one lock: the configured trunks, keyed by port id, and the trunk
 * devices the server registered, keyed by session id. InitFromCDS replaces the trunk table as a
 * whole, and the GetTrunk overloads look up that table. RegisterTrunkDevice, GetTrunkDevice and
 * UnregisterTrunkDevice work on the device table, and the last two act only when the stored device
 * also belongs to the trunk id that was passed. ResendTrunkStates queues one sync action per
 * device so the data store receives them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using IpPbxPresMgr.SyncManagement;
using SWConfigDataSharedLib.Tracing;

namespace IpPbxPresMgr.PresentityManagement
{
    /// <summary>
    /// The trunks (site links) configured in the data store, and the devices the PBX server
    /// registered on them, keyed by device session id.
    /// </summary>
    internal static class TrunkDeviceManager
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.PRESENCE_ROUTING, typeof(TrunkDeviceManager));
        /// <summary>
        /// A single lock guards both dictionaries, including the swap of ms_Trunks in InitFromCDS.
        /// </summary>
        private static readonly object ms_Sync = new object();
        private static Dictionary<int, TPresenceConfiguration.TTrunk> ms_Trunks = new Dictionary<int, TPresenceConfiguration.TTrunk>();
        /// <summary>
        /// Session ids compare without regard to case, so "ABC" and "abc" name the same device.
        /// </summary>
        private static readonly Dictionary<string, TTrunkDevice> ms_Devices = new Dictionary<string, TTrunkDevice>(StringComparer.InvariantCultureIgnoreCase);

        public static void InitFromCDS(List<TPresenceConfiguration.TTrunk> colTrunks)
        {
            // colTrunks.Count runs before the lock, so a null list throws NullReferenceException
            // and the table is left unchanged.
            ClassTrace.TraceInfo("InitFromCDS", "() with {0} trunks", colTrunks.Count);
            lock (ms_Sync)
            {
                // A dictionary is built first and then assigned, so earlier trunks are dropped. If
                // two trunks share an iPortID, ToDictionary throws ArgumentException and the old
                // table stays in place.
                ms_Trunks = colTrunks.ToDictionary(x => x.iPortID);
            }
        }

        internal static TPresenceConfiguration.TTrunk GetTrunk(int iPortID)
        {
            lock (ms_Sync)
            {
                // Returns the default value of TTrunk when no trunk has that port id.
                ms_Trunks.TryGetValue(iPortID, out TPresenceConfiguration.TTrunk trunk);
                return trunk;
            }
        }

        internal static TPresenceConfiguration.TTrunk GetTrunk(string sName)
        {
            lock (ms_Sync)
            {
                // Names are matched without regard to case. If several trunks share a name, the
                // one returned depends on dictionary enumeration order, which is not fixed.
                return ms_Trunks.Values.FirstOrDefault(x => string.Equals(x.sName, sName, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        /// <summary>A new registration with the same session id replaces the old one.</summary>
        public static void RegisterTrunkDevice(string sDeviceSessionID, int iTrunkID, string sIPAddress, string sVersion, DateTime dLoginTime)
        {
            lock (ms_Sync)
            {
                // The trunk id is not checked against ms_Trunks, so a device can be registered on
                // a trunk that is not configured.
                ms_Devices[sDeviceSessionID] = new TTrunkDevice { m_iTrunkID = iTrunkID, m_sIPAddress = sIPAddress, m_sVersion = sVersion, m_dLoginTime = dLoginTime };
            }
        }

        /// <summary>Throws ArgumentException if no device of that trunk has the session id.</summary>
        public static TTrunkDevice GetTrunkDevice(string sDeviceSessionID, int iTrunkID)
        {
            lock (ms_Sync)
            {
                // A session id found under a different trunk id counts as not found.
                if (ms_Devices.TryGetValue(sDeviceSessionID, out TTrunkDevice device) && device.m_iTrunkID == iTrunkID)
                {
                    return device;
                }
            }
            // The throw happens after the lock is released.
            throw new ArgumentException(string.Format("Trunk device {0} of trunk {1} not found", sDeviceSessionID, iTrunkID));
        }

        public static bool UnregisterTrunkDevice(string sDeviceSessionID, int iTrunkID)
        {
            lock (ms_Sync)
            {
                // The && chain stops early, so a device registered under another trunk id stays in
                // the table and the method returns false.
                return ms_Devices.TryGetValue(sDeviceSessionID, out TTrunkDevice device) && device.m_iTrunkID == iTrunkID && ms_Devices.Remove(sDeviceSessionID);
            }
        }

        /// <summary>Sends every registered trunk device to the data store again.</summary>
        public static void ResendTrunkStates()
        {
            lock (ms_Sync)
            {
                // Each action is queued while the lock is held, so no registration or removal can
                // interleave. Nothing is queued when the table is empty.
                foreach (KeyValuePair<string, TTrunkDevice> device in ms_Devices)
                {
                    SyncMessageManager.AddAction(new AddTrunkDeviceToCDSAction(device.Key, device.Value));
                }
            }
        }
    }
}
