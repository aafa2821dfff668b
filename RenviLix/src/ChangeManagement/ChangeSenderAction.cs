namespace RenviLix.ChangeManagement
{
    /// <summary>
    /// What the PBX server's mail sender is told to reload, sent as the entity id of an IpPbxSrvMailServer change
    /// (a changed mail server sends its entry id, which is positive).
    /// </summary>
    public enum ChangeSenderAction
    {
        /// <summary>The configuration of the mail gateway service (its Microsoft 365 calendar access) changed.</summary>
        GatewayConfigServiceChanged = -1,
    }
}
