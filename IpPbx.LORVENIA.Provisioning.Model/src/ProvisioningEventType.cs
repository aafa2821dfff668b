namespace IpPbx.Configuration.Model.Entities;

/// <summary>
/// How a device is told to fetch its configuration again. Stored with the device by the host
/// (UserLorveniaDevice.ProvisioningEvent) and declared by each plug-in's device catalogue.
/// </summary>
public enum ProvisioningEventType
{
    None,
    Autoprovisioning,
    IpAddressChanged,
    IpPbxCheckSync
}
