/*
 * Exposes the fax administration operations as a WCF service. A single instance of the class
 * serves concurrent calls, so the only state it shares is the static tracer and the accessRoles
 * field. Every operation follows the same path: record the call with SDiagnostics, trace it,
 * assert the caller's role through SWSSecurityManager where one is required, then hand the work to
 * WSConfig, SWSSecurityManager, SCommon or FaxServerManager. Any exception is traced and rethrown
 * as a FaultException carrying a TException built by SSoapException, so clients always get one
 * typed fault shape. HasRole is the only method that turns a security failure into a plain false
 * result instead.
 */
using IpPbxCDSSharedServiceLib.Services.WCFUtils;

using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Application;
using RenviLix.Server;
using RenviLix.Security;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;

using System;
using System.Reflection;
using System.ServiceModel;
using System.Collections.Generic;

namespace RenviLix.WebServices
{
    /// <summary>
    /// One shared instance handles every client, and ConcurrencyMode.Multiple lets calls run on it
    /// in parallel. Any instance field added to this class is therefore shared across callers and
    /// threads and needs its own synchronisation.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public class CFaxAdminFacadeImpl : IFaxAdminFacade
    {
        /// <summary>
        /// Static tracer shared by every call. It is the first argument to
        /// SDiagnostics.OnCallReceived and carries all info and error output of this class.
        /// </summary>
        static STraceInfo ClassTrace = new STraceInfo(TraceModules.WSFaxAdminFacade, typeof(CFaxAdminFacadeImpl));
        /// <summary>
        /// A public instance field listing Fax_FaxSender and Fax_ManageFaxChannels. Because the
        /// service is a singleton, this one array is seen by all callers, and changing it affects
        /// every client.
        /// </summary>
        public SWConfigDataLib.Datamanager.BuildInRoles[] accessRoles = new SWConfigDataLib.Datamanager.BuildInRoles[] {
            SWConfigDataLib.Datamanager.BuildInRoles.Fax_FaxSender,
            SWConfigDataLib.Datamanager.BuildInRoles.Fax_ManageFaxChannels
        };

        #region IFaxAdminFacade Members

        /// <summary>
        /// service for checking if the access to this service from the customer apps is allowed
        /// </summary>
        /// <remarks>
        /// No SecurityBehavior check needed
        /// </remarks>
        public void Ping()
        { }

        /// <remarks>
        ///  No Security check performed because of login process
        /// </remarks>
        public string[] GetSupportedClientVersions()
        {
            // Recording and tracing happen before the try block, so only the work inside the try
            // is covered by the fault conversion below.
            SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name, SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);
            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()", new object[0]);

            try
            {
                // The list returned is the one configured for ClientType.PhoneClient, the same
                // list CheckVersion tests the client's version against.
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.PhoneClient);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                // The fault carries a TException built from the caught exception, so clients see
                // the same typed fault for every kind of failure here.
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// retrieves the database UserID for the authenticated IpPbx User of the current process
        /// </summary>
        /// <remarks>
        /// Required roles:
        /// * BuildInRoles.WindowsClients
        /// </remarks>
        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name, SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);
            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()", new object[0]);

