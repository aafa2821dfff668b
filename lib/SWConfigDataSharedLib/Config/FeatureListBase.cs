using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SWConfigDataSharedLib.Config
{
    /// <summary>
    /// The licensable features, by id: the editions of the server, the features a user profile grants and
    /// the features of a tenant. A list holds the state (enabled, licensed) of each feature; it starts with
    /// the given ids neither enabled nor licensed, and the license manager sets what the licenses grant.
    /// </summary>
    public class FeatureListBase : Dictionary<Guid, Feature>
    {
        // Ids the tenant export (002) also names; the others are name-based ids of this library.
        public static readonly Guid SCLTenantFeatureVoiceMessageTranscription = new Guid("f8e5567b-4c00-11d3-80bc-00105a653379");
        public static readonly Guid SCLUserFeatureFederatedAuth = FeatureGuid(nameof(SCLUserFeatureFederatedAuth));
        public static readonly Guid SCLUserFeatureVoiceMessageTranscription = FeatureGuid(nameof(SCLUserFeatureVoiceMessageTranscription));
        public static readonly Guid SClFeatureBasicFunctionality = FeatureGuid(nameof(SClFeatureBasicFunctionality));
        public static readonly Guid SClFeatureCallRouting = FeatureGuid(nameof(SClFeatureCallRouting));
        public static readonly Guid SClFeatureConferencing = FeatureGuid(nameof(SClFeatureConferencing));
        public static readonly Guid SClFeatureOptionPackLotusNotesAccess = FeatureGuid(nameof(SClFeatureOptionPackLotusNotesAccess));
        public static readonly Guid SClFeatureOptionPackVelvodexConference = FeatureGuid(nameof(SClFeatureOptionPackVelvodexConference));
        public static readonly Guid SClFeatureOptionPackVelvodexMonitor = FeatureGuid(nameof(SClFeatureOptionPackVelvodexMonitor));
        public static readonly Guid SClFeatureOptionPackVelvodexVoicemail = FeatureGuid(nameof(SClFeatureOptionPackVelvodexVoicemail));
        public static readonly Guid SClFeatureThirdPartyVelvodexPhone = FeatureGuid(nameof(SClFeatureThirdPartyVelvodexPhone));
        public static readonly Guid SClFeatureVelvodexMobile = FeatureGuid(nameof(SClFeatureVelvodexMobile));
        public static readonly Guid SClFeatureVelvodexPhoneLORVENIA = FeatureGuid(nameof(SClFeatureVelvodexPhoneLORVENIA));
        public static readonly Guid SClFeatureVelvodexPlusDATEV = FeatureGuid(nameof(SClFeatureVelvodexPlusDATEV));
        public static readonly Guid SClFeatureVelvodexPlusVisualContacts = FeatureGuid(nameof(SClFeatureVelvodexPlusVisualContacts));
        public static readonly Guid SClFeatureVelvodexSkypeConnector = FeatureGuid(nameof(SClFeatureVelvodexSkypeConnector));
        public static readonly Guid SClFeatureVelvodexWareClassic = FeatureGuid(nameof(SClFeatureVelvodexWareClassic));
        public static readonly Guid SClFeatureVelvodexWareCompact = FeatureGuid(nameof(SClFeatureVelvodexWareCompact));
        public static readonly Guid SClFeatureVelvodexWareEssential = FeatureGuid(nameof(SClFeatureVelvodexWareEssential));
        public static readonly Guid SClTenantFeatureConferenceRooms = new Guid("f8e55654-4c00-11d3-80bc-00105a653379");
        public static readonly Guid SClTenantFeatureFaxServerChannels = new Guid("f8e55655-4c00-11d3-80bc-00105a653379");
        public static readonly Guid SClTenantFeatureHealthMonitor = FeatureGuid(nameof(SClTenantFeatureHealthMonitor));
        public static readonly Guid SClVelvodexDirect = FeatureGuid(nameof(SClVelvodexDirect));
        public static readonly Guid SClVelvodexDirect4MSTeams = FeatureGuid(nameof(SClVelvodexDirect4MSTeams));

        /// <summary>Features of a user (feature profiles).</summary>
        public static readonly Guid[] AllUserFeatureIDs = { SCLUserFeatureFederatedAuth, SCLUserFeatureVoiceMessageTranscription, SClFeatureBasicFunctionality, SClFeatureCallRouting, SClFeatureConferencing, SClFeatureOptionPackLotusNotesAccess, SClFeatureOptionPackVelvodexConference, SClFeatureOptionPackVelvodexMonitor, SClFeatureOptionPackVelvodexVoicemail, SClFeatureThirdPartyVelvodexPhone, SClFeatureVelvodexMobile, SClFeatureVelvodexPhoneLORVENIA, SClFeatureVelvodexPlusDATEV, SClFeatureVelvodexPlusVisualContacts, SClFeatureVelvodexSkypeConnector, SClVelvodexDirect, SClVelvodexDirect4MSTeams };

        /// <summary>Features of a tenant.</summary>
        public static readonly Guid[] AllTenantFeatureIDs = { SCLTenantFeatureVoiceMessageTranscription, SClTenantFeatureConferenceRooms, SClTenantFeatureFaxServerChannels, SClTenantFeatureHealthMonitor };

        /// <summary>User and tenant features (the server editions come from the server's licenses only).</summary>
        public static readonly Guid[] AllFeatureIDs = AllUserFeatureIDs.Concat(AllTenantFeatureIDs).ToArray();

        /// <summary>User features no longer in use, to be removed from lists and profiles.</summary>
        public static readonly Guid[] ObsoleteUserFeatureIDs = new Guid[0];

        public FeatureListBase(IEnumerable<Guid> featureIds)
        {
            foreach (Guid id in featureIds)
                this[id] = new Feature(id);
        }

        public static Dictionary<Guid, Feature> GetUserFeatureList() => AllUserFeatureIDs.ToDictionary(id => id, id => new Feature(id));

        public static Dictionary<Guid, Feature> GetTenantFeatureList() => AllTenantFeatureIDs.ToDictionary(id => id, id => new Feature(id));

        /// <summary>Name of the feature field of the id, or the id itself.</summary>
        public static string GetFeatureName(Guid id)
        {
            FieldInfo field = typeof(FeatureListBase).GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.FieldType == typeof(Guid) && (Guid)f.GetValue(null) == id);
            return field != null ? field.Name : id.ToString("B");
        }

        /// <summary>One line per feature: id, name, enabled, licensed.</summary>
        public string Verbose()
        {
            var sb = new StringBuilder();
            foreach (Feature feature in Values)
                sb.AppendFormat("{0:B} {1} enabled={2} licensed={3}", feature.FeatureID, GetFeatureName(feature.FeatureID), feature.Enabled, feature.Licensed).AppendLine();
            return sb.ToString();
        }

        /// <summary>Name-based id of a feature (RFC 4122 version 5 in the product's feature namespace).</summary>
        private static Guid FeatureGuid(string name)
        {
            byte[] space = new Guid("5f0c7a39-4a64-4d8e-9b0e-3c2f6a1d8e47").ToByteArray();
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] hash;
            using (var sha1 = SHA1.Create())
                hash = sha1.ComputeHash(space.Concat(nameBytes).ToArray());
            var bytes = new byte[16];
            Array.Copy(hash, bytes, 16);
            bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            return new Guid(bytes);
        }
    }
}
