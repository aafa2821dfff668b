using System.Collections.Generic;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// What a plug-in makes of one request: the device, the file to build and the data the host has
/// to gather for it (scopes, linked devices, credential handling).
/// </summary>
public class DeviceContext
{
    /// <summary>The plug-in instance that builds the file for this request.</summary>
    public IProvisioningFileBuilder Builder { get; set; }
    public Scope Scope { get; set; }
    public DataScope DataScope { get; set; }
    public string LinkedDeviceId { get; set; }
    public ICollection<DeviceClass> LinkedDeviceClasses { get; set; }
    public DataScope LinkedDeviceScope { get; set; }
    public bool KeepCredentials { get; set; }
    public bool SkipCreatingNewCredentialsIfDualCell { get; set; }
    public bool SkipCreatingNewCredentialsIfNotMaster { get; set; }
    public bool NoContentForSlaveBases { get; set; }
    /// <summary>Content type of the HTTP response.</summary>
    public string WebContentType { get; set; }
    public string Vendor { get; set; }
    public string MacAddress { get; set; }
    public string Ipei { get; set; }
    public string DeviceTypeId { get; set; }
    public string FirmwareVersion { get; set; }
    /// <summary>Name of the vendor package template the host loads and passes to GetProvisioning.</summary>
    public string TemplateFileName { get; set; }
    /// <summary>True when serving this file counts as (re-)provisioning the device.</summary>
    public bool UpdateDevice { get; set; }
    /// <summary>Query parameters of the request.</summary>
    public IDictionary<string, string> Parameters { get; set; }
    /// <summary>Set instead of content when the request is refused.</summary>
    public ProvisioningError ProvisioningError { get; set; }
    public bool Supports_mTls { get; set; }
}
