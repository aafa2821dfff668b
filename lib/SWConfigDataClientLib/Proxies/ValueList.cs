using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SWConfigDataClientLib.Proxies
{
    /// <summary>One entry of a value list: an ID and its display text, as lists and combo boxes show them.</summary>
    public class ValueList
    {
        public ValueList(int key, string text)
        {
            Key = key;
            Text = text;
        }

        public int Key { get; }

        public string Text { get; }

        public override string ToString() => Text;

        /// <summary>The entries of the named list among the lists the store sent, by key.</summary>
        public static Dictionary<int, ValueList> FromTransport(TValueList[] lists, string name)
        {
            var result = new Dictionary<int, ValueList>();
            foreach (var list in lists ?? new TValueList[0])
            {
                if (list.Name != name)
                {
                    continue;
                }
                foreach (var entry in list.Entries ?? new TValueList.TValueListEntry[0])
                {
                    result[entry.Key] = new ValueList(entry.Key, entry.Text);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// A value list as the store's getValueLists operations send it: the list's name (the data
    /// manager's ValueLists flag, e.g. FeatureProfiles) and its ID/name pairs.
    /// </summary>
    [DataContract(Namespace = Transport.Namespace)]
    public class TValueList
    {
        [DataMember] public string Name;
        [DataMember] public TValueListEntry[] Entries;

        [DataContract(Name = "TValueList.TValueListEntry", Namespace = Transport.Namespace)]
        public class TValueListEntry
        {
            [DataMember] public int Key;
            [DataMember] public string Text;
        }
    }

    /// <summary>Sort order of an enumeration; sent empty, the store's own order applies.</summary>
    [DataContract(Namespace = Transport.Namespace)]
    public class TOrderBy
    {
    }

    /// <summary>The data contract namespaces of the store's transport classes.</summary>
    internal static class Transport
    {
        internal const string Namespace = "http://schemas.datacontract.org/2004/07/RenviLix.Transport";
    }
}
