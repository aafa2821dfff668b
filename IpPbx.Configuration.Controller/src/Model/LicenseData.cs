/*
 * Pairs a license data kind with its value, held as a string.
 */
namespace IpPbx.Configuration.Controller.Model
{
    public class LicenseData
    {
        public LicenseDataType LicenseDataType { get; set; }

        public string LicenseDataValue { get; set; }
    }
}
