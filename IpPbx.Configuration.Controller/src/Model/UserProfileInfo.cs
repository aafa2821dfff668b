using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// This class is used to retireve user profile info
    /// </summary>
	public class UserProfileInfo
	{
        /// <summary>
        /// Gets or sets the id of the user
        /// </summary>
        public int UserID { get; set; }
        
        /// <summary>
        /// Gets or sets the id of the admin profile
        /// </summary>
        public int AdminProfileID { get; set; }
        
        /// <summary>
        /// Gets or sets the id of the feature profile
        /// </summary>
        public int FeatureProfileID { get; set; }
        
        /// <summary>
        /// Gets or sets the id of the calling right profile
        /// </summary>
        public int CallingRightProfileID { get; set; }
        
        /// <summary>
        /// Gets or sets whether the user is a conference user
        /// </summary>
        public bool ConferenceUser { get; set; }
        
        /// <summary>
        /// Gets or sets the name of the user
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Gets or sets the short name of the user
        /// </summary>
        public string ShortName { get; set; }
	}
}
