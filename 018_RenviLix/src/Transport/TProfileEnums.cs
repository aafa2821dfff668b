using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;

namespace RenviLix.Transport
{
    /// <summary>
    /// The provider profiles (trunk provider settings) the store knows, built from the first table of a data
    /// set whose columns are named like those of the provider profile table; a column the table lacks stays
    /// unset.
    /// </summary>
    [DataContract]
    public class TProviderProfileEnum : TEnum
    {
        [DataMember] public TProviderProfileEntry[] ProviderProfilesEntries;

        public TProviderProfileEnum()
        {
        }

        public TProviderProfileEnum(DataSet dataSet)
        {
            ProviderProfilesEntries = FirstTableRows(dataSet).Select(r => new TProviderProfileEntry(r)).ToArray();
        }

        [DataContract]
        public class TProviderProfileEntry
        {
            [DataMember] public int m_ProviderProfileID;
            [DataMember] public string m_ProviderID;
            [DataMember] public string m_ProviderName;
            [DataMember] public string m_ProfileType;
            [DataMember] public int m_FileID;
            [DataMember] public string m_Node;
            [DataMember] public int m_PortBundleType;
            [DataMember] public bool m_Removed;
            [DataMember] public int m_Origin;
            [DataMember] public DateTimeOffset? m_OriginDate;

            public TProviderProfileEntry()
            {
            }

            public TProviderProfileEntry(DataRow row)
            {
                m_ProviderProfileID = ColumnValue<int>(row, "ProviderProfileID");
                m_ProviderID = ColumnValue<string>(row, "ProviderID");
                m_ProviderName = ColumnValue<string>(row, "ProviderName");
                m_ProfileType = ColumnValue<string>(row, "ProfileType");
                m_FileID = ColumnValue<int>(row, "FileID");
                m_Node = ColumnValue<string>(row, "Node");
                m_PortBundleType = ColumnValue<int>(row, "PortBundleType");
                m_Removed = ColumnValue<bool>(row, "Removed");
                m_Origin = ColumnValue<int>(row, "Origin");
                m_OriginDate = ColumnValue<DateTimeOffset?>(row, "OriginDate");
            }
        }
    }

    /// <summary>
    /// The number format profiles the store knows, built from the first table of a data set whose columns are
    /// named like those of the number profile table; a column the table lacks stays unset.
    /// </summary>
    [DataContract]
    public class TNumberProfileEnum : TEnum
    {
        [DataMember] public TNumberProfileEntry[] NumberProfilesEntries;

        public TNumberProfileEnum()
        {
        }

        public TNumberProfileEnum(DataSet dataSet)
        {
            NumberProfilesEntries = FirstTableRows(dataSet).Select(r => new TNumberProfileEntry(r)).ToArray();
        }

        [DataContract]
        public class TNumberProfileEntry
        {
            [DataMember] public int m_NumberProfileID;
            [DataMember] public string m_ProfileID;
            [DataMember] public string m_ProfileName;
            [DataMember] public int m_FileID;
            [DataMember] public string m_Node;
            [DataMember] public int m_Origin;
            [DataMember] public DateTimeOffset? m_OriginDate;

            public TNumberProfileEntry()
            {
            }

            public TNumberProfileEntry(DataRow row)
            {
                m_NumberProfileID = ColumnValue<int>(row, "NumberProfileID");
                m_ProfileID = ColumnValue<string>(row, "ProfileID");
                m_ProfileName = ColumnValue<string>(row, "ProfileName");
                m_FileID = ColumnValue<int>(row, "FileID");
                m_Node = ColumnValue<string>(row, "Node");
                m_Origin = ColumnValue<int>(row, "Origin");
                m_OriginDate = ColumnValue<DateTimeOffset?>(row, "OriginDate");
            }
        }
    }

    /// <summary>The gateway board configuration of a port manager host.</summary>
    [DataContract]
    public class TGatewayBoardConfig
    {
    }
}
