/*
 * Serves a fax printer gateway client over WCF with identity, role, version and timeout queries.
 * Each operation records the call through SDiagnostics.OnCallReceived and then hands the work to
 * SWSSecurityManager, WSConfig or SCommon. Any exception becomes a FaultException<TException>
 * built by SSoapException.CreateTException, so the client receives a typed SOAP fault rather than
 * a raw exception. The service runs as one shared instance that handles calls in parallel, so
 * operations keep no per-call state on the object. The only fields are the static trace object and
 * the accessRoles array.
 */
using System;
using System.Linq;
using System.ServiceModel;

using IpPbxCDSSharedServiceLib.Services.WCFUtils;

using SWConfigDataLib;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;

using RenviLix.Security;
using RenviLix.WebServices.WCFUtils;

namespace RenviLix.WebServices
{
    /// <summary>
    /// Single instance mode with Multiple concurrency means one object serves every call at once.
    /// IncludeExceptionDetailInFaults sends exception detail to clients inside the fault.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, 
														ConcurrencyMode = ConcurrencyMode.Multiple, 
														InstanceContextMode = InstanceContextMode.Single, 
														MaxItemsInObjectGraph = Int32.MaxValue)]
    public class CFaxPrinterGatewayFacadeImpl : global::RenviLix.WebServices.Interfaces.IFaxPrinterGatewayFacade
    {
        /// <summary>
        /// Static and shared by all concurrent calls; every trace line and diagnostics record from
        /// this service goes through it under the fax printer gateway module.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.FaxPrinterGatewayService, typeof(CFaxPrinterGatewayFacadeImpl));

        /// <summary>
        /// Performs no diagnostics, tracing or role check, so any caller that can reach the
        /// endpoint gets a successful reply.
        /// </summary>
        public void Ping()
        {
            // dummy for livecheck
        }

        /// <summary>
        /// Gets all supported client versions.
        /// </summary>
        public string[] GetSupportedClientVersions()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions", SPerformanceCounterManager.CounterName.None);
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");

            try
            {
                // Only the versions registered for the ServerClient type are returned.
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.ServerClient);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", e.Message);
                // Any failure, including one from reading configuration, reaches the client as a
                // typed fault carrying only what CreateTException builds from the exception.
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Methode liefert die ID des angemeldeten User
        /// </summary>
        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID", SPerformanceCounterManager.CounterName.None);
            ClassTrace.TraceInfo("GetCurrentUserID", "()");

            try
            {
                // The assertion throws when the caller lacks the IpPbxUser role. The catch below
                // turns that into a fault, so the user ID is returned only to callers that hold
                // the role.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxUser);

                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", e.Message);
                // This catch also records the full exception, which GetSupportedClientVersions
                // does not.
                ClassTrace.TraceException(e, true);
                throw (new FaultException<TException>(SSoapException.CreateTException(e)));
            }
        }

        /// <summary>
        /// Methode liefert die ID des angemeldeten User sowie dessen Namen
        /// </summary>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName", SPerformanceCounterManager.CounterName.None);
            ClassTrace.TraceInfo("GetCurrentUserName", "()");

            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxUser);

                int UserID = SWSSecurityManager.GetCurrentIpPbxUserID();

                // UserName is assigned only on this success path. On failure a fault is thrown
                // instead, so the client gets neither an ID nor a name.
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();

                return UserID;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e, true);
                throw (new FaultException<TException>(SSoapException.CreateTException(e)));
            }
        }

        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion", SPerformanceCounterManager.CounterName.None);
            ClassTrace.TraceInfo("CheckVersion", "()");

            try
            {
                // Looks up the caller's version from the server context among the keys of the
                // ServerClient version table.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.ServerClient).ContainsKey(SServerContext.Current.ClientVersion))
                {
                    string sMsg = WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient);

                    // The catch below wraps this exception as a fault. The client therefore
                    // receives CLIENT_VERSION_IS_INVALID with the supported-version text and its
                    // own version as arguments.
                    throw (new SConfigDataException(SMessageResources.CLIENT_VERSION_IS_INVALID, new object[] { sMsg, SServerContext.Current.ClientVersion }));
                }

            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public bool HasRole(BuildInRoles role)
        {
            try
            {
                // The inner catch handles only SSecurityAccessException from the assertion. For
                // example, a caller without the requested role gets false instead of a fault. Any
                // other error goes to the outer catch and becomes a fault.
                try
                {
                    SDiagnostics.OnCallReceived(ClassTrace, "HasRole", SPerformanceCounterManager.CounterName.None);

                    SWSSecurityManager.AssertCallingPrincipalRole(role);

                    return true;
                }
                catch (SSecurityAccessException)
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames", SPerformanceCounterManager.CounterName.None);

                // No role is asserted here; the names come from the current calling principal as
                // the security manager resolves them.
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Gets the time out for each server request.
        /// </summary>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut", SPerformanceCounterManager.CounterName.None);

                // ClassTrace is passed in so the helper's tracing is recorded under this service's
                // module.
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Holds the gateway and administrator roles. Because it is an instance field on the single
        /// service object, all calls share one array.
        /// </summary>
        public BuildInRoles[] accessRoles = { BuildInRoles.InPassoFaxPrinterGateway, BuildInRoles.SWSAdministrator };

    }
}
