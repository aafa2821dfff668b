namespace IpPbx.Web.Model
{
    /// <summary>
    /// The site (tenant) a user belongs to, named after its SIP domain.
    /// </summary>
    public class Tenant
    {
        public int SiteId { get; set; }
        public string Name { get; set; }
        public string DomainName { get; set; }
    }

    /// <summary>
    /// What a client needs before it logs on: the tenant's domains, the remote connector and
    /// authentication endpoints (host and ports, empty when the connector is off) and whether the
    /// account needs a second factor.
    /// </summary>
    public class TenantInfo
    {
        public int TenantId { get; set; }
        public string TenantName { get; set; }
        public string TenantDomain { get; set; }
        public string TenantAuthenticationDomain { get; set; }
        public int UserId { get; set; }
        public string OemId { get; set; }
        public string AppUriId { get; set; }
        public string ClientID { get; set; }
        public string OnlineHelpUri { get; set; }
        public string ConnectorEndpoint { get; set; }
        public int[] ConnectorPorts { get; set; }
        public string FallbackConnectorEndpoint { get; set; }
        public int[] FallbackConnectorPorts { get; set; }
        public string AuthenticationEndpoint { get; set; }
        public int[] AuthenticationPorts { get; set; }
        public string FallbackAuthenticationEndpoint { get; set; }
        public int[] FallbackAuthenticationPorts { get; set; }
        public bool TwoFactorAuthEnabledRequired { get; set; }
        public string UserPasswordResetUrl { get; set; }
    }

    public class Location
    {
        public int LocationId { get; set; }
        public string CountryCode { get; set; }
        public string AreaCode { get; set; }
        public string LongDistCallPrefix { get; set; }
        public string InternationalCallPrefix { get; set; }
        public string PublicAccessPrefix { get; set; }
    }

    /// <summary>
    /// One number a user can be reached on: an internal number with its public counterpart, the
    /// user's own or one of a group the user is a member of.
    /// </summary>
    public class Number
    {
        public string Name { get; set; }
        public string InternalNumber { get; set; }
        public string PublicNumber { get; set; }
        public bool IsGroupNumber { get; set; }
        public bool IsSubstituteNumber { get; set; }
    }

    public enum NumberFormatType
    {
        Unknown = 0,
        Local = 1,
        E164 = 2,
    }

    /// <summary>
    /// A number to make canonical; LocationId 0 means the user's own location.
    /// </summary>
    public class NumberInfo
    {
        public string SourceNumber { get; set; }
        public int LocationId { get; set; }
        public string CanonicalNumber { get; set; }
        public NumberFormatType NumberFormat { get; set; }
    }
}
