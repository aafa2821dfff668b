/*
 * Exposes WCF service operations on the partial facade for provider and number-format profiles,
 * ports and port selection, routing change times, user login data, database schema details and
 * number mappings. Most operations follow one shape. Each one counts the call with
 * SDiagnostics.OnCallReceived, checks the caller against accessRoles or adminRoles, creates a
 * fresh data manager or adapter, reads or writes through it, and wraps the result in a T...Enum
 * transport type. The public port lookups box their argument and pass it to the private GetPorts,
 * which picks a fill method by PortRequestType, adds LoginIDManager's dynamic values and hides
 * sensitive fields before returning. Exceptions thrown inside each try block are traced and
 * rethrown as FaultException<TException>, so clients receive a SOAP fault carrying a TException
 * built by SSoapException.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Server;
using RenviLix.Security;
using RenviLix.Transport;
using RenviLix.Transport.IppbxServer;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using RenviLix.Server.Monitoring;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Controller.Adapter;

namespace RenviLix.WebServices
{
    public partial class CIppbxServerFacadeImpl : IIppbxServerFacade
    {
        #region void SetConfigurationLoadConfirmation(string service, bool withoutErrors)
        /// <summary>
        /// Reports that a named service has loaded its configuration and whether it did so without
        /// errors, passing the report to SystemHealth. No role assertion is made here, unlike most
        /// other operations in this class.
        /// </summary>
        public void SetConfigurationLoadConfirmation(string service, bool withoutErrors)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetConfigConfirm", SPerformanceCounterManager.CounterName.General);
                // The "o" format turns the local DateTime.Now into an ISO 8601 round-trip string
                // with fractional seconds and the local offset, so the confirmation carries its
                // timestamp as text.
                SystemHealth.OnServerConfirmation(new ServiceConfigurationLoadedConfirmation() {DateTime=DateTime.Now.ToString("o"), ServiceName=service, WithoutErrors=withoutErrors });
            }
            catch (System.Runtime.InteropServices.COMException x)
            {
                // A COMException is traced as a warning with its type name, while any other
                // exception is traced as an error. Both paths produce the same kind of fault for
                // the client.
                ClassTrace.TraceWarning("InitLicensing", "{0}: {1}", x.GetType().Name, x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("InitLicensing", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region TProviderProfileEnum GetAllProviderProfiles()
        /// <summary>
        /// Returns every provider profile known to ProfileDataAdapter, converted to a DataSet and
        /// wrapped in TProviderProfileEnum for transport.
        /// </summary>
        public TProviderProfileEnum GetAllProviderProfiles()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllProviderProfiles", SPerformanceCounterManager.CounterName.General);
                // The role check runs inside the try block. A rejected caller is therefore traced
                // and converted to a fault like any other failure.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var controller = new ProfileDataAdapter();
                return new TProviderProfileEnum(controller.GetProviderProfiles().ToDataSet());
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetAllProviderProfiles", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region TProviderProfileEnum GetProviderProfileByID(string providerID)
        /// <summary>
        /// Forwards providerID unchanged to the adapter's filtered overload, so the adapter decides
        /// what a null or unknown ID returns.
        /// </summary>
        public TProviderProfileEnum GetProviderProfileByID(string providerID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetProviderProfileByID", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var controller = new ProfileDataAdapter();
                return new TProviderProfileEnum(controller.GetProviderProfiles(providerID).ToDataSet());
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetProviderProfileByID", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region TProviderProfileEnum GetProviderProfileByPortBundleType(int Type)
        /// <summary>
        /// Returns the provider profiles for one port bundle type, given by the client as a plain
        /// int.
        /// </summary>
        public TProviderProfileEnum GetProviderProfileByPortBundleType(int Type)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetProviderProfileByPortBundleType", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var theDBM = new DMIppbxServer();
                var controller = new ProfileDataAdapter();
                // Casting an int to an enum performs no range check. A value such as 99 reaches
                // the adapter as an unnamed PortBundleType value.
                var profiles = controller.GetProviderProfiles((IpPbx.Configuration.Model.Info.PortBundleType)Type);
                ClassTrace.TraceInfo("GetProviderProfileByPortBundleType", $"PortBundleType: {(PortBundleType)Type} Returning also removed profiles");
                return new TProviderProfileEnum(profiles.ToDataSet());
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetProviderProfileByPortBundleType", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region TNumberProfileEnum GetAllNumberFormatProfiles()
        /// <summary>
        /// Returns all number-format profiles from ProfileDataAdapter, wrapped in
        /// TNumberProfileEnum.
        /// </summary>
        public TNumberProfileEnum GetAllNumberFormatProfiles()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllNumberFormatProfiles", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var controller = new ProfileDataAdapter();
                return new TNumberProfileEnum(controller.GetNumberProfiles().ToDataSet());
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetAllNumberFormatProfiles", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region TNumberProfileEnum GetNumberFormatProfileByID(string providerID)
        /// <summary>
        /// The string argument is passed unchanged to GetNumberProfiles as the key that selects the
        /// number-format profile.
        /// </summary>
        public TNumberProfileEnum GetNumberFormatProfileByID(string providerID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetNumberFormatProfileByID", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var controller = new ProfileDataAdapter();
                return new TNumberProfileEnum(controller.GetNumberProfiles(providerID).ToDataSet());
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetNumberFormatProfileByID", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region DateTime GetNextRoutingChangeTime()
        /// <summary>
        /// Asks DMIppbxServer for the next routing change after the current local time. No role
        /// assertion is made before the query.
        /// </summary>
        public DateTime GetNextRoutingChangeTime()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetNextRoutingChangeTime", SPerformanceCounterManager.CounterName.General);
                var theDBM = new DMIppbxServer();
                // DateTime.Now is local time, so the search starts from the server's local clock
                // and not from UTC.
                DateTime result = theDBM.GetNextRoutingChangeTime(DateTime.Now);
                return result;
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetNextRoutingChangeTime", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region DateTime GetNextRoutingChangeTimeForPort()
        /// <summary>
        /// Same lookup as GetNextRoutingChangeTime, but the data manager restricts it to the
        /// routing of the given PortID.
        /// </summary>
        public DateTime GetNextRoutingChangeTimeForPort(int PortID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetNextRoutingChangeTimeForPort", SPerformanceCounterManager.CounterName.General);
                var theDBM = new DMIppbxServer();
                DateTime result = theDBM.GetNextRoutingChangeTime(DateTime.Now, PortID);
                return result;
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetNextRoutingChangeTimeForPort", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        /// <summary>
        /// Returns the IDs of all ports from PortDataAdapter. Unlike the port set lookups, it
        /// requires one of adminRoles rather than accessRoles.
        /// </summary>
        public ICollection<int> GetAllPortIds()
        {
            // The diagnostics call and the trace sit before the try block. An exception thrown by
            // either escapes without being turned into a fault.
            SDiagnostics.OnCallReceived(ClassTrace, "GetAllPortIds", SPerformanceCounterManager.CounterName.General);
            ClassTrace.TraceInfo("GetAllPortIds", "()");

            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
                // InvokeTestAction runs after the role check and before any data access. GetPorts
                // keeps the same order.
                InvokeTestAction();
                return (new PortDataAdapter()).GetAllPortIds();
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetPortIds", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }

        #region TPortEnum GetAllPorts()

        /// <summary>
        /// GetAllPorts
        /// </summary>
        /// <returns>TPortEnum</returns>
        public TPortEnum GetAllPorts()
        {
            // PortRequestType.All ignores the data argument, so null is passed.
            return GetPorts(PortRequestType.All, null);
        }
        #endregion

        #region TPortEnum GetPortsByName(string Name)
        /// <summary>
        /// Looks ports up by name through GetPorts. The string is unboxed there as (string).
        /// </summary>
        public TPortEnum GetPortsByName(string Name)
        {
            return GetPorts(PortRequestType.Name, Name);
        }
        #endregion

        #region TPortEnum GetPortsBySIPUserID(string SIPUserID)

        /// <summary>
        /// GetPortsBySIPUserID
        /// </summary>
        /// <param name="SIPUserID">SIPUserID</param>
        /// <returns>TPortEnum</returns>
        public TPortEnum GetPortsBySIPUserID(string SIPUserID)
        {
            // The SIP user ID is passed as a string and reaches fillDataSetWithPortsBySIPUserID.
            return GetPorts(PortRequestType.SIPUserID, SIPUserID);
        }
        #endregion

        #region TPortEnum GetPortsBySIPUserName(string SIPUserName)

        /// <summary>
        /// GetPortsBySIPUserName
        /// </summary>
        /// <param name="SIPUserName">SIPUserName</param>
        /// <returns>TPortEnum</returns>
        public TPortEnum GetPortsBySIPUserName(string SIPUserName)
        {
            // Uses PortRequestType.SIPUsername, whose case in GetPorts calls
            // fillDataSetWithPortsBySIPUserName.
            return GetPorts(PortRequestType.SIPUsername, SIPUserName);
        }
        #endregion

        #region TPortEnum GetPortsByPortID(int PortID)

        /// <summary>
        /// GetPortsByPortID
        /// </summary>
        /// <param name="PortID">PortID</param>
        /// <returns>TPortEnum</returns>
        public TPortEnum GetPortsByPortID(int PortID)
        {
            // PortID is boxed to object and unboxed in GetPorts with (int). Unboxing needs the
            // exact type, so the boxed value must stay an int.
            return GetPorts(PortRequestType.PortId, PortID);
        }
        #endregion


        #region TPortEnum GetPortsByMatchingPublicNumber(string PublicNumber)
        public TPortEnum GetPortsByMatchingPublicNumber(string PublicNumber)
        {
            // The public number is handed to fillDataSetWithPortsByMatchingPublicNumber, which
            // decides how the number is matched.
            return GetPorts(PortRequestType.PublicNumber, PublicNumber);
        }
        #endregion


        #region TPortEnum GetPortsByLoginID(Guid gLoginID)

        /// <summary>
        /// GetPortsByLoginID
        /// </summary>
        /// <param name="gLoginID">LoginID as Guid</param>
        /// <returns>TPortEnum</returns>
        public TPortEnum GetPortsByLoginID(Guid gLoginID)
        {
            // The Guid is boxed and later resolved to a numeric port ID by LoginIDManager before
            // the data manager is queried.
            return GetPorts(PortRequestType.LoginId, gLoginID);
        }
        #endregion


        #region TPortEnum GetPorts(PortRequestType requestType, object data)

        /// <summary>
        /// internal method to forward port request to server object
        /// </summary>
        /// <param name="requestType">type of request</param>
        /// <param name="data">corresponding data</param>
        /// <returns>requested port set</returns>
        private TPortEnum GetPorts(PortRequestType requestType, object data)
        {
            // Shared worker for every port lookup. Like GetAllPortIds, it records the call and
            // traces the request type before the try block, so failures in these two calls are not
            // converted to faults.
            SDiagnostics.OnCallReceived(ClassTrace, "GetPorts", SPerformanceCounterManager.CounterName.General);
            ClassTrace.TraceInfo("GetPorts", "Type: {0}", requestType.ToString());

            try
            {
                // All port set lookups, including GetAllPorts, require one of accessRoles.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                InvokeTestAction();
                // A new data manager and an empty typed dataset are created per call. The fill
                // methods receive the dataset by ref and load the port rows into it.
                var theDBM = new DMIppbxServer();
                var ds = new DataSetIppbxServer();
                // Each case casts data to the type that its public wrapper boxed. A mismatch would
                // throw InvalidCastException, which the general catch traces as an error.
                switch (requestType)
                {
                    case PortRequestType.All:
                        {
                            theDBM.fillDataSetWithPorts(ref ds);
                            break;
                        }
                    case PortRequestType.LoginId:
                        {
                            // Maps the login GUID to a port ID. A result of 0 is treated as no
                            // port, e.g. an unknown GUID yields 0 and ends in an
                            // SArgumentException naming that GUID.
                            var id = LoginIDManager.GetPortID((Guid)data);
                            if (id == 0)
                            {
                                throw new SArgumentException(string.Format("Invalid Port LoginID: {0}", (Guid)data));
                            }
                            theDBM.fillDataSetWithPortsByPortID(ref ds, id);
                            break;
                        }
                    case PortRequestType.Name:
                        {
                            theDBM.fillDataSetWithPortsByName(ref ds, (string)data);
                            break;
                        }
                    case PortRequestType.PortId:
                        {
                            theDBM.fillDataSetWithPortsByPortID(ref ds, (int)data);
                            break;
                        }
                    case PortRequestType.PublicNumber:
                        {
                            theDBM.fillDataSetWithPortsByMatchingPublicNumber(ref ds, (string)data);
                            break;
                        }
                    case PortRequestType.SIPUserID:
                        {
                            theDBM.fillDataSetWithPortsBySIPUserID(ref ds, (string)data);
                            break;
                        }
                    case PortRequestType.SIPUsername:
                        {
                            theDBM.fillDataSetWithPortsBySIPUserName(ref ds, (string)data);
                            break;
                        }
                    // Any PortRequestType value without a case, such as a cast int outside the
                    // listed members, is rejected as an argument error.
                    default:
                        {
                            throw new SArgumentException("Invalid PortRequestType");
                        }
                }

                // Dynamic values are written into the filled dataset before TPortEnum is built
                // from it, so they are part of the returned port set. Moving this call after the
                // construction would leave them out.
                LoginIDManager.SetDynamicValuesToDataSet(ds);

                // The transport object is built before the dataset is cleared. Reordering these
                // lines would hand the constructor an empty dataset.
                var ports = new TPortEnum(ds);
                // The dataset is cleared and disposed once its rows have been taken over, so it is
                // not kept for the rest of the call.
                ds.Clear();
                ds.Dispose();

                // Masking is applied to the returned transport object after the copy. It changes
                // what the client receives and leaves the dataset and database as they were.
                StringHide.HideSecureRelevantValues(ports);

                return ports;
            }
            catch (SArgumentException argEx)
            {
                ClassTrace.TraceWarning("GetPorts", "{0}", argEx.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(argEx));
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetPorts", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region GetPortSelection(int PortBundleID, int CallingPartyID, int callingPartyType, string CallingNumber, string CalledParty)

        /// <summary>
        /// Entry point for the port selection algorithm
        /// </summary>
        public TPortSelectionEnum GetPortSelection(int PortBundleID, int CallingPartyID, int callingPartyType, string CallingNumber, string CalledParty)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPortSelection", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // Fills a dataset with the ports chosen for a call from a port bundle. The result
                // depends on the calling party and on the calling and called numbers.
                var theDBM = new DMIppbxServer();
                var ds = new DataSetIppbxServer();
                // callingPartyType arrives as an int and is cast to CallingPartyType without a
                // range check before the selection runs in the data manager.
                theDBM.fillDataSetWithPortSelection(ref ds, PortBundleID, CallingPartyID, (CallingPartyType)callingPartyType, CallingNumber, CalledParty);
                var selectedPorts = new TPortSelectionEnum(ds);
                return selectedPorts;
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetPortSelection", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region GetPortSelectionEx(int PortBundleID, int OriginatingPartyID, int OriginatingPartyType, string OriginatingNumber, int RedirectingPartyID, string RedirectingNumber, string CalledParty, string NetworkSrcNumber)

        /// <summary>
        /// Entry point for the port selection algorithm
        /// </summary>
        public TPortSelectionEnum GetPortSelectionEx(int PortBundleID, int OriginatingPartyID, int OriginatingPartyType, string OriginatingNumber, int RedirectingPartyID, string RedirectingNumber, string CalledParty, string NetworkSrcNumber)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPortSelectionEx", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // Extended selection that also passes the originating party, the redirecting party
                // and number, and the network source number to fillDataSetWithPortSelectionEx.
                var theDBM = new DMIppbxServer();
                var ds = new DataSetIppbxServer();
                // OriginatingPartyType is cast to CallingPartyType the same way as in
                // GetPortSelection, so both selections take the same party type values.
                theDBM.fillDataSetWithPortSelectionEx(ref ds, PortBundleID, OriginatingPartyID, (CallingPartyType)OriginatingPartyType, OriginatingNumber, RedirectingPartyID, RedirectingNumber, CalledParty, NetworkSrcNumber);
                var selectedPorts = new TPortSelectionEnum(ds);
                return selectedPorts;
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetPortSelectionEx", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region bool IsPublicNumberConfiguredOnTrunk(string PublicNumber, out bool Ambiguous)

        /// <summary>
        /// checks whether a public number is configured on a trunk
        /// </summary>
        public bool IsPublicNumberConfiguredOnTrunk(string PublicNumber, out bool Ambiguous)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "IsPublicNumberConfiguredOnTrunk", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // DMPublicNumbers.CheckNewPublicNumber supplies both the return value and the
                // Ambiguous flag. If it throws, the client receives a fault and no result.
                var theDBM = new DMPublicNumbers();
                return theDBM.CheckNewPublicNumber(PublicNumber, out Ambiguous);
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("IsPublicNumberConfiguredOnTrunk", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region bool SetUserLoginTimeUTC(int UserID, DateTime LoginTimeUTC)
        /// <summary>
        /// Stores a user's login time through DMIppbxServer.setLoginTime and returns its success
        /// flag. The DateTimeKind of LoginTimeUTC is not checked here.
        /// </summary>
        public bool SetUserLoginTimeUTC(int UserID, DateTime LoginTimeUTC)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetUserLoginTimeUTC", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var theDBM = new DMIppbxServer();
                return theDBM.setLoginTime(UserID, LoginTimeUTC);
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("SetUserLoginTimeUTC", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region DateTime GetUserLoginTimeUTC(int UserID)
        public DateTime GetUserLoginTimeUTC(int UserID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUserLoginTimeUTC", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var theDBM = new DMIppbxServer();
                // Reads the stored login time for the user from DMIppbxServer before its kind is
                // corrected.
                var result = theDBM.getLoginTime(UserID);
                // A value read back as Local or Unspecified is relabelled as UTC with the same
                // ticks and is not converted. For example, 10:00 Unspecified becomes 10:00 UTC
                // rather than being shifted by the server's offset.
                if (result.Kind != DateTimeKind.Utc)
                {
                    result = new DateTime(result.Ticks, DateTimeKind.Utc);
                }
                return result;
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetUserLoginTimeUTC", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region TUserNTAccountEnum getAllUserNTAccounts()
        /// <summary>
        /// Returns the NT accounts of all users in a TUserNTAccountEnum. The dataset is cleared and
        /// disposed after the copy, as in GetPorts.
        /// </summary>
        public TUserNTAccountEnum getAllUserNTAccounts()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getAllUserNTAccounts", SPerformanceCounterManager.CounterName.General);
                var theDBM = new DMIppbxServer();
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var ds = new DataSetIppbxServer();
                theDBM.fillDataSetWithAlluserNTAccounts(ref ds);
                // The transport object is built before Clear, so it holds the accounts before the
                // dataset is emptied.
                var ntAccounts = new TUserNTAccountEnum(ds);
                ds.Clear();
                ds.Dispose();
                return ntAccounts;
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("getAllUserNTAccounts", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region SetUserAutoLoginPhone
        /// <summary>
        /// Sets the user's auto-login phone and writes a change log entry only when the data
        /// manager reports success. When setAutoLoginPhone returns false, nothing is logged.
        /// </summary>
        public bool SetUserAutoLoginPhone(int UserID, string AutoLoginPhone)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetUserAutoLoginPhone", SPerformanceCounterManager.CounterName.General);
                var log = new UserChangeLog();
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var theDBM = new DMIppbxServer();
                var result = theDBM.setAutoLoginPhone(UserID, AutoLoginPhone);
                if (result)
                {
                    // The user's name is looked up and set as CurrentName before Add, so the entry
                    // records which user changed. WriteChangeLog then writes the collected entry.
                    log.CurrentName = ObjectNames.GetUserName(UserID);
                    // Logs the new phone value under KindOfChange.AutoLoginPhone with no old value
                    // and no foreign key.
                    log.Add(IpPbx.Configuration.Model.Info.KindOfChange.AutoLoginPhone, AutoLoginPhone, "AutoLoginPhone", null, Change.ForeignKeyType.None);
                    log.WriteChangeLog();
                }

                return result;
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("SetUserAutoLoginPhone", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region GetSchemaVersion
        /// <summary>
        /// Returns the schema version, its date and the OldVersions count through out parameters
        /// filled by DMIppbxServer. If an exception occurs, a fault is thrown and the caller
        /// receives none of them.
        /// </summary>
        public void GetSchemaVersion(out string SchemaVer, out string SchemaDate, out int OldVersions)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetSchemaVersion", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var theDBM = new DMIppbxServer();
                theDBM.GetSchemaVersion(out SchemaVer, out SchemaDate, out OldVersions);
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetSchemaVersion", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region GetCurrentDBSchema
        /// <summary>
        /// Returns the current database schema number from DMGlobalConfig after the accessRoles
        /// check.
        /// </summary>
        public int GetCurrentDBSchema()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentDBSchema", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var theDBM = new DMGlobalConfig();
                return theDBM.GetDBSchema();
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetCurrentDBSchema", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region GetCurrentDBSchemaDate
        /// <summary>
        /// Returns the date of the current database schema from
        /// DMGlobalConfig.GetDateOfCurrentDBScheme.
        /// </summary>
        public DateTime GetCurrentDBSchemaDate()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentDBSchemaDate", SPerformanceCounterManager.CounterName.General);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var theDBM = new DMGlobalConfig();
                return theDBM.GetDateOfCurrentDBScheme();
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetCurrentDBSchemaDate", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region GetDatabaseEngine
        /// <summary>
        /// Returns the database engine edition as an int from DMGlobalConfig, tracing the request
        /// and the value returned.
        /// </summary>
        public int GetDatabaseEngine()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetDatabaseEngine", SPerformanceCounterManager.CounterName.General);
                ClassTrace.TraceInfo("GetDatabaseEngine", "");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var theDBM = new DMGlobalConfig();
                int result = theDBM.GetDatabaseEngineEdition();
                ClassTrace.TraceInfo("GetDatabaseEngine", "Returns {0}", result);
                return result;
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("GetDatabaseEngine", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion

        #region getNumberMappings
        /// <summary>
        /// Returns the number mappings of one user. The data manager fills them into a new dataset
        /// by UserID, and the dataset is wrapped in TNumberMappingEnum.
        /// </summary>
        public TNumberMappingEnum getNumberMappings(int UserID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getNumberMappings", SPerformanceCounterManager.CounterName.General);
                var theDBM = new DMIppbxServer();
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var ds = new DataSetIppbxServer();
                // The dataset is passed by ref and handed to the TNumberMappingEnum constructor
                // once filled.
                theDBM.fillDataSetWithNumberMappingByUserID(ref ds, UserID);
                return new TNumberMappingEnum(ds);
            }
            catch (Exception x)
            {
                ClassTrace.TraceError("getNumberMappings", "Failed with {0}", x.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(x));
            }
        }
        #endregion
    }
}
