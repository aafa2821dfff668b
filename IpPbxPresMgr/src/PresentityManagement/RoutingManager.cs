/*
 * Keeps a process-wide routing table: one instance mapping each destination site ID to the list of
 * routes toward it, with every static method serialized on a single static lock. InitFromCDS
 * reloads the routes from configuration. The lookups scan for "nearby" routes, whose routing site
 * is the destination itself at exactly one hop. From these they answer which sites are directly
 * reachable, which ports lead to them, and which site or callback address belongs to a given port.
 */
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using System;
using System.Collections.Generic;
using SWConfigDataSharedLib.Tracing;
using TRouting = IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TRouting;

namespace IpPbxPresMgr.PresentityManagement
{
    class RoutingManager
    {
        private static object ms_SyncObj = new object();
        /// <summary>
        /// Created together with the type; every static method works on this one instance.
        /// </summary>
        private static RoutingManager ms_singleton = new RoutingManager();
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.PRESENCE_ROUTING, typeof(RoutingManager));

        /// <summary>
        /// Destination site ID to all routes toward that site, in the order they were loaded.
        /// </summary>
        private Dictionary<int, DestinationTable> m_RoutingTable;

        private RoutingManager()
        {
            this.m_RoutingTable = new System.Collections.Generic.Dictionary<int, RoutingManager.DestinationTable>(10);
        }

        public static void InitFromCDS(List<TRouting> colRoutings)
        {
            ClassTrace.TraceInfo(nameof(InitFromCDS), "() with {0} incomming routings", colRoutings.Count);

            // Existing tables are emptied rather than removed, so a site missing from the new list
            // stays as a key with no routes and reports as not nearby; an empty input clears every
            // route.
            lock (ms_SyncObj)
            {
                foreach (DestinationTable element in ms_singleton.m_RoutingTable.Values)
                {
                    element.Clear();
                }

                foreach(TRouting routing in colRoutings)
                {
                    ClassTrace.TraceInfo(nameof(InitFromCDS), "Adding routing: Destination Site: {0}, " +
                        "Routing Site: {1}, Port:{2}, Hops: {3}, Nearby: {4}, CallbackIpAddress: {5}", routing.iDestinationSiteID, 
                        routing.iRoutingSiteID, routing.iRoutingPortID, routing.iHopCount,
                        routing.iDestinationSiteID == routing.iRoutingSiteID && routing.iHopCount == 1, routing.CallbackIpAddress);

                    // A table is created on the first route for a destination, and later routes
                    // for it are appended.
                    if (!ms_singleton.m_RoutingTable.ContainsKey(routing.iDestinationSiteID))
                    {
                        ms_singleton.m_RoutingTable.Add(routing.iDestinationSiteID, new DestinationTable());
                    }

                    ms_singleton.m_RoutingTable[routing.iDestinationSiteID].Add(new Routing(routing));
                }

                ClassTrace.TraceInfo(nameof(InitFromCDS), "Done. {0} Routings.", ms_singleton.m_RoutingTable.Count);
            }
        }

        /// <summary>
        /// Lists each destination with at least one nearby route. For example, routes to site 5 via
        /// 5 in 1 hop and to site 7 via 5 in 2 hops give [5].
        /// </summary>
        public static int[] GetNearbySites()
        {
            List<int> colNearbyRouting = new List<int>(20);

            lock (ms_SyncObj)
            {
                foreach(int key in ms_singleton.m_RoutingTable.Keys)
                {
                    if (ms_singleton.m_RoutingTable[key].bIsNearby)
                    {
                        colNearbyRouting.Add(key);
                    }
                }
            }

            return colNearbyRouting.ToArray();
        }

