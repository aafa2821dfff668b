/*
 * Exposes the WCF service that fax clients use for version and login checks, the caller's own fax
 * numbers, per-user local fax client settings and the server's IFB state. One singleton instance
 * runs calls concurrently and shares only static fields. Each operation records the call with
 * SDiagnostics, traces it and asserts a role through SWSSecurityManager where needed. It then
 * reads or writes through the DMInternalNumbers and DMFaxServer data managers or IFBManager. The
 * settings methods share one rule: a UserID of 0 means the calling user, acting on oneself needs
 * WindowsClients, and acting on another user needs a management role. All failures are traced and
 * rethrown as FaultException<TException>.
 */
using IpPbxCDSSharedServiceLib.Services.WCFUtils;

using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Exceptions.ResourceContainer;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement.Detection;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Transport.FaxClient;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;

using System;
using System.Reflection;
using System.ServiceModel;
using System.Collections.Generic;

namespace RenviLix.WebServices
{
    /// <summary>
    /// As with the admin facade, a single instance serves all clients in parallel, so any instance
    /// state would be shared across concurrent calls.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public class CFaxClientFacadeImpl : IFaxClientFacade
    {
        /// <summary>
        /// Static tracer shared by all calls. Several methods below also set its Function property
        /// before tracing.
        /// </summary>
        static STraceInfo ClassTrace = new STraceInfo(TraceModules.WSFaxClientFacade, typeof(CFaxClientFacadeImpl));

        #region IFaxClientFacade Members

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
            SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name, SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);
            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()", new object[0]);

