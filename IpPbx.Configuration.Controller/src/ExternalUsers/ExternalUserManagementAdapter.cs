namespace IpPbx.Configuration.Controller.ExternalUsers
{
    /// <summary>
    /// Data access for the users of connected sites. The server facade imports its static members
    /// (using static) and takes none of them; the external users themselves are read through
    /// ExternalPhonebookAdapter and the synchronisation's data managers.
    /// </summary>
    public class ExternalUserManagementAdapter : Common.Controller
    {
        public ExternalUserManagementAdapter()
        {
        }

        public ExternalUserManagementAdapter(string connectionString) : base(connectionString)
        {
        }
    }
}
