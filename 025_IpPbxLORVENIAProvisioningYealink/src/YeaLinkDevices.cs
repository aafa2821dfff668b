namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using IpPbx.LORVENIA.Provisioning.Model;

    /// <summary>
    /// Holds the supported Yealink device types.
    /// </summary>
    public class YealinkDevices
    {
        internal static readonly string _vendorId = "Yealink"; 
        internal static readonly string _vendorName = "Yealink Inc.";
        private static bool _use_mTls = false;
        private readonly List<YealinkDeviceInfo> _deviceInfoList;
        private const string T7x8xFirmwareUrl = "https://cpe.pbxvendor.example/firmware/yealink/T77(T73,T74,T73U,T74U,T77U,T85W,T87W)-185.87.133.2.rom";
        private const string T7x8xFirmwareVersion = "185.87.133.2";
        private const string AXxFirmwareUrl = "https://cpe.pbxvendor.example/firmware/yealink/AX86(AX83%2CAX86)-180.87.133.4.rom";
        private const string AXxFirmwareVersion = "180.87.133.4";
        private const string T5xFirmwareUrl = "https://fileserver.yealink-inc.com:9080/T54W%28T57W%2CT53W%2CT53%2CT53C%2CT54%2CT57%29-96.87.133.2.rom";
        private const string T5xFirmwareVersion = "96.87.133.2";

        /// <summary>
        /// DeviceTypeId is compared with case-sensitive string equality.
        /// </summary>
        public bool IsPhoneTypeSupported(String deviceId)
        {
            return this._deviceInfoList.Any(x => x.DeviceTypeId == deviceId);
        }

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
