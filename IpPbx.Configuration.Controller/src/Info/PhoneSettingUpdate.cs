/*
 * Groups phone settings into added, updated and removed lists.
 */
using System.Collections.Generic;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Info
{
    public class PhoneSettingUpdate
    {
        /// <summary>
        /// Each list starts empty so callers can add items without null checks, though the setters
        /// still allow replacing it.
        /// </summary>
        public List<PhoneSettingDto> Added { get; set; } = new List<PhoneSettingDto>();
        public List<PhoneSettingDto> Updated { get; set; } = new List<PhoneSettingDto>();
        public List<PhoneSettingDto> Removed { get; set; } = new List<PhoneSettingDto>();
    }
}
