/*
 * Base class for data-access controllers. It fixes a connection string at construction and falls
 * back to the shared ConnectionManager string when none is given. CreateContext builds Entity
 * Framework contexts over that string. SQL is logged only at verbose trace level. HandleException
 * turns Entity Framework failures into UserDbException where it can.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Data.SqlClient;
using System.Data.Entity.Infrastructure;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using IpPbx.Web.Controller;
using IpPbx.Web.Controller.Context;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Common
{
    public class Controller
    {
        private static STraceInfo classTrace = new STraceInfo(TraceModules.DataContext_Module, typeof(Controller));

        protected string ConnectionString
            {
            get;
            set; 
            }

        protected Controller()
            : this( null )
            {
            }

        protected Controller( string connectionString )
            {
            // Null and empty are treated alike: passing "" also yields the registry-based shared
            // string.
            if( string.IsNullOrEmpty( connectionString ) )
                {
                ConnectionString = ConnectionManager.ConnectionString;
                }
            else
                {
                ConnectionString = connectionString;
                }
            }

        private static void LogSql( string text )
            {
            classTrace.TraceInfo( "LogSql", text );
            }

        private void ListValidationErrors( ref StringBuilder sb, DbEntityValidationException ex )
            {
            sb.AppendLine( ex.Message );
            if( ex.EntityValidationErrors != null )
                {
                foreach( var dbEntityValidationResult in ex.EntityValidationErrors )
                    {
                    // Only the first error of each failed entity is reported; an entity whose
                    // error list is empty adds a bare ": " line.
                    sb.AppendLine( string.Format( "{0}: {1}",
                        dbEntityValidationResult.ValidationErrors.FirstOrDefault()?.PropertyName,
                        dbEntityValidationResult.ValidationErrors.FirstOrDefault()?.ErrorMessage ) );
                    }
                }
            }

        /// <summary>
        /// Validation failures are thrown here with all collected messages rather than returned.
        /// Otherwise the inner chain is walked, and the first SqlException found is wrapped in a
        /// UserDbException and returned. The outermost exception itself is never tested, since the
        /// loop steps inward before checking. With no SqlException in the chain, the innermost
        /// exception is returned, not the one passed in. Example: DbUpdateException →
        /// UpdateException → SqlException returns UserDbException(SqlException).
        /// </summary>
        protected Exception HandleException( Exception ex )
            {
            if( ex is DbEntityValidationException )
                {
                var sb = new StringBuilder();
                var dbe = ex as DbEntityValidationException;
                if( dbe != null )
                    {
                    ListValidationErrors( ref sb, dbe );
                    }

                throw new UserDbException( UserDbException.Err.DbNotResolved, sb.ToString() );
                }
            while( ex.InnerException != null )
                {
                ex = ex.InnerException;
                if( ex is SqlException )
                    {
                    return new UserDbException( ex as SqlException );
                    }
                }
            return ex;
            }

        /// <summary>
        /// A new context is made on each call; derived classes can override to supply their own.
        /// </summary>
        internal virtual IPbxUserContext CreateContext()
            {
            var context = new IPbxUserContext( ConnectionString );
            context.Configuration.AutoDetectChangesEnabled = true;
            context.Configuration.LazyLoadingEnabled = true;

            // When the trace switch is at Verbose, each SQL statement the context emits is routed
            // through LogSql to the trace output.
            if( classTrace.TraceSwitch.Level == TraceLevel.Verbose )
                {
                context.Database.Log = LogSql;
                }

            return context;
            }
        }
    }
