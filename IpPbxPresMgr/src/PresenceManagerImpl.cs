/*
 * COM-visible front end through which a host process drives the presence manager: it starts and
 * stops the WCF service, tells CDS about the running state, runs the sync message queue, registers
 * trunk and user devices, and answers presence queries. Most calls go through the singleton
 * returned by PresenceManager.GetPresentitiyManager, which holds shared state such as the master
 * flag, the intersite subscription manager, the stopped flag and the presentity contexts. Init is
 * the start-up path, Stop the shutdown path, and SetActiveState loads configuration from CDS when
 * the node turns active. Device and speaking-state changes are queued as delayed actions, while
 * queries read the current context directly. Most failures reach the COM caller as a COMException,
 * with E_INVALIDARG for bad arguments and E_FAIL for everything else.
 */
using IpPbxPresMgr.WCFFacades;
using IpPbxPresMgr.PresentityManagement;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using IpPbxPresMgr.CDSClient;
using IpPbxPresMgrSubs;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;
using IpPbxPresMgr.WCFPresMgrFacade;
using IpPbxPresMgr.SyncManagement;
using IpPbxPresMgr.Config;

namespace IpPbxPresMgr {
    /// <summary>
    /// COM clients register and create this object by the fixed class GUID and ProgId, so changing
    /// either breaks existing registrations.
    /// </summary>
    [ComVisible(true)]
    [Guid("f8e555cf-4c00-11d3-80bc-00105a653379")]
    [ProgId("IpPbxPresMgr.PresenceManagerImpl")]
    public class PresenceManagerImpl : IPresenceManager {
        /// <summary>
        /// A single trace source shared by every instance; all methods below write their info,
        /// error and exception traces through it and check its switch before building costly
        /// output.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo((TraceModules)41, (System.Type)typeof(PresenceManagerImpl));
        /// <summary>
        /// Created once, when the class is first used, and shared by all instances.
        /// GetSiteSubscriptionManager hands out this same object to every caller, so it acts as one
        /// process-wide subscription manager.
        /// </summary>
        private static SiteSubscriptionManagerImpl mc_cSiteSubscriptionManager = new SiteSubscriptionManagerImpl();
        /// <summary>
        /// Delegates straight to SPerformanceCounterManager.Setup with the replace flag and passes
        /// its result back unchanged; it touches no presence state and needs no prior Init.
        /// </summary>
        public bool Setup(bool bReplace) {
            bool result = IpPbxCDSSharedServiceLib.Config.SPerformanceCounterManager.Setup(bReplace);
            return result;
        }
        /// <summary>
        /// Runs the start-up sequence in a fixed order: reset counters, check the argument, start
        /// WCF, configure the presence singleton, tell CDS the server runs, then start the sync
        /// queue. Any failing step traces the error and rethrows, and steps already done are not
        /// undone here. The outer catches turn any non-COM exception into an E_FAIL COMException
        /// carrying type name, message and stack trace.
        /// </summary>
        public bool Init(object cIntersiteSubscriptionManagerDisp, bool bIsMasterOrStandalone) {
            PresenceManagerImpl.ClassTrace.Trace("Init", "()", new object[0]);
            try {
                PresenceManager.ResetAllCounters();
                // The explicit null test comes before the type test because "is" is also false for
                // null; keeping them apart gives the caller a distinct message for each case, both
                // as E_INVALIDARG.
                if ((object)cIntersiteSubscriptionManagerDisp == null) {
                    throw new COMException("Argument cIntersiteSubscriptionManager is null", (int)Hresult.E_INVALIDARG);
                }
                if (!(cIntersiteSubscriptionManagerDisp is IIntersiteSubscriptionManager)) {
                    throw new COMException("Argument cIntersiteSubscriptionManager is from invalid type", (int)Hresult.E_INVALIDARG);
                }
                // The object arrives as an untyped COM dispatch object, so it is cast only after
                // the type test has passed.
                IIntersiteSubscriptionManager cIntersiteSubscriptionManager = (IIntersiteSubscriptionManager)cIntersiteSubscriptionManagerDisp;
                try {
                    // WCF has to be up before CDS is told that the server runs, so a failure here
                    // rethrows and Init stops before any CDS call is made.
                    WCFManager.Start();
                } catch (Exception ex) {
                    PresenceManagerImpl.ClassTrace.TraceError("Init", "Failed starting WCF Service: {0}", new object[1]
                    {
                        (object)ex.Message
                    });
                    if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose) {
                        PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                    }
                    throw;
                }
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                // These two values are stored on the shared singleton, so later calls such as
                // SetActiveState read the master flag set here rather than taking it as a
                // parameter.
                presentitiyManager.IsMasterOrStandalone = bIsMasterOrStandalone;
                presentitiyManager.cIntersiteSubscriptionManager = cIntersiteSubscriptionManager;
                try {
                    PresenceManagerImpl.ClassTrace.TraceInfo("Init", "Sending server started...started.", new object[0]);
                    // Marks the server as running in CDS and then clears the device lists there,
                    // so CDS starts from an empty device set that later device registrations
                    // refill.
                    WCFPresenceManagerFacadeClient presencePresMgrFacadeFromCds = IpPbxPresMgr.SyncManagement.ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    presencePresMgrFacadeFromCds.SetIpPbxSrvRunningState(true);
                    presencePresMgrFacadeFromCds.ResetDeviceLists();
                    PresenceManagerImpl.ClassTrace.TraceInfo("Init", "Sending server started...done.", new object[0]);
                    presencePresMgrFacadeFromCds.Close();
                } catch (Exception ex) {
                    PresenceManagerImpl.ClassTrace.TraceError("Init", "Failed Sending running state with {0}", new object[1]
                    {
                        (object)ex.Message
                    });
                    if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose) {
                        PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                    }
                    throw;
                }
                try {
                    PresenceManagerImpl.ClassTrace.TraceInfo("Init", "Starting SyncMessageManager...", new object[0]);
                    // The sync queue starts last. Device and trunk registrations add actions to
                    // it, so it is running before Init returns true.
                    SyncMessageManager.Start();
                    PresenceManagerImpl.ClassTrace.TraceInfo("Init", "Starting SyncMessageManager...done", new object[0]);
                } catch (Exception ex) {
                    PresenceManagerImpl.ClassTrace.TraceError("Init", "Failed starting SyncMessageManager with {0}", new object[1]
                    {
                        (object)ex.Message
                    });
                    if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose) {
                        PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                    }
                    throw;
                }
                PresenceManagerImpl.ClassTrace.TraceInfo("Init", "() done, returning true", new object[0]);
                return true;
            } catch (COMException) {
                throw;
            } catch (Exception ex) {
                // Folds any other exception into one E_FAIL COMException. The type name, message
                // and stack trace go into the text because only the HRESULT and message cross the
                // COM boundary.
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Notifies CDS first and then shuts down local parts. A failed CDS notification is only
        /// traced as a warning, so local shutdown always proceeds. The calls after the try are not
        /// wrapped, so an exception from them reaches the caller as it is.
        /// </summary>
        public void Stop() {
            PresenceManagerImpl.ClassTrace.TraceInfo("Stop", "()", new object[0]);
            try {
                WCFPresenceManagerFacadeClient presencePresMgrFacadeFromCds = IpPbxPresMgr.SyncManagement.ConnectionFactory.GetPresencePresMgrFacadeFromCDS(true);
                // Device lists are cleared before the running flag is set to false, the reverse of
                // the order used in Init.
                presencePresMgrFacadeFromCds.ResetDeviceLists();
                presencePresMgrFacadeFromCds.SetIpPbxSrvRunningState(false);
                presencePresMgrFacadeFromCds.Close();
                PresenceManagerImpl.ClassTrace.TraceInfo("Stop", "CDS notified", new object[0]);
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceWarning("Stop", "Notify CDS failed:", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose) {
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                }
            }
            // WCF stops first, then counters are reset, the presence singleton is stopped and the
            // sync queue is stopped last. Queries that check the Stopped flag fail from this point
            // on.
            WCFManager.Stop();
            PresenceManager.ResetAllCounters();
            PresenceManager.GetPresentitiyManager().Stop();
            SyncMessageManager.Stop();
            PresenceManagerImpl.ClassTrace.TraceInfo("Stop", "() done", new object[0]);
        }

        /// <summary>
        /// Registers the trunk device locally at once and queues a delayed action that adds it to
        /// CDS. iLoginTimeUTC is a Windows FILETIME, counted in 100-nanosecond ticks, that
        /// FromFileTimeUtc converts. It must be non-negative; FromFileTimeUtc throws otherwise, and
        /// since the trace call already converts it before the try, that exception is not wrapped
        /// into a COMException.
        /// </summary>
        public void RegisterTrunkDevice(int iTrunkID, string strDeviceSessionID, string strIPAddress, int iDeviceType, string strVersionString, string MacAddress, long iLoginTimeUTC) {
            PresenceManagerImpl.ClassTrace.TraceInfo("RegisterTrunkDevice", "({0},{1},{2},{3},{4},{5})", new object[6]
            {
                (object)iTrunkID,
                (object)strDeviceSessionID,
                (object)strIPAddress,
                (object)strVersionString,
                (object)MacAddress,
                (object)System.DateTime.FromFileTimeUtc(iLoginTimeUTC)
            });
            try {
                // The local registration happens synchronously, so TrunkDeviceManager already
                // knows the device when the CDS action is queued.
                TrunkDeviceManager.RegisterTrunkDevice(strDeviceSessionID, iTrunkID, strIPAddress, strVersionString, System.DateTime.FromFileTimeUtc(iLoginTimeUTC));
                // Only trunk id, login time, IP address and version go into the CDS record; the
                // other parameters are used for the trace or the local registration only.
                TTrunkDevice deviceToAdd = new TTrunkDevice();
                deviceToAdd.m_iTrunkID = iTrunkID;
                deviceToAdd.m_dLoginTime = System.DateTime.FromFileTimeUtc(iLoginTimeUTC);
                deviceToAdd.m_sIPAddress = strIPAddress;
                deviceToAdd.m_sVersion = strVersionString;
                // The action runs later through the sync queue, so returning from this method does
                // not mean CDS already has the trunk.
                SyncMessageManager.AddActionWithDelay(new AddTrunkDeviceToCDSAction(strDeviceSessionID, deviceToAdd));
            } catch (COMException) {
                throw;
            } catch (Exception ex) {
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Removes the trunk device locally and queues a delayed CDS removal. The outcome of the
        /// local removal is only traced, so the CDS removal is queued in both cases.
        /// </summary>
        public void UnregisterTrunkDevice(int iTrunkID, string sDeviceSessionID) {
            PresenceManagerImpl.ClassTrace.TraceInfo("UnregisterTrunkDevice", "()", new object[0]);
            try {
                TrunkDeviceManager.GetTrunkDevice(sDeviceSessionID, iTrunkID);
                if (TrunkDeviceManager.UnregisterTrunkDevice(sDeviceSessionID, iTrunkID))
                    PresenceManagerImpl.ClassTrace.TraceInfo("UnregisterTrunkDevice", "Succeeded", new object[0]);
                else
                    PresenceManagerImpl.ClassTrace.TraceWarning("UnregisterTrunkDevice", "Failed", new object[0]);
                SyncMessageManager.AddActionWithDelay(new RemoveTrunkDeviceToFromCDSAction(iTrunkID, sDeviceSessionID));
            } catch (COMException) {
                throw;
            } catch (Exception ex) {
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Takes the device as a Guid, turns it into its string form and uses that string as the
        /// device session id, then queues the same action as SetSpeakingState2. The int is cast to
        /// SimpleUserCallState without a range check, since C# enum casts accept any value.
        /// </summary>
        public void SetSpeakingState(int iUserID, System.Guid gDeviceInfoID, int iSpeakingState) {
            PresenceManagerImpl.ClassTrace.TraceInfo("SetSpeakingState", "({0},{1},{2})", new object[3]
            {
                (object)iUserID,
                (object)gDeviceInfoID,
                (object)iSpeakingState
            });
            try {
                // Contexts are looked up by site Guid and user id; Guid.Empty together with the
                // user id is the form every id-based lookup in this class uses.
                PresentitiyContext presentityContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(System.Guid.Empty, iUserID);
                // The action goes onto the site manager of the user's own context with a delay, so
                // the state changes after this call returns.
                presentityContext.PresentitiySiteManager.AddActionWithDelay(new IpPbxPresMgr.PresentityManagement.ActionItems.SetSpeakingStateAction(presentityContext, gDeviceInfoID.ToString(), (SimpleUserCallState)iSpeakingState));
            } catch (COMException) {
                throw;
            } catch (Exception ex) {
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Follows the pattern shared by the query methods below: fail if the singleton is stopped,
        /// look up the context, throw ArgumentException if none is found, then read the answer.
        /// ArgumentException and all its subclasses, from any step, become E_INVALIDARG; the
        /// stopped case is a SystemException and so becomes E_FAIL.
        /// </summary>
        public BusyStatus GetBusyState(int iUserID, string sInternalNumber) {
            try {
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                // Checked on every query so that none of them reads presence state after Stop.
                if (presentitiyManager.Stopped)
                    throw new SystemException("PresenceManager stopped");
                PresentitiyContext presentityContext = presentitiyManager.GetPresentityContext(System.Guid.Empty, iUserID);
                if (presentityContext == null)
                    throw new System.ArgumentException(string.Format("Presentity Context could not be found by id: {0}", (object)iUserID));
                // The busy status is worked out by the context from the given internal number, so
                // the same user can report different results for different numbers.
                return presentityContext.GetBusyStatus(sInternalNumber);
            } catch (COMException) {
                PresenceManagerImpl.ClassTrace.TraceError("GetSimpleUserState", "Failed", new object[0]);
                throw;
            } catch (System.ArgumentException ex) {
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException((System.Exception)ex, true);
                throw new COMException(ex.Message, (int)Hresult.E_INVALIDARG);
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("GetSimpleUserState", "Failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Answers for one device of the user, picked by session id, using the same lookup and
        /// error mapping as GetBusyState.
        /// </summary>
        public bool IsDeviceInStateAvailable(int iUserID, string sSessionID) {
            try {
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                if (presentitiyManager.Stopped)
                    throw new SystemException("PresenceManager stopped");
                PresentitiyContext presentityContext = presentitiyManager.GetPresentityContext(System.Guid.Empty, iUserID);
                if (presentityContext == null)
                    throw new System.ArgumentException(string.Format("Presentity Context could not be found by id: {0}", (object)iUserID));
                return presentityContext.IsDeviceInStateAvailable(sSessionID);
            } catch (COMException) {
                PresenceManagerImpl.ClassTrace.TraceError("IsDeviceInStateAvailable", "Failed", new object[0]);
                throw;
            } catch (System.ArgumentException ex) {
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException((System.Exception)ex, true);
                throw new COMException(ex.Message, (int)Hresult.E_INVALIDARG);
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("IsDeviceInStateAvailable", "Failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Looks the user up by name or number instead of by id. The enum status, alerting
        /// included, is returned as a plain int, since COM callers get the raw value.
        /// </summary>
        public int GetSimpleUserState(string sNameOrNumber) {
            try {
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                if (presentitiyManager.Stopped)
                    throw new SystemException("PresenceManager stopped");
                PresentitiyContext presentityContext = presentitiyManager.GetPresentityContext(sNameOrNumber);
                if (presentityContext == null)
                    throw new System.ArgumentException(string.Format("Presentity Context could not be found by number or name: {0}", (object)sNameOrNumber));
                return (int)presentityContext.LastUserStatusInclAlerting;
            } catch (COMException) {
                PresenceManagerImpl.ClassTrace.TraceError("GetSimpleUserState", "Failed", new object[0]);
                throw;
            } catch (System.ArgumentException ex) {
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException((System.Exception)ex, true);
                throw new COMException(ex.Message, (int)Hresult.E_INVALIDARG);
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("GetSimpleUserState", "Failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Same as GetSimpleUserState, but the lookup uses the user id with Guid.Empty instead of a
        /// name or number.
        /// </summary>
        public int GetSimpleUserStateById(int iUserID) {
            try {
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                if (presentitiyManager.Stopped)
                    throw new SystemException("PresenceManager stopped");
                PresentitiyContext presentityContext = presentitiyManager.GetPresentityContext(System.Guid.Empty, iUserID);
                if (presentityContext == null)
                    throw new System.ArgumentException(string.Format("Presentity Context could not be found by user id: {0}", (object)iUserID));
                return (int)presentityContext.LastUserStatusInclAlerting;
            } catch (COMException) {
                PresenceManagerImpl.ClassTrace.TraceError("GetSimpleUserStateById", "Failed", new object[0]);
                throw;
            } catch (System.ArgumentException ex) {
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException((System.Exception)ex, true);
                throw new COMException(ex.Message, (int)Hresult.E_INVALIDARG);
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("GetSimpleUserStateById", "Failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Returns the away text only when the requester may see the target's status. When not
        /// allowed, it returns an empty string instead of an error, so callers cannot tell a denied
        /// request from an empty text.
        /// </summary>
        public string GetFreeStatusText(int iRequestingUserID, string sNameOrNumber) {
            try {
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                if (presentitiyManager.Stopped)
                    throw new SystemException("PresenceManager stopped");
                PresentitiyContext presentityContext = presentitiyManager.GetPresentityContext(sNameOrNumber);
                if (presentityContext == null)
                    throw new System.ArgumentException(string.Format("Presentity Context could not be found by number or name: {0}", (object)sNameOrNumber));
                EntityID entityId1 = presentityContext.GetEntityID();
                // The requester is always placed on the local site: the id is built from the local
                // site manager's site id and the given user id, so a remote user id would be
                // checked as if it were local.
                EntityID entityId2 = new EntityID(PresentitiySiteManager.LocalPresentitySiteManager.iSiteID, iRequestingUserID);
                // The requester is argument A, the receiver, and the looked-up target is argument
                // B, the source of the Status signal.
                if (!presentitiyManager.SignalRelationManager.IsUserAAllowedToReceiveStatusFromUserB(entityId2, entityId1, SignalType.Status)) {
                    PresenceManagerImpl.ClassTrace.TraceInfo("GetFreeStatusText", "No Status signalling from user {0} to user {1} configured", new object[2]
                    {
                        (object)entityId1,
                        (object)entityId2
                    });
                    return string.Empty;
                }
                return presentityContext.GetAwayText();
            } catch (COMException) {
                PresenceManagerImpl.ClassTrace.TraceError("GetFreeStatusText", "Failed", new object[0]);
                throw;
            } catch (System.ArgumentException ex) {
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException((System.Exception)ex, true);
                throw new COMException(ex.Message, (int)Hresult.E_INVALIDARG);
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("GetFreeStatusText", "Failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Returns the away text with no permission check, unlike GetFreeStatusText, so it suits
        /// callers that have already decided access.
        /// </summary>
        public string GetUserFreeStatusTextByNameOrNumber(string sNameOrNumber) {
            try {
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                if (presentitiyManager.Stopped)
                    throw new SystemException("PresenceManager stopped");
                PresentitiyContext presentityContext = presentitiyManager.GetPresentityContext(sNameOrNumber);
                if (presentityContext == null)
                    throw new System.ArgumentException(string.Format("Presentity Context could not be found by number or name: {0}", (object)sNameOrNumber));
                return presentityContext.GetAwayText();
            } catch (COMException) {
                PresenceManagerImpl.ClassTrace.TraceError("GetFreeStatusText", "Failed", new object[0]);
                throw;
            } catch (System.ArgumentException ex) {
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException((System.Exception)ex, true);
                throw new COMException(ex.Message, (int)Hresult.E_INVALIDARG);
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("GetFreeStatusText", "Failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Reports whether the user is in an appointment. The context fills
        /// bIncludesFederatedAppointments on every path that returns, while iShowAs is set here:
        /// the cast enum when in an appointment, 0 when not. On the error paths both out values are
        /// irrelevant because the method throws.
        /// </summary>
        public bool IsUserInAppointment(int iUserID, out bool bIncludesFederatedAppointments, out int iShowAs) {
            try {
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                if (presentitiyManager.Stopped)
                    throw new SystemException("PresenceManager stopped");
                PresentitiyContext presentityContext = presentitiyManager.GetPresentityContext(System.Guid.Empty, iUserID);
                if (presentityContext == null)
                    throw new System.ArgumentException(string.Format("Presentity Context could not be found by id: {0}", (object)iUserID));
                ShowAs ShowAs;
                if (presentityContext.IsUserInAppointment(out bIncludesFederatedAppointments, out ShowAs)) {
                    // ShowAs crosses COM as its raw int value.
                    iShowAs = (int)ShowAs;
                    return true;
                }
                iShowAs = 0;
                return false;
            } catch (COMException) {
                PresenceManagerImpl.ClassTrace.TraceError("IsUserInAppointment", "Failed", new object[0]);
                throw;
            } catch (System.ArgumentException ex) {
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException((System.Exception)ex, true);
                throw new COMException(ex.Message, (int)Hresult.E_INVALIDARG);
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("IsUserInAppointment", "Failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Same as GetUserFreeStatusTextByNameOrNumber, but the user is found by id; there is no
        /// permission check.
        /// </summary>
        public string GetUserFreeStatusTextByUserID(int iUserID) {
            try {
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                if (presentitiyManager.Stopped)
                    throw new SystemException("PresenceManager stopped");
                PresentitiyContext presentityContext = presentitiyManager.GetPresentityContext(System.Guid.Empty, iUserID);
                if (presentityContext == null)
                    throw new System.ArgumentException(string.Format("Presentity Context could not be found by id: {0}", (object)iUserID));
                return presentityContext.GetAwayText();
            } catch (COMException) {
                PresenceManagerImpl.ClassTrace.TraceError("GetFreeStatusText", "Failed", new object[0]);
                throw;
            } catch (System.ArgumentException ex) {
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException((System.Exception)ex, true);
                throw new COMException(ex.Message, (int)Hresult.E_INVALIDARG);
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("GetFreeStatusText", "Failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Switches the node between active and inactive. Going active loads the configuration from
        /// CDS into the singleton and clears the CDS device lists; going inactive only clears them.
        /// Errors in the CDS part and in WCF are traced and swallowed, so the IFB action is still
        /// queued. Only errors from getting the singleton or queuing that action reach the outer
        /// catch.
        /// </summary>
        public void SetActiveState(bool bIsActiveState) {
            try {
                PresenceManagerImpl.ClassTrace.TraceInfo("SetActiveState", "({0})", new object[1]
                {
                    bIsActiveState
                });
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                if (bIsActiveState) {
                    TPresenceConfiguration presenceConfiguration = (TPresenceConfiguration)null;
                    try {
                        // The using block disposes the client even when reading or applying the
                        // configuration throws.
                        using (WCFPresenceManagerFacadeClient presencePresMgrFacadeFromCds = IpPbxPresMgr.SyncManagement.ConnectionFactory.GetPresencePresMgrFacadeFromCDS(true)) {
                            presenceConfiguration = presencePresMgrFacadeFromCds.ReadConfiguration();
                            // Applies the configuration right after reading it, before the device
                            // lists are cleared. If the read fails, the singleton keeps whatever
                            // configuration it had before.
                            presentitiyManager.InitWithConfigurationFromCDS(presenceConfiguration);
                            PresenceManagerImpl.ClassTrace.TraceInfo("SetActiveState", "Reading Configuration from CDS...done.", new object[0]);
                            presencePresMgrFacadeFromCds.ResetDeviceLists();
                        }
                        PresenceManagerImpl.ClassTrace.TraceInfo("SetActiveState", "True, Resetting Device Lists in CDS done", new object[0]);
                    } catch (Exception ex) {
                        PresenceManagerImpl.ClassTrace.TraceError("SetActiveState", "Reading Configuration failed with:", new object[1]
                        {
                            (object)ex.Message
                        });
                        if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                            PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                    }
                } else {
                    try {
                        using (WCFPresenceManagerFacadeClient presencePresMgrFacadeFromCds = IpPbxPresMgr.SyncManagement.ConnectionFactory.GetPresencePresMgrFacadeFromCDS(true)) {
                            presencePresMgrFacadeFromCds.ResetDeviceLists();
                            // Close is called explicitly inside the using block, which then also
                            // disposes the client on leaving.
                            presencePresMgrFacadeFromCds.Close();
                            PresenceManagerImpl.ClassTrace.TraceInfo("SetActiveState", "False, Resetting Device Lists in CDS done", new object[0]);
                        }
                    } catch (Exception ex) {
                        PresenceManagerImpl.ClassTrace.TraceError("SetActiveState", "Reading Configuration failed with:", new object[1]
                        {
                            (object)ex.Message
                        });
                        if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                            PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                    }
                }
                try {
                    // The WCF service state follows the active flag whether or not the CDS step
                    // above worked.
                    WCFManager.SetActivStatus(bIsActiveState);
                } catch (Exception ex) {
                    PresenceManagerImpl.ClassTrace.TraceError("SetActiveState", "Setting WCF Service state failed with {0}", new object[1]
                    {
                        (object)ex.Message
                    });
                    if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                        PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                }
                // Queued with AddAction, without the delay the device actions use. It carries the
                // master flag stored by Init together with the new active flag.
                SyncMessageManager.AddAction(new SetIFBStateAction(presentitiyManager.IsMasterOrStandalone, bIsActiveState));
            } catch (COMException) {
                throw;
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("SetActiveState", "Setting WCF Service state failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Hands out the shared static instance through an out parameter; every call returns the
        /// same object, and it works before Init as well.
        /// </summary>
        public void GetSiteSubscriptionManager(out object iSiteSubscriptionManager) {
            PresenceManagerImpl.ClassTrace.TraceInfo("GetSiteSubscriptionManager", "()", new object[0]);
            try {
                iSiteSubscriptionManager = (object)PresenceManagerImpl.mc_cSiteSubscriptionManager;
            } catch (COMException) {
                throw;
            } catch (Exception ex) {
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Answers whether iFromUserID may receive Status from iToUserID and uses that as the
        /// permission for a direct call. Any failure in the lookup or the check returns false
        /// instead of an error. A missing context, for example, makes GetEntityID throw a
        /// NullReferenceException, which the inner catch turns into false. The Stopped flag is not
        /// checked here.
        /// </summary>
        public bool IsDirectCallAllowedToUser(int iFromUserID, int iToUserID) {
            PresenceManagerImpl.ClassTrace.TraceInfo("IsDirectCallAllowedToUser", "({0},{1})", new object[2]
            {
                (object)iFromUserID,
                (object)iToUserID
            });
            try {
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                try {
                    // The calling user is argument A, the receiver, and the called user is
                    // argument B, the source of the status.
                    PresentitiyContext presentityContext1 = presentitiyManager.GetPresentityContext(System.Guid.Empty, iFromUserID);
                    PresentitiyContext presentityContext2 = presentitiyManager.GetPresentityContext(System.Guid.Empty, iToUserID);
                    bool flag1 = presentitiyManager.SignalRelationManager.IsUserAAllowedToReceiveStatusFromUserB(presentityContext1.GetEntityID(), presentityContext2.GetEntityID(), SignalType.Status);
                    bool flag2 = flag1;
                    PresenceManagerImpl.ClassTrace.TraceInfo("IsDirectCallAllowedToAddress", "Return {0}", new object[1]
                    {
                        (object)flag1
                    });
                    return flag2;
                } catch (Exception ex) {
                    return false;
                }
            } catch (COMException) {
                throw;
            } catch (Exception ex) {
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Same decision as IsDirectCallAllowedToUser, but the target is found by name or number.
        /// An unknown target gives false through the explicit null test, and an unknown caller
        /// gives false through the inner catch.
        /// </summary>
        public bool IsDirectCallAllowedToAddress(int iFromUserID, string sNameOrNumber) {
            PresenceManagerImpl.ClassTrace.TraceInfo("IsDirectCallAllowedToAddress", "({0},{1})", new object[2]
            {
                (object)iFromUserID,
                (object)sNameOrNumber
            });
            try {
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                try {
                    // Starts as false so that an unresolved target skips the relation check and
                    // returns false.
                    bool flag1 = false;
                    PresentitiyContext presentityContext1 = presentitiyManager.GetPresentityContext(System.Guid.Empty, iFromUserID);
                    PresentitiyContext presentityContext2 = presentitiyManager.GetPresentityContext(sNameOrNumber);
                    if (presentityContext2 != null)
                        flag1 = presentitiyManager.SignalRelationManager.IsUserAAllowedToReceiveStatusFromUserB(presentityContext1.GetEntityID(), presentityContext2.GetEntityID(), SignalType.Status);
                    bool flag2 = flag1;
                    PresenceManagerImpl.ClassTrace.TraceInfo("IsDirectCallAllowedToAddress", "Return {0}", new object[1]
                    {
                        (object)flag1
                    });
                    return flag2;
                } catch (Exception ex) {
                    return false;
                }
            } catch (COMException) {
                throw;
            } catch (Exception ex) {
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Returns the target's status as an int only when the requester may receive Status from
        /// the target; otherwise it returns 0 instead of an error. As in GetFreeStatusText, the
        /// requester is always treated as a user of the local site.
        /// </summary>
        public int GetSimpleUserStateWithAuthorization(int iRequestingUserID, string sNameOrNumber) {
            try {
                PresenceManagerImpl.ClassTrace.TraceInfo("GetSimpleUserStateWithAuthorization", "({0},{1})", new object[2]
                {
                    (object)iRequestingUserID,
                    (object)sNameOrNumber
                });
                PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
                if (presentitiyManager.Stopped)
                    throw new SystemException("PresenceManager stopped");
                PresentitiyContext presentityContext = presentitiyManager.GetPresentityContext(sNameOrNumber);
                if (presentityContext == null)
                    throw new System.ArgumentException(string.Format("Presentity Context could not be found by number or name: {0}", (object)sNameOrNumber));
                EntityID entityId1 = presentityContext.GetEntityID();
                EntityID entityId2 = new EntityID(PresentitiySiteManager.LocalPresentitySiteManager.iSiteID, iRequestingUserID);
                if (!presentitiyManager.SignalRelationManager.IsUserAAllowedToReceiveStatusFromUserB(entityId2, entityId1, SignalType.Status)) {
                    PresenceManagerImpl.ClassTrace.TraceInfo("GetSimpleUserState", "No Status signalling from user {0} to user {1} configured", new object[2]
                    {
                        (object)entityId1,
                        (object)entityId2
                    });
                    // The 0 returned on denial is the same value any status with raw value 0 would
                    // give, so callers cannot tell denial from that state.
                    return 0;
                }
                return (int)presentityContext.LastUserStatusInclAlerting;
            } catch (COMException) {
                PresenceManagerImpl.ClassTrace.TraceError("GetSimpleUserState", "Failed", new object[0]);
                throw;
            } catch (System.ArgumentException ex) {
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException((System.Exception)ex, true);
                throw new COMException(ex.Message, (int)Hresult.E_INVALIDARG);
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("GetSimpleUserState", "Failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Packs the device details into a TUserDevice and queues a delayed registration on the
        /// user's site manager. Here the FILETIME conversion runs inside the try, so an
        /// out-of-range login time reaches the caller as E_FAIL.
        /// </summary>
        public void RegisterUserDevice(int iUserID, string strDeviceSessionID, string strDeviceName, string strIPAddress, string strPrivateIPAddress, int iDeviceType, string strVersion, string strMacAddress, bool bIsCTI, long iLoginTimeUTC, string strLanguage, string strOS, string strOSVersion, string strPlainUserAgent, bool bIsViaRemoteConnector) {
            try {
                PresenceManagerImpl.ClassTrace.TraceInfo("RegisterUserDevice", "({0},{1}...)", new object[2]
                {
                    (object)iUserID,
                    (object)strDeviceSessionID
                });
                // The enum cast serves only to print the device type name in the trace block; the
                // record stores the raw int.
                DeviceType iDeviceType1 = (DeviceType)iDeviceType;
                PresentitiyContext presentitiyContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(System.Guid.Empty, iUserID);
                TUserDevice deviceToAdd = new TUserDevice();
                deviceToAdd.m_bIsCTIMaster = bIsCTI;
                deviceToAdd.m_dLoginTime = System.DateTime.FromFileTimeUtc(iLoginTimeUTC);
                deviceToAdd.m_iDeviceType = iDeviceType;
                deviceToAdd.m_iUserID = iUserID;
                deviceToAdd.m_sIPAddress = strIPAddress;
                deviceToAdd.m_sMacAddress = strMacAddress;
                deviceToAdd.m_sVersion = strVersion;
                deviceToAdd.m_sOS = strOS;
                deviceToAdd.m_sOSVersion = strOSVersion;
                deviceToAdd.m_sDeviceName = strDeviceName;
                deviceToAdd.m_sLanguage = strLanguage;
                deviceToAdd.m_sPrivateIPAddress = strPrivateIPAddress;
                deviceToAdd.m_sPlainUserAgent = strPlainUserAgent;
                deviceToAdd.m_bIsViaRemoteConnector = bIsViaRemoteConnector;
                // The verbose block is built only when info tracing is on, so the string work is
                // skipped otherwise.
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceInfo)
                    STrace.WriteBlock(PresenceManagerImpl.ClassTrace, TraceLevel.Info, deviceToAdd.Verbose(iDeviceType1.ToString()));
                // The registration happens later through the site manager's queue; returning here
                // does not mean the device is already registered.
                presentitiyContext.PresentitiySiteManager.AddActionWithDelay(new IpPbxPresMgr.PresentityManagement.ActionItems.RegisterUserDeviceAction(presentitiyContext, strDeviceSessionID, deviceToAdd));
                deviceToAdd = (TUserDevice)null;
            } catch (COMException) {
                PresenceManagerImpl.ClassTrace.TraceError("RegisterUserDevice2", "Failed", new object[0]);
                throw;
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("RegisterUserDevice", "Failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Queues a delayed removal of the device session on the user's site manager. The trace
        /// format lists the user id first even though it is the second argument.
        /// </summary>
        public void UnregisterUserDevice(int iUserID, string strDeviceSessionID) {
            try {
                PresenceManagerImpl.ClassTrace.TraceInfo("UnregisterUserDevice2", "({1},{0})", new object[2]
                {
                    (object)strDeviceSessionID,
                    (object)iUserID
                });
                PresentitiyContext presentityContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(System.Guid.Empty, iUserID);
                presentityContext.PresentitiySiteManager.AddActionWithDelay(new IpPbxPresMgr.PresentityManagement.ActionItems.UnregisterUserDeviceAction(presentityContext, strDeviceSessionID));
            } catch (COMException) {
                PresenceManagerImpl.ClassTrace.TraceError("UnregisterUserDevice2", "Failed", new object[0]);
                throw;
            } catch (Exception ex) {
                PresenceManagerImpl.ClassTrace.TraceError("UnrregisterUserDevice2", "Failed with {0}", new object[1]
                {
                    (object)ex.Message
                });
                if (PresenceManagerImpl.ClassTrace.TraceSwitch.TraceVerbose)
                    PresenceManagerImpl.ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// The cast to SimpleUserCallState happens before the try; enum casts in C# accept any int,
        /// so it cannot throw and the trace prints the enum name or the raw number.
        /// </summary>
        public void SetSpeakingState2(int iUserID, string strDeviceSessionID, int iSpeakingState) {
            SimpleUserCallState sSpeakingState = (SimpleUserCallState)iSpeakingState;
            PresenceManagerImpl.ClassTrace.TraceInfo("SetSpeakingState2", "({0},{1},{2})", new object[3]
            {
                (object)iUserID,
                (object)strDeviceSessionID,
                (object)sSpeakingState
            });
            try {
                // Same id-based lookup and delayed queuing as SetSpeakingState, but the caller
                // supplies the session id directly rather than a device Guid.
                PresentitiyContext presentityContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(System.Guid.Empty, iUserID);
                presentityContext.PresentitiySiteManager.AddActionWithDelay(new IpPbxPresMgr.PresentityManagement.ActionItems.SetSpeakingStateAction(presentityContext, strDeviceSessionID, sSpeakingState));
            } catch (COMException) {
                throw;
            } catch (Exception ex) {
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", (object)ex.GetType().Name, (object)ex.Message, (object)ex.StackTrace), (int)Hresult.E_FAIL);
            }
        }

        /// <summary>
        /// Loads a test configuration of one site with 1000 users the given number of times, each
        /// load replacing the previous repository, and reports the private bytes of the process.
        /// </summary>
        public void CreateTestRepository(int times, out int iPrivateBytes) {
            // Each pass builds a fresh configuration object and hands it to
            // InitWithConfigurationFromCDS, the same entry point SetActiveState uses for the CDS
            // configuration.
            PresenceManager presentitiyManager = PresenceManager.GetPresentitiyManager();
            for (int i = 0; i < times; i++) {
                TPresenceConfiguration config = new TPresenceConfiguration { iLocalSiteID = 1 };
                // The single test site uses a fixed Guid built from the integer 1 and zeros, with
                // local site id 1, so every pass describes the same site.
                config.colSiteList.Add(new TPresenceConfiguration.TIpPbxSite { gSiteID = new System.Guid(1, 0, 0, new byte[8]), iSiteID = 1, sServerHost = "localhost", sStandbyServerHost = string.Empty, sSipRealm = "test" });
                for (int iUser = 1; iUser <= 1000; iUser++) {
                    // User n gets the name "TestUser" + n and the single number 1000 + n; for
                    // example, n = 1 gives "TestUser1" with number "1001", and n = 1000 gives
                    // number "2000".
                    config.colUserList.Add(new TPresenceConfiguration.TUser { iSiteID = 1, iUserID = iUser, sName = "TestUser" + iUser, asNumbers = new string[] { (1000 + iUser).ToString() }, eLoginDeviceType = LoginDeviceType.LOGIN_ALL });
                }
                presentitiyManager.InitWithConfigurationFromCDS(config);
            }
            // PrivateMemorySize64 is a long, so it is clamped before the cast: 3,221,225,472 bytes
            // is more than int.MaxValue (2,147,483,647), so the reported value stays at
            // 2,147,483,647 instead of wrapping to a negative number.
            iPrivateBytes = (int)System.Math.Min(int.MaxValue, Process.GetCurrentProcess().PrivateMemorySize64);
        }

        /// <summary>
        /// Reads the raw value of the shared queue-length counter; the null-conditional operator
        /// returns null when the counter field is null, so callers must handle a missing value.
        /// </summary>
        public long? GetPendingActions() {
            return PresenceManager.ms_AllActivityQueueLengthCounter?.RawValue;
        }
    }
}
