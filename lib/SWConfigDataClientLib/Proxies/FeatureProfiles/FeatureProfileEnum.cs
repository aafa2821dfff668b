using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using SWConfigDataClientLib.Data;

namespace SWConfigDataClientLib.Proxies.FeatureProfiles
{
    /// <summary>Client side of the store's feature profile facade (IFeatureProfileEnum).</summary>
    [ServiceContract(Name = "IFeatureProfileEnum", Namespace = "http://tempuri.org/")]
    public interface IFeatureProfileEnum
    {
        [OperationContract]
        TFeatureProfileEnum getEnum();
    }

    /// <summary>Proxy of the feature profile facade; PrimaryCollection holds the profiles read.</summary>
    public class FeatureProfileEnum : ClientBase<IFeatureProfileEnum>
    {
        public FeatureProfileEnum(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public List<FeatureProfileEntry> PrimaryCollection { get; } = new List<FeatureProfileEntry>();

        /// <summary>Reads all feature profiles, in the store's order (its getEnum takes no sort order).</summary>
        public void ExecuteAllFilter(OrderByList orderBy)
        {
            PrimaryCollection.Clear();
            PrimaryCollection.AddRange(Channel.getEnum().FeatureProfileEntries ?? new FeatureProfileEntry[0]);
        }
    }

    [DataContract(Namespace = TFeatureProfileEnum.Namespace)]
    public class TFeatureProfileEnum
    {
        internal const string Namespace = "http://schemas.datacontract.org/2004/07/RenviLix.Transport.FeatureProfiles";

        [DataMember] public FeatureProfileEntry[] FeatureProfileEntries;
        [DataMember] public FeatureProfileEntry[] FeatureProfileDeletedEntries;
    }

    /// <summary>One feature profile (a row of the FeatureProfiles table).</summary>
    [DataContract(Name = "TFeatureProfileEnum.TFeatureProfileEntry", Namespace = TFeatureProfileEnum.Namespace)]
    public class FeatureProfileEntry
    {
        [DataMember(Name = "m_FeatureProfileID")] public int FeatureProfileID;
        [DataMember(Name = "m_Name")] public string Name;
    }
}
