using System;
using System.Linq;
using IpPbx.Configuration.Controller.Common;

namespace IpPbx.Configuration.Controller.Adapter
{
   /// <summary>
   /// Managed data access to the external number globalphonebook.
   /// </summary>
   public class ExternalNumberDataAdapter : Common.Controller
   {
	  /// <summary>
	  /// Initializes a new instance of the <see cref="ExternalNumberDataAdapter"/> class.
	  /// </summary>
	  public ExternalNumberDataAdapter()
	  {
	  }

	  /// <summary>
	  /// Initializes a new instance of the <see cref="ExternalNumberDataAdapter"/> class.
	  /// </summary>
	  /// <param name="connectionString">The connection string.</param>
	  public ExternalNumberDataAdapter(string? connectionString) : base(connectionString) => ConnectionString = connectionString;

	  /// <summary>
	  /// Determines whether [is external phone number] [the specified number].
	  /// </summary>
	  /// <param name="number">Extern number.</param>
	  /// <returns>
	  ///   <c>true</c> if [is external phone number] [the specified number]; otherwise, <c>false</c>.
	  /// </returns>
	  /// <exception cref="Exception">Data base access error: IsExternalPhoneNumber().</exception>
	  public bool IsExternalPhoneNumber(string number)
	  {
		 try
		 {
			using (var context = CreateContext())
			{
			   // Only the argument is trimmed, not the stored column, so a stored number with
			   // surrounding spaces never matches; a null number throws here and surfaces through
			   // HandleException.
			   return context.ExternalNumbers.Any(x => x.Number == number.Trim() && !x.IsFaxNumber);
			}
		 }
		 catch (Exception ex)
		 {
			// Every failure, including a null argument, leaves through HandleException so callers
			// see one exception shape.
			throw HandleException(ex);
		 }
	  }
   }
}
