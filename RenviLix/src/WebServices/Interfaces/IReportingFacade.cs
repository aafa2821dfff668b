/*
 * Declares the WCF contract for reporting. It reads report, reseller and client lists, sets
 * reseller e-mail and client deactivation times, and creates, resends and generates reports and
 * accountings. Report periods travel as DateTime pairs and report types as Int16. After the shared
 * session and version operations, two maintenance calls remove old reportings and repair reports
 * without documents.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Net.Mail;

using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.EntitiesConcreteClass;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.MediaEventLib;
using SWConfigDataSharedLib.Enums;
using SWConfigDataLib.Security;
using RenviLix.Transport;
using RenviLix.Transport.Reporting;

namespace RenviLix.WebServices.Interfaces
{
  [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
  public interface IReportingFacade
  {
    [OperationContract]
    void Ping();


    [OperationContract]
    [FaultContract(typeof(TException))]
    String[] GetSupportedClientVersions();

    [OperationContract]
    [FaultContract(typeof(TException))]
    int GetCurrentUserID();

    [OperationContract]
    [FaultContract(typeof(TException))]
    int GetCurrentUserName(out string UserName);

    [OperationContract]
    [FaultContract(typeof(TException))]
    void CheckVersion();

    [OperationContract]
    [FaultContract(typeof(TException))]
    bool HasRole(BuildInRoles role);

    [OperationContract]
    [FaultContract(typeof(TException))]
    String[] GetPossibleIpPbxUserNames();

    [OperationContract]
    [FaultContract(typeof(TException))]
    TimeSpan GetServerRequestTimeOut();

    [OperationContract]
    [FaultContract(typeof(TException))]
    TReportListEnum GetCompleteReportList();

    [OperationContract]
    [FaultContract(typeof(TException))]
    TResellerEnum GetCompleteResellerList();

    [OperationContract]
    [FaultContract(typeof(TException))]
    TClientEnum GetCompleteHSWClientList();

    [OperationContract]
    [FaultContract(typeof(TException))]
    void SetResellerEMail(Guid ResellerID, String EMailAddress);

    /// <summary>
    /// Both period bounds come back as out values in one reply, and their types match the
    /// PeriodBegin and PeriodEnd parameters of CreateReport.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void GetLastReportPeriod(Int16 ReportType, out DateTime PeriodBegin, out DateTime PeriodEnd);

    /// <summary>
    /// The date and the processImidiately flag are sent together. RemoveDeactivationTime takes only
    /// the client ID.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void SetDeactivationTime(Guid ClientID, DateTime deactivationDate, bool processImidiately);

    [OperationContract]
    [FaultContract(typeof(TException))]
    void RemoveDeactivationTime(Guid ClientID);

    /// <summary>
    /// The report type is an Int16, the same type GetLastReportPeriod takes, and the reseller is
    /// identified by Guid.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void CreateReport(Int16 ReportType, Guid Reseller, DateTime PeriodBegin, DateTime PeriodEnd);
    [OperationContract]
    [FaultContract(typeof(TException))]
    void ResendReport(Guid ReportDocId);
    /// <summary>
    /// SetDayOfReport and GetDayOfReport exchange the day as a plain int, and the contract declares
    /// no range for it.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void SetDayOfReport(int dayOfMonth);
    [OperationContract]
    [FaultContract(typeof(TException))]
    int GetDayOfReport();

    [OperationContract]
    [FaultContract(typeof(TException))]
    void GenerateReports(bool bAutomatic);

    /// <summary>
    /// Takes a start date and a count of days as an int.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void CreateMissingAccountings(DateTime since, int days);

    /// <summary>
    /// Returns strings as an ICollection, and the client proxy settles the concrete collection
    /// type.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    ICollection<string> RemoveOldReportings();


    [OperationContract]
    [FaultContract(typeof(TException))]
    void RepairReportsWithoutDocuments();
  }
}