            try
            {
                // Throws if the caller lacks WindowsClients, and the catch below turns that into a
                // fault. A caller without the role therefore never receives an ID.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WindowsClients);  //LORVENIA access role

                // The ID comes from the principal of the current call, not from any argument.
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                // Unlike most methods in this class, this one traces the full exception as well as
                // its message.
                ClassTrace.TraceException(ex);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// retrieves the database UserID for the authenticated IpPbx User of the current
        /// process
        /// </summary>
        /// <param name="UserName">
        /// Contains the login name of the user
        /// </param>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name, SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);
            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()", new object[0]);

            try
            {
                // Uses the same role rule as GetCurrentUserID: WindowsClients is required before
                // any user data is read.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WindowsClients);  //LORVENIA access role

                int UserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                // The return value is the user ID, and the login name comes back only through the
                // out parameter. If the ID lookup throws, UserName is left unassigned, which C#
                // permits because the method then exits by exception.
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return UserID;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                ClassTrace.TraceException(ex);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Checks known client versions for correct client operation
        /// </summary>
        /// <exception cref="FaultException{TException(SConfigDataException)}">
        /// The reasonPhrase contains the exact VersionHistory of the client 
        /// </exception>
        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name, SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);
            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()", new object[0]);

            try
            {
                // The keys are version strings. The client's reported version must match a key
                // exactly, so a version that is close to a listed one but not identical still
                // fails.
                var dicSupportedClientVersions =
                    WSConfig.GetSupportedClientVersions(WSConfig.ClientType.PhoneClient);

                // SServerContext.Current supplies the version the client sent with this call. When
                // that version is not a key, an SConfigDataException is thrown carrying both the
                // supported-versions string and the client's version, and the catch turns it into
                // a fault. Success is signalled only by a normal return. For example, if the list
                // holds two versions and the client reports a third, the call ends in a fault.
                if (!dicSupportedClientVersions.ContainsKey(SServerContext.Current.ClientVersion))
                    throw new SConfigDataException(SMessageResources.SupportedClientVersions,
                        WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient),
                        SServerContext.Current.ClientVersion);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Checks whether or not the actual windows user according to the current transport channel does
        /// map onto an appropriate IpPbx user which is assigned the specified role.
        /// </summary>
        /// <returns>
        /// Returns true when the actual windows user is correct mapped and assigned
        /// with the specified role, otherwise false.
        /// </returns>
        public bool HasRole(BuildInRoles role)
        {
            try
            {
                // Here the diagnostics call sits inside the try, unlike in the methods above.
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name, SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

                // An SSecurityAccessException from this assertion means the caller lacks the role
                // and becomes false. Any other exception still becomes a fault, so false always
                // means a denied role and never some other failure.
                SWSSecurityManager.AssertCallingPrincipalRole(role);

                return true;
            }
            catch (SWConfigDataSharedLib.Exceptions.SSecurityAccessException)
            {
                // No trace is written for a denied role, so routine role probes leave no error
                // entries.
                return false;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the current assigned IpPbxUserName or all IpPbxUser when allowed
        /// </summary>
        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name, SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

                // Which names are returned is decided inside SWSSecurityManager from the caller's
                // rights; no role is asserted here first.
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the TimeSpan for client request
        /// </summary>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name, SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

                // The tracer is passed in so that SCommon's own tracing for this lookup is written
                // against this class.
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Locks the FaxChannel for admin only (status has to be set in db) or takes it free and sets
        /// it to FREE
        /// </summary>
        /// <param name="ChannelID">
        /// The channelid to lock
        /// </param>
        /// <param name="Action">
        /// 1: lock (online), 2: take free (offline), 4: unlock (online)
        /// </param>
        /// <param name="Reason">
        /// Optional reason for setting faxchannel into offline or serviced mode
        /// </param>
        public void ControlFaxChannel(int ChannelID, uint Action, string Reason)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace,
                    MethodBase.GetCurrentMethod().Name, SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);
                // Reason is traced as given, together with the channel and action values.
                ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "({0},{1},{2})", new object[] { ChannelID, Action, Reason });

                // Only callers holding Fax_ManageFaxChannels reach FaxServerManager; for anyone
                // else the assertion throws first.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Fax_ManageFaxChannels);

                // ChannelID, Action and Reason are passed through unchanged. This method does not
                // itself check Action against the values 1, 2 and 4 listed above.
                FaxServerManager.ControlFaxChannel(ChannelID, Action, Reason);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Updates the faxserver settings and notifies the updated faxserver instance
        /// </summary>
        public void NotifyFaxServerSettings(int iFaxServerID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name, SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);
                ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "({0})", new object[] { iFaxServerID });

                // Adds an UpdateConfig notification for the given server ID to FaxServerManager.
                // This method writes no settings itself.
                FaxServerManager.AddFaxServerNotify(new DMFaxServer.FaxServerNotify(
                    DMFaxServer.FaxServerNotify.ActionTypeID.UpdateConfig,
                    iFaxServerID));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion
    }
}
