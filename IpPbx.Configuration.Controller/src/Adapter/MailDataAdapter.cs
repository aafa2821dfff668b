using System;
using IpPbx.Configuration.Controller.Common;

namespace IpPbx.Configuration.Controller.Adapter
{
   /// <summary>
   /// managed data access for mail
   /// </summary>
   public class MailDataAdapter : Common.Controller
   {
	  /// <summary>
	  /// Initializes a new instance of the <see cref="MailDataAdapter"/> class.
	  /// </summary>
	  public MailDataAdapter()
	  {
	  }

	  /// <summary>
	  /// Initializes a new instance of the <see cref="MailDataAdapter"/> class.
	  /// </summary>
	  /// <param name="connectionString">The connection string.</param>
	  public MailDataAdapter(string connectionString) : base(connectionString)
	  {
		 ConnectionString = connectionString;
	  }

	  /// <summary>
	  /// Gets the mail FQDN and port.
	  /// </summary>
	  public (string fqdn, int port) GetMailFqdnAndPort()
	  {
		 try
		 {
			using var context = CreateContext();
			const string defFqdnValue = "localhost";
			// First read of each setting stores its default in the context, but this method never
			// saves it.
			var fqdn = GlobalConfigItems.GetGlobalConfigItemStringValue(context, "CDS", "MailServer",
			   "MailServerFqdn", defFqdnValue);
			
			const int defPortValue = 9202;
			var port = GlobalConfigItems.GetGlobalConfigItemIntValue(context, "CDS", "MailServer",
			   "MailServerPort", defPortValue);
			
			return (fqdn, port);
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }
   }
}
