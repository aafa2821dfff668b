namespace Velvodex.Core.PresenceSync.Contracts.Enums
{
    /// <summary>
    /// The sync direction in force; Unknown stands for Off and for any mode not known here.
    /// </summary>
    public enum MsTeamsStatusSyncMode
    {
        Unknown = 0,
        FromTeamsToVelvodex = 1,
        FromTeamsToVelvodexWithCallBidirectional = 2
    }
}
