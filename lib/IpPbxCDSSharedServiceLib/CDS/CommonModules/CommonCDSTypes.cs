using System;

namespace IpPbxCDSSharedServiceLib.CDS.CommonModules
{
    /// <summary>Flags of a site link port (trunk) as the configuration database stores them.</summary>
    public class CommonCDSTypes
    {
        /// <summary>Transports a port carries.</summary>
        [Flags]
        public enum TransportDataType
        {
            SIP_TRANSPORT = 0x1,
        }

        /// <summary>Data a port synchronises with the other site.</summary>
        [Flags]
        public enum SyncDataType
        {
            SIP_CDSSYNC = 0x1,
        }
    }
}
