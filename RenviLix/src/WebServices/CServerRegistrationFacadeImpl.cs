/*
 * Lets reporting clients register with this server and ask for their reporting periods over WCF.
 * RegisterClient checks for a license, refuses to re-register a known client ID against a
 * different database, stores or updates the client row through DMReportLicensing, and writes a
 * change-log entry when something changed. It then decides access from the row's status, its
 * expiry and RegistrationManager, records the outcome in the event log and, on success, in access
 * accounting. GetReportingPeriods reads the client's stored periods and appends one open-ended
 * period. Every failure is traced and rethrown as FaultException<TException>.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.Security.Policy;
using SWConfigDataLib;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ChangeLog;
using RenviLix.WebServices.WCFUtils;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Transport;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using RenviLix.WebServices.Interfaces;
using System.IO.Compression;
using Xceed.Compression;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Config;

namespace RenviLix.WebServices
{
    /// <summary>
    /// A single shared instance serves all calls in parallel, so the methods keep their working
    /// data in locals.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true,
                     ConcurrencyMode = ConcurrencyMode.Multiple,
                     InstanceContextMode = InstanceContextMode.Single,
                     MaxItemsInObjectGraph = int.MaxValue)]
    public class CServerRegistrationFacadeImpl : IServerRegistrationFacade
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.ConfigDataReportWSLib, typeof(CServerRegistrationFacadeImpl));
        private BuildInRoles[] accessRoles = new BuildInRoles[] {BuildInRoles.Reporting_ReportGeneration_Admin, 
                                                                BuildInRoles.Reporting_ReportGeneration };

        /// <summary>
        /// The same key re-encrypts the incoming connection string before it is stored and decrypts
        /// the stored string when the old database is tested.
        /// </summary>
        internal static string key = "<connection-string-key>";

        /// <summary>
        /// No data access happens here; a successful return only shows that the service answers,
        /// and the caller's address is traced when verbose tracing is on.
        /// </summary>
        public void TestConnection()
        {
            try
            {
                if (ClassTrace.TraceSwitch.TraceVerbose)
                    ClassTrace.TraceVerbose("TestConnection", "called from {0}", WCFUtils.SDiagnostics.ClientIpAddress());

                ClassTrace.Function = "TestConnection";
                ClassTrace.TraceInfo("invoked");
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("TestConnection", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public Guid RegisterClient(Guid KnwonClientID, Guid KnwonResellerClientID, string name, string server, string cryptedConnectionString, out Guid ResellerID, out bool accessGranted, out string ServerSerialNumber)
        {
            ClassTrace.Function = "RegisterClient";
            try
            {

                if (ClassTrace.TraceSwitch.TraceVerbose)
                    ClassTrace.TraceVerbose("RegisterClient", "called from {0}", WCFUtils.SDiagnostics.ClientIpAddress());

                DMReportLicensing DM = new DMReportLicensing();
                
                // These defaults are what the caller receives when no license exists, because only
                // the licensed branch replaces them.
                Guid ret = Guid.Empty;
                ResellerID = Guid.Empty;
                ServerSerialNumber = "";

                if (RegistrationManager.AlbinoniLicenseExists)
                {
                    // The client's connection string is parsed so that its instance and database
                    // name can be traced, compared with the stored row and stored themselves.
                    SDBConnection cn = new SDBConnection(cryptedConnectionString);
                    ClassTrace.TraceInfo("RegisterClient", "({0},{1},{2},{3},{4},{5})", KnwonClientID, KnwonResellerClientID, name, server, cn.DBInstance, cn.DBName);
                    //find the client in the database
                    DataSetReportLicensing.ClientRow ClientRow = DM.GetClient(KnwonClientID);
                    bool Changed;

                    // Only a known client whose stored connection string differs from the incoming
                    // one is checked, and its database name must match, ignoring case and
                    // surrounding spaces, or registration is rejected.
                    if (ClientRow != null && !ClientRow.ClientConnection.Equals(cryptedConnectionString))
                    {
                        if (!ClientRow.DataBaseName.ToLower().Trim().Equals(cn.DBName.ToLower().Trim()))
                        {
                            ClassTrace.TraceWarning("AddClient", "HSW Client with known ID but different database name can not be registered");
                            throw new Exception("IX_ClientDataSource");
                        }

                        string Error;

                        // A move to a different instance is refused only while the previously
                        // stored database still passes TestConnection; if the old database cannot
                        // be reached, the new instance is accepted.
                        if (!ClientRow.DataSource.ToLower().Trim().Equals(cn.DBInstance.ToLower().Trim()) &&
                            SDBConnection.FromCryptedString(key, ClientRow.ClientConnection).TestConnection(false, out Error))
                        {
                            ClassTrace.TraceWarning("AddClient", "HSW Client with known ID same database name but different database instance can not be registered when the old database is still accessible");
                            throw new Exception("IX_ClientDataSource");
                        }
                    }

                    // AddClient creates or updates the row and reports through Changed whether
                    // anything differed; a change-log entry is written only in that case.
                    DataSetReportLicensing.ClientRow NewRow = DM.AddClient(KnwonClientID, KnwonResellerClientID, name, server, cn.ToCryptedString(key), cn.DBInstance, cn.DBName, out Changed);

                    if (Changed)
                    {
                        DMChangeLog Logger = new DMChangeLog();
                        Logger.AddLogEntry(KindOfChange.Reporting_ClientRegistration, String.Empty, "Reporting", String.Empty, String.Empty,
                            string.Format("Server: {0} (DBInstance: {1}, DBName: {2})", server, cn.DBInstance, cn.DBName));
                        Logger.WriteLogEntries();
                    }

                    ret = NewRow.ClientID;
                    DataSetReportLicensing DS = (DataSetReportLicensing)NewRow.Table.DataSet;
                    ResellerID = NewRow.ResellerID;

                    // A disabled client is logged as an error and rejected with
                    // SArgumentException, so the false accessGranted value never reaches the
                    // caller.
                    if (NewRow.Status == (short)SWConfigDataLib.Datamanager.ClientStatus.Disabled)
                    {
                        ClassTrace.TraceInfo("RegisterClient", "HSW Client is deactivated.");
                        accessGranted = false;
                        SEventLog.Log(SEventLog.IpPbxService.ConfigDataReportWebService, EventLogEntryType.Error, 
                                      EventCategoryConfigDataStore.MessageIDs.LicensingAccessDeactivated, name);

                        throw new SArgumentException("HSW Client is deactivated.");
                    }
                    
                    // An expired row is set to Missing in memory, which sends even a previously
                    // granted client through CheckClientRegistration below.
                    if (NewRow.ExpirationDate < DateTime.UtcNow)
                        NewRow.Status = (short)SWConfigDataLib.Datamanager.ClientStatus.Missing;

                    if (NewRow.Status == (short)SWConfigDataLib.Datamanager.ClientStatus.AccessGranted)
                        accessGranted = true;
                    else
                    {
                        // Only rows not already granted are rechecked and saved, so status changes
                        // made during the check, such as Missing, are persisted here; a granted
                        // row is not saved.
                        if (RegistrationManager.CheckClientRegistration(NewRow))
                            accessGranted = true;
                        else
                            accessGranted = false;

                        DM.updateDataSet(DS);
                    }

                    ServerSerialNumber = RegistrationManager.ServerSerialNumber;
                }
                else
                {
                    accessGranted = false;
                    SEventLog.Log(SEventLog.IpPbxService.ConfigDataReportWebService, EventLogEntryType.Warning, 
                                  EventCategoryConfigDataStore.MessageIDs.LicenseFileMissing, name);
                    ClassTrace.TraceError("HSWClient registration failed because of missing License");
                }

                if (accessGranted)
                {
                    SEventLog.Log(SEventLog.IpPbxService.ConfigDataReportWebService, EventLogEntryType.Information,
                                  EventCategoryConfigDataStore.MessageIDs.LicensingAccessGranted, name);
                }
                else
                {
                    SEventLog.Log(SEventLog.IpPbxService.ConfigDataReportWebService, EventLogEntryType.Warning,
                                  EventCategoryConfigDataStore.MessageIDs.LicensingAccessDenied, name);
                }

                // Access accounting is recorded only for granted access, keyed by the client ID
                // that is also returned.
                if (accessGranted)
                {   //add a new access entry
                    DM.AddClientAccessAccounting(ret);
                }

                return ret;
            }
            catch (Exception e)
            {
                //provide the correct event log message
                if (e.Message.Contains("IX_ClientDataSource"))
                {
                    // Both data-source rejections throw an Exception whose message is
                    // IX_ClientDataSource; any exception whose message contains that text gets an
                    // access-denied event entry before becoming a fault.
                    SEventLog.Log(SEventLog.IpPbxService.ConfigDataReportWebService, EventLogEntryType.Warning,
                                  EventCategoryConfigDataStore.MessageIDs.LicensingAccessDenied, name);
                }

                if (ClassTrace.TraceSwitch.TraceVerbose)
                    ClassTrace.TraceException(e);

                ClassTrace.TraceError("RegisterClient", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the stored periods of one client in row order and appends a final period ending
        /// at SqlDateTime.MaxValue.
        /// </summary>
        public TReportingPeriod[] GetReportingPeriods(Guid ClientID)
        {
            ClassTrace.TraceInfo("GetReportingPeriods", "Invoked");
            try
            {
                if (ClassTrace.TraceSwitch.TraceVerbose)
                    ClassTrace.TraceVerbose("GetReportingPeriods", "called from {0}", WCFUtils.SDiagnostics.ClientIpAddress());

                DMReportLicensing DM = new DMReportLicensing();
                DataSetReportLicensing DS = new DataSetReportLicensing();
                // This default is never returned, because the value is used only after the single
                // client row overwrites it.
                DateTime FirstAccess = SqlDateTime.MinValue.Value;

                DM.fillDataSetWithClientsByClientID(DS, ClientID);

                // Exactly one client row is required; zero or several rows end in
                // SArgumentException, which becomes a fault.
                if (DS.Client.Rows.Count == 1)
                {
                    // .Date drops the time of day, so the open period of a client without stored
                    // periods starts at midnight of its first access.
                    FirstAccess = DS.Client[0].FirstClientAccess.Date;

                    DM.fillDataSetWithReportPreriodList(DS, ClientID, FirstAccess);

                    // The capacity is one more than the row count to make room for the appended
                    // open period.
                    List<TReportingPeriod> Ret = new List<TReportingPeriod>(DS.ReportingPeriods.Rows.Count + 1);

                    foreach (DataSetReportLicensing.ReportingPeriodsRow Row in DS.ReportingPeriods.Rows)
                    {
                        Ret.Add(new TReportingPeriod(Row));
                    }

                    // For example, with three stored periods the fourth runs from the third
                    // period's m_PeriodEnd to SqlDateTime.MaxValue; with none, the single period
                    // starts at the first access date instead.
                    if (DS.ReportingPeriods.Rows.Count > 0) //add the missing record for reporting startet after the building of the period table
                        Ret.Add(new TReportingPeriod(Ret[DS.ReportingPeriods.Rows.Count - 1].m_PeriodEnd, SqlDateTime.MaxValue.Value));
                    else
                        Ret.Add(new TReportingPeriod(FirstAccess, SqlDateTime.MaxValue.Value));

                    return Ret.ToArray();
                }

                throw new SArgumentException("Client System. not found");
            }
            catch (Exception e)
            {
                if (ClassTrace.TraceSwitch.TraceVerbose)
                    ClassTrace.TraceException(e);

                ClassTrace.TraceError("GetReportingPeriods", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
    }
}
