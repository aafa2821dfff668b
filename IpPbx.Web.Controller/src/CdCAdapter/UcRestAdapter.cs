namespace IpPbx.Web.Controller.CdCAdapter
{
    /// <summary>
    /// The web controller's adapter of the cloud client's REST data. The server facade imports its
    /// static members (using static) and takes none of them.
    /// </summary>
    public class UcRestAdapter : Common.Controller
    {
        public UcRestAdapter()
        {
        }

        public UcRestAdapter(string connectionString)
            : base(connectionString)
        {
        }
    }
}
