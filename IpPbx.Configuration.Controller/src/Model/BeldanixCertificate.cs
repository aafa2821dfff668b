namespace IpPbx.Configuration.Controller.Model
{
    using global::System;
	using global::System.Collections.Generic;

	using global::System.ComponentModel.DataAnnotations;
	using global::System.ComponentModel.DataAnnotations.Schema;

	using global::System.Security.Cryptography.X509Certificates;
	using IpPbx.Configuration.Model.Entities;

    /// <summary>
    /// BELDANIX certificate
    /// </summary>
    public partial class BeldanixCertificate
    {

		/// <summary>
		/// Id
		/// </summary>
		[Required]
		[Display(Name = "Id")]
		public int Id { get; set; }

		/// <summary>
		/// Name
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(150)]
        [StringLength(150)]
		[Display(Name = "Name")]
		public string Name { get; set; }

		/// <summary>
		/// Thumb print
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
		[Display(Name = "Thumb print")]
		public string ThumbPrint { get; set; }

		/// <summary>
		/// Store name
		/// </summary>
		[Required]
		[Display(Name = "Store name")]
		public StoreName StoreName { get; set; }

		/// <summary>
		/// Store location
		/// </summary>
		[Required]
		[Display(Name = "Store location")]
		public StoreLocation StoreLocation { get; set; }

		/// <summary>
		/// Issuer
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(250)]
        [StringLength(250)]
		[Display(Name = "Issuer")]
		public string Issuer { get; set; }

		/// <summary>
		/// Valid until
		/// </summary>
		[Required]
		[DataType(DataType.DateTime)]
		[Display(Name = "Valid until")]
		public System.DateTimeOffset ValidUntil { get; set; }
		/// <summary>
		/// Installation states for this certificate; the constructor starts it as an empty list.
		/// </summary>
		public virtual ICollection<BeldanixCertificateInstallationState> BeldanixCertificateInstallationStates { get; set; }

		/// <summary>
		/// Config name
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(250)]
        [StringLength(250)]
		[Display(Name = "Config name")]
		public string ConfigName { get; set; } = "IpPbxServer";

        /// <summary>
        /// BELDANIX certificate
        /// </summary>
        public BeldanixCertificate()
        {
            // Avoids a null collection on new instances before the first save.
            this.BeldanixCertificateInstallationStates = new List<BeldanixCertificateInstallationState>();
        }
    }

    /// <summary>
    /// BELDANIX certificate installation state
    /// </summary>
    public partial class BeldanixCertificateInstallationState
    {

		/// <summary>
		/// Certitficate ID
		/// </summary>
		[Required]
		[Display(Name = "Certitficate ID")]
		public int CertitficateId { get; set; }

		/// <summary>
		/// Name
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
		[Display(Name = "Name")]
		public string Name { get; set; }

		/// <summary>
		/// Installation state
		/// </summary>
		[Required]
		[Display(Name = "Installation state")]
		public InstallationState InstallationState { get; set; }
    }
}
