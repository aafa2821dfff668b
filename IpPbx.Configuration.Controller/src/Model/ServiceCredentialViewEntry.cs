using System;
using System.ComponentModel.DataAnnotations;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Represents the view entry for service credential
    /// </summary>
    public class ServiceCredentialViewEntry
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        [Required]
        [Display(Name = "Id")]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the type of the credential.
        /// </summary>
        /// <value>
        /// The type of the credential.
        /// </value>
        [Required]
        [Display(Name = "Credential type")]
        public CredentialType CredentialType { get; set; }

        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
        [MaxLength(256)]
        [StringLength(256)]
        [DataType(DataType.Text)]
        [Display(Name = "User name")]
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the expiration date.
        /// </summary>
        /// <value>
        /// The expiration date.
        /// </value>
        [DataType(DataType.DateTime)]
        [Display(Name = "Expiration date")]
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Gets or sets the certificate thumbprint.
        /// </summary>
        /// <value>
        /// The certificate thumbprint.
        /// </value>
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Certificate thumbprint")]
        public string CertificateThumbprint { get; set; }
    }
}
