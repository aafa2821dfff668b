/*
 * Process-wide registry of IP-PBX sites, indexed two ways. One dictionary maps each site Guid to
 * its int ID, and a second maps that int ID to the site record. Every public static method goes
 * through the single instance ms_Singleton. Every private method takes the shared static ms_Mutex,
 * so the two dictionaries change together. A Guid lookup resolves to the int ID first and then to
 * the site. An unknown ID yields null, Guid.Empty or 0, depending on the method.
 */
using static IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Collections.Generic;

namespace IpPbxPresMgr.PresentityManagement
{
    internal class SipRealmList
    {
        /// <summary>
        /// A capacity of 10 only presizes the dictionaries; both grow as sites are added.
        /// </summary>
        private SipRealmList()
        {
            m_SiteIntIDList = new Dictionary<Guid, int>(10);
            m_SiteList = new Dictionary<int, TIpPbxSite>(10);
        }

        private void _AddSite(TIpPbxSite site)
        {
            lock (ms_Mutex)
            {
                ClassTrace.TraceInfo("_AddSite", "({0})", new object[] { site.sServerHost });

                // New Guid: both maps get an entry. Dictionary.Add throws ArgumentException if
                // another Guid already holds this int ID.
                if (!m_SiteIntIDList.ContainsKey(site.gSiteID))
                {
                    m_SiteIntIDList.Add(site.gSiteID, site.iSiteID);
                    m_SiteList.Add(site.iSiteID, site);
                }
                else
                {
                    // if the GuidSiteID is there with the same int value, then update
                    if (m_SiteList[m_SiteIntIDList[site.gSiteID]].iSiteID == site.iSiteID)
                    {
                        m_SiteList[m_SiteIntIDList[site.gSiteID]] = site;
                        ClassTrace.TraceInfo("_AddSite", "Updating Site");
                    }
                    else // int id has been changed, so replace the record
                    {
                        // Example: Guid G stored under 5 and now reported as 7 removes key 5, maps
                        // G to 7 and adds the site under 7. The Add throws if 7 already belongs to
                        // another site.
                        m_SiteList.Remove(m_SiteIntIDList[site.gSiteID]);
                        m_SiteIntIDList[site.gSiteID] = site.iSiteID;
                        m_SiteList.Add(site.iSiteID, site);
                        ClassTrace.TraceInfo("_AddSite", "Replacing Site");
                    }
                }
            }
        }

        private TIpPbxSite _GetSite(Int32 iSiteID)
        {
            lock (ms_Mutex)
            {
                if (m_SiteList.ContainsKey(iSiteID))
                {
                    return m_SiteList[iSiteID];
                }
            }
            return null;
        }

        private TIpPbxSite _GetSite(Guid gSiteID)
        {
            lock (ms_Mutex)
            {
                if (m_SiteIntIDList.ContainsKey(gSiteID))
                {
                    // Calls the int overload while still holding ms_Mutex. A C# lock is reentrant
                    // on the same thread, so this does not deadlock.
                    return _GetSite(m_SiteIntIDList[gSiteID]);
                }
            }
            return null;

        }

        private void _Clear()
        {
            lock (ms_Mutex)
            {
                m_SiteIntIDList.Clear();
                m_SiteList.Clear();
            }
        }

        #region public / private interface

        public static void AddSite(TIpPbxSite site)
        {
            SipRealmList.ms_Singleton._AddSite(site);
        }

        public static Guid GetGuidSiteID(Int32 iSiteID)
        {
            TIpPbxSite site = SipRealmList.ms_Singleton._GetSite(iSiteID);

            if (site != null)
            {
                return site.gSiteID;
            }
            else
            {
                return Guid.Empty;
            }
        }

        public static Int32 GetIntSiteID(Guid gSiteID)
        {
            TIpPbxSite site = SipRealmList.ms_Singleton._GetSite(gSiteID);
            if (site != null)
            {
                return site.iSiteID;
            }
            else
            {
                return 0;
            }
        }

        public static TIpPbxSite GetSite(Int32 iSiteID)
        {
            return SipRealmList.ms_Singleton._GetSite(iSiteID);
        }

        public static void Clear()
        {
            SipRealmList.ms_Singleton._Clear();
        }

        #endregion

        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.V_PRESENCEMANAGER, typeof(SipRealmList));
        private static object ms_Mutex = new object();
        /// <summary>
        /// Created during static initialization. Static fields initialize in textual order, so
        /// ms_Mutex and ClassTrace already exist when this runs.
        /// </summary>
        public static SipRealmList ms_Singleton = new SipRealmList();

        // singleton value
        private Dictionary<Guid, Int32> m_SiteIntIDList;
        /// <summary>
        /// Keyed by the same int IDs that are stored as values in m_SiteIntIDList; _AddSite keeps
        /// both maps in step.
        /// </summary>
        private Dictionary<Int32, TIpPbxSite> m_SiteList;
    }
}
