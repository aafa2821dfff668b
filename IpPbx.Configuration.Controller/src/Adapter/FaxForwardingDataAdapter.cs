using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Adapter
{
   /// <summary>
   /// Managed data access to fax forwarding configs.
   /// </summary>
   public class FaxForwardingDataAdapter : Common.Controller
   {
	  /// <summary>
	  /// Initializes a new instance of the <see cref="FaxForwardingDataAdapter"/> class.
	  /// </summary>
	  public FaxForwardingDataAdapter()
	  {
	  }

	  /// <summary>
	  /// Initializes a new instance of the <see cref="FaxForwardingDataAdapter"/> class.
	  /// </summary>
	  /// <param name="connectionString">The connection string.</param>
	  public FaxForwardingDataAdapter(string? connectionString) : base(connectionString) => ConnectionString = connectionString;

	  /// <summary>
	  /// Gets the fax forwarding entries.
	  /// </summary>
	  /// <param name="userId">The user id.</param>
	  public ICollection<FaxForwardingEntryInfo> GetFaxForwardingEntries(int userId)
	  {
		 try
		 {
			using var context = CreateContext();
			return context.FaxForwardingEntries
			   .Where(ff => ff.UserID == userId)
			   .Select(ff => new FaxForwardingEntryInfo
			   {
				  UserId = ff.UserID,
				  FaxForwardingId = ff.FaxForwardingID,
				  Type = ff.Type,
				  Address = ff.Address,
				  Data = ff.Data
			   })
			   .ToList();
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }

	  /// <summary>
	  /// Adds the fax forwarding entry.
	  /// </summary>
	  /// <param name="entryInfo">The entry information.</param>
	  /// <returns>fax forwarding id</returns>
	  /// <exception cref="Exception">Data base access error: AddFaxForwardingEntry().</exception>
	  public int AddFaxForwardingEntry(FaxForwardingEntryInfo entryInfo)
	  {
		 try
		 {
			using var context = CreateContext();
			var faxForwardingEntry = new FaxForwardingConfigEntry
			{
			   UserID = entryInfo.UserId,
			   Type = entryInfo.Type,
			   Address = entryInfo.Address,
			   Data = entryInfo.Data
			};

			// The generated FaxForwardingID is only filled in after SaveChanges, which is why it
			// is read from the entity afterwards.
			var r = context.FaxForwardingEntries.Add(faxForwardingEntry);
			context.SaveChanges();
			return r.FaxForwardingID;
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }

	  /// <summary>
	  /// Deletes the fax forwarding entry.
	  /// </summary>
	  /// <param name="faxForwardingId">The fax forwarding id.</param>
	  public void DeleteFaxForwardingEntry(int faxForwardingId)
	  {
		 try
		 {
			using var context = CreateContext();
			// First throws when the id does not exist, so deleting a missing entry reports an
			// error rather than doing nothing.
			var result = context.FaxForwardingEntries.First(ff => ff.FaxForwardingID == faxForwardingId);
			context.FaxForwardingEntries.Remove(result);
			context.SaveChanges();
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }
   }
}
