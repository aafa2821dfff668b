/*
 * Describes one revoked certificate by its thumbprint, an optional serial of at most 20 bytes, and
 * its certificate type.
 */
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class RevocationListEntry
    {
        [Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "PasswordThumbprint")]
        public string Thumbprint { get; set; }

        /// <summary>
        /// MaxLength counts array elements here, so the limit is 20 bytes.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Serial")]
        public byte[] Serial { get; set; }

        [Required]
        [Display(Name = "Certificate type")]
        public RevocationCertType CertificateType { get; set; }
    }
}
