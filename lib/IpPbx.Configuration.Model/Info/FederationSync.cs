using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using IpPbx.Configuration.Model.Interfaces;

namespace IpPbx.Configuration.Model.Info
{
    // What the federation sync reads from the identity provider: contacts, contact folders,
    // calendar events, and where the next delta read continues.

    /// <summary>Where the next contact delta read continues, and when this one was made.</summary>
    public class ContactsDelta
    {
        public string DeltaLink { get; set; }
        public DateTimeOffset LastSyncAt { get; set; } = DateTimeOffset.Now;
    }

    /// <summary>Where the next calendar delta read continues, from which start date, and when this one was made.</summary>
    public class UserEventsDelta
    {
        public string DeltaLink { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset LastSyncAt { get; set; } = DateTimeOffset.Now;
    }

    public class UserEvents
    {
        public List<UserEvent> Events { get; set; } = new List<UserEvent>();
        public bool FullSync { get; set; }
        public UserEventsDelta DeltaQuery { get; set; }
    }

    /// <summary>
    /// A contact read from the identity provider. Its numbers are its home, business and mobile
    /// numbers, each with its type; a removed contact carries only its id.
    /// </summary>
    public class LoadedContact : IContactSyncInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public bool IsRemoved { get; set; }
        public string[] HomePhones { get; set; }
        public string[] BusinessPhones { get; set; }
        public string MobilePhone { get; set; }
        public DateTimeOffset? LastModifiedAt { get; set; }

        public bool HasNumbers => GetContactNumbers().Count > 0;

        public List<LoadedContactNumber> GetContactNumbers()
        {
            return (HomePhones ?? new string[0]).Select(x => CreateNumber("Home", x))
                .Concat((BusinessPhones ?? new string[0]).Select(x => CreateNumber("Business", x)))
                .Concat(new[] { CreateNumber("Mobile", MobilePhone) })
                .Where(x => !string.IsNullOrWhiteSpace(x.OrigNumber))
                .ToList();
        }

        /// <summary>The number as typed, and for searching its digits with a leading plus kept.</summary>
        private static LoadedContactNumber CreateNumber(string numberType, string number)
        {
            var trimmed = number?.Trim() ?? string.Empty;
            var digits = new string(trimmed.Where(char.IsDigit).ToArray());
            return new LoadedContactNumber
            {
                NumberType = numberType,
                OrigNumber = number,
                SearchNumber = trimmed.StartsWith("+") ? "+" + digits : digits,
            };
        }
    }

    public class LoadedContactFolder
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string ParentFolderId { get; set; }
        public bool IsRemoved { get; set; }
    }

    /// <summary>An identity of the identity provider and the user it is assigned to, if any.</summary>
    [DataContract]
    public class UserInfoFromFederationIdProvider
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public int? AssignedVelvodexUserId { get; set; }
    }

    [DataContract]
    public class UserListFromFederationIdProvider
    {
        [DataMember] public List<UserInfoFromFederationIdProvider> Users { get; set; } = new List<UserInfoFromFederationIdProvider>();
    }

    public class LoadFederatedIdentitiesResult
    {
    }
}
