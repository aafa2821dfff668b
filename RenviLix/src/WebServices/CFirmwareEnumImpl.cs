/*
 * Exposes a WCF service whose operations each follow one pattern: record the call with
 * SDiagnostics, usually trace it, often assert a role through SWSSecurityManager, then delegate to
 * WSConfig, SCommon, SWSSecurityManager or DataRowStore. Any exception is traced and rethrown as a
 * FaultException<TException> built by SSoapException.CreateTException. Clients can use it to query
 * supported versions, the current user and their roles, and the request timeout. The enumeration
 * operations check the roles in accessRoles before returning a new TFirmwareEnum. Several
 * interface members have fixed bodies that return empty arrays or do nothing.
 */
using System;
using System.Linq;
using System.ServiceModel;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Security;
using RenviLix.Transport;
using RenviLix.Transport.Firmware;
using RenviLix.WebServices.WCFUtils;
using RenviLix.WebServices.Interfaces;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;

namespace RenviLix.WebServices
{
    /// <summary>
    /// A single instance serves every call, and calls may run concurrently, so all static and
    /// instance state here is shared across simultaneous requests; fault details carry exception
    /// information back to the client.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public class CFirmwareEnumImpl : IFirmwareEnum
    {
        /// <summary>
        /// The one trace object that every operation writes to, including the Function property
        /// that the enumeration methods assign.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.CFirmwareEnum, typeof(CFirmwareEnumImpl));

        /// <summary>
        /// Performs no diagnostics call, no tracing and no role check.
        /// </summary>
        public void Ping()
        {
            return;
        }

        /// <summary>
        /// The role set that getEnumByPhoneID and getEnumAll pass to AssertCallingPrincipalRole.
        /// </summary>
        private static SWConfigDataLib.Datamanager.BuildInRoles[] accessRoles = new SWConfigDataLib.Datamanager.BuildInRoles[] { SWConfigDataLib.Datamanager.BuildInRoles.ConfigAdmin, SWConfigDataLib.Datamanager.BuildInRoles.configDisplayRW };

        /// <summary>
        /// Needs no role check; it returns the version strings that WSConfig lists for the
        /// AdminClient type.
        /// </summary>
        public string[] GetSupportedClientVersions()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions");
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");
            try
            {
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID");
            ClassTrace.TraceInfo("GetCurrentUserID", "()");
            try
            {
                // Requires configDisplayRO; a failed assertion goes through the catch below and
                // reaches the client as a fault.
                SWSSecurityManager.AssertCallingPrincipalRole(SWConfigDataLib.Datamanager.BuildInRoles.configDisplayRO);
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", ex.Message);
                // Unlike most catches here, this one also records the full exception.
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the user ID and passes the name back through the out parameter; both are read
        /// only after the configDisplayRO check passes.
        /// </summary>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName");
            ClassTrace.TraceInfo("GetCurrentUserName", "()");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(SWConfigDataLib.Datamanager.BuildInRoles.configDisplayRO);
                int userid = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return userid;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion");
            ClassTrace.TraceInfo("CheckVersion", "()");
            try
            {
                // The caller's version must be a key in the AdminClient supported-version map; the
                // thrown exception names both the accepted versions and the version the client
                // sent.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.AdminClient).ContainsKey(SServerContext.Current.ClientVersion))
                    throw new SConfigDataException(SMessageResources.WrongClientVersion, WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.AdminClient), SServerContext.Current.ClientVersion);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", ex.Message);
                // The version-mismatch exception raised above is also caught here, so the client
                // receives it as a fault, never as a plain exception.
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Turns the role assertion into a yes or no answer: success gives true and
        /// SSecurityAccessException gives false, while any other failure still becomes a fault.
        /// </summary>
        public bool HasRole(SWConfigDataLib.Datamanager.BuildInRoles role)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "HasRole");
                SWSSecurityManager.AssertCallingPrincipalRole(role);
                return true;
            }
            catch (SSecurityAccessException)
            {
                return false;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames");
                // No role assertion is made before the names are returned.
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut");
                // The class trace is passed along so SCommon writes its output under this
                // service's module.
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public void Clear(Guid RowId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "Clear");
                // Drops the data set stored under RowId in the process-wide DataRowStore, with no
                // role check first.
                DataRowStore.Instance.RemoveDataSet(RowId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("Clear", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TOrderBy[] getOrderByList() { return new TOrderBy[] { }; }

        public void updateEntry(ref TFirmwareEnum.TFirmwareEntry entry, bool validateAndSave) { }

        public void updateEnum(ref TFirmwareEnum tEnum) { }

        public void reloadEnum(ref TFirmwareEnum tEnum) { }

        public TValueList[] getValueLists(uint ValueLists) { return new TValueList[] { }; }

        public TFirmwareEnum getEnumByPhoneID(string PhoneID)
        {
            // Sets Function on the shared static trace object before the parameterless TraceInfo
            // call.
            ClassTrace.Function = "getEnumByID";
            ClassTrace.TraceInfo((object)"invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumByPhoneID");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // Reached only after the accessRoles assertion succeeds; it returns a newly
                // constructed TFirmwareEnum.
                return new TFirmwareEnum();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumByPhoneID", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TFirmwareEnum getEnumAll(TOrderBy[] orderByList)
        {
            ClassTrace.Function = "getEnumAll";
            ClassTrace.TraceInfo((object)"invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getEnumAll");
                // A caller without the required roles gets a fault here, before any enumeration is
                // built.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new TFirmwareEnum();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("getEnumAll", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
    }
}
