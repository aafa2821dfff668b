/*
 * Holds raw certificate bytes, a thumbprint string and an expiration date that may be null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
  public class Certificate
  {
    public byte[] CertificateData { get; set; }
    public string CertificateThumbprint { get; set; }
    [DataType(DataType.DateTime), Display(Name = "Expiration date")]
    public DateTime? ExpirationDate { get; set; }
  }
}
