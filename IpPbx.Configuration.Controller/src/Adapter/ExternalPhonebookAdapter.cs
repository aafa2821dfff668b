using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Adapter
{
   /// <summary>
   /// Managed data access to the external globalphonebook.
   /// </summary>
   public class ExternalPhonebookAdapter : Common.Controller
   {
	  // The owner kinds stored in ExternalNumbers.OwnerType.
	  private const short UserOwner = 0;
	  private const short GroupOwner = 1;

	  /// <summary>
	  /// Initializes a new instance of the <see cref="ExternalPhonebookAdapter"/> class.
	  /// </summary>
	  public ExternalPhonebookAdapter()
	  {
	  }

	  /// <summary>
	  /// Initializes a new instance of the <see cref="ExternalPhonebookAdapter"/> class.
	  /// </summary>
	  /// <param name="connectionString">The connection string.</param>
	  public ExternalPhonebookAdapter(string? connectionString) : base(connectionString) => ConnectionString = connectionString;

	  public void GetExternalPhonebookEntries()
	  {
		 try
		 {
			// The context is opened and disposed without a query, so this method returns nothing
			// and reads no entries.
			using var context = CreateContext();
		 }
		 catch (Exception ex)
		 {
			// Still rethrows connection failures raised while the context is created.
			throw HandleException(ex);
		 }
	  }

	  /// <summary>
	  /// The visible phone numbers of the users and groups of the connected sites, each with the
	  /// name of its owner; hidden and fax numbers are left out.
	  /// </summary>
	  public List<ExternalPhonebookEntry> GetExternalNumList()
	  {
		 try
		 {
			using (var context = CreateContext())
			{
			   var numbers = context.ExternalNumbers.Where(x => !x.Hide && !x.IsFaxNumber);
			   var userNumbers = from number in numbers
								 where number.OwnerType == UserOwner
								 join user in context.ExternalUsers on new { Site = number.ConnectedIpPbxID, Id = number.OwnerID } equals new { Site = user.ConnectedIpPbxID, Id = user.UserID }
								 select new ExternalPhonebookEntry { Name = user.Name, UserId = user.UserID, TelephoneNumber = number.Number, OwnerType = number.OwnerType, OwnerId = number.OwnerID, ConnectedSite = number.ConnectedIpPbxID };
			   var groupNumbers = from number in numbers
								  where number.OwnerType == GroupOwner
								  join grp in context.Set<ExternalGroup>() on new { Site = number.ConnectedIpPbxID, Id = number.OwnerID } equals new { Site = grp.ConnectedIpPbxID, Id = grp.GroupID }
								  select new ExternalPhonebookEntry { Name = grp.Name, UserId = 0, TelephoneNumber = number.Number, OwnerType = number.OwnerType, OwnerId = number.OwnerID, ConnectedSite = number.ConnectedIpPbxID };
			   return userNumbers.Concat(groupNumbers).ToList();
			}
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }
   }
}
