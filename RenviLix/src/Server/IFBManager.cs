/*
 * Keeps one process-wide record of this server's standby role, whether it is currently active, and
 * the master and standby host names with their resolved FQDNs. All access goes through static
 * members that lock a single shared object around the private singleton. The record is filled
 * either by SetIFBConfig or lazily from the registry the first time SetActiveState, GetConfig or
 * GetConfigEx runs before initialisation. bIsActive and bIsActiveMaster throw instead of loading,
 * so one of those calls must come first. Both filling paths end by resolving the FQDNs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Win32;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Config;
using RenviLix.WebSockets;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server
{
    public class IFBManager
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.Server, typeof(IFBManager));
        private bool m_bIntitialzed;
        private StandbyServerType m_eStandbyType;
        private bool m_bActive;
        private string m_strMasterServer;
        private string m_strMasterServerFqdn;
        private string m_strStandbyServer;
        private string m_strStandbyServerFqdn;
        private DateTime m_dLastRCWReload;
        /// <summary>
        /// Created eagerly by the static initialiser; its fields are only touched while ms_Lock is
        /// held.
        /// </summary>
        private static IFBManager ms_Singleton = new IFBManager();
        private static object ms_Lock = new object();

        private IFBManager()
        {
            m_bIntitialzed = false;
            m_bActive = false;
            m_strMasterServer = string.Empty;
            m_strMasterServerFqdn = string.Empty;
            m_strStandbyServer = string.Empty;
            m_strStandbyServerFqdn = string.Empty;
            m_dLastRCWReload = DateTime.MinValue;
        }

        /// <summary>
        /// IfbType is cast directly to StandbyServerType. Marking the record initialised stops any
        /// later registry load; host names are resolved inside the lock, so a slow DNS lookup
        /// blocks every other caller meanwhile.
        /// </summary>
        public static void SetIFBConfig(int IfbType, string sMasterHost, string sStandbyHost)
        {
            lock (ms_Lock)
            {
                ms_Singleton.m_bIntitialzed = true;
                ms_Singleton.m_eStandbyType = (StandbyServerType)IfbType;
                ms_Singleton.m_strMasterServer = sMasterHost;
                ms_Singleton.m_strStandbyServer = sStandbyHost;
                ms_Singleton.GetServerFQDNs();
            }
        }

        public static void SetActiveState(bool bIsActive)
        {
            lock (ms_Lock)
            {
                ClassTrace.TraceInfo("SetActiveState", "bIsActive: {0}", bIsActive);
                // The registry is loaded only for the role and host names; the active flag passed
                // in then overrides whatever was there.
                if (ms_Singleton.m_bIntitialzed == false)
                {
                    ms_Singleton.ReadConfigFromRegistry();
                }
                ms_Singleton.m_bActive = bIsActive;
            }
            // The notification is sent after the lock is released, so subscribers are not called
            // inside the critical section; the timestamp is local time.
            PushNotificationEndpoint.NotifyServerStatus(new IpPbx.Web.Model.ServerStatus() {Active = bIsActive, LastUpdate = DateTime.Now});
        }

        public static string sMasterHostname
        {
            get
            {
                lock (ms_Lock)
                {
                    // fallback if there is no ipbxsrv conenction string
                    if (ms_Singleton.m_bIntitialzed == false)
                        return Environment.MachineName;

                    // Once initialised, returns the configured name, which can still be empty for
                    // a backup server whose registry held no master name.
                    return ms_Singleton.m_strMasterServer;
                }
            }
        }

        /// <summary>
        /// Master and StandbyMaster
        /// </summary>
        public static bool bIsActive
        {
            get
            {
                lock (ms_Lock)
                {
                    // Throws rather than loading from the registry, unlike GetConfig and
                    // GetConfigEx.
                    if (ms_Singleton.m_bIntitialzed == false)
                        throw new SConfigDataException(SMessageResources.ISNotInitialized);

                    return ms_Singleton.m_bActive;
                }
            }
        }

        /// <summary>
        /// Is active master, not standby mater
        /// </summary>
        public static bool bIsActiveMaster
        {
            get
            {
                lock (ms_Lock)
                {
                    if (ms_Singleton.m_bIntitialzed == false)
                        throw new SConfigDataException(SMessageResources.ISNotInitialized);

                    // Example: active with type MasterServer or Standalone gives true; active with
                    // type BackupServer gives false.
                    return ms_Singleton.m_bActive && (ms_Singleton.m_eStandbyType != StandbyServerType.BackupServer);
                }
            }
        }

        /// <summary>
        /// Returns the short host names; GetConfigEx returns the resolved FQDNs. If the registry
        /// key is missing the load returns early without marking initialised, so each call retries
        /// and meanwhile returns empty names and the default role.
        /// </summary>
        public static void GetConfig(out StandbyServerType eType, out bool bIsActive, out string strMaster, out string strStandby)
        {
            lock (ms_Lock)
            {
                // read standby properties from registry
                if (ms_Singleton.m_bIntitialzed == false)
                {
                    ms_Singleton.ReadConfigFromRegistry();
                }
                eType = ms_Singleton.m_eStandbyType;
                bIsActive = ms_Singleton.m_bActive;
                strMaster = ms_Singleton.m_strMasterServer;
                strStandby = ms_Singleton.m_strStandbyServer;
            }
        }

        public static void GetConfigEx(out StandbyServerType eType, out bool bIsActive, out string strMasterFqdn, out string strStandbyFqdn)
        {
            lock (ms_Lock)
            {
                // read standby properties from registry
                if (ms_Singleton.m_bIntitialzed == false)
                {
                    ms_Singleton.ReadConfigFromRegistry();
                }
                eType = ms_Singleton.m_eStandbyType;
                bIsActive = ms_Singleton.m_bActive;
                strMasterFqdn = ms_Singleton.m_strMasterServerFqdn;
                strStandbyFqdn = ms_Singleton.m_strStandbyServerFqdn;
            }
        }

        private void ReadConfigFromRegistry()
        {
            ClassTrace.TraceInfo("ReadConfFromReg", "Reading Standby Configuration");
            // Opened read-only; a missing key returns before the try, leaving m_bIntitialzed false
            // so a later call tries again.
            RegistryKey ipPbxSrvAppKey = Registry.LocalMachine.OpenSubKey(DBConfig.IpPbxSrvAppRegKey, false);
            if (ipPbxSrvAppKey == null)
            {
                return;
            }
            try
            {
                List<string> stringListValueNames = new List<string>(ipPbxSrvAppKey.GetValueNames());

                // A missing StandbyType value counts as standalone. Matching uses the upper-cased
                // value, so "master" and "Master" both match; an unrecognised value matches no
                // branch and leaves m_eStandbyType unchanged.
                string sReadStandbyType = "STANDALONE";
                if (stringListValueNames.Contains("StandbyType"))
                {
                    // A non-string registry value makes this cast throw; the catch logs it and the
                    // record is still marked initialised with whatever was set so far.
                    sReadStandbyType = (string)ipPbxSrvAppKey.GetValue("StandbyType");
                }
                if (sReadStandbyType.ToUpper().CompareTo("MASTER") == 0)
                {
                    m_eStandbyType = StandbyServerType.MasterServer;
                }
                if (sReadStandbyType.ToUpper().CompareTo("STANDBY") == 0)
                {
                    m_eStandbyType = StandbyServerType.BackupServer;
                }
                if (sReadStandbyType.ToUpper().CompareTo("STANDALONE") == 0)
                {
                    m_eStandbyType = StandbyServerType.Standalone;
                }

                if (stringListValueNames.Contains("MasterServer"))
                {
                    m_strMasterServer = (string)ipPbxSrvAppKey.GetValue("MasterServer");
                }
                // An empty master name on a master or standalone system means this machine is the
                // master; a backup keeps the empty name.
                if (m_strMasterServer.Length == 0 && m_eStandbyType != StandbyServerType.BackupServer)
                {
                    // no master server in configuration -> map to local machine name
                    m_strMasterServer = Environment.MachineName;
                }

                if (m_eStandbyType != StandbyServerType.BackupServer)
                {
                    // only read standby server if we are not the backup system
                    // otherwise our own machinename is used
                    if (stringListValueNames.Contains("StandbyServer"))
                    {
                        m_strStandbyServer = (string)ipPbxSrvAppKey.GetValue("StandbyServer");
                    }
                }
                else
                {
                    m_strStandbyServer = Environment.MachineName;
                }
                this.GetServerFQDNs();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceWarning("ReadConfFromReg", ex.Message);
                ClassTrace.TraceExceptionVerbose(ex);
            }
            finally
            {
                ipPbxSrvAppKey.Close();
            }

            ClassTrace.TraceInfo("ReadConfFromReg", "ServerType: '{0}' / MasterHost: '{1}' / MasterFQDN: '{2}' / StandbyHost: '{3}' / StandbyFQDN: '{4}'",
               m_eStandbyType, m_strMasterServer, m_strMasterServerFqdn, m_strStandbyServer, m_strStandbyServerFqdn);
            // Also reached after a caught failure, so a failed read is not retried.
            m_bIntitialzed = true;
        }

        /// <summary>
        /// Starts each FQDN as a copy of the configured name and resolves only names that are
        /// non-blank and contain no dot; e.g. "pbx01" is looked up, while a name already holding a
        /// dot is kept. If the master lookup throws, the standby lookup is skipped and keeps its
        /// plain name.
        /// </summary>
        private void GetServerFQDNs()
        {
            m_strMasterServerFqdn = m_strMasterServer;
            m_strStandbyServerFqdn = m_strStandbyServer;

            try
            {
                if (!string.IsNullOrWhiteSpace(m_strMasterServer) && !m_strMasterServer.Contains("."))
                {
                    m_strMasterServerFqdn = Dns.GetHostEntry(m_strMasterServer).HostName;
                }
                if (!string.IsNullOrWhiteSpace(m_strStandbyServer) && !m_strStandbyServer.Contains("."))
                {
                    m_strStandbyServerFqdn = Dns.GetHostEntry(m_strStandbyServer).HostName;
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceException(ex, true);
            }
            ClassTrace.TraceVerbose("GetServerFQDNs", "MasterHost: '{0}' / MasterFQDN: '{1}' / StandbyHost: '{2}' / StandbyFQDN: '{3}'",
                m_strMasterServer, m_strMasterServerFqdn, m_strStandbyServer, m_strStandbyServerFqdn);
        }
    }
}
