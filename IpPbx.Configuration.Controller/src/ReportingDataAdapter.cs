/*
 * Runs raw SQL against the reporting database through CreateReportingContext, using one context
 * per call and disposing it before returning. Each method builds typed SqlParameter objects for
 * its inputs and lets Database.SqlQuery map result columns onto a type by name. Results are
 * materialized inside the using block, so the query completes while the connection is still open.
 * Exceptions go through HandleException, and what it returns is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using IpPbx.Configuration.Controller.Common;

namespace IpPbx.Configuration.Controller
{
    public class ReportingDataAdapter : Common.Controller
    {


        #region Constructor
        /// <summary>
        /// Uses ConnectionManager.ConnectionStringReport unless a connection string is passed.
        /// </summary>
        public ReportingDataAdapter()
            : this(ConnectionManager.ConnectionStringReport)
        {

        }

        public ReportingDataAdapter(string connectionString)
            : base(connectionString)
        {
            ConnectionString = connectionString;
        }
        #endregion

        #region Sp. Implementation
        /// <summary>
        /// Calls the stored procedure ixtenex_GetFeatureProfileHashes for one report and client and
        /// returns one model per result row, or an empty list when the procedure returns none.
        /// </summary>
        public List<IxtenexGetFeatureProfileHashesReturnModel> GetFeatureProfileHashes(Guid reportId, Guid clientId)
        {
            try
            {
                using (var context = CreateReportingContext())
                {
                    var reportIdParameter = new SqlParameter
                    {
                        ParameterName = "@reportId",
                        SqlDbType = SqlDbType.UniqueIdentifier,
                        Direction = ParameterDirection.Input,
                        Value = reportId
                    };

                    var clientIdParameter = new SqlParameter
                    {
                        ParameterName = "@clientId",
                        SqlDbType = SqlDbType.UniqueIdentifier,
                        Direction = ParameterDirection.Input,
                        Value = clientId
                    };

                    // Receives the procedure's return status through the EXEC @procResult = form;
                    // like any ADO.NET output parameter, it holds no value until the result reader
                    // is closed.
                    var procResultParam = new SqlParameter
                    {
                        ParameterName = "@procResult",
                        Direction = ParameterDirection.Output,
                        SqlDbType = SqlDbType.Int
                    };


                    // SqlParameters bind by name, so their order in this argument list need not
                    // match the SQL text.
                    var result = context.Database.SqlQuery<IxtenexGetFeatureProfileHashesReturnModel>("EXEC @procResult = [dbo].[ixtenex_GetFeatureProfileHashes] @reportId, @clientId"
                        , reportIdParameter, clientIdParameter, procResultParam).ToList();
                    return result;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        /// <summary>
        /// Looks up the most recent accounting day with Status 1 for ClientID that is not later
        /// than snapshotDate.
        /// </summary>
        public bool TryGetLatestSuccessfullAccountingDay(Guid ClientID, DateTime snapshotDate, out DateTime day)
        {
            try
            {
                using (var context = CreateReportingContext())
                {
                    var clientParameter = new SqlParameter
                    {
                        ParameterName = "@ClientID",
                        SqlDbType = SqlDbType.UniqueIdentifier,
                        Direction = ParameterDirection.Input,
                        Value = ClientID
                    };

                    var snapshotDateParameter = new SqlParameter
                    {
                        ParameterName = "@snapshotDate",
                        SqlDbType = SqlDbType.DateTime,
                        Direction = ParameterDirection.Input,
                        Value = snapshotDate
                    };

                    // max() over no matching rows yields one NULL row, so a client with no
                    // successful accounting day on or before snapshotDate yields false.
                    var latest = context.Database.SqlQuery<DateTime?>("SELECT max([AccountingDay]) LastDate FROM [dbo].[Accounting] where Accounting.Status = 1 and ClientID=@ClientID and AccountingDay<= @snapshotDate"
                        , clientParameter, snapshotDateParameter).First();
                    // When no day exists, day is set to DateTime.MinValue only to satisfy the out
                    // contract, so callers must check the return value before using it.
                    day = latest ?? default(DateTime);
                    return latest.HasValue;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns true when at least one client row has exactly this name and a Status other than
        /// 3.
        /// </summary>
        public bool TryGetActiveClientByName(string clientName)
        {
            try
            {
                using (var context = CreateReportingContext())
                {
                    // A null clientName is sent as DBNull. Under the usual ANSI null rules, Name =
                    // NULL matches nothing, so the method then returns false.
                    var clientNameParameter = new SqlParameter
                    {
                        ParameterName = "@ClientName",
                        SqlDbType = SqlDbType.NVarChar,
                        Direction = ParameterDirection.Input,
                        Value = (object)clientName ?? DBNull.Value
                    };

                    var query = "SELECT Count(ClientID) FROM [dbo].[Client] WHERE Name = @ClientName AND Status <> 3";
                    var result = context.Database.SqlQuery<int>(query, clientNameParameter);
                    // Count always yields exactly one row, so First cannot fail for lack of rows.
                    // For example, two matching clients give 2 and true, and none gives 0 and
                    // false.
                    return result.First()>=1;
                    
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        #endregion

        #region Result Models
        #region IxtenexGetFeatureProfileHashesReturnModel
        /// <summary>
        /// Row shape for ixtenex_GetFeatureProfileHashes. SqlQuery fills each property from the
        /// result column of the same name, and NumDays is nullable so a NULL in that column maps
        /// without error.
        /// </summary>
        public class IxtenexGetFeatureProfileHashesReturnModel
        {
            public Guid ClientID { get; set; }
            public string FeatureProfile { get; set; }
            public string Value { get; set; }
            public int? NumDays { get; set; }
        }
        #endregion
        #endregion
    }
}
