/*
 * Ok equals Valid (0), so a default value reads as valid. CertificateExpired equals Expired (1).
 */
namespace Beldanix.Contracts.Models
{
#region Enums

public enum CertificateValidationResult
{
    Valid,
    Expired,
    PrivateKeyMissing,
    AlmostExpired,
    Ok = Valid,
    MissingPrivateKey = PrivateKeyMissing,
    PrivateKeyNotFound = PrivateKeyMissing,
    NearExpiration = AlmostExpired,
    CertificateAlmostExpired = AlmostExpired,
    CertificateExpired = Expired
}

#endregion
}
