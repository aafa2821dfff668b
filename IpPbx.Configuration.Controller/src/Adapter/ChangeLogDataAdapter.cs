/*
 * Deletes rows from the ChangeLog table, either all of them or those dated within a range, by
 * running SQL on a context created and disposed per call. Both operations return the affected row
 * count and rethrow failures as whatever HandleException returns.
 */
using System;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Model;
using IpPbx.Web.Model;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class ChangeLogDataAdapter : Common.Controller
    {
        public ChangeLogDataAdapter()
        {
        }

        public ChangeLogDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        public int TruncateChangeLog()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // With no WHERE clause, every row goes, and the count reflects all removed
                    // rows.
                    return context.Database.ExecuteSqlCommand("Delete from [dbo].[ChangeLog]");
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public int DeletePeriod(DateTime startDate, DateTime endDate)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The {0} and {1} placeholders are sent as SQL parameters. The range is
                    // half-open, so a row dated exactly endDate is kept, and equal dates delete
                    // nothing.
                    var rowsAffects = context.Database.ExecuteSqlCommand("DELETE FROM dbo.ChangeLog WHERE (Date >= {0}) AND (Date < {1})", startDate, endDate);
                    return rowsAffects;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
    }
}
