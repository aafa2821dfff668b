using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RenviLix.Transport.IppbxServer
{
    /// <summary>A redial list item the PBX server hands over to be stored for a user.</summary>
    [DataContract]
    public class TRedialItemEnum : TEnum
    {
        [DataContract]
        public class TRedialItemEntry
        {
            [DataMember] public string m_Number;
            [DataMember] public string m_Name;
            [DataMember] public string m_NumberCanonical;
            [DataMember] public DateTime m_DateTime;
            [DataMember] public DateTime m_StartTime;
            [DataMember] public DateTime m_EndTime;
            [DataMember] public bool m_EndTime_Is_Null;
        }
    }

    /// <summary>
    /// A number owner request of the PBX server and its answer: the request's number, calling party and
    /// which numbers to search, then the owners found, how many numbers could still match and whether the
    /// number is configured on a trunk.
    /// </summary>
    [DataContract]
    public class TMatchingNumberOwnerRequest
    {
        [DataMember] public string number;
        [DataMember] public int callingPartyID;
        [DataMember] public int callingPartyType;
        [DataMember] public bool includePublicNumbers;
        [DataMember] public bool includeInternalNumbers;
        [DataMember] public TNumberOwnerListEnum NumberOwnerList;
        [DataMember] public int PossibleHits;
        [DataMember] public bool IsNumberConfiguredOnTrunk;
    }

    /// <summary>How many numbers of each kind could still match a partly dialled number, and whether one matches exactly.</summary>
    [DataContract]
    public class TNumberPossibleHitsResult
    {
        [DataMember] public int m_PublicNumberHits;
        [DataMember] public int m_InternalNumberHits;
        [DataMember] public int m_MobileNumberHits;
        [DataMember] public int m_ExternalNumberHits;
        [DataMember] public bool m_IsExactMatch;

        public TNumberPossibleHitsResult()
        {
        }

        public TNumberPossibleHitsResult(int publicNumberHits, int internalNumberHits, int mobileNumberHits, int externalNumberHits, bool isExactMatch)
        {
            m_PublicNumberHits = publicNumberHits;
            m_InternalNumberHits = internalNumberHits;
            m_MobileNumberHits = mobileNumberHits;
            m_ExternalNumberHits = externalNumberHits;
            m_IsExactMatch = isExactMatch;
        }
    }

    /// <summary>The users related to a user by signal relations of one kind.</summary>
    [DataContract]
    public class TSignalRelation
    {
        [DataMember] public int m_Type;
        [DataMember] public int[] m_UserIDs;

        public TSignalRelation()
        {
        }

        public TSignalRelation(Enum signalType, int[] userIDs)
        {
            m_Type = Convert.ToInt32(signalType);
            m_UserIDs = userIDs ?? new int[0];
        }
    }

    /// <summary>The signal relations of a user: whom the user signals to and who signals to the user.</summary>
    [DataContract]
    public class TSignalRelationForUser
    {
        [DataMember] public TSignalRelation[] m_Destinations;
        [DataMember] public TSignalRelation[] m_Senders;

        public TSignalRelationForUser()
        {
        }

        public TSignalRelationForUser(List<TSignalRelation> destinations, List<TSignalRelation> senders)
        {
            m_Destinations = destinations.ToArray();
            m_Senders = senders.ToArray();
        }
    }
}
