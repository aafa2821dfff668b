using System;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// This class describes the usage of a feature profile
    /// </summary>
	public class FeatureProfileUsage
	{
        /// <summary>
        /// Gets or sets the number of users using a feature profile
        /// </summary>
        public int? UserCount { get; set; }
        
        /// <summary>
        /// Gets or sets the name of a user using a feature profile
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Gets or sets the display name of a feature profile
        /// </summary>
        public string DisplayName { get; set; }
        
        /// <summary>
        /// Gets or sets the global id of a feature profile
        /// </summary>
        public Guid? GlobalId { get; set; }
        
        /// <summary>
        /// Gets or sets the id of a feature profile
        /// </summary>
        public int FeatureProfileID { get; set; }
	}
}
