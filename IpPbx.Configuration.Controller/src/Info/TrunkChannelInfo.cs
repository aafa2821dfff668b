/*
 * Describes a trunk by optional ID, enabled flag, channel count and port bundle type.
 */
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Info
{
    public class TrunkChannelInfo
    {
        public int? TrunkId { get; set; }

        public bool Enabled { get; set; }

        public int ChannelCount { get; set; }

        public PortBundleType TrunkType { get; set; }
    }
}
