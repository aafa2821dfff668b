namespace IpPbxCDSSharedLib.Config
{
    /// <summary>Status of a registered client as the configuration database stores it (0 is an active client).</summary>
    public enum SClientStatus
    {
        Deactivated = 1,
    }
}
