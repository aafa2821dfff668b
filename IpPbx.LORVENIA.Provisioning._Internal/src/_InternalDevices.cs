/*
 * Supplies the fixed catalog of desk phone models this vendor module reports as supported. GetAll
 * builds a new list of twelve VendorDeviceInfo entries on every call. All entries share the same
 * vendor id and name, device class and permitted firmware URL schemes. They differ in display
 * name, type id, default firmware image and firmware version. Because the list and its entries are
 * created anew each time, a caller may change its copy without affecting later calls.
 */
using IpPbx.LORVENIA.Provisioning.Model;
using System.Collections.Generic;

namespace IpPbx.LORVENIA.Provisioning._Internal
{
    /// <summary>
    /// Static holder for catalog data, so no instance or shared mutable state is involved.
    /// </summary>
    public static class _InternalDevices
    {
        /// <summary>
        /// Used for both VendorId and VendorName in every entry, so changing it renames the vendor
        /// across the whole catalog at once.
        /// </summary>
        internal static readonly string _nameVelvodexPhone = "VelvodexPhone";
        /// <summary>
        /// Kept as one comma-separated string with no spaces and assigned unchanged to each entry,
        /// so every model permits exactly the same schemes: https and ftp.
        /// </summary>
        internal static readonly string _allowedFirmwareUrlSchemes = "https,ftp";
        /// <summary>
        /// The expression body runs on each call, so the list order is the order written here.
        /// Every DeviceTypeId is distinct, but L62 is a prefix of L620, L64 of L640 and L66 of
        /// L660, so lookups must compare whole ids.
        /// </summary>
        public static ICollection<VendorDeviceInfo> GetAll() => new List<VendorDeviceInfo>
            {
                new VendorDeviceInfo
                {
                    // DefaultFirmwareVersion repeats the version embedded in the image file name
                    // (V3 R0.42.1 alongside L615_V3_R0.42.1.img), so a firmware update must change
                    // both. Some models point at one shared image, such as L64 and L66 with
                    // L64L66_V1_R8.2.0.img.
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L615"
                    , DeviceTypeId = "L615"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L615_V3_R0.42.1.img"
                    , DefaultFirmwareVersion = "V3 R0.42.1"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
                new VendorDeviceInfo
                {
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L620"
                    , DeviceTypeId = "L620"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L615_V3_R0.42.1.img"
                    , DefaultFirmwareVersion = "V3 R0.42.1"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
                new VendorDeviceInfo
                {
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L640"
                    , DeviceTypeId = "L640"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L615_V3_R0.42.1.img"
                    , DefaultFirmwareVersion = "V3 R0.42.1"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
                new VendorDeviceInfo
                {
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L660"
                    , DeviceTypeId = "L660"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L660_V3_R0.42.1.img"
                    , DefaultFirmwareVersion = "V3 R0.42.1"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
                new VendorDeviceInfo
                {
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L680"
                    , DeviceTypeId = "L680"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L660_V3_R0.42.1.img"
                    , DefaultFirmwareVersion = "V3 R0.42.1"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
                new VendorDeviceInfo
                {
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L62"
                    , DeviceTypeId = "L62"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L62_V1_R8.2.0.img"
                    , DefaultFirmwareVersion = "V1 R8.2.0"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
                new VendorDeviceInfo
                {
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L64"
                    , DeviceTypeId = "L64"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L64L66_V1_R8.2.0.img"
                    , DefaultFirmwareVersion = "V1 R8.2.0"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
                new VendorDeviceInfo
                {
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L66"
                    , DeviceTypeId = "L66"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L64L66_V1_R8.2.0.img"
                    , DefaultFirmwareVersion = "V1 R8.2.0"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
                new VendorDeviceInfo
                {
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L71"
                    , DeviceTypeId = "L71"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L71_V2_R0.18.1.img"
                    , DefaultFirmwareVersion = "V2 R0.18.1"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
                new VendorDeviceInfo
                {
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L72"
                    , DeviceTypeId = "L72"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L72_V2_R0.18.1.img"
                    , DefaultFirmwareVersion = "V2 R0.18.1"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
                new VendorDeviceInfo
                {
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L74"
                    , DeviceTypeId = "L74"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L74_V2_R0.18.1.img"
                    , DefaultFirmwareVersion = "V2 R0.18.1"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
                new VendorDeviceInfo
                {
                    VendorId = _nameVelvodexPhone
                    , VendorName = _nameVelvodexPhone
                    , DeviceTypeName = "VelvodexPhone L77"
                    , DeviceTypeId = "L77"
                    , DeviceClass = DeviceClass.IpDesktopPhone
                    , DefaultFirmwareUrl = "https://firmware.example/firmware/swyxphone/L77_V2_R0.18.1.img"
                    , DefaultFirmwareVersion = "V2 R0.18.1"
                    , AllowedFirmwareUrlSchemes = _allowedFirmwareUrlSchemes
                },
            };
    }
}
