using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Defines the NT account
    /// </summary>
	public class UserNTAccount
	{
        /// <summary>
        /// Gets or sets entry id
        /// </summary>
        public int EntryID { get; set; }

        /// <summary>
        /// Gets or sets user id
        /// </summary>
        public int UserID { get; set; }

        /// <summary>
        /// Gets or sets NTAccount
        /// </summary>
        public string NTAccount { get; set; }
	}
}
