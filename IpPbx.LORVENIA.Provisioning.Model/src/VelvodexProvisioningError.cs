namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// Errors the host finds while gathering a device's data; each vendor maps them to its HTTP answer.
/// </summary>
public enum VelvodexProvisioningError
{
    LinkedDeviceNotFound,
    DectSystemIdNotFound
}
