/*
 * Serves the admin requests about licences by calling the PBX server's licence object through
 * CallLicense. CallLicense reports the call and asserts the roles, then creates a SClLicense for
 * the configured server address. It logs a non-zero result as a warning and turns exceptions into
 * faults. Reads need AdminViewRoles, while requests, decoding, installing and removing need
 * LicenseWriteRoles. Several methods serve older wire types: they call the newest form and copy
 * its fields into the older type. List outputs are replaced by empty arrays when null, which lets
 * IsFeatureInstalled and GetNextExpirationDate enumerate them directly. A successful install or
 * removal ends in ResetLicensing, which reloads the licence manager.
 */
using System;
using System.Linq;
using System.ServiceModel;
using IpPbxSrvRCW;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's licences: those the PBX server's licence object (SClLicense) holds, the
    /// licence requests and keys, and the licence manager of the store. The int each call returns is
    /// the licence object's result code (0: success).
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>
        /// Only the licensing administrator may request, decode, install or remove licences, or
        /// initialise and reset the licence manager.
        /// </summary>
        private static readonly BuildInRoles[] LicenseWriteRoles = { BuildInRoles.LicensingAdministrator };

        public int GetAllLicenseInfos(out TSCl4LicenseInfo[] LicenseInfos)
        {
            TSCl4LicenseInfo[] licenses = null;
            int code = CallLicense("GetAllLicenseInfos", AdminViewRoles, lic => lic.GetAllLicenses(ref licenses));
            // A null list from the licence object becomes an empty array, so callers can always
            // enumerate the output.
            LicenseInfos = licenses ?? new TSCl4LicenseInfo[0];
            return code;
        }

        /// <summary>The installed licence of the ID; the code is SClLicense.NoLicense where there is none.</summary>
        public int GetLicenseParameter(uint LicenseId, out TSCl4LicenseInfo LicenseInfo)
        {
            TSCl4LicenseInfo[] licenses = null;
            int code = CallLicense("GetLicenseParameter", AdminViewRoles, lic => lic.GetAllLicenses(ref licenses));
            // The licence is picked locally from the full list; the licence object itself is only
            // asked for all licences.
            LicenseInfo = (licenses ?? new TSCl4LicenseInfo[0]).FirstOrDefault(l => l.m_LicenseId == LicenseId);
            // A failing call keeps its code, and a successful call without a match gives
            // NoLicense. For example, code 0 with ID 12 missing returns NoLicense and a null
            // LicenseInfo, while code 0 with ID 12 present returns 0.
            return code != 0 || LicenseInfo != null ? code : (int)SClLicense.NoLicense;
        }

        public int SCL4License_GetCustomerInformation(out TSCl4LicenseCustomer Customer)
        {
            int code = ISCl10License_GetCustomerInformation(out TSCl6LicenseCustomer customer);
            // Only the company and dealer names carry over to the older customer type, and a null
            // customer stays null.
            Customer = customer == null ? null : new TSCl4LicenseCustomer { m_CompanyName = customer.m_CompanyName, m_DealerCompanyName = customer.m_DealerCompanyName };
            return code;
        }

        public int ISCl10License_GetCustomerInformation(out TSCl6LicenseCustomer Customer)
        {
            var customer = new TSCl6LicenseCustomer();
            int code = CallLicense("GetCustomerInformation", AdminViewRoles, lic => lic.GetCustomerInformation(ref customer));
            Customer = customer;
            return code;
        }

        public int ISCL4License_GenerateLicenseRequest(uint[] LicenseIds, TSCl4LicenseCustomer Customer, bool bSentViaMail, bool bCopyToSender, out string szPKRBuffer, out uint[] Results)
        {
            // The older customer type is widened to the newer one with the same two names, so both
            // request forms end in the same call.
            var customer = Customer == null ? null : new TSCl6LicenseCustomer { m_CompanyName = Customer.m_CompanyName, m_DealerCompanyName = Customer.m_DealerCompanyName };
            return ISCL10License_GenerateLicenseRequest(LicenseIds, customer, bSentViaMail, bCopyToSender, out szPKRBuffer, out Results);
        }

        /// <summary>The server's licence request (PKR) for the licences, mailed to the licence issuer when asked; Results holds a code per licence.</summary>
        public int ISCL10License_GenerateLicenseRequest(uint[] LicenseIds, TSCl6LicenseCustomer Customer, bool bSentViaMail, bool bCopyToSender, out string szPKRBuffer, out uint[] Results)
        {
            string request = null;
            uint[] results = null;
            int code = CallLicense("GenerateLicenseRequest", LicenseWriteRoles,
                lic => lic.GenerateLicenseRequest(LicenseIds ?? new uint[0], Customer, bSentViaMail, bCopyToSender, ref request, ref results));
            szPKRBuffer = request;
            Results = results;
            return code;
        }

        /// <summary>The licences the key holds, without installing them.</summary>
        public int DecodeLicenses(byte[] KeyBuffer, out TSCl4LicenseInfo[] Licenses)
        {
            TSCl4LicenseInfo[] licenses = null;
            int code = CallLicense("DecodeLicenses", LicenseWriteRoles, lic => lic.DecodeLicenses(KeyBuffer, ref licenses));
            Licenses = licenses;
            return code;
        }

        /// <summary>Installs the licences of the key; on success the licence manager reloads them and tells the services.</summary>
        public int AddLicenses(byte[] KeyBuffer, out TSCl4LicenseInfo[] Licenses, out uint[] Results)
        {
            TSCl4LicenseInfo[] licenses = null;
            uint[] results = null;
            int code = CallLicense("AddLicenses", LicenseWriteRoles, lic => lic.AddLicenses(KeyBuffer, ref licenses, ref results));
            Licenses = licenses;
            Results = results;
            // The licence manager reloads only after a successful install. ResetLicensing asserts
            // LicenseWriteRoles again, which this caller has just passed.
            if (code == 0)
            {
                ResetLicensing();
            }
            return code;
        }

        /// <summary>Removes the licence; on success the licence manager reloads the licences and tells the services.</summary>
        public int RemoveLicense(uint LicenseId)
        {
            int code = CallLicense("RemoveLicense", LicenseWriteRoles, lic => lic.RemoveLicense(LicenseId));
            if (code == 0)
            {
                ResetLicensing();
            }
            return code;
        }

        /// <summary>The effective user and channel totals; both result codes are the one of the summary.</summary>
        public int GetTotalLicenses(out uint EffectiveTotalUsers, out uint EffectiveTotalChannels, out uint UserResult, out uint ChannelResult)
        {
            int code = GetTotalLicenseSummary16(out TSCl16TotalLicenseSummary summary);
            // Without a summary both totals are 0.
            EffectiveTotalUsers = summary?.m_EffectiveTotalUsers ?? 0;
            EffectiveTotalChannels = summary?.m_EffectiveTotalChannels ?? 0;
            // The int code is cast to uint, so a negative code such as -1 arrives as 4294967295 in
            // both results.
            UserResult = ChannelResult = (uint)code;
            return code;
        }

        public int GetTotalLicenseSummary(out TSCl9TotalLicenseSummary TotalLicenseSummary)
        {
            int code = GetTotalLicenseSummary16(out TSCl16TotalLicenseSummary summary);
            // A new summary object is always returned; when the call gives no summary it keeps its
            // defaults, because CopySummary then copies nothing.
            TotalLicenseSummary = new TSCl9TotalLicenseSummary();
            CopySummary(summary, TotalLicenseSummary);
            return code;
        }

        public int GetTotalLicenseSummary14(out TSCl14TotalLicenseSummary TotalLicenseSummary)
        {
            int code = GetTotalLicenseSummary16(out TSCl16TotalLicenseSummary summary);
            TotalLicenseSummary = new TSCl14TotalLicenseSummary();
            CopySummary(summary, TotalLicenseSummary);
            return code;
        }

        public int GetTotalLicenseSummary15(out TSCl15TotalLicenseSummary TotalLicenseSummary)
        {
            int code = GetTotalLicenseSummary16(out TSCl16TotalLicenseSummary summary);
            TotalLicenseSummary = new TSCl15TotalLicenseSummary();
            CopySummary(summary, TotalLicenseSummary);
            return code;
        }

        public int GetTotalLicenseSummary16(out TSCl16TotalLicenseSummary TotalLicenseSummary)
        {
            var summary = new TSCl16TotalLicenseSummary();
            int code = CallLicense("GetTotalLicenseSummary", AdminViewRoles, lic => lic.GetTotalLicenseSummary(ref summary));
            TotalLicenseSummary = summary;
            return code;
        }

        /// <summary>Copies the totals of the newest summary into an older summary type (the wire knows each type by itself).</summary>
        private static void CopySummary(TSCl16TotalLicenseSummary from, TSCl9TotalLicenseSummary to)
        {
            if (from == null)
            {
                return;
            }
            to.m_EffectiveTotalUsers = from.m_EffectiveTotalUsers;
            to.m_EffectiveTotalChannels = from.m_EffectiveTotalChannels;
            // Only a TSCl14TotalLicenseSummary target also receives the two visual groups totals;
            // any other target gets just the user and channel totals.
            if (to is TSCl14TotalLicenseSummary to14)
            {
                to14.m_EffectiveTotalVelvodexPlusVisualGroupsStandard = from.m_EffectiveTotalVelvodexPlusVisualGroupsStandard;
                to14.m_EffectiveTotalVelvodexPlusVisualGroupsEnhanced = from.m_EffectiveTotalVelvodexPlusVisualGroupsEnhanced;
            }
        }

        /// <summary>The installed licences that need an update licence to work with this version.</summary>
        public int GetRequiredUpdateLicenses(out TSCl4LicenseInfo[] ReqLicenses)
        {
            TSCl4LicenseInfo[] licenses = null;
            int code = CallLicense("GetRequiredUpdateLicenses", AdminViewRoles, lic => lic.GetRequiredUpdateLicenses(ref licenses));
            ReqLicenses = licenses ?? new TSCl4LicenseInfo[0];
            return code;
        }

        public int GetEnabledFeaturesList(out TSClEnabledFeature[] EnabledFeatures)
        {
            TSClEnabledFeature[] features = null;
            int code = CallLicense("GetEnabledFeaturesList", AdminViewRoles, lic => lic.GetEnabledFeaturesList(ref features));
            EnabledFeatures = features ?? new TSClEnabledFeature[0];
            return code;
        }

        /// <summary>Whether the installed licences enable the feature.</summary>
        public int IsFeatureInstalled(Guid FeatureGUID, out bool bResult)
        {
            int code = GetEnabledFeaturesList(out TSClEnabledFeature[] features);
            // Feature GUIDs arrive as strings, and one that does not parse is skipped rather than
            // raising an error. The list is never null here, because GetEnabledFeaturesList
            // replaces null with an empty array.
            bResult = features.Any(f => Guid.TryParse(f.m_GUID, out Guid id) && id == FeatureGUID);
            return code;
        }

        /// <summary>The earliest date a limited licence expires on; SClLicense.NoLicense (and DateTime.MaxValue) where none expires.</summary>
        public int GetNextExpirationDate(out DateTime ExpirationDate)
        {
            int code = GetAllLicenseInfos(out TSCl4LicenseInfo[] licenses);
            // Licences with no limitation type never expire and are left out. Of limited licences
            // expiring in 30 and 10 days, the one in 10 days is reported.
            var limited = licenses.Where(l => l.m_LimitationType != TSCl4LicenseLimitationType.None).ToList();
            ExpirationDate = limited.Count == 0 ? DateTime.MaxValue : limited.Min(l => l.m_ExpiresOnDate);
            // As in GetLicenseParameter, a failing call keeps its code, and a successful one with
            // nothing limited gives NoLicense together with DateTime.MaxValue.
            return code != 0 || limited.Count > 0 ? code : (int)SClLicense.NoLicense;
        }

        /// <summary>The serial number of the server's licence; LicenseResult is the licence object's error code for it.</summary>
        public int GetServerSerialNumber(out string SerialNumber, out uint LicenseResult)
        {
            string serial = string.Empty;
            uint error = 0;
            int code = CallLicense("GetServerSerialNumber", AdminViewRoles, lic =>
            {
                // The lambda itself returns 0, so this method's code is always 0 unless a fault is
                // thrown; the licence object's own error goes to LicenseResult.
                lic.GetServerSerialNumber(ref serial, ref error);
                return 0;
            });
            SerialNumber = serial;
            LicenseResult = error;
            return code;
        }

        public string GetServerSerialNumberFromLicenseManager()
        {
            try
            {
                // The diagnostics call sits inside the try, so a failure while reporting also
                // reaches the caller as a fault.
                SDiagnostics.OnCallReceived(ClassTrace, "GetServerSerialNumberFromLicenseManager");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Read from the licence manager, without creating a licence object.
                return LicenseManager.ServerSerialNumber;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetServerSerialNumberFromLicenseManager", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public void InitLicensing()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "InitLicensing");
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseWriteRoles);
                // Goes to the licence manager directly, not through CallLicense, so no result code
                // is involved.
                LicenseManager.Initialize();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("InitLicensing", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>Reloads the licences and tells the services that licences and features changed.</summary>
        public void ResetLicensing()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "ResetLicensing");
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseWriteRoles);
                // A failure while reloading reaches the caller as a fault, including when
                // AddLicenses or RemoveLicense called this after their own success.
                LicenseManager.Reset();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("ResetLicensing", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>Checks the roles, calls the server's licence object and returns its result code; a failure reaches the caller as a fault.</summary>
        private static int CallLicense(string operation, BuildInRoles[] roles, Func<SClLicense, int> call)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, operation);
                SWSSecurityManager.AssertCallingPrincipalRole(roles);

                // A new licence object is created per call for the configured PBX server address,
                // so nothing is shared between calls.
                int result = call(new SClLicense(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress));
                if (result != 0)
                {
                    // Result codes are logged in hexadecimal, so 255 is written as FF. A non-zero
                    // code is still returned, not thrown.
                    ClassTrace.TraceWarning(operation, "Licence object answered {0:X}", result);
                }
                return result;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
    }
}
