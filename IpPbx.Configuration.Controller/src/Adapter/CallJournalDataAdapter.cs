/*
 * Writes entries to a user's call journal and reads journal limits from the configuration
 * database, using an Entity Framework context that the base controller creates. AddPhoneCall
 * flattens three call parties into the scalar arguments of AddUserPhoneCallEx2. That method wraps
 * each value in a typed SqlParameter, runs a stored procedure and reads back its output parameters
 * and return status, with IsSqlParameterNull deciding which outputs came back as NULL. The two Get
 * methods run single-value SQL queries and return a fixed default when no value comes back. Each
 * public method opens its own context, disposes it before returning, and passes any exception
 * through HandleException before rethrowing what that returns.
 */
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Tracing;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace IpPbx.Configuration.Controller.Adapter
{

    /// <summary>
    /// Gets its database access from the base CreateContext and its error mapping from the base
    /// HandleException, so every public method here depends on how the base Controller is
    /// configured.
    /// </summary>
    public class CallJournalDataAdapter : Common.Controller
    {
        public CallJournalDataAdapter() :
            base()
        {
        }

        public CallJournalDataAdapter(string connectionString) :
            base(connectionString)
        {
            this.ConnectionString = connectionString;
        }


        /// <summary>
        /// Records one call for userId and reports the journal's state afterwards. Returns true
        /// only when the procedure's return status is positive. numCalls and numNewCalls are 0 when
        /// the procedure leaves them NULL. removedCallId is null for an output of NULL or 0, and 42
        /// for an output of 42.
        /// </summary>
        public bool AddPhoneCall(int ipPbxPhoneCallID, int userId, IpPbx.Configuration.Model.Info.CallParty callingParty, IpPbx.Configuration.Model.Info.SPCStateModel state, System.DateTime dateTime, IpPbx.Configuration.Model.Info.CallParty calledParty, IpPbx.Configuration.Model.Info.CallParty connectedParty, System.DateTime connectedDateTime, System.DateTime endDateTime, int maxPhoneCallListLen, out int numCalls, out int numNewCalls, out System.Nullable<int> removedCallId)
        {
            try {
                // A call without a connected party gets an empty CallParty, so that the three
                // connected-party fields can still be read below without dereferencing null.
                if ((connectedParty == null)) {
                    connectedParty = new IpPbx.Configuration.Model.Info.CallParty();
                }
                using (IpPbxContext context = this.CreateContext()) {
                    int result;
                    System.Nullable<int> numCallsN;
                    System.Nullable<int> numNewCallsN;
                    System.Nullable<int> removedCallIdN;
                    // state is converted to short to fit the SmallInt @State parameter. dateTime
                    // goes to @DateTime, while connectedDateTime and endDateTime go to @StartTime
                    // and @EndTime.
                    result = this.AddUserPhoneCallEx2(context, userId, callingParty.Number, callingParty.NumberCanonical, dateTime, ((short)(state)), callingParty.Name, ipPbxPhoneCallID, calledParty.Name, calledParty.Number, calledParty.NumberCanonical, connectedParty.Name, connectedParty.Number, connectedParty.NumberCanonical, connectedDateTime, endDateTime, maxPhoneCallListLen, out numCallsN, out numNewCallsN, out removedCallIdN);
                    numCalls = numCallsN.GetValueOrDefault();
                    numNewCalls = numNewCallsN.GetValueOrDefault();
                    // A deleted id of 0 is treated the same as no deletion, so callers only
                    // receive an id when it is nonzero.
                    removedCallId = (removedCallIdN.HasValue && (removedCallIdN == 0)) ? null : ((System.Nullable<int>)(removedCallIdN));
                    return (result > 0);
                }
            }
            catch (System.Exception ex) {
                // HandleException returns the exception to throw, so this throw is what ends the
                // method; the using block has already disposed the context by then.
                throw this.HandleException(ex);
            }
        }

        public int GetMaxPhoneCallId()
        {
            try {
                using (IpPbxContext context = this.CreateContext()) {
                    // MAX returns a single row, and that row is NULL when the table is empty, so
                    // an empty journal yields 0.
                    System.Nullable<int> result = context.Database.SqlQuery<System.Nullable<int>>("Select MAX(IpPbxPhoneCallID) from dbo.UserPhoneCalls").FirstOrDefault();
                    if (result.HasValue) return result.Value;
                    return 0;
                }
            }
            catch (System.Exception ex) {
                throw this.HandleException(ex);
            }
        }

        public int GetMaxPhoneCallListLength(int userID)
        {
            try {
                using (IpPbxContext context = this.CreateContext()) {
                    // Returns 20 in two cases: when no users row matches userID (no row, so
                    // FirstOrDefault gives null) and when the row's MaxPhoneCallListLen is NULL.
                    System.Nullable<int> result = context.Database.SqlQuery<System.Nullable<int>>("Select MaxPhoneCallListLen from dbo.users where UserID = {0}", userID).FirstOrDefault();
                    if (result.HasValue) return result.Value;
                    return 20;
                }
            }
            catch (System.Exception ex) {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Runs ixtenex_addUserPhoneCallEx2 and returns its RETURN value. The procedure binds
        /// arguments by position, so the order in the EXEC text must match the procedure's
        /// parameter list.
        /// </summary>
        private int AddUserPhoneCallEx2(IpPbxContext context, System.Nullable<int> userId, string callingNumber, string callingNumberCanonical, System.Nullable<System.DateTime> dateTime, System.Nullable<short> state, string callingName, System.Nullable<int> ippbxPhoneCallId, string calledName, string calledNumber, string calledNumberCanonical, string connectedName, string connectedNumber, string connectedNumberCanonical, System.Nullable<System.DateTime> startTime, System.Nullable<System.DateTime> endTime, System.Nullable<int> maxPhoneCallListLen, out System.Nullable<int> numPhoneCalls, out System.Nullable<int> numNewPhoneCalls, out System.Nullable<int> deletedCallId)
        {
            // Each argument gets a SqlParameter with an explicit SQL type. A null argument is
            // replaced by DBNull.Value, because SqlClient treats a parameter whose Value is a CLR
            // null as not supplied instead of sending NULL.
            SqlParameter userIdParameter = new SqlParameter() {
                ParameterName = "@UserID",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Input,
                Value = ((System.Nullable<int>)(userId)),
                Precision = ((byte)(10)),
                Scale = ((byte)(0))
            };
            if ((userId == null)) userIdParameter.Value = (System.Object)System.DBNull.Value;
            // The declared sizes fix the lengths of the string parameters: 50 for every number
            // field, 80 for the calling and called names and 150 for the connected name.
            SqlParameter callingNumberParameter = new SqlParameter() {
                ParameterName = "@CallingNumber",
                SqlDbType = SqlDbType.NVarChar,
                Direction = ParameterDirection.Input,
                Value = callingNumber,
                Size = 50
            };
            if ((callingNumberParameter.Value == null)) callingNumberParameter.Value = System.DBNull.Value;
            SqlParameter callingNumberCanonicalParameter = new SqlParameter() {
                ParameterName = "@CallingNumberCanonical",
                SqlDbType = SqlDbType.NVarChar,
                Direction = ParameterDirection.Input,
                Value = callingNumberCanonical,
                Size = 50
            };
            if ((callingNumberCanonicalParameter.Value == null)) callingNumberCanonicalParameter.Value = System.DBNull.Value;
            // @DateTime uses the DateTime SQL type, which only accepts years from 1753 on, so a
            // default DateTime (year 1) fails here. The same value would pass in the DateTime2
            // parameters @StartTime and @EndTime.
            SqlParameter dateTimeParameter = new SqlParameter() {
                ParameterName = "@DateTime",
                SqlDbType = SqlDbType.DateTime,
                Direction = ParameterDirection.Input,
                Value = ((System.Nullable<System.DateTime>)(dateTime))
            };
            if ((dateTime == null)) dateTimeParameter.Value = System.DBNull.Value;
            SqlParameter stateParameter = new SqlParameter() {
                ParameterName = "@State",
                SqlDbType = SqlDbType.SmallInt,
                Direction = ParameterDirection.Input,
                Value = ((System.Nullable<short>)(state)),
                Precision = ((byte)(5)),
                Scale = ((byte)(0))
            };
            if ((state == null)) stateParameter.Value = System.DBNull.Value;
            SqlParameter callingNameParameter = new SqlParameter() {
                ParameterName = "@CallingName",
                SqlDbType = SqlDbType.NVarChar,
                Direction = ParameterDirection.Input,
                Value = callingName,
                Size = 80
            };
            if ((callingNameParameter.Value == null)) callingNameParameter.Value = System.DBNull.Value;
            SqlParameter ippbxPhoneCallIdParameter = new SqlParameter() {
                ParameterName = "@IppbxPhoneCallID",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Input,
                Value = ((System.Nullable<int>)(ippbxPhoneCallId)),
                Precision = ((byte)(10)),
                Scale = ((byte)(0))
            };
            if ((ippbxPhoneCallId == null)) ippbxPhoneCallIdParameter.Value = System.DBNull.Value;
            SqlParameter calledNameParameter = new SqlParameter() {
                ParameterName = "@CalledName",
                SqlDbType = SqlDbType.NVarChar,
                Direction = ParameterDirection.Input,
                Value = calledName,
                Size = 80
            };
            if ((calledNameParameter.Value == null)) calledNameParameter.Value = System.DBNull.Value;
            SqlParameter calledNumberParameter = new SqlParameter() {
                ParameterName = "@CalledNumber",
                SqlDbType = SqlDbType.NVarChar,
                Direction = ParameterDirection.Input,
                Value = calledNumber,
                Size = 50
            };
            if ((calledNumberParameter.Value == null)) calledNumberParameter.Value = System.DBNull.Value;
            SqlParameter calledNumberCanonicalParameter = new SqlParameter() {
                ParameterName = "@CalledNumberCanonical",
                SqlDbType = SqlDbType.NVarChar,
                Direction = ParameterDirection.Input,
                Value = calledNumberCanonical,
                Size = 50
            };
            if ((calledNumberCanonicalParameter.Value == null)) calledNumberCanonicalParameter.Value = System.DBNull.Value;
            SqlParameter connectedNameParameter = new SqlParameter() {
                ParameterName = "@ConnectedName",
                SqlDbType = SqlDbType.NVarChar,
                Direction = ParameterDirection.Input,
                Value = connectedName,
                Size = 150
            };
            if ((connectedNameParameter.Value == null)) connectedNameParameter.Value = System.DBNull.Value;
            SqlParameter connectedNumberParameter = new SqlParameter() {
                ParameterName = "@ConnectedNumber",
                SqlDbType = SqlDbType.NVarChar,
                Direction = ParameterDirection.Input,
                Value = connectedNumber,
                Size = 50
            };
            if ((connectedNumberParameter.Value == null)) connectedNumberParameter.Value = System.DBNull.Value;
            SqlParameter connectedNumberCanonicalParameter = new SqlParameter() {
                ParameterName = "@ConnectedNumberCanonical",
                SqlDbType = SqlDbType.NVarChar,
                Direction = ParameterDirection.Input,
                Value = connectedNumberCanonical,
                Size = 50
            };
            if ((connectedNumberCanonicalParameter.Value == null)) connectedNumberCanonicalParameter.Value = System.DBNull.Value;
            SqlParameter startTimeParameter = new SqlParameter() {
                ParameterName = "@StartTime",
                SqlDbType = SqlDbType.DateTime2,
                Direction = ParameterDirection.Input,
                Value = ((System.Nullable<System.DateTime>)(startTime))
            };
            if ((startTime == null)) startTimeParameter.Value = System.DBNull.Value;
            SqlParameter endTimeParameter = new SqlParameter() {
                ParameterName = "@EndTime",
                SqlDbType = SqlDbType.DateTime2,
                Direction = ParameterDirection.Input,
                Value = ((System.Nullable<System.DateTime>)(endTime))
            };
            if ((endTime == null)) endTimeParameter.Value = System.DBNull.Value;
            SqlParameter maxPhoneCallListLenParameter = new SqlParameter() {
                ParameterName = "@MaxPhoneCallListLen",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Input,
                Value = ((System.Nullable<int>)(maxPhoneCallListLen)),
                Precision = ((byte)(10)),
                Scale = ((byte)(0))
            };
            if ((maxPhoneCallListLen == null)) maxPhoneCallListLenParameter.Value = System.DBNull.Value;
            // The three counters are Output parameters with no Value set; the procedure fills
            // them, and they are read only after ExecuteSqlCommand returns.
            SqlParameter numPhoneCallsOutParameter = new SqlParameter() {
                ParameterName = "@NumPhoneCalls",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output,
                Precision = ((byte)(10)),
                Scale = ((byte)(0))
            };
            SqlParameter numNewPhoneCallsOutParameter = new SqlParameter() {
                ParameterName = "@NumNewPhoneCalls",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output,
                Precision = ((byte)(10)),
                Scale = ((byte)(0))
            };
            SqlParameter deletedCallIdOutParameter = new SqlParameter() {
                ParameterName = "@DeletedCallId",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output,
                Precision = ((byte)(10)),
                Scale = ((byte)(0))
            };
            // The procedure's RETURN status is captured with the EXEC @procResult = form rather
            // than a ReturnValue direction, because the call is sent as SQL text rather than as a
            // stored-procedure command.
            SqlParameter procResultOutParameter = new SqlParameter() {
                ParameterName = "@procResult",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output
            };

            // DoNotEnsureTransaction stops Entity Framework from wrapping this call in a
            // transaction of its own. The parameters are matched to the EXEC text by name, so
            // their order in this argument list does not have to follow the text; @procResult, for
            // example, comes last here but first in the text.
            context.Database.ExecuteSqlCommand(System.Data.Entity.TransactionalBehavior.DoNotEnsureTransaction, "EXEC @procResult = [dbo].[ixtenex_addUserPhoneCallEx2] @UserID, @CallingNumber, @CallingNumberCanonical, @DateTime, @State, @CallingName, @IppbxPhoneCallID, @CalledName, @CalledNumber, @CalledNumberCanonical, @ConnectedName, @ConnectedNumber, @ConnectedNumberCanonical, @StartTime, @EndTime, @MaxPhoneCallListLen, @NumPhoneCalls OUTPUT, @NumNewPhoneCalls OUTPUT, @DeletedCallId OUTPUT"
                , userIdParameter
                , callingNumberParameter
                , callingNumberCanonicalParameter
                , dateTimeParameter
                , stateParameter
                , callingNameParameter
                , ippbxPhoneCallIdParameter
                , calledNameParameter
                , calledNumberParameter
                , calledNumberCanonicalParameter
                , connectedNameParameter
                , connectedNumberParameter
                , connectedNumberCanonicalParameter
                , startTimeParameter
                , endTimeParameter
                , maxPhoneCallListLenParameter
                , numPhoneCallsOutParameter
                , numNewPhoneCallsOutParameter
                , deletedCallIdOutParameter
                , procResultOutParameter);
            // Each output is checked before it is cast, because a NULL output holds DBNull, which
            // cannot be cast to int.
            numPhoneCalls = (IsSqlParameterNull(numPhoneCallsOutParameter)) ? null : ((System.Nullable<int>)(((int)(numPhoneCallsOutParameter.Value))));
            numNewPhoneCalls = (IsSqlParameterNull(numNewPhoneCallsOutParameter)) ? null : ((System.Nullable<int>)(((int)(numNewPhoneCallsOutParameter.Value))));
            deletedCallId = (IsSqlParameterNull(deletedCallIdOutParameter)) ? null : ((System.Nullable<int>)(((int)(deletedCallIdOutParameter.Value))));
            // A SQL Server procedure always yields an integer status, which is 0 when no RETURN
            // value is given, so this cast does not meet NULL.
            return ((int)(procResultOutParameter.Value));
        }


        public bool IsSqlParameterNull(SqlParameter param)
        {
            System.Object sqlValue = param.SqlValue;
            System.Data.SqlTypes.INullable nullable = (sqlValue as System.Data.SqlTypes.INullable);
            if ((nullable != null)) return nullable.IsNull;
            return ((sqlValue == null)
                        || (sqlValue == System.DBNull.Value));
        }
    }
}
