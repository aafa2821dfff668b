/*
 * Serves the PBX server's WCF facade: one shared service instance, called concurrently, answers
 * identity and version queries, value lists, number routing and number-owner lookups, MWI signal
 * relations, phonebook lookups, and database and licensing start-up. Each operation reports the
 * call through SDiagnostics.OnCallReceived, some then assert the caller's role through
 * SWSSecurityManager, and the work is passed to DMIppbxServer or a data adapter, whose
 * DataSetIppbxServer or entity results are wrapped into transport types. Apart from HasRole's
 * access-denied case, each catch traces the message and rethrows a FaultException<TException>
 * built by SSoapException.CreateTException, so clients get a typed fault. A static, count-limited
 * test hook is run by InvokeTestAction and then cleared.
 */
using IpPbx.Configuration.Model.Info;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using SignalType = IpPbxCDSSharedServiceLib.CommonModules.SignalType;
using SWConfigDataLib;
using SWConfigDataLib.Datamanager;
using static SWConfigDataLib.Datamanager.DMBase;
using SWConfigDataLib.Datamanager.DMDataObjects;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server;
using RenviLix.Server.SyncManager;
using RenviLix.Transport;
using RenviLix.Transport.IppbxServer;
using RenviLix.Security;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbxCDSLib.WebServices.Interfaces;
using Membership = IpPbx.Configuration.Controller.Model.Membership;
using SignalRelation = IpPbx.Configuration.Controller.Model.SignalRelation;

namespace RenviLix.WebServices
{
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public partial class CIppbxServerFacadeImpl : IIppbxServerFacade
    {
        // debug helper method to setup test actions. 
        internal static void SetTestAction(System.Action action, int times)
        {
            // The count is stored next to the action; a times of zero or less arms nothing useful,
            // because the next InvokeTestAction finds the count at or below zero and clears the
            // hook without running it.
            TestActionCount = times;
            TestAction = action;
        }

        /// <summary>
        /// Runs the armed hook at most the configured number of times. With times = 2, the first
        /// call runs the action and leaves the count at 1, the second runs it, leaves 0 and clears
        /// both fields, and a third call returns at once.
        /// </summary>
        static void InvokeTestAction()
        {
            // Nothing is armed unless both the count and the action are set, so a half-configured
            // hook is ignored rather than invoked.
            if (!TestActionCount.HasValue || TestAction == null)
                return;

            if (TestActionCount.Value > 0)
            {
                // The count is lowered before the action runs, so an action that throws still uses
                // up its run; the reset below is then skipped, and a count left at zero is cleared
                // on the next invocation instead.
                TestActionCount--;
                TestAction();
            }

            // Clearing both fields once the count is used up makes the hook one-shot per
            // configuration, so later calls take the early return above.
            if (TestActionCount.Value <= 0)
            {
                TestActionCount = null;
                TestAction = null;
            }
        }

        /// <summary>
        /// Null means no hook is armed; it works together with the test action field read by
        /// InvokeTestAction.
        /// </summary>
        static int? TestActionCount { get; set; }

        // ------------------------------------------------------------------
        // Basic info
        // ------------------------------------------------------------------
        #region Base Interface

        public void Ping()
        {
        }

        /// <summary>
        /// No role is asserted here, so a caller can learn the accepted versions before it is
        /// authorized; the strings come from the ServerClient entry of WSConfig.
        /// </summary>
        public string[] GetSupportedClientVersions()
        {
            // Recording the call comes first, so even calls that later fail are counted; eNone is
            // passed where no request-specific counter name is used.
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions", SPerformanceCounterManager.CounterName.eNone, false);

            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()");

            try
            {
                // no authorization required
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.ServerClient);
            }
            catch (Exception e)
            {
                // The catch pattern shared by the facade: the message is traced, then the
                // exception is turned into a TException and wrapped in a FaultException so the WCF
                // client receives a typed fault.
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Only callers in the PhoneClientLocalUser role get an ID; a failed assertion throws,
        /// lands in the catch and reaches the client as a fault.
        /// </summary>
        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID", SPerformanceCounterManager.CounterName.eNone, false);

            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()");

            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.PhoneClientLocalUser);
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                // Besides the one-line error, the full exception is also traced here, which the
                // simpler lookups in this class do not do.
                ClassTrace.TraceException(e, true);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }
        /// <summary>
        /// The out parameter is assigned only on success; the catch path always throws, which is
        /// what lets the compiler accept an unassigned UserName there.
        /// </summary>
        public int GetCurrentUserName(out string UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName", SPerformanceCounterManager.CounterName.eNone, false);

            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()");

            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.PhoneClientLocalUser);
                // The ID and the name are read in two separate calls to the security manager after
                // the same role check, and the ID is returned while the name travels back through
                // the out parameter.
                int id = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return id;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                ClassTrace.TraceException(e, true);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion", SPerformanceCounterManager.CounterName.eNone, false);

            ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()");

