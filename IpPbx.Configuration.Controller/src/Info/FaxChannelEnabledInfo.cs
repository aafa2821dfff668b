/*
 * Pairs an optional fax channel ID with its enabled flag.
 */
namespace IpPbx.Configuration.Controller.Info
{
    public class FaxChannelEnabledInfo
    {
        public int? FaxChannelId { get; set; }

        public bool Enabled { get; set; }
    }
}
