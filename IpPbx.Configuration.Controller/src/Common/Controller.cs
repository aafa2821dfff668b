/*
 * Base class for the data adapters. The constructor fixes one connection string per adapter. Each
 * Create…Context method builds a new context on a new connection made from that string and passes
 * it through Prepare. Callers wrap their queries in try/catch and rethrow with throw
 * HandleException(ex), which turns database and validation failures into UserDbException.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.Configuration.Controller.Common
{
    /// <summary>
    /// Base class of the data adapters: holds the connection string and creates the contexts,
    /// each on its own connection that the context owns.
    /// </summary>
    public class Controller
    {
        private static STraceInfo classTrace = new STraceInfo(TraceModules.DataContext_Module, typeof(Controller));

        protected string ConnectionString { get; set; }

        protected Controller()
            : this(null)
        {
        }

        protected Controller(string connectionString)
        {
            // A null or empty argument falls back to the process-wide ConnectionManager string, so
            // an adapter built without a string shares that database.
            ConnectionString = string.IsNullOrEmpty(connectionString) ? ConnectionManager.ConnectionString : connectionString;
        }

        private static void LogSql(string text)
        {
            // Prepare hooks this in only at Verbose trace level; then each SQL text Entity
            // Framework emits for that context arrives here.
            classTrace.TraceInfo("LogSql", text);
        }

        /// <summary>
        /// Lists the first error of each failing entity.
        /// </summary>
        private static void ListValidationErrors(StringBuilder sb, DbEntityValidationException ex)
        {
            sb.AppendLine(ex.Message);
            if (ex.EntityValidationErrors != null)
            {
                foreach (var result in ex.EntityValidationErrors)
                {
                    // If an entity has no listed errors, both FirstOrDefault calls give null and
                    // the line reads just ": ".
                    sb.AppendLine(string.Format("{0}: {1}",
                        result.ValidationErrors.FirstOrDefault()?.PropertyName,
                        result.ValidationErrors.FirstOrDefault()?.ErrorMessage));
                }
            }
        }

        /// <summary>
        /// Validation errors are thrown here as UserDbException. Other exceptions return the first
        /// SqlException of the inner chain wrapped as UserDbException, or else the innermost
        /// exception.
        /// </summary>
        protected Exception HandleException(Exception ex)
        {
            if (ex is DbEntityValidationException validationException)
            {
                var sb = new StringBuilder();
                ListValidationErrors(sb, validationException);
                // Because this throws instead of returning, a caller's throw HandleException(ex)
                // never reaches its own throw for validation errors.
                throw new UserDbException(UserDbException.Err.DbNotResolved, sb.ToString());
            }

            // Only inner exceptions are checked, so a SqlException passed in at the top level with
            // no inner one is returned unwrapped. Example: UpdateException → SqlException returns
            // UserDbException(SqlException).
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                if (ex is SqlException)
                {
                    return new UserDbException(ex);
                }
            }
            // When no SqlException is found, this is the innermost exception, or ex itself if it
            // has no inner one.
            return ex;
        }

        private T Prepare<T>(T context) where T : DbContext
        {
            context.Configuration.AutoDetectChangesEnabled = true;
            context.Configuration.LazyLoadingEnabled = true;

            // The switch is read for each new context, so a level change applies to contexts
            // created afterwards.
            if (classTrace.TraceSwitch.Level == TraceLevel.Verbose)
            {
                context.Database.Log = LogSql;
            }
            return context;
        }

        /// <summary>
        /// Each call opens no connection but builds a new one that the context owns. The caller
        /// must dispose the context, as the adapters do with using.
        /// </summary>
        internal virtual IpPbxContext CreateContext()
        {
            return Prepare(new IpPbxContext(ConnectionManager.CreateDbConnection(ConnectionString)));
        }

        internal virtual UserProfileContext CreateUserProfileContext()
        {
            return Prepare(new UserProfileContext(ConnectionManager.CreateDbConnection(ConnectionString)));
        }

        internal virtual GlobalSettingsContext CreateGlobalSettingsContext()
        {
            return Prepare(new GlobalSettingsContext(ConnectionManager.CreateDbConnection(ConnectionString)));
        }

        internal virtual SecurityContext CreateSecurityContext()
        {
            return Prepare(new SecurityContext(ConnectionManager.CreateDbConnection(ConnectionString)));
        }

        internal virtual UserViewContext CreateUserViewContext()
        {
            return Prepare(new UserViewContext(ConnectionManager.CreateDbConnection(ConnectionString)));
        }

        internal virtual UserPresenceContext CreateUserPresenceContext()
        {
            return Prepare(new UserPresenceContext(ConnectionManager.CreateDbConnection(ConnectionString)));
        }

        internal virtual ScaleUnitContext CreateScaleUnitContext()
        {
            return Prepare(new ScaleUnitContext(ConnectionManager.CreateDbConnection(ConnectionString)));
        }

        internal virtual ReportingContext CreateReportingContext()
        {
            // Built on the same ConnectionString as the other contexts, not on
            // ConnectionManager.ConnectionStringReport.
            return Prepare(new ReportingContext(ConnectionManager.CreateDbConnection(ConnectionString)));
        }
    }
}
