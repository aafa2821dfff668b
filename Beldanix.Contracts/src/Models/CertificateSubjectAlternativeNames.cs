/*
 * Pairs a DNS subject alternative name with an IP address one, matching
 * GenerateSelfSignedCertificate's parameters.
 */
namespace Beldanix.Contracts.Models
{
using System.Net;
public class CertificateSubjectAlternativeNames
{
    #region Public Properties

    public string SubjectAlternativeName { get; set; }

    public IPAddress SubjectAlternativeIpAddress { get; set; }

    #endregion
}
}
