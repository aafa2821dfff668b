using System.Collections.Generic;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;

namespace IpPbxCDSSharedServiceLib.CommonModules
{
    /// <summary>
    /// Answers whether one user may receive a kind of information (a signal type) from another,
    /// from the configured signal relations. A relation lets its source (a user, or every member
    /// of a group) signal to its target (a user, or every member of a group). A user may always
    /// receive his own information. Without relations nothing is allowed.
    /// </summary>
    public class SigRelAuthManager
    {
        private readonly TPresenceConfiguration.TSignalRelation[] m_aRelations;
        private readonly Dictionary<EntityID, HashSet<int>> m_GroupMembers;

        public SigRelAuthManager()
            : this(new TPresenceConfiguration.TSignalRelation[0], new TPresenceConfiguration.TGroup[0], 0)
        {
        }

        public SigRelAuthManager(TPresenceConfiguration.TSignalRelation[] aRelations, TPresenceConfiguration.TGroup[] aGroups, int iUserCount)
        {
            m_aRelations = aRelations;
            m_GroupMembers = new Dictionary<EntityID, HashSet<int>>(aGroups.Length);
            foreach (TPresenceConfiguration.TGroup group in aGroups)
            {
                m_GroupMembers[new EntityID(group.iSiteID, group.iGroupID)] = new HashSet<int>(group.aiMembers ?? new int[0]);
            }
        }

        public bool IsUserAAllowedToReceiveStatusFromUserB(EntityID cUserA, EntityID cUserB, SignalType eType)
        {
            if (cUserA.iSiteID == cUserB.iSiteID && cUserA.iEntityID == cUserB.iEntityID)
            {
                return true;
            }
            foreach (TPresenceConfiguration.TSignalRelation relation in m_aRelations)
            {
                if (relation.eType == eType
                    && Contains(relation.iSiteID, relation.iUserID, relation.iGroupID, cUserB)
                    && Contains(relation.iSignalToSiteID, relation.iSignalToUserID, relation.iSignalToGroupID, cUserA))
                {
                    return true;
                }
            }
            return false;
        }

        private bool Contains(int iSiteID, int? iUserID, int? iGroupID, EntityID cUser)
        {
            if (iSiteID != cUser.iSiteID)
            {
                return false;
            }
            if (iUserID.HasValue)
            {
                return iUserID.Value == cUser.iEntityID;
            }
            HashSet<int> members;
            return iGroupID.HasValue && m_GroupMembers.TryGetValue(new EntityID(iSiteID, iGroupID.Value), out members) && members.Contains(cUser.iEntityID);
        }
    }
}