        public static bool IsNearbySite(int iDestinationSiteID)
        {
            lock (ms_SyncObj)
            {
                // Unknown destinations are not nearby.
                if (ms_singleton.m_RoutingTable.ContainsKey(iDestinationSiteID))
                {
                    return ms_singleton.m_RoutingTable[iDestinationSiteID].bIsNearby;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Collects the distinct ports of all nearby routes in first-seen order; routes that are
        /// not nearby contribute no port.
        /// </summary>
        public static List<int> GetAllRoutingPortIDs()
        {
            lock (ms_SyncObj)
            {
                if (ms_singleton == null)
                {
                    ClassTrace.TraceWarning(nameof(GetAllRoutingPortIDs), "RoutingManager not yet initialized return empty list.");
                    return new List<int>();
                }

                List<int> colResult = new List<int>(10);
                foreach (DestinationTable table in ms_singleton.m_RoutingTable.Values)
                {
                    foreach (Routing route in table)
                    {
                        ClassTrace.TraceVerbose(nameof(GetAllRoutingPortIDs), "Destination Site ID: {0}, " +
                            "Routing Site: {1}, Port: {2}, Nearby: {3}", route.DestinationSiteID, route.RoutingSiteID, route.RoutingPortID, route.bIsNearby);
                        if (route.bIsNearby && !colResult.Contains(route.RoutingPortID))
                        {
                            colResult.Add(route.RoutingPortID);
                        }
                    }

                }
                ClassTrace.TraceVerbose(nameof(GetAllRoutingPortIDs), "Getting {0} Ports.", colResult.Count);
                return colResult;
            }
        }

        /// <summary>
        /// Returns the routing site of the first nearby route on the port; for a nearby route that
        /// site is the destination itself, and 0 comes back when no nearby route uses the port.
        /// </summary>
        public static int GetSiteIDByRoutingPortID(int iPortID)
        {
            lock (ms_SyncObj)
            {
                if (ms_singleton == null)
                {
                    return 0;
                }
                foreach (DestinationTable table in ms_singleton.m_RoutingTable.Values)
                {
                    foreach (Routing route in table)
                    {
                        if (route.bIsNearby && route.RoutingPortID == iPortID)
                        {
                            return route.RoutingSiteID;
                        }
                    }
                }
                return 0; // Sort of a "Invalid"
            }
        }

        /// <summary>
        /// Same search as the site lookup but returns the route's callback address, or an empty
        /// string when no nearby route uses the port.
        /// </summary>
        public static string GetCallbackAddressByRoutingPortId(int portId)
        {
            lock (ms_SyncObj)
            {
                if (ms_singleton == null)
                {
                    return string.Empty;
                }

                foreach (var destinationTable in ms_singleton.m_RoutingTable.Values)
                {
                    foreach (var route in destinationTable)
                    {
                        if (route.bIsNearby && route.RoutingPortID == portId)
                        {
                            return route.CallbackAddress;
                        }
                    }
                }

                return string.Empty;
            }
        }

        internal class Routing
        {
            /// <summary>
            /// An immutable copy of one configured routing entry.
            /// </summary>
            internal Routing(TRouting tRouting)
            {
                m_iDestinationSiteID = tRouting.iDestinationSiteID;
                m_iRoutingSiteID = tRouting.iRoutingSiteID;
                m_iHops = tRouting.iHopCount;
                m_iRoutingPortID = tRouting.iRoutingPortID;
                _callbackAddress = tRouting.CallbackIpAddress;
            }
            internal bool bIsNearby
            {
                // Examples: destination 3 via 3 in 1 hop is nearby; destination 3 via 3 in 2 hops
                // is not, and neither is destination 3 via 4 in 1 hop.
                get { return ((m_iDestinationSiteID == m_iRoutingSiteID) && (m_iHops == 1)); }

            }

            private readonly int m_iDestinationSiteID;
            private readonly int m_iRoutingSiteID;
            private readonly int m_iRoutingPortID;
            private readonly int m_iHops;
            private readonly string _callbackAddress;

            internal int RoutingPortID
            {
                get { return m_iRoutingPortID; }
            }

            internal int RoutingSiteID
            {
                get { return m_iRoutingSiteID; }
            }

            internal int DestinationSiteID
            {
                get { return m_iDestinationSiteID; }
            }

            internal string CallbackAddress
            {
                get { return _callbackAddress; }
            }
        }

        /// <summary>
        /// All routes toward one destination site.
        /// </summary>
        internal class DestinationTable : List<Routing>
        {
            internal bool bIsNearby
            {
                // The destination counts as nearby if any of its routes is nearby; an empty table
                // is not nearby.
                get
                {
                    foreach (Routing route in this)
                    {
                        if (route.bIsNearby)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }
    }
}
