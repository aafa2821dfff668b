/*
 * SipCredentials holds one SIP account entry tied to a device and a user, and Clone hands back a
 * field-by-field copy that can be edited without changing the source object.
 */
using System;
using System.Collections.Generic;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Model
{
    public class SipCredentials
    {
        /// <summary>
        /// MemberwiseClone copies each field. Strings cannot change once made, so sharing them
        /// between the copy and the source never lets one side alter the other.
        /// </summary>
        public SipCredentials Clone()
        {
            return (SipCredentials)MemberwiseClone();
        }

        public DeviceConfigType DeviceConfigType { get; set; }
        public string DeviceID { get; set; }
        public int EntryID { get; set; }
        public string SIPUserID { get; set; }
        public string SIPUserName { get; set; }
        public string SipPasswordHash { get; set; }
        public int UserID { get; set; }
    }
}
