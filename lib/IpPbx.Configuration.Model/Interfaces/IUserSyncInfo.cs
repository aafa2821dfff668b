using System;
using System.Collections.Generic;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Model.Interfaces
{
    /// <summary>
    /// A directory user as a federation sync reads it.
    /// </summary>
    public interface IUserSyncInfo
    {
        bool IsRemoved { get; }
        string Id { get; }
        string DisplayName { get; }
        string Email { get; }
        string UniquePrincipalName { get; }
    }

    /// <summary>
    /// A contact as a federation contact sync reads it.
    /// </summary>
    public interface IContactSyncInfo
    {
        string Id { get; }
        string DisplayName { get; }
        bool IsRemoved { get; }
        bool HasNumbers { get; }
        DateTimeOffset? LastModifiedAt { get; }
        List<LoadedContactNumber> GetContactNumbers();
    }
}
