using System;
using SWConfigDataSharedLib.Globalization;

namespace SWConfigDataSharedLib.Config
{
    /// <summary>State of one licensable feature: whether it is enabled and whether a license grants it.</summary>
    public class Feature
    {
        public Feature(Guid featureID) : this(featureID, false, false)
        {
        }

        public Feature(Guid featureID, bool enabled, bool licensed)
        {
            FeatureID = featureID;
            Enabled = enabled;
            Licensed = licensed;
        }

        public Guid FeatureID { get; }

        public bool Enabled { get; set; }

        public bool Licensed { get; set; }

        public string NameLocalized => SResourceManager.Localize(FeatureListBase.GetFeatureName(FeatureID));
    }
}
