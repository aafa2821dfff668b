using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using IpPbx.Configuration.Controller.Model;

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

    /// <summary>
    /// The profile lists of the configuration controller as a data set of one table whose columns are named
    /// like those of the profile tables (ProviderProfilesV2, NumberProfilesV2), as the profile transfer lists read them.
    /// </summary>
    public static class ProfileListExtensions
    {
        public static DataSet ToDataSet(this List<ProviderProfile> profiles)
        {
            DataTable table = Table("ProviderProfiles", "ProviderProfileID", typeof(int), "ProviderID", typeof(string), "ProviderName", typeof(string), "ProfileType", typeof(string),
                "FileID", typeof(int), "Node", typeof(string), "PortBundleType", typeof(int), "Removed", typeof(bool), "Origin", typeof(int), "OriginDate", typeof(DateTimeOffset));
            foreach (ProviderProfile p in profiles)
            {
                table.Rows.Add(p.ProviderProfileId, p.ProviderId, p.ProviderName, p.ProfileType, p.FileId, p.Node, (int)p.PortBundleType, p.Removed, (int)p.Origin, (object)p.OriginDate ?? DBNull.Value);
            }
            return table.DataSet;
        }

        public static DataSet ToDataSet(this List<NumberProfile> profiles)
        {
            DataTable table = Table("NumberProfiles", "NumberProfileID", typeof(int), "ProfileID", typeof(string), "ProfileName", typeof(string), "FileID", typeof(int),
                "Node", typeof(string), "Origin", typeof(int), "OriginDate", typeof(DateTimeOffset));
            foreach (NumberProfile p in profiles)
            {
                table.Rows.Add(p.NumberProfileId, p.ProfileId, p.ProfileName, p.FileId, p.Node, (int)p.Origin, (object)p.OriginDate ?? DBNull.Value);
            }
            return table.DataSet;
        }

        /// <summary>A table of the given columns (name, type pairs) in a new data set.</summary>
        private static DataTable Table(string name, params object[] columns)
        {
            var table = new DataSet().Tables.Add(name);
            for (int i = 0; i < columns.Length; i += 2)
            {
                table.Columns.Add((string)columns[i], (Type)columns[i + 1]);
            }
            return table;
        }
    }
}
