using System;
using System.Runtime.Serialization;

namespace RenviLix.Transport
{
    /// <summary>A feature of a user or profile: whether it is enabled, and whether the licence covers it.</summary>
    [DataContract]
    public class TFeature
    {
        [DataMember] public Guid Feature;
        [DataMember] public bool Enabled;
        [DataMember] public bool Licensed;
    }

    /// <summary>A feature profile with the state of each feature; profile 0 is the built-in one.</summary>
    [DataContract]
    public class TFeatureProfile
    {
        [DataMember] public int FeatureProfileID;
        [DataMember] public string Name;
        [DataMember] public TFeature[] Features;
    }
}
