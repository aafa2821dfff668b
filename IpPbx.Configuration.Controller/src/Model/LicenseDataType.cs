/*
 * Kinds of license data, numbered 0 for ActivationKey through 5 for ReactivationCode.
 */
using System.Data.Linq;

namespace IpPbx.Configuration.Controller.Model
{
	public enum LicenseDataType : int
	{
		ActivationKey = 0,
		ActivationDocument = 1,
		FullLicenseDocument = 2,
		PartialLicenseDocument = 3,
		ResellerInfo = 4,
		ReactivationCode = 5
	}
    
}
