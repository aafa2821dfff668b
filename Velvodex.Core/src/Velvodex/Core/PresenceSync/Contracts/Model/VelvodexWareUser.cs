namespace Velvodex.Core.PresenceSync.Contracts.Model
{
    /// <summary>
    /// A phone system user of the local site, as the user cache holds it.
    /// </summary>
    public class VelvodexWareUser
    {
        public int UserId { get; set; }

        public string Name { get; set; }

        public string Mail { get; set; }
    }
}
