// Stand-in for the licence types of IpPbxSrvRCW, the COM interop assembly of the native PBX server (IpPbxSrv):
// the fields 018 RenviLix and the configuration clients read.
using System;

namespace IpPbxSrvRCW
{
    public enum TSCl4LicenseType
    {
        Permanent,
        Floating,
        Temporary
    }

    public enum TSCl4LicenseLimitationType
    {
        None,
        Date,
        Days
    }

    /// <summary>One licence installed on the server.</summary>
    public class TSCl4LicenseInfo
    {
        public uint m_LicenseId;
        public uint m_ProductID;
        public string m_FriendlyName;
        public uint m_SerialNumber;
        public uint m_LicenseCount;
        public TSCl4LicenseType m_Type;
        public TSCl4LicenseLimitationType m_LimitationType;
        public int m_bEvaluation;
        public DateTime m_ExpirationDate;
        public uint m_ExpirationDays;
        public DateTime m_ExpiresOnDate;
        public uint m_OEMID;
        public uint m_VersionNumber;
    }

    /// <summary>A feature the installed licences enable.</summary>
    public class TSClEnabledFeature
    {
        public string m_GUID;
        public string m_FeatureName;
        public uint m_EntryID;
        public uint m_ParentID;
    }

    /// <summary>Customer and dealer of a licence request.</summary>
    public class TSCl4LicenseCustomer
    {
        public string m_CompanyName;
        public string m_DealerCompanyName;
    }

    public class TSCl6LicenseCustomer : TSCl4LicenseCustomer
    {
    }

    /// <summary>The effective licence totals of the server.</summary>
    public class TSCl9TotalLicenseSummary
    {
        public uint m_EffectiveTotalUsers;
        public uint m_EffectiveTotalChannels;
    }

    public class TSCl14TotalLicenseSummary : TSCl9TotalLicenseSummary
    {
        public uint m_EffectiveTotalVelvodexPlusVisualGroupsStandard;
        public uint m_EffectiveTotalVelvodexPlusVisualGroupsEnhanced;
    }

    public class TSCl15TotalLicenseSummary : TSCl14TotalLicenseSummary
    {
    }

    public class TSCl16TotalLicenseSummary : TSCl15TotalLicenseSummary
    {
    }

    /// <summary>Keep-alive states of a master/standby server pair.</summary>
    public class TSClKeepAliveStates
    {
    }
}
