using System.Collections.Generic;
using System.IO;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// The MEF contract of a vendor plug-in: the host imports every export of this type and asks each
/// one in turn whether a request belongs to its devices.
/// </summary>
public interface IProvisioningFileBuilder
{
    /// <summary>Null when the user agent is not one of this vendor's devices.</summary>
    string GetMacAddressFromHttpUserAgentString(ILog logger, string userAgent);

    /// <summary>Null when the user agent or the requested file is not this vendor's.</summary>
    DeviceContext GetDeviceContext(ILog logger, string userAgent, string filename, string ext, IDictionary<string, string> parameters);

    DeviceContext GetLinkedDeviceContext(DeviceContext parentDeviceContext, string ipei, string macAddress, string deviceTypeId, string firmwareVersion);

    Stream GetProvisioning(StreamReader defaultConfigFile, DeviceConfiguration config, DeviceContext deviceContext);

    Stream GetProvisioning(StreamReader defaultConfigFile, DeviceConfiguration config, DeviceContext deviceContext, StreamReader customParameterFile);

    IEnumerable<string> GetCustomParamterSupportingDeviceIds();

    VelvodexRpsDeviceProvisioning GetOpenVpnDeviceProvisioning(StreamReader defaultConfigFile, OpenVpnDeviceConfig openVpnDeviceConfig);

    VelvodexRpsDeviceProvisioning GetRedirectDeviceProvisioning(RedirectDeviceConfig redirectDeviceConfig);

    ProvisioningError GetVendorSpecificError(VelvodexProvisioningError velvodexProvisioningError);

    IDeviceTypeInfo GetDeviceTypeInfo();

    Stream FormatCallJournal(ICollection<Call> calls);
}
