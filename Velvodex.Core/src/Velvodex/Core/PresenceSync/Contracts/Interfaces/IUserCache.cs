namespace Velvodex.Core.PresenceSync.Contracts.Interfaces
{
    using System.Collections.Generic;

    using Velvodex.Core.PresenceSync.Contracts.Model;

    /// <summary>
    /// Holds the phone system users that the CDS subsystem fetches.
    /// </summary>
    public interface IUserCache
    {
        void AddOrUpdateVelvodexUsers(IEnumerable<VelvodexWareUser> velvodexUsers);

        void ClearVelvodexUsers();
    }
}
