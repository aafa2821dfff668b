/*
 * Builds the provisioning catalogue for one DECT vendor: GetAll returns eight device descriptions,
 * two base stations and six handsets, as a fresh list on each call. Each entry takes its vendor
 * identity, DECT system type, firmware version, allowed URL schemes and mTLS flag from the shared
 * static readonly fields. makeFirmwareUrl builds each entry's firmware address from the base URL,
 * a per-device name and the file suffix. Nothing is changed after static initialization, so calls
 * can happen in any order and no state carries over between them.
 */
using IpPbx.Configuration.Model.Entities;
using IpPbx.LORVENIA.Provisioning.Model;
using System.Collections.Generic;

namespace IpPbx.LORVENIA.Provisioning.Zenranix
{
    /// <summary>
    /// Static catalogue of the Zenranix DECT base stations and handsets offered to provisioning;
    /// every entry shares the vendor, DECT system type, firmware defaults and mTLS flag below.
    /// </summary>
    public static class ZenranixDevices
    {
        /// <summary>
        /// Shared by every entry in GetAll, so changing one of these values changes it for all
        /// device types at once.
        /// </summary>
        internal static readonly string _vendorId                 = "ZenranixDECT";
        /// <summary>
        /// Copied into VendorName on every entry, while _vendorId fills VendorId. Because these are
        /// two separate fields, changing the display text leaves the identifier that entries carry
        /// unchanged, and the reverse.
        /// </summary>
        internal static readonly string _vendorName               = "Zenranix DECT";
        /// <summary>
        /// Every one of the eight entries sets DectSystemType from this field, so the catalogue
        /// describes a single DECT system family. Bases and handsets therefore share one value and
        /// cannot differ by system type unless an entry is given its own literal.
        /// </summary>
        internal static readonly string _dectSystemType           = "D600";
        /// <summary>
        /// All eight entries set Supports_mTls from this flag, handsets and base stations alike, so
        /// setting it to false switches mTLS support off for the whole catalogue at once. It is
        /// static readonly rather than const, so its value is read when GetAll runs and is not
        /// baked into the code that uses it.
        /// </summary>
        internal static readonly bool   _use_mTls                 = true;
        /// <summary>
        /// Dotted form major.minor.branch; ZenranixFirmwareSet splits versions in this shape into
        /// base version and branch and returns "0" for any other number of segments.
        /// </summary>
        internal static readonly string _defaultFirmwareVersion   = "8.00.100";
        /// <summary>
        /// Comma-separated list of URL schemes, copied as is into each entry's
        /// AllowedFirmwareUrlSchemes.
        /// </summary>
        internal static readonly string _allowedFirmwareUrlSchemes = "http,https";
        /// <summary>
        /// Must end with "/" because makeFirmwareUrl appends the device name directly after it.
        /// </summary>
        internal static readonly string _defaultFirmwareBaseUrl   = "https://firmware.vendor.example/firmware/d600/";
        /// <summary>
        /// Appended right after the device name, so it has to start with its own separator.
        /// </summary>
        internal static readonly string _defaultFirmwareFileSuffix= "_v0800_b0100.fwu";

        /// <summary>
        /// Builds base + name + "/" + name + suffix; for "8663" that is
        /// ".../d600/8663/8663_v0800_b0100.fwu". ZenranixFirmwareSet.GetUrl cuts a URL at
        /// "/&lt;RtxDeviceId&gt;/", so these names have to stay equal to the values
        /// ZenranixFirmwareEntry maps each device type to.
        /// </summary>
        private static string makeFirmwareUrl(string rtxDeviceName)
        {
            // Plain concatenation with no escaping or checks, and the name appears twice, first as
            // a folder and then as the file prefix. Tracing "8633GY" gives base + "8633GY" + "/" +
            // "8633GY" + "_v0800_b0100.fwu", which is ".../d600/8633GY/8633GY_v0800_b0100.fwu". A
            // null name concatenates as an empty string, giving ".../d600//_v0800_b0100.fwu". A
            // name containing a space or slash would be written into the URL exactly as it is.
            return _defaultFirmwareBaseUrl + rtxDeviceName + "/" + rtxDeviceName + _defaultFirmwareFileSuffix;
        }

