namespace Beldanix.Utility
{
    /// <summary>
    /// Context of the online help page: the help link generator maps a category to the page's
    /// fragment, the wizard pages publish the category of the step they show.
    /// </summary>
    public enum HelpLinkCategory
    {
        Default,
        None,
        Overview,
        ContactsOverview,
        ContactsDetail,
        CallDistributors,
        DataProtection,
        IpPbxLdap,
        Forwardings,
        Languages,
        Licenses,
        LookupCriteria,
        ReverseLookupCriteria,
        TapiServers,
        ScheduledTasks,
        TapiAccess,
        RemoteConnectors,
        Welcome,
        ServerName,
        VelvodexDNS,
        AfterCertFileEntered___AfterCertFileFilled,
        AutoCert,
        CertificateConfiguration,
        RemoteConnectorAccessVelvodex,
        RemoteConnectorAccessExternal,
        RemoteConnectorAccessSelfSigned,
        RcCertificate,
        RcCertificateAuto,
        RcCertificateManual,
        SummaryLetsEncrypt,
        SummaryCertificate,
        SummarySelfSignCert
    }
}
