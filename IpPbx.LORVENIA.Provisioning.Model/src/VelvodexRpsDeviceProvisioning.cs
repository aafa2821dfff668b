using System.Collections.Generic;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// Files a plug-in builds for upload to the redirect and provisioning service (RPS).
/// </summary>
public class VelvodexRpsDeviceProvisioning
{
    public string VendorName { get; set; }

    public List<ProvisioningFile> FileList { get; set; }
}

public class ProvisioningFile
{
    public string Name { get; set; }

    /// <summary>Without the dot, e.g. "cfg".</summary>
    public string Extension { get; set; }

    public byte[] Data { get; set; }
}
