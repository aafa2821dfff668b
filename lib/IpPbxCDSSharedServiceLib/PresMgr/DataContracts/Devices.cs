/*
 * Serializable data contracts for user and trunk device registrations, avatar bitmaps and the
 * sites that receive sync messages. TUserDevice is the full record of a device: CreateSmallDevice
 * reduces it to TUserDeviceSmall for device lists, and Verbose dumps it as text for tracing.
 * TAvatarBitmap and TSyncMessageReceiver each have an empty constructor next to one that fills
 * their fields.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace IpPbxCDSSharedServiceLib.PresMgr.DataContracts
{
    /// <summary>A device registered for a user (phone, client application, reg-less application).</summary>
    [DataContract]
    public class TUserDevice
    {
        /// <summary>
        /// With [DataMember] and no Name, each field's name is its name on the wire, so renaming a
        /// field here changes the serialized form and breaks peers that still use the old name.
        /// </summary>
        [DataMember] public int m_iUserID;
        [DataMember] public int m_iDeviceType;
        [DataMember] public DateTime m_dLoginTime;
        [DataMember] public string m_sIPAddress;
        [DataMember] public string m_sPrivateIPAddress;
        [DataMember] public string m_sMacAddress;
        [DataMember] public string m_sVersion;
        [DataMember] public string m_sDeviceName;
        [DataMember] public string m_sLanguage;
        [DataMember] public string m_sOS;
        [DataMember] public string m_sOSVersion;
        [DataMember] public string m_sPlainUserAgent;
        [DataMember] public bool m_bIsCTIMaster;
        [DataMember] public bool m_bIsViaRemoteConnector;

        /// <summary>The few fields that lists of a user's devices show.</summary>
        public TUserDeviceSmall CreateSmallDevice()
        {
            // Copies the four fields. The strings are shared references, which is harmless because
            // strings are immutable, so later changes to either object never reach the other.
            return new TUserDeviceSmall { m_iDeviceType = m_iDeviceType, m_dLoginTime = m_dLoginTime, m_sIPAddress = m_sIPAddress, m_sDeviceName = m_sDeviceName };
        }

        /// <summary>One line per field, headed by the given device type name, for trace blocks.</summary>
        public string Verbose(string sDeviceType)
        {
            StringBuilder sb = new StringBuilder();
            // The type number also reappears as m_iDeviceType in the field loop below; this header
            // line pairs it with the caller's readable name.
            sb.AppendLine(string.Format("Device type: {0} ({1})", sDeviceType, m_iDeviceType));
            // GetFields() with no flags returns public fields only, so every [DataMember] field
            // here is listed and any private field added later is not. Reflection does not
            // guarantee the order of the fields.
            foreach (var field in GetType().GetFields())
            {
                // A null string prints as an empty value, and the DateTime is formatted with the
                // current culture.
                sb.AppendLine(string.Format("{0}: {1}", field.Name, field.GetValue(this)));
            }
            return sb.ToString();
        }
    }

    /// <summary>A user's device as lists of devices show it.</summary>
    [DataContract]
    public class TUserDeviceSmall
    {
        [DataMember] public int m_iDeviceType;
        [DataMember] public DateTime m_dLoginTime;
        [DataMember] public string m_sIPAddress;
        [DataMember] public string m_sDeviceName;
    }

    /// <summary>A device registered on a trunk (site link).</summary>
    [DataContract]
    public class TTrunkDevice
    {
        [DataMember] public int m_iTrunkID;
        [DataMember] public int m_iDeviceType;
        [DataMember] public DateTime m_dLoginTime;
        [DataMember] public string m_sIPAddress;
        [DataMember] public string m_sVersion;
    }

    /// <summary>The avatar bitmap of a user of a site, as sent to the other sites.</summary>
    [DataContract]
    public class TAvatarBitmap
    {
        [DataMember] public int m_iUserID;
        [DataMember] public Guid m_gSiteID;
        [DataMember] public byte[] m_aBitmap;
        [DataMember] public DateTime m_dLastModification;
        [DataMember] public string m_sExtension;
        [DataMember] public int m_iOrigSize;

        public TAvatarBitmap()
        {
        }

        public TAvatarBitmap(int iUserID, Guid gSiteID, byte[] aBitmap, DateTime dLastModification, string sExtension, int iOrigSize)
        {
            m_iUserID = iUserID;
            m_gSiteID = gSiteID;
            // Stores the caller's array itself, not a copy, so changing that array afterwards
            // changes this bitmap too.
            m_aBitmap = aBitmap;
            m_dLastModification = dLastModification;
            m_sExtension = sExtension;
            m_iOrigSize = iOrigSize;
        }
    }

    /// <summary>A site that receives a sync message: its server, the trunk port to it and what it gets.</summary>
    [DataContract]
    public class TSyncMessageReceiver
    {
        [DataMember] public string sRemoteServer;
        [DataMember] public string sRemoteStandbyServer;
        [DataMember] public int iPortID;
        [DataMember] public int iSourceSiteID;
        [DataMember] public bool bIncludeInternalNumbers;
        [DataMember] public bool bIncludePublicNumbers;
        [DataMember] public bool bIncludeAvatars;
        [DataMember] public bool bSyncAllUsersAndGroups;
        [DataMember] public string CallbackIpAddress;

        public TSyncMessageReceiver()
        {
        }

        /// <summary>
        /// The parameters are not in field order: iSourceSiteID comes after the two number flags.
        /// sRemoteStandbyServer and bSyncAllUsersAndGroups are not set here and stay null and
        /// false.
        /// </summary>
        public TSyncMessageReceiver(string sRemoteServer, int iPortID, bool bIncludeInternalNumbers, bool bIncludePublicNumbers, int iSourceSiteID, bool bIncludeAvatars, string sCallbackIpAddress)
        {
            this.sRemoteServer = sRemoteServer;
            this.iPortID = iPortID;
            this.bIncludeInternalNumbers = bIncludeInternalNumbers;
            this.bIncludePublicNumbers = bIncludePublicNumbers;
            this.iSourceSiteID = iSourceSiteID;
            this.bIncludeAvatars = bIncludeAvatars;
            CallbackIpAddress = sCallbackIpAddress;
        }
    }
}
