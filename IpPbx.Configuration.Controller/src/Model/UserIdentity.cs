using System;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Defines the data defining a user
    /// </summary>
	public class UserIdentity 
	{
        /// <summary>
        /// Gets or sets user id
        /// </summary>
        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }
        
        /// <summary>
        /// Gets or sets user name
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(80), StringLength(80)]
        [Display(Name = "Name")]
        public string Name { get; set; }
        
        /// <summary>
        /// Gets or sets the login used for this user account
        /// </summary>
        [MaxLength(80), StringLength(80)]
        [Display(Name = "Login")]
        public string Login { get; set; }
        
        /// <summary>
        /// Gets or sets the domain, which this user belongs to
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(120), StringLength(120)]
        [Display(Name = "Tenant domain")]
        public string TenantDomain { get; set; }
        
        /// <summary>
        /// Gets or sets the ID of the profile used to determine this users admin rights
        /// </summary>
        [Required]
        [Display(Name = "Admin profile ID")]
        public int AdminProfileId { get; set; }
        
        /// <summary>
        /// Gets or sets the name of the profile used to determine this users admin rights
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(100), StringLength(100)]
        [Display(Name = "Admin profile name")]
        public string AdminProfileName { get; set; }
        
        /// <summary>
        /// Gets or sets the security level required to login with this users identity
        /// </summary>
        [Required]
        [Display(Name = "Required security level")]
        public short RequiredSecurityLevel { get; set; }

        /// <summary>
        /// User Principal Name form user's identity, read-only
        /// </summary>
        public string UniquePrincipalName => string.IsNullOrEmpty(this.Login)
                                                 ? null
                                                 : Login + '@' + TenantDomain;

		/// <summary>
		/// Has no validation or display attributes, unlike the other members of this class.
		/// </summary>
		public int AdminUserId { get; set; }
        
        /// <summary>
        /// Gets or sets the user email address
        /// </summary>
        [MaxLength(256), StringLength(256)]
        [Display(Name = "User email address")]
        public string UserEmailAddress { get; set; }
        
        /// <summary>
        /// Gets or sets whether this user is allowed to login manually
        /// </summary>
        [Required]
        [Display(Name = "Ip pbx login allowed")]
        public bool IpPbxLoginAllowed { get; set; }
        
        /// <summary>
        /// Gets or sets whether this user is allowed to login with the windows identity provider
        /// </summary>
        [Required]
        [Display(Name = "Windows login allowed")]
        public bool WindowsLoginAllowed { get; set; }
        
        /// <summary>
        /// Gets or sets whether this user is allowed to login with a federated identity provider
        /// </summary>
        [Required]
        [Display(Name = "Federated login allowed")]
        public bool FederatedLoginAllowed { get; set; }
        
        /// <summary>
        /// Gets or sets whether this user is locked
        /// </summary>
        [Required]
        [Display(Name = "Locked")]
        public bool Locked { get; set; }
        
        /// <summary>
        /// Gets or sets the global ID of the feature profile to apply to this user
        /// </summary>
        [Display(Name = "Feature profile global ID")]
        public Guid? FeatureProfileGlobalId { get; set; }
    }
}
