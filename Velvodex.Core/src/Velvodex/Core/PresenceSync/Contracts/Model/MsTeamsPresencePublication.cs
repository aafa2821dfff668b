namespace Velvodex.Core.PresenceSync.Contracts.Model
{
    public class MsTeamsPresence
    {
        public string Activity { get; set; }

        public string Availability { get; set; }
    }

    /// <summary>
    /// A presence to set on a Teams user, or to clear when ToBeCleared is set.
    /// </summary>
    public class MsTeamsPresencePublication
    {
        public string UserId { get; set; }

        public MsTeamsPresence Presence { get; set; }

        public bool ToBeCleared { get; set; }
    }
}
