/*
 * Defines the data contract for a presence configuration and its nested site, user, group,
 * routing, trunk and signal-relation records. Every record keeps its state in protected DataMember
 * fields behind public property wrappers, so serialization follows the fields and their names.
 * Each Clone calls the shared CopyTo, which copies field values by reflection over the type given
 * as T and its base types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;

namespace IpPbxCDSSharedServiceLib.CDS.DataContracts
{
    /// <summary>
    /// Snapshot of what the presence manager needs from the configuration data store: the sites,
    /// users, groups, routings, trunks and signal relations. The data store fills the protected
    /// fields in derived classes; Clone returns a plain copy of this type, so only this contract
    /// goes over the wire.
    /// </summary>
    [DataContract]
    public class TPresenceConfiguration
    {
        /// <summary>
        /// DataContractSerializer picks up members marked DataMember whatever their access, and the
        /// properties below are not marked. The serialized names are therefore these field names,
        /// and renaming a field changes the contract.
        /// </summary>
        [DataMember] protected List<TIpPbxSite> m_colSiteList = new List<TIpPbxSite>();
        [DataMember] protected List<TUser> m_colUserList = new List<TUser>();
        [DataMember] protected List<TGroup> m_colGroupList = new List<TGroup>();
        [DataMember] protected List<TRouting> m_lcRoutings = new List<TRouting>();
        [DataMember] protected List<TTrunk> m_colTrunks = new List<TTrunk>();
        [DataMember] protected List<TSignalRelation> m_colSignalRelationList = new List<TSignalRelation>();
        [DataMember] protected int m_iLocalSiteID;

        /// <summary>
        /// The setters take any list, including null, so the empty-list defaults only hold until a
        /// caller replaces them.
        /// </summary>
        public List<TIpPbxSite> colSiteList { get => m_colSiteList; set => m_colSiteList = value; }
        public List<TUser> colUserList { get => m_colUserList; set => m_colUserList = value; }
        public List<TGroup> colGroupList { get => m_colGroupList; set => m_colGroupList = value; }
        public List<TRouting> lcRoutings { get => m_lcRoutings; set => m_lcRoutings = value; }
        public List<TTrunk> colTrunks { get => m_colTrunks; set => m_colTrunks = value; }
        public List<TSignalRelation> colSignalRelationList { get => m_colSignalRelationList; set => m_colSignalRelationList = value; }
        public int iLocalSiteID { get => m_iLocalSiteID; set => m_iLocalSiteID = value; }

        public TPresenceConfiguration Clone()
        {
            // The copy is shallow: each list reference is shared, so adding a user to the clone's
            // colUserList also adds it to the original's.
            return CopyTo(new TPresenceConfiguration(), this);
        }

        /// <summary>Copies the fields of this object into a new object of the base type.</summary>
        protected static T CopyTo<T>(T target, object source)
        {
            // Each level is walked with DeclaredOnly, because GetFields on a derived type does not
            // return its base types' private fields. This way every field is copied once.
            for (Type type = typeof(T); type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // Value-type fields such as ints, bools, Guids and DateTimes are copied, while
                    // arrays, lists and strings are shared by reference.
                    field.SetValue(target, field.GetValue(source));
                }
            }
            return target;
        }

        /// <summary>A site of the PBX network: its global and numeric id, servers and SIP realm.</summary>
        [DataContract]
        public class TIpPbxSite
        {
            [DataMember] protected Guid m_gSiteID;
            [DataMember] protected int m_iSiteID;
            [DataMember] protected string m_sServerHost;
            [DataMember] protected string m_sStandbyServerHost;
            [DataMember] protected string m_sSipRealm;

            public Guid gSiteID { get => m_gSiteID; set => m_gSiteID = value; }
            public int iSiteID { get => m_iSiteID; set => m_iSiteID = value; }
            public string sServerHost { get => m_sServerHost; set => m_sServerHost = value; }
            public string sStandbyServerHost { get => m_sStandbyServerHost; set => m_sStandbyServerHost = value; }
            public string sSipRealm { get => m_sSipRealm; set => m_sSipRealm = value; }

            /// <summary>
            /// The nested classes can call the protected static CopyTo because they are nested
            /// inside TPresenceConfiguration.
            /// </summary>
            public TIpPbxSite Clone() => CopyTo(new TIpPbxSite(), this);
        }

        /// <summary>A user with numbers, login device types, forwarding, away state and appointments.</summary>
        [DataContract]
        public class TUser
        {
            [DataMember] protected int m_iSiteID;
            [DataMember] protected int m_iUserID;
            [DataMember] protected string m_sName;
            /// <summary>
            /// The array starts empty, and a clone shares it with the original.
            /// </summary>
            [DataMember] protected string[] m_asNumbers = new string[0];
            [DataMember] protected int m_iLoginDeviceType;
            [DataMember] protected string m_sAwayText = string.Empty;
            [DataMember] protected string m_sAppointmentText = string.Empty;
            [DataMember] protected bool m_bForwNumber;
            [DataMember] protected bool m_bForwVoiceMail;
            [DataMember] protected string m_sForwNum = string.Empty;
            [DataMember] protected bool m_bIsAway;
            [DataMember] protected bool m_bDoNotDisturb;
            /// <summary>
            /// A fresh user's away expiration is DateTime.MaxValue and its appointment expiration
            /// is DateTime.MinValue until the store sets them.
            /// </summary>
            [DataMember] protected DateTime m_dAwayExpirationDate = DateTime.MaxValue;
            [DataMember] protected DateTime m_dAppointmentExpirationDate = DateTime.MinValue;
            /// <summary>
            /// These two start as true. DataContractSerializer does not run field initializers, so
            /// a stream that lacks these members leaves them false.
            /// </summary>
            [DataMember] protected bool _showMeAwayFromFederatedAppointments = true;
            [DataMember] protected bool _showFederatedAppointmentAsAwayText = true;
            [DataMember] protected bool _processBusyInfo;
            /// <summary>
            /// The appointment list is shared between a user and its clone, not copied.
            /// </summary>
            [DataMember] protected List<TAppointment> _appointments = new List<TAppointment>();

            public int iSiteID { get => m_iSiteID; set => m_iSiteID = value; }
            public int iUserID { get => m_iUserID; set => m_iUserID = value; }
            public string sName { get => m_sName; set => m_sName = value; }
            public string[] asNumbers { get => m_asNumbers; set => m_asNumbers = value; }
            /// <summary>
            /// The enum is stored as an int and cast both ways without a check, so any int value
            /// passes through unchanged.
            /// </summary>
            public LoginDeviceType eLoginDeviceType { get => (LoginDeviceType)m_iLoginDeviceType; set => m_iLoginDeviceType = (int)value; }
            public string sAwayText { get => m_sAwayText; set => m_sAwayText = value; }
            public string sAppointmentText { get => m_sAppointmentText; set => m_sAppointmentText = value; }
            /// <summary>
            /// The unconditional-forwarding properties map to m_bForwNumber, m_bForwVoiceMail and
            /// m_sForwNum, which are the names that go over the wire.
            /// </summary>
            public bool bUncondionalForwardingEnabledToNumber { get => m_bForwNumber; set => m_bForwNumber = value; }
            public bool bUncondionalForwardingEnabledToVoiceMail { get => m_bForwVoiceMail; set => m_bForwVoiceMail = value; }
            public string sUnconditionalForwadingNumber { get => m_sForwNum; set => m_sForwNum = value; }
            public bool bIsAway { get => m_bIsAway; set => m_bIsAway = value; }
            public bool bDoNotDisturb { get => m_bDoNotDisturb; set => m_bDoNotDisturb = value; }
            public DateTime dAwayExpirationDate { get => m_dAwayExpirationDate; set => m_dAwayExpirationDate = value; }
            public DateTime dAppointmentExpirationDate { get => m_dAppointmentExpirationDate; set => m_dAppointmentExpirationDate = value; }
            public bool ShowMeAwayFromFederatedAppointments { get => _showMeAwayFromFederatedAppointments; set => _showMeAwayFromFederatedAppointments = value; }
            public bool ShowFederatedAppointmentAsAwayText { get => _showFederatedAppointmentAsAwayText; set => _showFederatedAppointmentAsAwayText = value; }
            public bool ProcessBusyInfo { get => _processBusyInfo; set => _processBusyInfo = value; }
            public List<TAppointment> Appointments { get => _appointments; set => _appointments = value; }

            public TUser Clone() => CopyTo(new TUser(), this);
        }

        /// <summary>A group with its numbers and the ids of its member users (of the group's site).</summary>
        [DataContract]
        public class TGroup
        {
            [DataMember] protected int m_iSiteID;
            [DataMember] protected int m_iGroupID;
            [DataMember] protected string m_sName;
            [DataMember] protected string[] m_asNumbers = new string[0];
            /// <summary>
            /// The members are plain user ids with no site of their own.
            /// </summary>
            [DataMember] protected int[] m_aiMembers = new int[0];

            public int iSiteID { get => m_iSiteID; set => m_iSiteID = value; }
            public int iGroupID { get => m_iGroupID; set => m_iGroupID = value; }
            public string sName { get => m_sName; set => m_sName = value; }
            public string[] asNumbers { get => m_asNumbers; set => m_asNumbers = value; }
            public int[] aiMembers { get => m_aiMembers; set => m_aiMembers = value; }

            public TGroup Clone() => CopyTo(new TGroup(), this);
        }

        /// <summary>How a destination site is reached: through which site, trunk port and hop count.</summary>
        [DataContract]
        public class TRouting
        {
            [DataMember] protected int m_iDestinationSiteID;
            [DataMember] protected int m_iRoutingSiteID;
            [DataMember] protected int m_iRoutingPortID;
            [DataMember] protected int m_iHopCount;
            /// <summary>
            /// CallbackIpAddress starts empty rather than null, unlike the trunk's string fields.
            /// </summary>
            [DataMember] protected string m_sCallbackIpAddress = string.Empty;

            public int iDestinationSiteID { get => m_iDestinationSiteID; set => m_iDestinationSiteID = value; }
            public int iRoutingSiteID { get => m_iRoutingSiteID; set => m_iRoutingSiteID = value; }
            public int iRoutingPortID { get => m_iRoutingPortID; set => m_iRoutingPortID = value; }
            public int iHopCount { get => m_iHopCount; set => m_iHopCount = value; }
            public string CallbackIpAddress { get => m_sCallbackIpAddress; set => m_sCallbackIpAddress = value; }

            public TRouting Clone() => CopyTo(new TRouting(), this);
        }

        /// <summary>A trunk (site link port) with the remote master and standby servers.</summary>
        [DataContract]
        public class TTrunk
        {
            [DataMember] protected int m_iPortID;
            [DataMember] protected string m_sName;
            [DataMember] protected string m_sRemoteMaster;
            [DataMember] protected string m_sRemoteStandby;
            /// <summary>
            /// Both flags default to false.
            /// </summary>
            [DataMember] protected bool m_bUseForPresenceData;
            [DataMember] protected bool m_bUseUpdateBitmaps;

            public int iPortID { get => m_iPortID; set => m_iPortID = value; }
            public string sName { get => m_sName; set => m_sName = value; }
            public string sRemoteMaster { get => m_sRemoteMaster; set => m_sRemoteMaster = value; }
            public string sRemoteStandby { get => m_sRemoteStandby; set => m_sRemoteStandby = value; }
            public bool bUseForPresenceData { get => m_bUseForPresenceData; set => m_bUseForPresenceData = value; }
            public bool bUseUpdateBitmaps { get => m_bUseUpdateBitmaps; set => m_bUseUpdateBitmaps = value; }

            public TTrunk Clone() => CopyTo(new TTrunk(), this);
        }

        /// <summary>
        /// A signal relation: the source (a user or a group of site iSiteID) signals information of
        /// type eType to the target (a user or a group of site iSignalToSiteID).
        /// </summary>
        [DataContract]
        public class TSignalRelation
        {
            [DataMember] protected int m_iSiteID;
            /// <summary>
            /// Each side has a nullable user id and a nullable group id, and this class sets no
            /// rule on which of them is filled.
            /// </summary>
            [DataMember] protected int? m_iUserID;
            [DataMember] protected int? m_iGroupID;
            [DataMember] protected int m_iType;
            [DataMember] protected int m_iSignalToSiteID;
            [DataMember] protected int? m_iSignalToUserID;
            [DataMember] protected int? m_iSignalToGroupID;

            public int iSiteID { get => m_iSiteID; set => m_iSiteID = value; }
            public int? iUserID { get => m_iUserID; set => m_iUserID = value; }
            public int? iGroupID { get => m_iGroupID; set => m_iGroupID = value; }
            /// <summary>
            /// As with eLoginDeviceType, the signal type is stored as an int and cast without a
            /// check.
            /// </summary>
            public SignalType eType { get => (SignalType)m_iType; set => m_iType = (int)value; }
            public int iSignalToSiteID { get => m_iSignalToSiteID; set => m_iSignalToSiteID = value; }
            public int? iSignalToUserID { get => m_iSignalToUserID; set => m_iSignalToUserID = value; }
            public int? iSignalToGroupID { get => m_iSignalToGroupID; set => m_iSignalToGroupID = value; }

            public TSignalRelation Clone() => CopyTo(new TSignalRelation(), this);
        }
    }
}