            try
            {
                // Reports the PhoneClient list, which is the same list CheckVersion in this class
                // checks against.
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.PhoneClient);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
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
            SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name, 
                SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);
            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()", new object[0]);

            try
            {
                // Callers without WindowsClients fail here and receive a fault instead of an ID.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WindowsClients);  //LORVENIA access role

                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                // The full exception is traced in addition to the message line above.
                ClassTrace.TraceException(ex);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// retrieves the database UserID for the authenticated IpPbx User of the current process
        /// </summary>
        /// <param name="UserName">
        /// Contains the login name of the user
        /// </param>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name, 
                SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);
            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()", new object[0]);

            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WindowsClients);  //LORVENIA access role

                int UserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                // The ID is read before the name. If either lookup throws, the out parameter is
                // left unassigned and the caller gets a fault.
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
            SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name,
                SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);
            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()", new object[0]);

            try
            {
                // The keys are version strings compared exactly against the client's reported
                // version; the Version values are not consulted by this check.
                IDictionary<string, Version> dicSupportedClientVersions =
                    WSConfig.GetSupportedClientVersions(WSConfig.ClientType.PhoneClient);

                // A version that is not listed raises an SConfigDataException carrying the
                // supported list and the client's version. The catch converts it into a fault, so
                // the client learns which versions are accepted.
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
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name,
                    SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

                // The assertion throws if the role is missing, and only SSecurityAccessException
                // is mapped to false below.
                SWSSecurityManager.AssertCallingPrincipalRole(role);
                return true;
            }
            catch (SSecurityAccessException)
            {
                // A denied role is an expected answer here, so it is returned silently without
                // tracing.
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
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name,
                    SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

                // The result depends on the caller's rights as evaluated by SWSSecurityManager,
                // and no role is asserted beforehand.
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
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name,
                    SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

                // The tracer is passed in so that SCommon's tracing for this lookup is attributed
                // to this class.
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// A static array of six built-in roles covering client, user management, administrator,
        /// both fax roles and the fax server manager. Because it is static, it is shared by every
        /// call.
        /// </summary>
        static BuildInRoles[] ms_AllAccessRoles = new BuildInRoles[] 
        { 
            BuildInRoles.WindowsClients, 
            BuildInRoles.IpPbxUserManagement, 
            BuildInRoles.IpPbxAdministrator,
            BuildInRoles.Fax_FaxSender,
            BuildInRoles.Fax_ManageFaxChannels,
            BuildInRoles.Server_FaxServerManager,
        };

    /// <summary>
    /// Returns a list of private fax numbers for current user.
    /// </summary>
    /// <returns>A string array containing all private fax number of current user</returns>
    public string[] GetFaxNumbers()
    {
        try
        {
            SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name,
                SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

            // Setting Function names the method for the single-argument TraceInfo call that
            // follows.
            ClassTrace.Function = MethodBase.GetCurrentMethod().Name;
            ClassTrace.TraceInfo("invoked");

            // Only callers with WindowsClients may list numbers, and the list is always for the
            // caller, never for another user.
            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WindowsClients);  //LORVENIA access role

            int iUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
            // A zero ID means no IpPbx user is mapped to the caller, so the method stops with
            // NoIpPbxUser instead of querying numbers for ID 0.
            if (iUserID == 0)
                throw new SArgumentException(SMessageResources.NoIpPbxUser);

            SWConfigDataLib.Datamanager.DMInternalNumbers db = new SWConfigDataLib.Datamanager.DMInternalNumbers();
            SWConfigDataLib.Datamanager.DataSetInternalNumbers ds = new SWConfigDataLib.Datamanager.DataSetInternalNumbers();

            // Fills ds with every internal number of this user, with no ordering and no subtables.
            db.fillDataSetByUserID(ref ds, new SWConfigDataLib.Factories.OrderBy[0], iUserID,
                SWConfigDataLib.Datamanager.DMInternalNumbers.SubtableNames.None);

            // The capacity is the total row count, which is an upper bound because only fax
            // numbers are kept.
            List<string> FaxNumberList = new List<string>(ds.InternalNumbers.Count);

            foreach (DataSetInternalNumbers.InternalNumbersRow rowInternalNumber in ds.InternalNumbers.Rows)
            {
                // Only rows flagged IsFaxNumber are kept. For example, a user with three internal
                // numbers, one of them a fax number, gets a one-element array. A user with no fax
                // numbers gets an empty array, not a fault.
                if (rowInternalNumber.IsFaxNumber == true)
                {
                    FaxNumberList.Add(rowInternalNumber.Number);
                }
            }

            return FaxNumberList.ToArray();
        }
        catch (Exception ex)
        {
            ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
            throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
        }
    }

        /// <summary>
        /// Returns local settings enumeration.
        /// </summary>
        /// <returns>Local settings enumeration </returns>
        public TFaxClientLocalConfigEnum GetLocalSettingsEnum()
        {
            // Returns a newly constructed enumeration, with no tracing, role check or database
            // access.
            return new TFaxClientLocalConfigEnum();
        }

        /// <summary>
        /// Returns local adapted configurations for fax client.
        /// </summary>
        /// <param name="UserID">User ID to get local settings for. Need permission to request settings for other users.</param>
        /// <returns>Local adapted configurations for fax client</returns>
        public TFaxClientLocalConfigEnum.TFaxClientLocalConfigEntry GetLocalSettings(int UserID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name,
                    SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

                ClassTrace.Function = MethodBase.GetCurrentMethod().Name;
                ClassTrace.TraceInfo("invoked");

                // A UserID of 0 stands for the calling user. If it is still 0 after substitution,
                // the caller maps to no IpPbx user.
                if (UserID == 0)
                    UserID = SWSSecurityManager.GetCurrentIpPbxUserID();

                if (UserID == 0)
                    throw new SArgumentException(SMessageResources.NoIpPbxUser);


                // The target is compared with the caller's own ID. For oneself WindowsClients
                // suffices; for anyone else the assertion is made against IpPbxAdministrator and
                // IpPbxUserManagement. For example, a caller with ID 12 asking for 0 or 12 needs
                // WindowsClients, while asking for 15 takes the second branch.
                if (UserID == SWSSecurityManager.GetCurrentIpPbxUserID())
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WindowsClients);
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxAdministrator, BuildInRoles.IpPbxUserManagement);

                DMFaxServer dbManager = new DMFaxServer();
                DataSetFaxServer ds = new DataSetFaxServer();

                // Loads only this user's fax client local config rows into ds.
                dbManager.fillDataSetWithFaxClientSettings(ds, UserID);

                // No row means the user has no stored settings. Throwing SArgumentException routes
                // this case to the warning branch below.
                if (ds.FaxClientLocalConfig.Count == 0)
                    throw new SArgumentException(SMessageResources.NoFaxconfig);

                // Only the first row is used to build the returned entry.
                return new TFaxClientLocalConfigEnum.TFaxClientLocalConfigEntry(ds.FaxClientLocalConfig[0]);
            }
            catch (SArgumentException ex)
            {
                //// requested local settings do not exist
                ClassTrace.TraceWarning(MethodBase.GetCurrentMethod().Name, "Failed with: {0}", new object[] { ex.Message });
                // Argument failures, whether a missing user or missing settings, are traced as
                // warnings rather than errors, but they still reach the client as a fault.
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with: {0}", new object[] { ex.Message });
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Tries to get local adapted configurations for fax client.
        /// </summary>
        /// <param name="UserID">User ID to get local settings for. Need permission to request settings for other users.</param>
        /// <param name="entry">Local adapted configurations for fax client</param>
        /// <returns>True if settings successfully retrieved</returns>
        public bool TryGetLocalSettings(int UserID, out TFaxClientLocalConfigEnum.TFaxClientLocalConfigEntry entry)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name,
                    SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

                ClassTrace.Function = MethodBase.GetCurrentMethod().Name;

                // Assigned first so that the early false return below leaves entry null.
                entry = null;

                if (UserID == 0)
                    UserID = SWSSecurityManager.GetCurrentIpPbxUserID();

                // Unlike missing settings, a missing user still ends in a fault here rather than
                // in false.
                if (UserID == 0)
                    throw new SArgumentException(SMessageResources.NoIpPbxUser);


                // Same rule as GetLocalSettings: WindowsClients for oneself, and the
                // IpPbxAdministrator and IpPbxUserManagement assertion for another user.
                if (UserID == SWSSecurityManager.GetCurrentIpPbxUserID())
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WindowsClients);
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxAdministrator, BuildInRoles.IpPbxUserManagement);

                ClassTrace.TraceInfo("TryGetLocalSettings", "({0})", new object[] { UserID });
                DMFaxServer dbManager = new DMFaxServer();
                DataSetFaxServer ds = new DataSetFaxServer();

                dbManager.fillDataSetWithFaxClientSettings(ds, UserID);

                // Missing settings return false with entry still null, instead of throwing as
                // GetLocalSettings does.
                if (ds.FaxClientLocalConfig.Count == 0)
                    return false;

                entry = new TFaxClientLocalConfigEnum.TFaxClientLocalConfigEntry(ds.FaxClientLocalConfig[0]);

                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with: {0}", new object[] { ex.Message });
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Sets local adapted configurations for fax client.
        /// </summary>
        /// <param name="UserID">User ID to set local settings for. Need permission to request settings for other users.</param>
        /// <param name="entry">Local adapted configurations for fax client</param>
        public void SetLocalSettings(int UserID, TFaxClientLocalConfigEnum.TFaxClientLocalConfigEntry entry)
        {

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name,
                    SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

                ClassTrace.Function = MethodBase.GetCurrentMethod().Name;
                ClassTrace.TraceInfo("invoked");

                if (UserID == 0)
                    UserID = SWSSecurityManager.GetCurrentIpPbxUserID();

                if (UserID == 0)
                    throw new SArgumentException(SMessageResources.NoIpPbxUser);


                // For another user the write path asserts IpPbxUserManagement alone, whereas the
                // two read methods also name IpPbxAdministrator.
                if (UserID == SWSSecurityManager.GetCurrentIpPbxUserID())
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WindowsClients);
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxUserManagement);

                // Stays null when a new row is inserted, which skips change detection after the
                // save.
                FaxServerConfigEnumChangeDetector changeDetector = null;

                DMFaxServer db = new DMFaxServer();
                DataSetFaxServer ds = new DataSetFaxServer();

                db.fillDataSetWithFaxClientSettings(ds, UserID);

                // With no existing row, the entry adds a new one to ds. Otherwise the existing
                // first row is changed in place.
                if (ds.FaxClientLocalConfig.Count == 0)
                    entry.AddToDataSet(ref ds);
                else
                {
                    //// Save original values for change detection
                    DataSetFaxServer.FaxClientLocalConfigRow row = ds.FaxClientLocalConfig[0];
                    // The detector must be built before ExecuteChanges touches the same row, so
                    // that what it captures is the pre-change state.
                    changeDetector = new FaxServerConfigEnumChangeDetector(row);
            
                    entry.ExecuteChanges(ref row);
                }

                // One update call writes back either the new row or the changed row. Change
                // detection runs only after this call succeeds; if it throws, nothing is detected
                // and the client receives a fault.
                db.updateDataSetWithFaxClientSettings(ds);

                //// Detect changes from original values
                //// Notify faxserver instances when required
                if (changeDetector != null)
                    changeDetector.DetectChanges(ds);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with: {0}", new object[] { ex.Message });
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns IFB configuration.
        /// </summary>
        /// <param name="iType">(NoneType = 0, Master = 1, Standby = 2)</param>
        /// <param name="bIsActive">If True then IpPbxServer is acive. If False then IpPbxServer is in IFB mode.</param>
        /// <param name="strMaster">Master IpPbxServer instance</param>
        /// <param name="strStandby">Standby IpPbxServer instance</param>
        public void GetIFBConfig(out int iType, out bool bIsActive, out string strMaster, out string strStandby)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name,
                    SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

                ClassTrace.Function = MethodBase.GetCurrentMethod().Name;
                ClassTrace.TraceInfo("invoked");

                SWConfigDataLib.Datamanager.StandbyServerType eStandbyServerConf;
                // The out values come straight from IFBManager. The server type enum is cast to
                // its integer value so the contract exposes a plain int.
                IFBManager.GetConfig(out eStandbyServerConf, out bIsActive, out strMaster, out strStandby);
                iType = (int)eStandbyServerConf;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", new object[] { ex.Message });
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns if connected IpPbxServer instance is active or if it is in IFB mode.
        /// </summary>
        /// <returns>If true then IpPbxServer is active. If false then IpPbxServer is in IFB mode.</returns>
        public bool IsIpPbxServerActive()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name,
                    SPerformanceCounterManager.CounterName.IpPbxDirectoryServVersionCall);

                ClassTrace.Function = MethodBase.GetCurrentMethod().Name;
                ClassTrace.TraceInfo("invoked");

                // Returns IFBManager.bIsActive directly, with no role assertion and no database
                // access.
                return IFBManager.bIsActive;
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
