/*
 * Describes a certificate by name, thumbprint, issuer, store and expiry, together with an
 * installation state per key. It also defines the InstallationState and IpPbxServices enums.
 */
namespace Beldanix.Contracts.Models
{
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

#region Enums

/// <summary>
/// Installed is 0, so an unset InstallationState reads as Installed. Failed is an alias of
/// InstallationFailed (2).
/// </summary>
public enum InstallationState
{
    Installed,
    NotInstalled,
    InstallationFailed,
    NA,
    Failed = InstallationFailed
}

public enum IpPbxServices
{
    ConfigDataStore,
    VelvodexControlCenter,
    ManagementApi,
    GlobalPhonebook,
    EmailService,
    IpPbxManagementApi = ManagementApi,
    IpPbxScc = VelvodexControlCenter
}

#endregion
public class CertificateInfo
{
    #region Properties

    public string Name { get; set; }

    public string Thumbprint { get; set; }

    public string Issuer { get; set; }

    public StoreName StoreName { get; set; }

    public StoreLocation StoreLocation { get; set; }

    public DateTimeOffset ValidUntil { get; set; }

    public Dictionary<string, InstallationState> InstallationStates { get; set; }
    #endregion
}
}
