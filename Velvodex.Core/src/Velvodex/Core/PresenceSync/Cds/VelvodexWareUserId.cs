namespace Velvodex.Core.PresenceSync.Cds
{
    /// <summary>
    /// Reflects the VelvodexWare internal user, identified by its siteId and userId
    /// </summary>
    public class VelvodexWareUserId
    {
        /// <summary>
        /// The site where the user is defined
        /// </summary>
        public int SiteId { get; set; }
        
        /// <summary>
        /// The VelvodexWare user id
        /// </summary>
        public int UserId { get; set; }
    }
}
