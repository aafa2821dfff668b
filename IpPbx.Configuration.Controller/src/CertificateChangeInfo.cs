namespace IpPbx.Configuration.Controller
{
    using System.Security.Cryptography.X509Certificates;
    using IpPbx.X509Certificate;

    /// <summary>
    /// Helper class to return the changes and new certificates.
    /// </summary>
    public class CertificateChangeInfo
    {
        /// <summary>
        /// Gets or Sets the old root thumbprint.
        /// </summary>
        public string OldRootThumbprint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or Sets the new root thumbprint.
        /// </summary>
        public string NewRootThumbprint
        {
            get;
            set;
        }
        
        /// <summary>
        /// Gets or Sets the old server thumbprint.
        /// </summary>
        public string OldServerThumbprint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or Sets the new server thumbprint.
        /// </summary>
        public string NewServerThumbprint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or Sets the old client thumbprint.
        /// </summary>
        public string OldClientThumbprint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or Sets the new client thumbprint.
        /// </summary>
        public string NewClientThumbprint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the root certificate.
        /// </summary>
        public X509Certificate2 RootCertificate
        {
            get;
            set;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="CertificateChangeInfo" /> class.
        /// </summary>
        public CertificateChangeInfo()
        {
            // Every thumbprint starts as an empty string rather than null, so callers can compare
            // or log them without null checks; RootCertificate alone stays null until it is set.
            this.OldClientThumbprint = string.Empty;
            this.NewClientThumbprint = string.Empty;
            this.OldServerThumbprint = string.Empty;
            this.NewServerThumbprint = string.Empty;
            this.OldRootThumbprint = string.Empty;
            this.NewRootThumbprint = string.Empty;
        }
    }
}
