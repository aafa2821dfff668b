/*
 * Holds a fixed table of supported Yealink desk phone models, built once per instance by the
 * constructor through the Create helper. Each entry pairs a device type id with its key count and
 * its firmware family's download location and version. IsPhoneTypeSupported and Get look entries
 * up by exact device type id. GetAllVendorDeviceInfos exposes the same table as base
 * VendorDeviceInfo objects in list order.
 */
namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using IpPbx.Configuration.Model.Entities;
    using IpPbx.LORVENIA.Provisioning.Model;

    /// <summary>
    /// Holds the supported Yealink device types.
    /// </summary>
    public class YealinkDevices
    {
        /// <summary>
        /// Vendor id and name are copied into every entry by Create. They are internal, so other
        /// classes in the assembly can reuse them.
        /// </summary>
        internal static readonly string _vendorId = "Yealink"; 
        internal static readonly string _vendorName = "Yealink Inc.";
        /// <summary>
        /// Create reads this static flag on each call, so the value it holds when the constructor
        /// runs becomes every entry's Supports_mTls. With false, no entry reports mTLS support.
        /// </summary>
        private static bool _use_mTls = false;
        /// <summary>
        /// Filled only in the constructor; no shown member changes it afterwards.
        /// </summary>
        private readonly List<YealinkDeviceInfo> _deviceInfoList;
        /// <summary>
        /// The URL and version constants of each firmware family are passed together to Create for
        /// every model of that family. Changing one of a pair updates all of that family's models
        /// at once.
        /// </summary>
        private const string T7x8xFirmwareUrl = "https://cpe.pbxvendor.example/firmware/yealink/T77(T73,T74,T73U,T74U,T77U,T85W,T87W)-185.87.133.2.rom";
        private const string T7x8xFirmwareVersion = "185.87.133.2";
        private const string AXxFirmwareUrl = "https://cpe.pbxvendor.example/firmware/yealink/AX86(AX83%2CAX86)-180.87.133.4.rom";
        private const string AXxFirmwareVersion = "180.87.133.4";
        private const string T5xFirmwareUrl = "https://fileserver.yealink-inc.com:9080/T54W%28T57W%2CT53W%2CT53%2CT53C%2CT54%2CT57%29-96.87.133.2.rom";
        private const string T5xFirmwareVersion = "96.87.133.2";

        /// <summary>
        /// The models of the three firmware families above. DeviceTypeId is the model as the phone
        /// names itself in its user agent ("Yealink SIP-T54W 96.87.133.2 ...").
        /// </summary>
        public YealinkDevices()
        {
            // Entries are grouped by firmware family, and this order is also the order of
            // GetAllVendorDeviceInfos. For example, "SIP-T54W" becomes DeviceTypeName "Yealink
            // T54W" with 27 programmable keys and the T5x firmware.
            this._deviceInfoList = new List<YealinkDeviceInfo>
            {
                Create("SIP-T53", "T53", 21, T5xFirmwareUrl, T5xFirmwareVersion),
                Create("SIP-T53W", "T53W", 21, T5xFirmwareUrl, T5xFirmwareVersion),
                Create("SIP-T53C", "T53C", 21, T5xFirmwareUrl, T5xFirmwareVersion),
                Create("SIP-T54", "T54", 27, T5xFirmwareUrl, T5xFirmwareVersion),
                Create("SIP-T54W", "T54W", 27, T5xFirmwareUrl, T5xFirmwareVersion),
                Create("SIP-T57", "T57", 29, T5xFirmwareUrl, T5xFirmwareVersion),
                Create("SIP-T57W", "T57W", 29, T5xFirmwareUrl, T5xFirmwareVersion),
                Create("SIP-T73", "T73", 3, T7x8xFirmwareUrl, T7x8xFirmwareVersion),
                Create("SIP-T73U", "T73U", 3, T7x8xFirmwareUrl, T7x8xFirmwareVersion),
                Create("SIP-T74", "T74", 8, T7x8xFirmwareUrl, T7x8xFirmwareVersion),
                Create("SIP-T74U", "T74U", 8, T7x8xFirmwareUrl, T7x8xFirmwareVersion),
                Create("SIP-T77U", "T77U", 8, T7x8xFirmwareUrl, T7x8xFirmwareVersion),
                Create("SIP-T85W", "T85W", 27, T7x8xFirmwareUrl, T7x8xFirmwareVersion),
                Create("SIP-T87W", "T87W", 27, T7x8xFirmwareUrl, T7x8xFirmwareVersion),
                Create("AX83", "AX83", 8, AXxFirmwareUrl, AXxFirmwareVersion),
                Create("AX86", "AX86", 8, AXxFirmwareUrl, AXxFirmwareVersion),
            };
        }

        /// <summary>
        /// The model argument only feeds the display name. Every entry gets the same device class,
        /// key functions, provisioning event, custom-file support and OpenVPN support; only id,
        /// name, key count and firmware differ.
        /// </summary>
        private static YealinkDeviceInfo Create(string deviceTypeId, string model, int programmableKeys, string firmwareUrl, string firmwareVersion)
        {
            // A new key-function array is created on each call, so no two entries share one array
            // instance.
            return new YealinkDeviceInfo
            {
                VendorId = _vendorId,
                VendorName = _vendorName,
                DeviceTypeId = deviceTypeId,
                DeviceTypeName = "Yealink " + model,
                DeviceClass = DeviceClass.IpDesktopPhone,
                ProgrammableKeysCount = programmableKeys,
                SupportedKeyFunctions = new[] { DeviceKeyFunction.Line, DeviceKeyFunction.SubscriberKey, DeviceKeyFunction.BusyLamp, DeviceKeyFunction.Conference, DeviceKeyFunction.HoldRetrieve, DeviceKeyFunction.DoNotDisturb, DeviceKeyFunction.UserDefined },
                ProvisioningEvent = ProvisioningEventType.Autoprovisioning,
                DefaultFirmwareUrl = firmwareUrl,
                DefaultFirmwareVersion = firmwareVersion,
                SupportCustomFile = true,
                SupportsOpenVpn = true,
                Supports_mTls = _use_mTls
            };
        }

        /// <summary>
        /// DeviceTypeId is compared with case-sensitive string equality.
        /// </summary>
        public bool IsPhoneTypeSupported(String deviceId)
        {
            // The match is exact, so "sip-t54w" or "T54W" is not supported; the AX models are
            // listed without the "SIP-" prefix, so their id is just "AX86" or "AX83".
            return this._deviceInfoList.Any(x => x.DeviceTypeId == deviceId);
        }

        /// <summary>
        /// Uses the same equality as IsPhoneTypeSupported, so a true result there means Get returns
        /// an entry for the same id. Find returns the first match, and each id occurs once in the
        /// list.
        /// </summary>
        public YealinkDeviceInfo Get(String deviceId)
        {
            // Returns null if the type is unknown.
            return this._deviceInfoList.Find(x => x.DeviceTypeId == deviceId);
        }

        /// <summary>
        /// Gets all vendor device infos.
        /// </summary>
        /// <returns>All supported vendor device info</returns>
        public ICollection<VendorDeviceInfo> GetAllVendorDeviceInfos()
        {
            // Copies into base-class objects, so the Yealink-only properties are left out of the
            // result.
            return this._deviceInfoList.ConvertAll(x => new VendorDeviceInfo
                                  {
                                      DeviceClass = x.DeviceClass,
                                      VendorId = x.VendorId,
                                      VendorName = x.VendorName,
                                      DeviceTypeName = x.DeviceTypeName,
                                      PictureName = x.PictureName,
                                      DeviceTypeId = x.DeviceTypeId,
                                      DectSystemType = x.DectSystemType,
                                      ProgrammableKeysCount = x.ProgrammableKeysCount,
                                      MaxKeyModuleCount = x.MaxKeyModuleCount,
                                      SupportedKeyModules = x.SupportedKeyModules,
                                      SupportedKeyFunctions = x.SupportedKeyFunctions,
                                      SupportsLogoOnDevice = x.SupportsLogoOnDevice,
                                      ProvisioningEvent = x.ProvisioningEvent,
                                      DefaultFirmwareUrl = x.DefaultFirmwareUrl,
                                      DefaultFirmwareVersion = x.DefaultFirmwareVersion,
                                      CheckFirmwareOnRegister = x.CheckFirmwareOnRegister,
                                      SupportCustomFile = x.SupportCustomFile,
                                      SupportsOpenVpn = x.SupportsOpenVpn
                                  });
        }
    }
}
