// Stand-in for IpPbxSrvRCW.SClLicense, the licence object of the native PBX server (IpPbxSrv), which is not
// rebuilt: it answers as a server with no licence installed (no licences, no enabled features, no serial number,
// no customer, no licence request).
// Nothing here can install or enable a licence: every key is refused.
using System;

namespace IpPbxSrvRCW
{
    public class SClLicense : IDisposable
    {
        /// <summary>The error code of a query that the server has no licence data for.</summary>
        public const uint NoLicense = 1;

        public SClLicense(string sServerAddress)
        {
            ServerAddress = sServerAddress;
        }

        /// <summary>Releases the connection to the PBX server (the stand-in holds none).</summary>
        public void Dispose()
        {
        }

        public string ServerAddress { get; }

        public int GetEnabledFeaturesList(ref TSClEnabledFeature[] features)
        {
            features = new TSClEnabledFeature[0];
            return 0;
        }

        public int GetAllLicenses(ref TSCl4LicenseInfo[] licenses)
        {
            licenses = new TSCl4LicenseInfo[0];
            return 0;
        }

        public void GetServerSerialNumber(ref string serialNumber, ref uint errorCode)
        {
            serialNumber = "";
            errorCode = NoLicense;
        }

        public int GetCustomerInformation(ref TSCl6LicenseCustomer customer)
        {
            return (int)NoLicense;
        }

        /// <summary>A licence request for the licences; with no licence installed there is nothing to request.</summary>
        public int GenerateLicenseRequest(uint[] licenseIds, TSCl6LicenseCustomer customer, bool sendViaMail, bool copyToSender, ref string request, ref uint[] results)
        {
            request = string.Empty;
            results = new uint[licenseIds.Length];
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = NoLicense;
            }
            return (int)NoLicense;
        }

        /// <summary>Reads the licences of a key; no key is accepted.</summary>
        public int DecodeLicenses(byte[] keyBuffer, ref TSCl4LicenseInfo[] licenses)
        {
            licenses = new TSCl4LicenseInfo[0];
            return (int)NoLicense;
        }

        /// <summary>Installs the licences of a key; no key is accepted.</summary>
        public int AddLicenses(byte[] keyBuffer, ref TSCl4LicenseInfo[] licenses, ref uint[] results)
        {
            licenses = new TSCl4LicenseInfo[0];
            results = new uint[0];
            return (int)NoLicense;
        }

        /// <summary>Removes an installed licence; none is installed.</summary>
        public int RemoveLicense(uint licenseId)
        {
            return (int)NoLicense;
        }

        /// <summary>The effective totals of the installed licences: none.</summary>
        public int GetTotalLicenseSummary(ref TSCl16TotalLicenseSummary summary)
        {
            summary = new TSCl16TotalLicenseSummary();
            return 0;
        }

        /// <summary>The installed licences that need an update licence: none is installed.</summary>
        public int GetRequiredUpdateLicenses(ref TSCl4LicenseInfo[] licenses)
        {
            licenses = new TSCl4LicenseInfo[0];
            return 0;
        }
    }
}
