using System;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataClientLib.Proxies
{
    /// <summary>Features to check for a user, by id (the caller adds them); the admin facade's CheckFeatureList sets their state.</summary>
    public class FeatureList : FeatureListBase
    {
        public FeatureList() : base(new Guid[0])
        {
        }
    }
}