            try
            {
                // The version the caller announced in the current server context must be a key of
                // the ServerClient version table; any other version raises SConfigDataException,
                // which the catch below turns into a fault, so a passing check simply returns.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.ServerClient).ContainsKey((SServerContext.Current.ClientVersion)))
                    throw new SConfigDataException(SMessageResources.ServerVersionNotSupported, WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient), SServerContext.Current.ClientVersion);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Turns the role assertion into a yes/no answer: success means true, an
        /// SSecurityAccessException means false, and any other failure becomes a fault.
        /// </summary>
        public bool HasRole(BuildInRoles role)
        {
            try
            {
                // The diagnostics call sits inside the try here, so a failure while recording is
                // also reported as a fault rather than escaping unwrapped.
                SDiagnostics.OnCallReceived(ClassTrace, "HasRole", SPerformanceCounterManager.CounterName.eNone, false);
                SWSSecurityManager.AssertCallingPrincipalRole(role);
                return true;
            }
            catch (SSecurityAccessException)
            {
                return false;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        public string[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames", SPerformanceCounterManager.CounterName.eNone, false);
                // No role is asserted; the names come straight from the security manager for the
                // current caller.
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut", SPerformanceCounterManager.CounterName.eNone, false);
                // The trace object is handed to SCommon so that the timeout lookup can trace under
                // this class.
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        public string GetCurrentThreadOwner()
        {
            ClassTrace.Function = MethodBase.GetCurrentMethod().Name;
            ClassTrace.TraceInfo("invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentThreadOwner", SPerformanceCounterManager.CounterName.eNone, false);
                // The name of the principal attached to the current thread is returned; if no
                // principal or identity is set, the resulting exception is reported as a fault
                // like any other.
                return Thread.CurrentPrincipal.Identity.Name;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        // ------------------------------------------------------------------
        // Value list interfaces
        // ------------------------------------------------------------------
        #region Valuelist Info
        public TValueList[] getValueLists(uint ValueLists)
        {
            // Function is set on the shared trace object before tracing, so the following
            // one-argument TraceInfo is attributed to this method.
            ClassTrace.Function = MethodBase.GetCurrentMethod().Name;
            ClassTrace.TraceInfo("invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getValueLists", SPerformanceCounterManager.CounterName.eNone, false);
                // Value lists are only returned to callers in the accessRoles set; the assertion
                // throws otherwise.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMIppbxServer dmIppbxServer = new DMIppbxServer();
                // The uint from the wire is cast straight to the enum; C# does not check that the
                // value is a defined member, so interpreting it is left to getValueLists.
                DMIppbxServer.ValueLists vl = (DMIppbxServer.ValueLists)ValueLists;
                ValueList[] valueLists = dmIppbxServer.getValueLists(vl);

                // The data-layer ValueList array is converted to its transport form before leaving
                // the service.
                return TValueList.GetTransport(valueLists);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }
        #endregion

        // ------------------------------------------------------------------
        // Telephony interfaces
        // ------------------------------------------------------------------
        #region Telephony

        // -------------------------------------------------------------------
        // getMatchingRoutedNumberEntries
        // -------------------------------------------------------------------
        public TMatchingRoutedNumberEnum GetMatchingRoutedNumberEntries(string number, string numberServerRepresentation, int callingPartyID, int callingPartyType, string callingPartyNumber, DateTime dateTime, bool ReturnAllPossible, out int PossibleMatchingEntries, out int PossibleMatchingPrefixes, out string resultingNumber)
        {
            // No role is asserted for routing lookups; the three out values are assigned by the
            // data manager call, and on failure the method throws instead of returning them.
            ClassTrace.Function = MethodBase.GetCurrentMethod().Name;
            ClassTrace.TraceVerbose("Invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetMatchingRoutedNumberEntries", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries, false);

                DataSetIppbxServer ds = new DataSetIppbxServer();
                DMIppbxServer dm = new DMIppbxServer();

                // The start time is always taken, but the elapsed time is only computed and traced
                // when info tracing is enabled.
                DateTime start = DateTime.Now;

                // callingPartyType arrives as an int and is cast to CallingPartyType without range
                // checking; the data manager fills ds in place and sets the match counts and the
                // resulting number.
                dm.fillDataSetWithMatchingRoutedNumbers(ref ds, callingPartyID, (CallingPartyType)callingPartyType, number, numberServerRepresentation, callingPartyNumber, dateTime, ReturnAllPossible, out PossibleMatchingEntries, out PossibleMatchingPrefixes, out resultingNumber);
                if (ClassTrace.TraceSwitch.TraceInfo)
                {
                    TimeSpan span = DateTime.Now - start;
                    ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "Database query finsihed cost: {0} ms", span.TotalMilliseconds);
                }

                // The filled data set is wrapped into the transport enumeration returned to the
                // client.
                return new TMatchingRoutedNumberEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        // -------------------------------------------------------------------
        // GetMatchingNumberOwners
        // -------------------------------------------------------------------
        public TNumberOwnerListEnum GetMatchingNumberOwners(int callingPartyID, int callingPartyType, string number, bool includePublicNumbers, bool includeInternalNumbers, out int PossibleHits, out bool IsNumberConfiguredOnTrunk)
        {
            // The short form delegates with mobile and external numbers excluded, so its calls are
            // traced and counted under the Ex method's names.
            return GetMatchingNumberOwnersEx(callingPartyID, callingPartyType, number, includePublicNumbers, includeInternalNumbers, false, false, out PossibleHits, out IsNumberConfiguredOnTrunk);
        }

        public TNumberOwnerListEnum GetMatchingNumberOwnersEx(int callingPartyID, int callingPartyType, string number, bool includePublicNumbers, bool includeInternalNumbers, bool includeMobilePhoneNumbers, bool includeExternalNumbers, out int PossibleHits, out bool IsNumberConfiguredOnTrunk)
        {
            // Function is a fixed string shared by both overloads, while the diagnostics name
            // below is the Ex one, so calls through either entry point are recorded the same way.
            ClassTrace.Function = "GetMatchingNumberOwners";
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetMatchingNumberOwnersEx", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries, false);

                DataSetIppbxServer ds = new DataSetIppbxServer();
                DMIppbxServer dm = new DMIppbxServer();

                DateTime start = DateTime.Now;
                // Like the routing lookup, this fills ds in place and assigns both out values; the
                // four include flags are passed through unchanged.
                dm.fillDataSetWithNumberOwnerList(ref ds, callingPartyID, (CallingPartyType)callingPartyType, number, includePublicNumbers, includeInternalNumbers, includeMobilePhoneNumbers, includeExternalNumbers, out PossibleHits, out IsNumberConfiguredOnTrunk);
                if (ClassTrace.TraceSwitch.TraceInfo)
                {
                    TimeSpan span = DateTime.Now - start;
                    // GetCurrentMethod here always names GetMatchingNumberOwnersEx, even when the
                    // call came through the short overload.
                    ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "Database query finsihed cost: {0} ms", span.TotalMilliseconds);
                }

                return new TNumberOwnerListEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        public int[] GetSimpleNumberOwnerList(string number, bool includePublicNumbers, bool includeInternalNumbers, bool includeMobilePhoneNumbers)
        {
            // The trace and diagnostics name is a literal that differs slightly from the method
            // name, so searching traces must use this spelling.
            ClassTrace.Function = "GetSimpleNumberOwnersList";
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetSimpleNumberOwnersList", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries, false);

                DMIppbxServer dm = new DMIppbxServer();
                // No data set is built here: the data manager's collection of integers is copied
                // into an array for the wire.
                return dm.GetSimpleNumberOwnerList(number, includePublicNumbers, includeInternalNumbers, includeMobilePhoneNumbers).ToArray();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetSimpleNumberOwnersList", "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        // -------------------------------------------------------------------
        // Multiple Interface get match nuber wnwers
        // -------------------------------------------------------------------
        public void GetMultipleMatchingNumberOwners(ref TMatchingNumberOwnerRequest[] requests)
        {
            // The request array is passed by ref, and results are written into each request
            // object, so the caller gets its own requests back with hit counts, trunk flags and
            // owner lists filled in.
            ClassTrace.Function = MethodBase.GetCurrentMethod().Name;
            ClassTrace.TraceVerbose("Invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetMultipleMatchingNumberOwners", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries, false);

                // One data manager serves all requests, but each request gets a fresh data set so
                // that results do not mix.
                DMIppbxServer dm = new DMIppbxServer();
                foreach (TMatchingNumberOwnerRequest req in requests)
                {
                    DataSetIppbxServer ds = new DataSetIppbxServer();
                    // Passing fields of the foreach variable as out arguments compiles only
                    // because TMatchingNumberOwnerRequest is a reference type, so these writes
                    // change the array elements themselves; mobile and external numbers are always
                    // excluded here.
                    dm.fillDataSetWithNumberOwnerList(ref ds, req.callingPartyID, (CallingPartyType)req.callingPartyType, req.number, req.includePublicNumbers, req.includeInternalNumbers, false, false, out req.PossibleHits, out req.IsNumberConfiguredOnTrunk);
                    req.NumberOwnerList = new TNumberOwnerListEnum(ds);
                }
            }
            catch (Exception e)
            {
                // If any request fails, the loop stops and the whole call faults, so the client
                // receives none of the results already filled for earlier requests.
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }
        #endregion

        // ------------------------------------------------------------------
        // Signalling interfaces
        // ------------------------------------------------------------------
        #region Signalling

        // -------------------------------------------------------------------
        // getSignalRelations
        // -------------------------------------------------------------------
        public TSignalRelationForUser GetSignalRelations(int iUserID, bool bOnlyLocal, out int iLocalSiteID)
        {
            // Only the MWI signal type is queried, so each list holds exactly one TSignalRelation;
            // note that the result constructor takes destinations before senders.
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetSignalRelations", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMIppbxServer dm = new DMIppbxServer();
                List<TSignalRelation> sendersRels = new List<TSignalRelation>();
                List<TSignalRelation> destRels = new List<TSignalRelation>();

                sendersRels.Add(new TSignalRelation(SignalType.MWI, dm.GetUsersSignalRelationSenders(iUserID, SignalType.MWI, bOnlyLocal)));
                destRels.Add(new TSignalRelation(SignalType.MWI, dm.GetUsersSignalRelationDestinations(iUserID, SignalType.MWI, bOnlyLocal)));

                // The local site ID is assigned only after both lookups succeed; on failure the
                // method throws instead of returning it.
                iLocalSiteID = SyncManager.iSideID;
                return new TSignalRelationForUser(destRels, sendersRels);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Repeats the single-user lookup for each ID, so the results line up with UserIDs by
        /// position; an empty ID array yields an empty result while the site ID is still set.
        /// </summary>
        public TSignalRelationForUser[] GetMultipleSignalRelations(int[] UserIDs, bool bOnlyLocal, out int iLocalSiteID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetMultipleSignalRelations", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMIppbxServer dm = new DMIppbxServer();
                List<TSignalRelationForUser> lstResult = new List<TSignalRelationForUser>();

                foreach (int uID in UserIDs)
                {
                    List<TSignalRelation> sendersRels = new List<TSignalRelation>();
                    List<TSignalRelation> destRels = new List<TSignalRelation>();
                    sendersRels.Add(new TSignalRelation(SignalType.MWI, dm.GetUsersSignalRelationSenders(uID, SignalType.MWI, bOnlyLocal)));
                    destRels.Add(new TSignalRelation(SignalType.MWI, dm.GetUsersSignalRelationDestinations(uID, SignalType.MWI, bOnlyLocal)));
                    lstResult.Add(new TSignalRelationForUser(destRels, sendersRels));
                }

                iLocalSiteID = SyncManager.iSideID;
                return lstResult.ToArray();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Unlike the per-user calls, this returns every membership and every signal relation at
        /// once, from two different adapters, and traces their counts.
        /// </summary>
        public void GetAllSignallingData(out Membership[] memberships, out SignalRelation[] relations)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllSignallingData", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries,
                    false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                memberships = new GroupDataAdapter().GetAllMemberships().ToArray();
                relations = new PlatformDataAdatper().GetAllSignalRelations().ToArray();
                ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "Returning {0} memberships and {1} relations", memberships.Length, relations.Length);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        // ------------------------------------------------------------------
        // PBX phonebook interfaces
        // ------------------------------------------------------------------
        #region PBX phonebook
        public TPBXPhonebookEnum GetPBXPhonebook(string nameFilter, bool showHidden)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPBXPhonebook", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // The name filter and the hidden flag are passed unchanged to the data manager,
                // which fills ds in place.
                DMIppbxServer dm = new DMIppbxServer();
                DataSetIppbxServer ds = new DataSetIppbxServer();
                dm.fillDataSetWithPBXPhonebook(ref ds, nameFilter, showHidden);
                return new TPBXPhonebookEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        public TNamesByNumberEnum GetNamesByNumber(string numberFilter, bool showHidden, int UserID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetNamesByNumber", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMIppbxServer dm = new DMIppbxServer();
                DataSetIppbxServer ds = new DataSetIppbxServer();
                // The user ID goes to the data manager together with the number filter and the
                // hidden flag.
                dm.fillDataSetWithNamesFromNumber(ref ds, numberFilter, showHidden, UserID);
                return new TNamesByNumberEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        public string GetNameByNumberNew(string numberFilter, int userId, out NameByNumberMatchType matchType, out bool hiddenNumber)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetNameByNumberNew", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries, false);
                // The stopwatch starts before the role assertion, so the measured time includes
                // the security check as well as the lookup.
                var watch = Stopwatch.StartNew();

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var answer = new NumberDataAdapter().GetNameByNumber(ClassTrace, userId, numberFilter, out matchType, out hiddenNumber);

                watch.Stop();

                var ts = TimeSpan.FromSeconds(1);
                // Only answers strictly above one second are traced as warnings: 1200 ms logs
                // "Slow answer", while exactly 1000 ms stays a verbose trace.
                if (watch.Elapsed > ts)
                {
                    ClassTrace.TraceWarning(MethodBase.GetCurrentMethod().Name, $"Slow answer {watch.ElapsedMilliseconds} ms");
                }
                else
                {
                    ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, $"Answer takes: {watch.ElapsedMilliseconds} ms");
                }
                return answer;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        // ------------------------------------------------------------------
        // General config interfaces
        // ------------------------------------------------------------------
        #region General

        public void InitDatabase()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "InitDatabase", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries, false);
                DMIppbxServer dm = new DMIppbxServer();
                // The database server's UTC time minus local UTC time may be negative, so the
                // absolute value is taken next; with the database at 10:00:00 and the server at
                // 10:02:30 the delta becomes 150 seconds.
                TimeSpan deltaTime = dm.GetNowUTC().Subtract(DateTime.UtcNow);
                deltaTime = TimeSpan.FromMilliseconds(Math.Abs(deltaTime.TotalMilliseconds));
                ClassTrace.TraceInfo("Systemtime delta: SQLServer, IppPbxServer: " + deltaTime.ToString());
                // More than five minutes apart logs an error event and throws, so initDatabase
                // never runs; over 60 seconds only logs a warning, so the 150 second example warns
                // and continues, and exactly 60 seconds logs nothing.
                if (deltaTime > TimeSpan.FromMinutes(5))
                {
                    SEventLog.Log(SEventLog.IpPbxService.VelvodexServerCDS, EventLogEntryType.Error, EventCategoryConfigDataStore.MessageIDs.eDBTimeDifferencePCDBBig, deltaTime.ToString());
                    // This exception is caught below and reaches the client as a fault like any
                    // other.
                    throw new SSystemException("Systemtime not synchron between VelvodexServer and SQLServer");
                }
                else if (deltaTime > TimeSpan.FromSeconds(60))
                {
                    SEventLog.Log(SEventLog.IpPbxService.VelvodexServerCDS, EventLogEntryType.Warning, EventCategoryConfigDataStore.MessageIDs.eDBTimeDifferencePCDBBig, deltaTime.ToString());
                }
                // Database initialization runs only after the clock check has passed.
                dm.initDatabase();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }

        public void InitLicensing()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "InitLicensing", SPerformanceCounterManager.CounterName.eRequestGetMatchingRoutedNumberEntries, false);
                // Licensing start-up is handed entirely to LicenseManager; this method adds only
                // diagnostics and fault wrapping.
                LicenseManager.Initialize();
            }
            catch (COMException ce)
            {
                // COM failures are traced as warnings with their type name rather than as errors,
                // but they are still rethrown to the client as faults just like other exceptions.
                ClassTrace.TraceWarning(MethodBase.GetCurrentMethod().Name, "{0}: {1}", ce.GetType().Name, ce.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ce));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(e));
            }
        }
        #endregion
    }
}
