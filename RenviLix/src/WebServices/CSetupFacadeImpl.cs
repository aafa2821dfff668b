/*
 * Exposes configuration for setup clients through one service endpoint, letting them read and
 * write the stored IP address, fax server name, ports and connection strings, query component
 * versions, check the setup flag and adjust the thread pool minimums. Each operation follows the
 * same path: it reports the call to SDiagnostics, delegates to DBConfig, ThreadPool or the static
 * flag, and returns the result. Any exception is traced with its message and rethrown as a
 * FaultException<TException>, so a client always gets a typed fault instead of a raw error. No
 * instance state is kept; the only shared state is the static setup flag.
 */
using System;
using System.Net;
using System.Reflection;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Threading;
using SWConfigDataLib.Config;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Transport;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;

namespace RenviLix.WebServices
{
    /// <summary>
    /// A single instance serves every client, and Multiple concurrency lets calls run on it at the
    /// same time, so members must not rely on per-call instance fields. MaxItemsInObjectGraph at
    /// int.MaxValue lifts the serializer's object count limit for large replies such as the version
    /// array.
    /// </summary>
    [ServiceBehaviorAttribute(IncludeExceptionDetailInFaults = true,
        ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single,
        MaxItemsInObjectGraph = int.MaxValue)]
    public class CSetupFacadeImpl : ISetupFacade
    {
        /// <summary>
        /// Shared trace source for this class, used both for the call-received diagnostics and for
        /// the error traces in every catch block.
        /// </summary>
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.QueueAddInMod, typeof(CSetupFacadeImpl));

        /// <summary>
        /// Static, so the flag belongs to the process rather than to a service instance; being
        /// internal, other code in the assembly can also assign it without going through the
        /// property.
        /// </summary>
        internal static bool _sSetupModusEnabled;

        /// <summary>
        /// This facade only reads the flag, through IsSetupModusEnabled; it never sets it.
        /// </summary>
        public static bool SetupModusEnabled
        {
            get
            {
                return _sSetupModusEnabled;
            }
            set
            {
                _sSetupModusEnabled = value;
            }
        }

        public void SetIPAddress(string ipAddress)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetIPAddress");

                // Null or empty input clears the stored address. Any other text is parsed, so a
                // value such as "abc" or a single space makes IPAddress.Parse throw, and the
                // caller gets a fault with the configuration left unchanged.
                if (ipAddress != null && ipAddress.Length > 0)
                {
                    DBConfig.setIPAddress(IPAddress.Parse(ipAddress));
                }
                else
                {
                    DBConfig.setIPAddress(null);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetIPAddress", "Failed with {0}", e.Message);
                // CreateTException turns the caught exception into the contract's fault detail;
                // only the message is written to the trace.
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public string GetIPAddress()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetIPAddress");
                // A null stored address yields null rather than a NullReferenceException from
                // ToString.
                return (DBConfig.getIPAddress() == null ? null : DBConfig.getIPAddress().ToString());
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetIPAddress", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void SetFaxServer(string FaxServer)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetFaxServer");
                // The name is stored as given, with no null or format check at this level.
                DBConfig.FaxSrvName = FaxServer;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetFaxServer", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public string GetFaxServer()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetFaxServer");
                return DBConfig.FaxSrvName;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFaxServer", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// The ushort parameter already limits the port to 0–65535, and no further range check is
        /// made here.
        /// </summary>
        public void SetTCPPort(ushort TCPPort)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetTCPPort");
                DBConfig.setTCPPort(TCPPort);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetTCPPort", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void SetHTTPPort(ushort HTTPPort)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetHTTPPort");
                DBConfig.setHTTPPort(HTTPPort);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetHTTPPort", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public ushort GetTCPPort()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetTCPPort");
                return DBConfig.getTCPPort();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTCPPort", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void SetCryptedCDSDBConnectionString(string dbConnectionString)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetCryptedCDSDBConnectionString");
                // The string is passed through as given; nothing here encrypts, decrypts or
                // validates it.
                DBConfig.setCryptedDBConnectionString(dbConnectionString);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetCryptedCDSDBConnectionString", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public string GetCryptedCDSDBConnectionString()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCryptedCDSDBConnectionString");
                return DBConfig.getCryptedDBConnectionString();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCryptedCDSDBConnectionString", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void SetCryptedReportDBConnectionString(string dbConnectionString)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetCryptedReportDBConnectionString");
                DBConfig.setCryptedReportDBConnectionString(dbConnectionString);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetCryptedReportDBConnectionString", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public string GetCryptedReportDBConnectionString()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCryptedReportDBConnectionString");
                return DBConfig.getCryptedReportDBConnectionString();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCryptedReportDBConnectionString", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }


        public TVersion[] GetVersions()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetVersions");

                List<TVersion> versions = new List<TVersion>();
                // Takes the folder of the entry assembly by cutting at the last backslash, so
                // "C:\App\svc.exe" becomes "C:\App". A path without a backslash makes Substring
                // throw on index -1, and a null entry assembly throws as well; both end in the
                // outer catch and the caller gets a fault.
                string path = Assembly.GetEntryAssembly().Location;
                path = path.Substring(0, path.LastIndexOf("\\"));

                // Each lookup has its own empty catch, so a component that cannot be read is
                // simply left out. If one of the eight throws, the array holds seven entries, in
                // the order they were added.
                try { versions.Add(new TVersion(path, "IpPbxSrv.exe")); }
                catch { }
                try { versions.Add(new TVersion(path, "LinkMgr.exe")); }
                catch { }

                // These entries are resolved through the TVersion.KnownAssemblies values rather
                // than a file path, so they do not depend on the folder computed above.
                try { versions.Add(new TVersion(TVersion.KnownAssemblies.IpPbxCDSLib)); }
                catch { }
                try { versions.Add(new TVersion(TVersion.KnownAssemblies.IpPbxCDSService)); }
                catch { }
                try { versions.Add(new TVersion(TVersion.KnownAssemblies.IpPbxCDSSharedLib)); }
                catch { }
                try { versions.Add(new TVersion(TVersion.KnownAssemblies.IpPbxWebServiceLib)); }
                catch { }
                try { versions.Add(new TVersion(TVersion.KnownAssemblies.IpPbxSharedServiceLib)); }
                catch { }
                try { versions.Add(new TVersion(TVersion.KnownAssemblies.IpPbxPresMgr)); }
                catch { }

                return versions.ToArray();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetVersions", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public bool IsSetupModusEnabled()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "IsSetupModusEnabled");
                // Returns whatever value the process last stored in the static flag; the property
                // gives no locking or ordering with writers on other threads.
                return SetupModusEnabled;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("IsSetupModusEnabled", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public bool SetMinThreads(int workerThreads, int completionPortThreads)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetMinThreads");
                // ThreadPool.SetMinThreads reports a rejected value, such as a negative count or
                // one above the pool's maximum, by returning false rather than throwing, so that
                // case reaches the client as false and not as a fault.
                return ThreadPool.SetMinThreads(workerThreads, completionPortThreads);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetMinThreads", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
    }
}