        /// <summary>
        /// Builds a new array and list on every call, so callers may change the returned list
        /// without affecting later calls.
        /// </summary>
        public static List<VendorDeviceInfo> GetAll()
        {
            // Each DeviceTypeId here has to match a case in the ZenranixFirmwareEntry switches,
            // otherwise the firmware entry for that type maps to "0".
            VendorDeviceInfo[] vendorDeviceInfoList = new VendorDeviceInfo[] {
                new VendorDeviceInfo {
                    // The entries differ in shape. Only the two bases set MaxBaseStations and
                    // MaxHandsets (256 and 1000 for BS 600 L, 2 and 20 for BS 600 S), together
                    // with IsSariRequired and CanBeMixedWith. The five HS handsets have 16
                    // programmable keys and a one-element SupportedKeyFunctions array left at its
                    // default value. R 600 omits PictureName, the key settings and
                    // ProvisioningEvent, so those keep the defaults of VendorDeviceInfo.
                    // DeviceTypeName always equals DeviceTypeId here, and the array order becomes
                    // the order of the returned list.
                    VendorId                = _vendorId,
                    VendorName              = _vendorName,
                    DeviceTypeName          = "BS 600 L",
                    DeviceTypeId            = "BS 600 L",
                    DeviceClass             = DeviceClass.Base,
                    MaxKeyModuleCount       = 0,
                    PictureName             = "Zenranix_d600L.png",
                    ProgrammableKeysCount   = 0,
                    ProvisioningEvent       = ProvisioningEventType.Autoprovisioning,
                    SupportedKeyModules     = string.Empty,
                    SupportedKeyFunctions   = new DeviceKeyFunction[] {},
                    DefaultFirmwareUrl      = makeFirmwareUrl("8663"),
                    DefaultFirmwareVersion  = _defaultFirmwareVersion,
                    AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes,
                    DectSystemType          = _dectSystemType,
                    CheckFirmwareOnRegister = false,
                    IsSariRequired          = false,
                    MaxBaseStations         = 256,
                    MaxHandsets             = 1000,
                    Supports_mTls           = _use_mTls,
                    CanBeMixedWith          = ""
                },

                new VendorDeviceInfo {
                    VendorId                = _vendorId,
                    VendorName              = _vendorName,
                    DeviceTypeName          = "BS 600 S",
                    DeviceTypeId            = "BS 600 S",
                    DeviceClass             = DeviceClass.Base,
                    MaxKeyModuleCount       = 0,
                    PictureName             = "Zenranix_d600S.png",
                    ProgrammableKeysCount   = 0,
                    ProvisioningEvent       = ProvisioningEventType.Autoprovisioning,
                    SupportedKeyModules     = string.Empty,
                    SupportedKeyFunctions   = new DeviceKeyFunction[] {},
                    DefaultFirmwareUrl      = makeFirmwareUrl("9431"),
                    DefaultFirmwareVersion  = _defaultFirmwareVersion,
                    AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes,
                    DectSystemType          = _dectSystemType,
                    CheckFirmwareOnRegister = false,
                    IsSariRequired          = false,
                    MaxBaseStations         = 2,
                    MaxHandsets             = 20,
                    Supports_mTls           = _use_mTls,
                    CanBeMixedWith          = ""
                },

                new VendorDeviceInfo {
                    VendorId                = _vendorId,
                    VendorName              = _vendorName,
                    DeviceTypeName          = "HS 630",
                    DeviceTypeId            = "HS 630",
                    DeviceClass             = DeviceClass.Handset,
                    MaxKeyModuleCount       = 0,
                    PictureName             = "Zenranix_HS630.png",
                    ProgrammableKeysCount   = 16,
                    ProvisioningEvent       = ProvisioningEventType.Autoprovisioning,
                    SupportedKeyModules     = string.Empty,
                    SupportedKeyFunctions   = new DeviceKeyFunction[1],
                    DefaultFirmwareUrl      = makeFirmwareUrl("8431"),
                    DefaultFirmwareVersion  = _defaultFirmwareVersion,
                    AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes,
                    DectSystemType          = _dectSystemType,
                    CheckFirmwareOnRegister = false,
                    Supports_mTls           = _use_mTls
                },

                new VendorDeviceInfo {
                    VendorId                = _vendorId,
                    VendorName              = _vendorName,
                    DeviceTypeName          = "HS 650",
                    DeviceTypeId            = "HS 650",
                    DeviceClass             = DeviceClass.Handset,
                    MaxKeyModuleCount       = 0,
                    PictureName             = "Zenranix_HS650.png",
                    ProgrammableKeysCount   = 16,
                    ProvisioningEvent       = ProvisioningEventType.Autoprovisioning,
                    SupportedKeyModules     = string.Empty,
                    SupportedKeyFunctions   = new DeviceKeyFunction[1],
                    DefaultFirmwareUrl      = makeFirmwareUrl("8631"),
                    DefaultFirmwareVersion  = _defaultFirmwareVersion,
                    AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes,
                    DectSystemType          = _dectSystemType,
                    CheckFirmwareOnRegister = false,
                    Supports_mTls           = _use_mTls
                },

                new VendorDeviceInfo {
                    VendorId                = _vendorId,
                    VendorName              = _vendorName,
                    DeviceTypeName          = "HS 670",
                    DeviceTypeId            = "HS 670",
                    DeviceClass             = DeviceClass.Handset,
                    MaxKeyModuleCount       = 0,
                    PictureName             = "Zenranix_HS670.png",
                    ProgrammableKeysCount   = 16,
                    ProvisioningEvent       = ProvisioningEventType.Autoprovisioning,
                    SupportedKeyModules     = string.Empty,
                    SupportedKeyFunctions   = new DeviceKeyFunction[1],
                    DefaultFirmwareUrl      = makeFirmwareUrl("8633GY"),
                    DefaultFirmwareVersion  = _defaultFirmwareVersion,
                    AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes,
                    DectSystemType          = _dectSystemType,
                    CheckFirmwareOnRegister = false,
                    Supports_mTls           = _use_mTls
                },

                new VendorDeviceInfo {
                    VendorId                = _vendorId,
                    VendorName              = _vendorName,
                    DeviceTypeName          = "HS 510",
                    DeviceTypeId            = "HS 510",
                    DeviceClass             = DeviceClass.Handset,
                    MaxKeyModuleCount       = 0,
                    PictureName             = "Zenranix_HS510.png",
                    ProgrammableKeysCount   = 16,
                    ProvisioningEvent       = ProvisioningEventType.Autoprovisioning,
                    SupportedKeyModules     = string.Empty,
                    SupportedKeyFunctions   = new DeviceKeyFunction[1],
                    DefaultFirmwareUrl      = makeFirmwareUrl("8630"),
                    DefaultFirmwareVersion  = _defaultFirmwareVersion,
                    AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes,
                    DectSystemType          = _dectSystemType,
                    CheckFirmwareOnRegister = false,
                    Supports_mTls           = _use_mTls
                },

                new VendorDeviceInfo {
                    VendorId                = _vendorId,
                    VendorName              = _vendorName,
                    DeviceTypeName          = "HS 565",
                    DeviceTypeId            = "HS 565",
                    DeviceClass             = DeviceClass.Handset,
                    MaxKeyModuleCount       = 0,
                    PictureName             = "Zenranix_HS565.png",
                    ProgrammableKeysCount   = 16,
                    ProvisioningEvent       = ProvisioningEventType.Autoprovisioning,
                    SupportedKeyModules     = string.Empty,
                    SupportedKeyFunctions   = new DeviceKeyFunction[1],
                    DefaultFirmwareUrl      = makeFirmwareUrl("8830"),
                    DefaultFirmwareVersion  = _defaultFirmwareVersion,
                    AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes,
                    DectSystemType          = _dectSystemType,
                    CheckFirmwareOnRegister = false,
                    Supports_mTls           = _use_mTls
                },

                new VendorDeviceInfo {
                    VendorId                = _vendorId,
                    VendorName              = _vendorName,
                    DeviceTypeName          = "R 600",
                    DeviceTypeId            = "R 600",
                    DeviceClass             = DeviceClass.Handset,
                    MaxKeyModuleCount       = 0,
                    DefaultFirmwareUrl      = makeFirmwareUrl("DECT4027"),
                    DefaultFirmwareVersion  = _defaultFirmwareVersion,
                    AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes,
                    DectSystemType          = _dectSystemType,
                    CheckFirmwareOnRegister = false,
                    Supports_mTls           = _use_mTls
                },

            };
            // The list copies only the array of references; the entries themselves are new objects
            // on each call.
            return new List<VendorDeviceInfo>(vendorDeviceInfoList);
        }
    }
}
