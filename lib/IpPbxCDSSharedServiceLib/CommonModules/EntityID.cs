using System.Runtime.Serialization;

namespace IpPbxCDSSharedServiceLib.CommonModules
{
    /// <summary>
    /// Identifies a user, group or other entity by the numeric id of its site and its id within
    /// that site. Two ids are equal when site and entity id are equal.
    /// </summary>
    [DataContract]
    public class EntityID
    {
        [DataMember]
        public int m_iSiteID;
        [DataMember]
        public int m_iEntityID;

        public EntityID()
        {
        }

        public EntityID(int iSiteID, int iEntityID)
        {
            m_iSiteID = iSiteID;
            m_iEntityID = iEntityID;
        }

        public int iSiteID => m_iSiteID;

        public int iEntityID => m_iEntityID;

        public override bool Equals(object obj)
        {
            EntityID other = obj as EntityID;
            return other != null && other.GetType() == GetType() && other.m_iSiteID == m_iSiteID && other.m_iEntityID == m_iEntityID;
        }

        public override int GetHashCode()
        {
            return (m_iSiteID * 397) ^ m_iEntityID;
        }

        public override string ToString()
        {
            return string.Format("{0}/{1}", m_iSiteID, m_iEntityID);
        }
    }

    /// <summary>
    /// An entity id that also names the kind of entity, so a user and a group with the same
    /// numbers stay apart. The kind takes part in equality.
    /// </summary>
    [DataContract]
    public class QualilifiedEntityID : EntityID
    {
        [DataMember]
        public QualilifiedEntityType m_eQualifiedEntityType;

        public QualilifiedEntityID()
        {
        }

        /// <summary>A user id.</summary>
        public QualilifiedEntityID(int sideID, int iEntityID)
            : this(sideID, iEntityID, QualilifiedEntityType.User)
        {
        }

        public QualilifiedEntityID(int iSiteID, int iEntityID, QualilifiedEntityType eType)
            : base(iSiteID, iEntityID)
        {
            m_eQualifiedEntityType = eType;
        }

        public QualilifiedEntityType eQualilifiedEntityType => m_eQualifiedEntityType;

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && ((QualilifiedEntityID)obj).m_eQualifiedEntityType == m_eQualifiedEntityType;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ ((int)m_eQualifiedEntityType << 24);
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", m_eQualifiedEntityType, base.ToString());
        }
    }

    /// <summary>
    /// Kind of a qualified entity. The callers name the same kinds in several spellings; each
    /// spelling is kept as an alias of one value. A presentity context names its user id
    /// QETUnknown, and the presence manager matches those ids against user ids, so it is the user
    /// kind too.
    /// </summary>
    [DataContract]
    public enum QualilifiedEntityType
    {
        [EnumMember] None = 0,
        [EnumMember] User = 1,
        eUser = User,
        eENTITY_USER = User,
        eQUET_User = User,
        ET_USER = User,
        USER_ACCOUNT = User,
        QETUnknown = User,
        [EnumMember] GROUP = 2,
        [EnumMember] SITE = 3,
        [EnumMember] eQUET_UserBitmap = 4,
        [EnumMember] eQUET_UserEmailAddress = 5,
        [EnumMember] EntityOther = 6,
    }
}
