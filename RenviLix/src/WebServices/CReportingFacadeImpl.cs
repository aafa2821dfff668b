/*
 * Exposes reporting and licensing administration as a WCF service: version and identity queries,
 * reseller and client lists, deactivation scheduling, report generation and resending, accounting
 * backfill and report cleanup. Every operation follows one pattern: record the call with
 * SDiagnostics, assert the caller's role through SWSSecurityManager, then do the work. Data work
 * goes through a fresh DMReportLicensing and DataSetReportLicensing pair in each call, filled,
 * edited in memory and written back with updateDataSet. Any exception is traced and rethrown as a
 * FaultException<TException> built by SSoapException, so clients only ever see SOAP faults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Web;
using System.Web.Security;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Extensions;
using RenviLix.Security;
using System.Security.Principal;
using RenviLix.WebServices.WCFUtils;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using RenviLix.Transport.Reporting;
using SWConfigDataLib.Datamanager;
using RenviLix.Server;

namespace RenviLix.WebServices
{
    /// <summary>
    /// A single instance serves all requests concurrently, so the class keeps no per-call fields;
    /// the only shared state is the two static fields below, and every method creates its own data
    /// manager and dataset instead of sharing one across threads. IncludeExceptionDetailInFaults
    /// lets fault details reach the client along with the wrapped TException.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single,
        MaxItemsInObjectGraph = int.MaxValue)]
    public class CReportingFacadeImpl : WebServices.Interfaces.IReportingFacade
    {
        /// <summary>
        /// Shared trace source that every method uses for diagnostics, info and error output.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServicesModule, typeof(CReportingFacadeImpl));
        /// <summary>
        /// Role set passed to AssertCallingPrincipalRole by the read-only list and period queries;
        /// write operations assert single roles instead.
        /// </summary>
        private static BuildInRoles[] accessRoles =
        {
            BuildInRoles.ReportingAdmin,
            BuildInRoles.AccountReseller,
        };

        /// <summary>
        /// Liveness check with no diagnostics, no role check and no work, so it cannot fail inside
        /// the service.
        /// </summary>
        public void Ping()
        {
        }

        /// <summary>
        /// No role is asserted, so any caller can learn which admin client versions are accepted
        /// before authenticating further.
        /// </summary>
        public string[] GetSupportedClientVersions()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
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

        /// <summary>
        /// Returns the IpPbx user ID mapped to the calling principal once the UserOrAdmin role has
        /// been asserted.
        /// </summary>
        public int GetCurrentUserID()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
            ClassTrace.TraceInfo("GetCurrentUserID", "()");
            try
            {
                // The assertion throws when the role is missing; the catch below turns that into a
                // fault, so no ID is returned to an unauthorised caller.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.UserOrAdmin);
                return SWSSecurityManager.GetCurrentIpPbxUserID();

            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the user ID and fills UserName with the matching name; if anything throws, the
        /// fault is raised and the out value never reaches the caller.
        /// </summary>
        public int GetCurrentUserName(out String UserName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
            ClassTrace.TraceInfo("GetCurrentUserName", "()");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.UserOrAdmin);
                int retVal = SWSSecurityManager.GetCurrentIpPbxUserID();
                // The ID is read before the name, so a failure on the name lookup still discards
                // the ID already obtained.
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return retVal;

            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Succeeds silently when the caller's ClientVersion, taken from SServerContext, is a key
        /// in the supported-versions dictionary, and raises a fault otherwise.
        /// </summary>
        public void CheckVersion()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
            ClassTrace.TraceInfo("CheckVersion", "()");
            try
            {
                // The version is checked against the server client list, and the message reports
                // the same list.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.ServerClient).ContainsKey(SServerContext.Current.ClientVersion))
                {
                    // The exception carries the supported list and the rejected version as message
                    // arguments, and is wrapped into a fault by the catch below like any other
                    // error.
                    throw new SConfigDataException(SMessageResources.WrongVersion, WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.ServerClient), SServerContext.Current.ClientVersion);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Reports role membership as a boolean instead of a fault: only SSecurityAccessException
        /// means "no", while any other failure still surfaces as a fault through the outer catch.
        /// </summary>
        public bool HasRole(BuildInRoles role)
        {
            try
            {
                // The inner try isolates the access-denied case; without it the outer catch would
                // wrap a missing role into a fault.
                try
                {
                    SDiagnostics.OnCallReceived(ClassTrace, "HasRole", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                    SWSSecurityManager.AssertCallingPrincipalRole(role);
                    return true;
                }
                catch (SSecurityAccessException)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("HasRole", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// No role is asserted; the list comes from SWSSecurityManager for whatever principal is
        /// calling.
        /// </summary>
        public String[] GetPossibleIpPbxUserNames()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();

            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Delegates to SCommon, passing this class's trace source so any tracing there lands under
        /// this service's module.
        /// </summary>
        public TimeSpan GetServerRequestTimeOut()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                return SCommon.GetServerRequestTimeOut(ClassTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Loads the report list into a new dataset and wraps it in a transport enumeration for the
        /// client.
        /// </summary>
        public TReportListEnum GetCompleteReportList()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCompleteReportList", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // Data manager and dataset are created per call, which keeps concurrent requests
                // on this single instance apart.
                DMReportLicensing ds = new DMReportLicensing();
                DataSetReportLicensing dataSet = new DataSetReportLicensing();
                ds.fillDataSetWithReportList(dataSet);

                return new TReportListEnum(dataSet);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCompleteReportList", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Same load-and-wrap flow as the report list, filling the dataset with all resellers and
        /// returning them as a TResellerEnum.
        /// </summary>
        public TResellerEnum GetCompleteResellerList()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCompleteResellerList", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMReportLicensing ds = new DMReportLicensing();
                DataSetReportLicensing dataSet = new DataSetReportLicensing();
                ds.fillDataSetWithAllResellers(dataSet);

                return new TResellerEnum(dataSet);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCompleteResellerList", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }

        }

        /// <summary>
        /// Builds the client enumeration from a dataset filled by fillDataSetWithAllResellers,
        /// guarded by the same access roles as the other list queries.
        /// </summary>
        public TClientEnum GetCompleteHSWClientList()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetCompleteHSWClientList", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMReportLicensing ds = new DMReportLicensing();
                DataSetReportLicensing dataSet = new DataSetReportLicensing();
                ds.fillDataSetWithAllResellers(dataSet);

                return new TClientEnum(dataSet);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetCompleteHSWClientList", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }

        }

        /// <summary>
        /// Changes only the EMail column of one reseller; the address is stored as given, with no
        /// format check in this method.
        /// </summary>
        public void SetResellerEMail(Guid ResellerID, String EMailAddress)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetResellerEMail", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingAdmin);

                DMReportLicensing dm = new DMReportLicensing();
                DataSetReportLicensing dataSet = new DataSetReportLicensing();
                dm.fillDataSetWithReseller(dataSet, ResellerID);
                // Exactly one row is required: no match or duplicate matches both raise
                // SArgumentException, which reaches the caller as a fault.
                if (dataSet.Reseller.Rows.Count != 1)
                {
                    throw new SArgumentException("Reseller not found");
                }
                // The typed row edited here belongs to the dataset that updateDataSet writes back,
                // so the change is persisted through that call.
                DataSetReportLicensing.ResellerRow row = (DataSetReportLicensing.ResellerRow)dataSet.Reseller.Rows[0];
                row.EMail = EMailAddress;
                dm.updateDataSet(dataSet);

            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("SetResellerEMail", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the period of the last report of the given type; the short is cast straight to
        /// the ReportType enum, so the numeric values must match that enum.
        /// </summary>
        public void GetLastReportPeriod(short ReportType, out DateTime PeriodBegin, out DateTime PeriodEnd)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetLastReportPeriod", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMReportLicensing dm = new DMReportLicensing();
                DataSetReportLicensing dataSet = new DataSetReportLicensing();
                dm.fillDataSetWithLastReport(dataSet, (SWConfigDataLib.Datamanager.ReportType)ReportType);
                // When the lookup yields zero rows, or more than one, both out values fall back to
                // SqlDateTime.MinValue (1753-01-01) instead of failing, so callers must treat that
                // date as "no report".
                if (dataSet.ReportList.Rows.Count != 1)
                {
                    PeriodBegin = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                    PeriodEnd = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                }
                else
                {
                    DataSetReportLicensing.ReportListRow row = (DataSetReportLicensing.ReportListRow)dataSet.ReportList.Rows[0];
                    PeriodBegin = row.PeriodBegin;
                    PeriodEnd = row.PeriodEnd;
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetLastReportPeriod", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #region upper

        /// <summary>
        /// Schedules a client's deactivation date and, when processImidiately is set and the date
        /// is not in the future, deactivates the client at once; requires ReportingAdmin.
        /// </summary>
        public void SetDeactivationTime(Guid ClientID, DateTime deactivationDate, Boolean processImidiately)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetDeactivationTime", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                ClassTrace.TraceInfo("SetDeactivationTime", "({0},{1},{2})", ClientID, deactivationDate, processImidiately);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingAdmin);

                // Runs before the client lookup, so accounting is started for the client ID even
                // if the lookup or status check below then fails. Example: a date of today 23:00
                // has Date equal to today and passes the comparison with UTCToday.
                if(processImidiately && deactivationDate.Date <= SWConfigDataSharedLib.Config.Config.UTCToday)
                {
                    RenviLix.Server.RegistrationManager.StartAccounting(ClientID);
                }

                DMReportLicensing dm = new DMReportLicensing();
                DataSetReportLicensing dataSet = new DataSetReportLicensing();
                dm.fillDataSetWithClientsByClientID(dataSet, ClientID);
                // Zero or several matching clients are both rejected as "not found".
                if (dataSet.Client.Rows.Count != 1)
                {
                    throw new SArgumentException("HSW Client not found.");
                }

                DataSetReportLicensing.ClientRow row = (DataSetReportLicensing.ClientRow)dataSet.Client.Rows[0];
                // A client that is already deactivated cannot be rescheduled; the request fails
                // before any change-log entry is written.
                if ((IpPbxCDSSharedLib.Config.SClientStatus)row.Status == IpPbxCDSSharedLib.Config.SClientStatus.Deactivated)
                {
                    throw new SArgumentException("HSW Client already deactivated.");
                }

                // The change log is written under the caller's identity before the row is changed,
                // so the entry exists even if the later database update fails.
                SWConfigDataLib.Datamanager.ChangeLog.DMChangeLog cLog = new SWConfigDataLib.Datamanager.ChangeLog.DMChangeLog(SWSSecurityManager.GetCurrentPrincipal().Identity.Name);
                cLog.AddLogEntry(IpPbx.Configuration.Model.Info.KindOfChange.Update, String.Empty, "Reporting", String.Empty, String.Empty, String.Format("Server: {0} (Deactivation time [UTC]: {1})", row.Server, deactivationDate.ToString()));
                cLog.WriteLogEntries();

                // The date is set in every case; the status change below only happens on the
                // immediate path.
                row.DeactivationDate = deactivationDate;

                if (processImidiately)
                {
                    // The same date rule as above: the stored date, truncated to its day, must be
                    // on or before today in UTC.
                    if (row.DeactivationDate.Date <= SWConfigDataSharedLib.Config.Config.UTCToday)
                    {
                        row.Status = (short)SWConfigDataLib.Datamanager.SClientStatus.Deactivated;
                        // DataSource is set to a marker containing the client ID and DataBaseName
                        // is cleared before the dataset is written back.
                        row.DataSource = String.Format("Deactivated({0}", row.ClientID);
                        row.DataBaseName = "";
                        dm.updateDataSet(dataSet);

                        ClassTrace.TraceInfo("SetDeactivationTime", "Client {0} has been deactivated.", row.Name);

                        SWConfigDataSharedLib.Tracing.SEventLog.Log(SWConfigDataSharedLib.Tracing.SEventLog.IpPbxService.CentralDevice, System.Diagnostics.EventLogEntryType.Information, SWConfigDataSharedLib.Globalization.EventCategoryConfigDataStore.MessageIDs.HSWClientDeactivated, row.Name);
                    }
                    else
                    {
                        ClassTrace.TraceInfo("SetDeactivationTime", "Flag processImidiately ist set, but will be ignored because deactivation time not reached");
                    }
                }

                // Persists the new deactivation date, and with it any status change made on the
                // immediate path.
                dm.updateDataSet(dataSet);

            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("SetDeactivationTime", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Clears a scheduled deactivation date; the same lookup and status checks as
        /// SetDeactivationTime apply, so a deactivated client cannot be reverted this way.
        /// </summary>
        public void RemoveDeactivationTime(Guid ClientID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "RemoveDeactivationTime", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                ClassTrace.TraceInfo("RemoveDeactivationTime", "({0})", ClientID);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingAdmin);

                DMReportLicensing dm = new DMReportLicensing();
                DataSetReportLicensing dataSet = new DataSetReportLicensing();
                dm.fillDataSetWithClientsByClientID(dataSet, ClientID);
                if (dataSet.Client.Rows.Count != 1)
                {
                    throw new SArgumentException("HSW Client not found.");
                }
                DataSetReportLicensing.ClientRow row = (DataSetReportLicensing.ClientRow)dataSet.Client.Rows[0];
                if ((IpPbxCDSSharedLib.Config.SClientStatus)row.Status == IpPbxCDSSharedLib.Config.SClientStatus.Deactivated)
                {
                    throw new SArgumentException("HSW Client already deactivated.");
                }
                // Sets the column to database null instead of a sentinel date, then writes the
                // dataset back.
                row.SetDeactivationDateNull();
                dm.updateDataSet(dataSet);

            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("RemoveDeactivationTime", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Generates and sends a report for one reseller; the type chooses both the report kind and
        /// the role required, and the period arguments are passed on nowhere in this method.
        /// </summary>
        public void CreateReport(short ReportType, System.Guid Reseller, System.DateTime PeriodBegin, System.DateTime PeriodEnd)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "CreateReport", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                // Only the value 1 selects the manual report under ReportingAdmin; every other
                // value, including 0 and negatives, selects the automatic report under
                // ReportingOperator.
                if(ReportType == 1) //Manual
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingAdmin);

                    Report newReport = new Report();
                    newReport.GenerateAndSendManualReport(Reseller);
                }
                else
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingOperator);

                    Report newReport = new Report();
                    newReport.GenerateAndSendAutomaticReport(Reseller);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CreateReport", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Resends the mail for an existing report document, identified by its document ID, through
        /// a new Report instance.
        /// </summary>
        public void ResendReport(Guid ReportDocId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "ResendReport", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingAdmin);

                Report newReport = new Report();
                newReport.ResendReportMail(ReportDocId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("ResendReport", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Asserts ReportingAdmin and then only writes an error trace; dayOfMonth is not stored
        /// anywhere by this method.
        /// </summary>
        public void SetDayOfReport(int dayOfMonth)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetDayOfReport", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingAdmin);
                ClassTrace.TraceError("SetDayOfReport", "Method no longer available");

            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("SetDayOfReport", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Available to the AccountReseller role; the day is computed from the current local date
        /// instead of being read from stored settings.
        /// </summary>
        public int GetDayOfReport()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetDayOfReport", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.AccountReseller);

                // Last is an extension on DateTime from the imported extensions, and only the Day
                // of its result is returned to the caller.
                var reportPeriod = DateTime.Today.Last();
                return reportPeriod.Day;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetDayOfReport", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Runs report generation for every reseller, automatic or manual according to the flag,
        /// reusing one Report instance for the whole loop.
        /// </summary>
        public void GenerateReports(bool bAutomatic)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GenerateReports", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingAdmin);

                DMReportLicensing dm = new DMReportLicensing();
                DataSetReportLicensing dataSet = new DataSetReportLicensing();
                dm.fillDataSetWithAllResellers(dataSet);

                Report newReport = new Report();

                // Resellers are processed in dataset order; an exception for one reseller ends the
                // loop, and reports already sent for earlier resellers stay sent.
                foreach (DataSetReportLicensing.ResellerRow row in dataSet.Reseller.Rows)
                {
                    if(bAutomatic)
                    {
                        newReport.GenerateAndSendAutomaticReport(row.ResellerID);
                    }
                    else
                    {
                        newReport.GenerateAndSendManualReport(row.ResellerID);
                    }
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GenerateReports", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Repairs invalid automatic reports for each reseller, one at a time, until the repair
        /// call reports that nothing is left for that reseller.
        /// </summary>
        public void RepairReportsWithoutDocuments()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "RepairReportsWithoutDocuments", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingAdmin);

                DMReportLicensing dm = new DMReportLicensing();
                DataSetReportLicensing dataSet = new DataSetReportLicensing();
                dm.fillDataSetWithAllResellers(dataSet);

                Report newReport = new Report();
                foreach (DataSetReportLicensing.ResellerRow row in dataSet.Reseller.Rows)
                {
                    Guid reportID;
                    // RepairInvalidAutomaticReports returns true and the repaired report's ID
                    // while it still finds one, so each pass of this loop traces one repaired
                    // report.
                    while(newReport.RepairInvalidAutomaticReports(row.ResellerID, out reportID))
                    {
                        ClassTrace.Trace("RepairReportsWithoutDocuments", "Report repaired! {0}", reportID);
                    }                    
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GenerateReports", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Generates accountings day by day from since up to today, stopping after at most days
        /// iterations; requires ReportingOperator.
        /// </summary>
        public void CreateMissingAccountings(System.DateTime since, int days)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "CreateMissingAccountings", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingOperator);

                // The counter caps how many days one call processes, independent of how far since
                // lies in the past.
                int nCount = 0; //avoid to run in bigger loop, because of option "until"
                // Compared with local midnight today: a since of today 10:00 is already after
                // DateTime.Today and processes nothing. Example: since of two days ago at midnight
                // and days 10 gives three runs, ending because since passes today.
                while (since <= DateTime.Today)
                {
                    RenviLix.Server.RegistrationManager.GenerateAccountings(since);
                    since = since.AddDays(1);

                    nCount++;
                    // The check follows the first run, so when since is not after today at least
                    // one day is generated even for days of zero or less.
                    if (nCount >= days)
                        return;
                }

            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CreateMissingAccountings", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Deletes every report returned by fillDataSetWithReportList together with its documents,
        /// then deletes accountings, and returns a readable line per removed report.
        /// </summary>
        public ICollection<string> RemoveOldReportings()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "RemoveOldReportings", SWConfigDataSharedLib.Config.SPerformanceCounterManager.CounterName.undefined, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ReportingOperator);

                var listOfRemovingReportIDs = new List<string>();
                DMReportLicensing dm = new DMReportLicensing();
                DataSetReportLicensing dataSet = new DataSetReportLicensing();
                dm.fillDataSetWithReportList(dataSet);
                // The description is added before the deletes, so if a delete throws, the fault is
                // raised and the partial list is not returned.
                foreach (DataSetReportLicensing.ReportListRow row in dataSet.ReportList)
                {
                    listOfRemovingReportIDs.Add(String.Format("ID: {0}, Date: {1}", row.ReportID, row.GenerationDate));
                    // A report's documents are deleted before the report row itself.
                    dm.DeleteReportDocs(row.ReportID);
                    dm.DeleteReport(row.ReportID);
                }
                // Runs once after all report deletions, and only if every one of them succeeded.
                dm.DeleteAccountings();

                return listOfRemovingReportIDs;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("RemoveOldReportings", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        #endregion
    }

}
