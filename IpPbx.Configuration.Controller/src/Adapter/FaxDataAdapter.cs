using System;
using IpPbx.Configuration.Controller.Common;
using SWConfigDataSharedLib.Tracing;
using System.Data.SqlClient;

namespace IpPbx.Configuration.Controller.Adapter
{
   /// <summary>
   /// Managed data access to the global fax config.
   /// </summary>
   public class FaxDataAdapter : Common.Controller
   {
	  /// <summary>
	  /// Initializes a new instance of the <see cref="FaxDataAdapter"/> class.
	  /// </summary>
	  public FaxDataAdapter()
	  {
	  }

	  /// <summary>
	  /// Initializes a new instance of the <see cref="FaxDataAdapter"/> class.
	  /// </summary>
	  /// <param name="connectionString">The connection string.</param>
	  public FaxDataAdapter(string? connectionString) : base(connectionString) => ConnectionString = connectionString;


	  /// <summary>
	  /// Deletes the fax job with id.
	  /// </summary>
	  /// <param name="trace">The trace.</param>
	  /// <param name="faxJobId">The fax job id.</param>
	  public bool DeleteFaxJob(STraceInfo trace, int faxJobId)
	  {
		 var result = false;
		 
		 try
		 {
			using var context = CreateContext();

			var swParam = new SqlParameter("@FaxJobID", faxJobId);
			// Files must go first: once the attachment rows are gone, the join can no longer find
			// which files belonged to this job.
			var sql = "delete [dbo].[Files] from [dbo].[Files]  inner join [dbo].[FaxAttachments] on Files.FileID = FaxAttachments.FileID where FaxAttachments.JobID = @FaxJobID ";
			var rowsAffected = context.Database.ExecuteSqlCommand(sql, swParam);

			trace.TraceVerbose("DeleteFaxJobs", "{0} Files of Job {1} deleted", rowsAffected, faxJobId);

			// A fresh parameter is built for each command because one SqlParameter instance cannot
			// be attached to two commands.
			swParam = new SqlParameter("@FaxJobID", faxJobId);
			sql = "delete from [dbo].[FaxAttachments] where FaxAttachments.JobID = @FaxJobID ";
			rowsAffected = context.Database.ExecuteSqlCommand(sql, swParam);

			trace.TraceVerbose("DeleteFaxJobs", "{0} Attachments of Job {1} deleted", rowsAffected, faxJobId);

			swParam = new SqlParameter("@FaxJobID", faxJobId);
			sql = "delete from [dbo].[FaxJobs] where JobID = @FaxJobID ";
			// The three deletes run as separate commands with no shared transaction, so a failure
			// midway leaves files removed but the job still present.
			rowsAffected = context.Database.ExecuteSqlCommand(sql, swParam);
			
			// Returns false when no job row matched, even if orphaned attachments were deleted
			// above.
			if (rowsAffected == 1) result = true;
			
			trace.TraceVerbose("DeleteFaxJobs", "Job {0} {1} deleted", faxJobId, result ? "" : " not ");
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }

		 return result;
	  }
   }
}
