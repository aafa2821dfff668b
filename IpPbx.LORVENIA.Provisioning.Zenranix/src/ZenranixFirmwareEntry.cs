/*
 * Holds one firmware record per device type (type name, version string and download URL) and
 * derives two further identifiers from the type name through fixed lookup tables. Both identifiers
 * are worked out again on every property read, so setting DeviceTypeId later changes them too, and
 * any name outside a table gives "0".
 */
namespace IpPbx.LORVENIA.Provisioning.Zenranix
{
    class ZenranixFirmwareEntry
    {
        /// <summary>
        /// Lists only handset and repeater names, so base station names such as "BS 600 S" fall to
        /// the default "0" here, unlike the second table.
        /// </summary>
        static string ConvertHandsetTypeToRtxFirmwareDeviceID(string zenranixDeviceID)
        {
            switch (zenranixDeviceID)
            {
                case "HS 650":  return "228196611";
                case "HS 630":  return "228196687";
                case "HS 670":  return "228196697";
                case "HS 510":  return "228196461";
                case "HS 565":  return "228196526";
                case "R 600":   return "228196689";
                default:        return "0";
            }
        }

        /// <summary>
        /// These names must stay in step with the makeFirmwareUrl arguments in ZenranixDevices; an
        /// unknown type gives "0".
        /// </summary>
        static string ConvertZenranixTypeToRtxeviceID(string zenranixDeviceID)
        {
            switch (zenranixDeviceID)
            {
                case "BS 600 S": return "9431";
                case "BS 600 L": return "8663";
                case "HS 650":   return "8631";
                case "HS 630":   return "8431";
                case "HS 670":   return "8633GY";
                case "HS 510":   return "8630";
                case "HS 565":   return "8830";
                case "R 600":    return "DECT4027";
                default:         return "0";
            }
        }

        /// <summary>
        /// Stores the arguments unchanged with no checks; a null type name reaches the default
        /// branch of both switches and gives "0".
        /// </summary>
        public ZenranixFirmwareEntry(string deviceTypeId, string firmwareVerion, string firmwareUrl)
        {
            this.DeviceTypeId     = deviceTypeId;
            this.FirmwareVersion  = firmwareVerion;
            this.FirmwareUrl      = firmwareUrl;
        }

        public string DeviceTypeId { get; set; }
        public string FirmwareVersion { get; set; }
        public string FirmwareUrl { get; set; }

        /// <summary>
        /// Has no backing field: each read runs the lookup on the current DeviceTypeId.
        /// </summary>
        public string RtxFirmwareDeviceId {
            get
            {
                return ConvertHandsetTypeToRtxFirmwareDeviceID(this.DeviceTypeId);
            }
        }

        public string RtxDeviceId {
            get
            {
                return ConvertZenranixTypeToRtxeviceID(this.DeviceTypeId);
            }
        }
    }
}
