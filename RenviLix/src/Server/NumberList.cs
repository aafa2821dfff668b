/*
 * Keeps one process-wide table from number strings to a site ID and user ID, so that a number can
 * be resolved to the user who owns it. SetNumberList fills the table from a user list, and
 * GetUserByNumber loads it from the database when it finds the table empty. Every read and rebuild
 * of the dictionary runs under one lock, so a lookup never sees a half-filled table. Clear empties
 * the table, which makes the next lookup reload it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbxCDSSharedServiceLib;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbx.Configuration.Controller.Adapter;
using static IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration;

namespace RenviLix.Server
{
    class NumberList
    {
        // for tracing
        internal static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace =
            new SWConfigDataSharedLib.Tracing.STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.TRACE_MODULE_COMMON, typeof(NumberList));

        /// <summary>
        /// Created by the static initializer, so Instance and the static helpers share this one
        /// instance from first use.
        /// </summary>
        private static NumberList m_sSingleton = new NumberList();

        public static NumberList Instance()
        {
            return m_sSingleton;
        }

        public static void Clear()
        {
            if (m_sSingleton != null)
                m_sSingleton._Clear();
        }

        internal static void SetNumberList(List<TUser> list)
        {
            m_sSingleton._SetNumberList(list);
        }

        // key: extension or number as string, value: site ID and user ID
        private Dictionary<string, EntityID> numberList = new Dictionary<string, EntityID>(200);
        /// <summary>
        /// Guards numberList. A C# lock is reentrant, so GetUserByNumber can call LoadFromDB while
        /// it already holds the lock.
        /// </summary>
        private Object m_Lock = new Object();

        private void _Clear()
        {
            lock (m_Lock)
            {
                numberList.Clear();
            }
            ClassTrace.TraceInfo("_Clear", "done" );
        }

        private void _SetNumberList(List<TUser> list)
        {
            lock (m_Lock)
            {
                numberList.Clear();

                foreach (TUser user in list)
                {
                    foreach (string number in user.asNumbers)
                    {
                        // some users are on several sites, each with it's proper site ID
                        if (numberList.ContainsKey(number))
                        {
                            // Only a user on the local site may take over a number that another
                            // user already holds. For example, "200" first mapped to site 3 user
                            // 10 becomes site 1 user 20 when iSideID is 1, but a later site 5 user
                            // leaves it unchanged.
                            if (user.iSiteID == SyncManager.SyncManager.iSideID)
                            {
                                numberList[number] = new EntityID(user.iSiteID, user.iUserID);
                            }
                        }
                        else
                        {
                            numberList[number] = new EntityID(user.iSiteID, user.iUserID);
                        }
                    }
                }
                ClassTrace.TraceInfo("SetNumberList", "{0} numbers set", numberList.Count);
            }
        }

        private void LoadFromDB()
        {
            lock (m_Lock)
            {
                numberList.Clear();
                NumberDataAdapter adapter = new NumberDataAdapter();
                Dictionary<string, Tuple<int, int>> list = adapter.GetNumberList();
                foreach (var number in list.Keys)
                {
                    // Add would throw on a repeated key, but that cannot happen here because the
                    // source is itself keyed by number.
                    numberList.Add(number, new EntityID(list[number].Item1, list[number].Item2));
                }
                list.Clear();
                ClassTrace.TraceInfo("LoadFromDB", "{0} numbers added", numberList.Count);
            }
        }

        public bool GetUserByNumber(string number, out int iSiteID, out int iUserID)
        {
            // Blank input is rejected, but the number is not trimmed for the lookup, so " 200"
            // does not match "200".
            if ((number == null) || (number.Trim().Length == 0))
            {
                iSiteID = 0;
                iUserID = 0;
                return false;
            }
            lock (m_Lock)
            {
                // An empty table triggers a database load, whether it was never filled or was
                // cleared. If the database has no numbers, each lookup queries it again.
                if (numberList.Count == 0)
                {
                    LoadFromDB();
                }
                if (numberList.ContainsKey(number))
                {
                    var key = numberList[number];
                    iSiteID = key.iSiteID;
                    iUserID = key.iEntityID;
                    return true;
                }
            }
            iSiteID = 0;
            iUserID = 0;
            return false;
        }
    }
}
