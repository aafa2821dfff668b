/*
 * Plugs an internal device family into the provisioning framework through MEF. The Export
 * attribute registers the class as an IProvisioningFileBuilder, and because it also implements
 * IDeviceTypeInfo, it returns itself as its own device type info. Its supported devices come from
 * the static catalog in _InternalDevices.
 */
using IpPbx.LORVENIA.Provisioning.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ComponentModel.Composition;

namespace IpPbx.LORVENIA.Provisioning._Internal
{
    /// <summary>
    /// No constructor is marked for import, so the container creates instances through the public
    /// parameterless constructor.
    /// </summary>
    [Export(typeof(IProvisioningFileBuilder))]
    public class _InternalVendor : IProvisioningFileBuilder, IDeviceTypeInfo
    {
        private readonly ILog _logger;

        public _InternalVendor()
        {
        }

        private _InternalVendor(ILog logger)
        {
            this._logger = logger;
        }

        public string GetMacAddressFromHttpUserAgentString(ILog logger, string userAgent)
        {
            return null;
        }

        public DeviceContext GetDeviceContext(ILog logger, string userAgent, string filename, string ext, IDictionary<string, string> parameters)
        {
            return null;
        }

        public DeviceContext GetLinkedDeviceContext(DeviceContext parentDeviceContext, string ipei, string macAddress, string deviceTypeId, string firmwareVersion)
        {
            return null;
        }

        public Stream GetProvisioning(StreamReader defaultConfigFile, DeviceConfiguration config, DeviceContext deviceContext)
        {
            return null;
        }

        public Stream GetProvisioning(StreamReader defaultConfigFile, DeviceConfiguration config, DeviceContext deviceContext, StreamReader customParameterFile)
        {
            return null;
        }

        public IEnumerable<string> GetCustomParamterSupportingDeviceIds()
        {
            return new List<string>();
        }

        /// <summary>
        /// OpenVPN and redirect provisioning both throw NotSupportedException, so callers must not
        /// route these requests to this builder.
        /// </summary>
        public VelvodexRpsDeviceProvisioning GetOpenVpnDeviceProvisioning(StreamReader defaultConfigFile, OpenVpnDeviceConfig openVpnDeviceConfig)
        {
            throw new NotSupportedException();
        }

        public VelvodexRpsDeviceProvisioning GetRedirectDeviceProvisioning(RedirectDeviceConfig redirectDeviceConfig)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Any input, including null, maps to HTTP 500 with the same generic message.
        /// </summary>
        public ProvisioningError GetVendorSpecificError(VelvodexProvisioningError velvodexProvisioningError)
        {
            return new ProvisioningError(HttpStatusCode.InternalServerError, "Unexpected error!");
        }

        /// <summary>
        /// There is no separate type-info object; the builder itself answers the IDeviceTypeInfo
        /// queries.
        /// </summary>
        public IDeviceTypeInfo GetDeviceTypeInfo() => this;

        public Stream FormatCallJournal(ICollection<Call> calls) => null;

        /// <summary>
        /// Each call gets a freshly built list from the catalog.
        /// </summary>
        public ICollection<VendorDeviceInfo> GetSupportedDeviceInfos() => _InternalDevices.GetAll();

        public string GetMacAddressFromSipUserAgentString(string userAgent) => null;

        /// <summary>
        /// Both out values are set to null before returning, as C# requires. The false result makes
        /// callers treat every SIP user agent as not belonging to this vendor.
        /// </summary>
        public bool TryParseSipUserAgentString(string userAgent, out SipUserAgentRegExpression sipUserAgentRegExpression, out string deviceTypeId)
        {
            sipUserAgentRegExpression = null;
            deviceTypeId = null;
            return false;
        }

        /// <summary>
        /// Reports every MAC address as foreign and sets supportsOpenVpn to false.
        /// </summary>
        public bool IsVendorMacAddress(string macAddress, out bool supportsOpenVpn) { supportsOpenVpn = false; return false; }
    }
}
