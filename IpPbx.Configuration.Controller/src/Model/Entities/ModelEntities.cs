/*
 * Holds one phone key of a device: its position (module and index), function, label and what it
 * dials, tied to a user and device id. It has no logic.
 */
using System;
using System.Collections.Generic;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Common;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Model
{
    // The phone key view that LorveniaDevicePhoneKeyConfigurationMap configures.

    public class LorveniaDevicePhoneKeyConfiguration
    {
        public int KeyModule { get; set; }
        public int KeyIndex { get; set; }
        public PhoneKeyFunction Function { get; set; }
        public string Label { get; set; }
        public int UserID { get; set; }
        public int DeviceID { get; set; }
        public string DialNumber { get; set; }
        /// <summary>
        /// SpeedDialIndex is nullable, so a key need not refer to a speed-dial slot.
        /// </summary>
        public int? SpeedDialIndex { get; set; }
        public string InternalNumber { get; set; }
    }
}
