using System;
using IpPbx.Configuration.Controller.Common;

namespace IpPbx.Configuration.Controller.Adapter
{
   /// <summary>
   /// Managed data access to the external globalphonebook.
   /// </summary>
   public class ExternalPhonebookAdapter : Common.Controller
   {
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
   }
}
