/*
 * Logs added and removed trunk items (bundles, ports, their parameters, number replacements and
 * number ranges) into the inherited change log. Each public method passes LogItem the names of the
 * item's id and name members and, for child items, an owner name. LogItem reads those members by
 * reflection from whatever object it is given. When the name member is empty, or an owner name is
 * not passed in, the name comes from the lookups that AddPortName and AddBundleName fill. Those
 * names must therefore be registered before logging, or the entry shows an empty name.
 */
namespace RenviLix.ChangeManagement.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using IpPbx.Configuration.Model.Info;
    using RenviLix.Transport.PortBundle;

    /// <summary>
    /// Change log of the trunk (port bundle) configuration: bundles, ports and their parameters,
    /// outgoing number replacements and number ranges. Each entry names the item (parameter name,
    /// number ...) and, as owner, the bundle or port it belongs to.
    /// </summary>
    public class PortChangeLog : ChangeLog
    {
        /// <summary>
        /// Maps port id to name; it supplies the owner of port parameters and number ranges and the
        /// name of a port whose Name member is empty.
        /// </summary>
        private readonly Dictionary<int, string> ports = new Dictionary<int, string>();
        private readonly Dictionary<int, string> bundles = new Dictionary<int, string>();

        public void AddPortName(int portID, string name)
        {
            // Assigning by index makes a repeated id replace the earlier name instead of throwing.
            ports[portID] = name;
        }

        public void AddBundleName(int portBundleID, string name)
        {
            bundles[portBundleID] = name;
        }

        public bool LogPortBundleAdded(TPortBundle config) => LogItem(KindOfChange.Added, config, "PortBundleID", "Name", null, bundles);

        public bool LogPortBundleRemoved(TPortBundle config) => LogItem(KindOfChange.Removed, config, "PortBundleID", "Name", null, bundles);

        public bool LogPortRemoved(TPort config) => LogItem(KindOfChange.Removed, config, "PortID", "Name", null, ports);

        /// <summary>
        /// A non-empty ownerName wins; otherwise the bundle name is looked up by the config's
        /// PortBundleID. The item name comes only from the config's Name member, since no lookup is
        /// passed.
        /// </summary>
        public bool LogPortBundleParameterAdded(TPortBundleParameter config, string ownerName) => LogItem(KindOfChange.Added, config, "EntryID", "Name", OwnerOf(config, ownerName, "PortBundleID", bundles), null);

        public bool LogPortBundleParameterRemoved(TPortBundleParameter config, string ownerName) => LogItem(KindOfChange.Removed, config, "EntryID", "Name", OwnerOf(config, ownerName, "PortBundleID", bundles), null);

        public bool LogPortBundleNumReplAdded(TPortBundleLineOutNumRepl config, string ownerName) => LogItem(KindOfChange.Added, config, "EntryID", "Number", OwnerOf(config, ownerName, "PortBundleID", bundles), null);

        public bool LogPortBundleNumReplRemoved(TPortBundleLineOutNumRepl config, string ownerName) => LogItem(KindOfChange.Removed, config, "EntryID", "Number", OwnerOf(config, ownerName, "PortBundleID", bundles), null);

        public bool LogPortParameterAdded(TPortParameter config, string ownerName) => LogItem(KindOfChange.Added, config, "EntryID", "Name", OwnerOf(config, ownerName, "PortID", ports), null);

        public bool LogPortParameterRemoved(TPortParameter config, string ownerName) => LogItem(KindOfChange.Removed, config, "EntryID", "Name", OwnerOf(config, ownerName, "PortID", ports), null);

        public bool LogPortNumberRangeAdded(TPortNumberRange config, string ownerName) => LogItem(KindOfChange.Added, config, "PortNumberRangeID", "HeadNumber", OwnerOf(config, ownerName, "PortID", ports), null);

        public bool LogPortNumberRangeRemoved(TPortNumberRange config, string ownerName) => LogItem(KindOfChange.Removed, config, "PortNumberRangeID", "HeadNumber", OwnerOf(config, ownerName, "PortID", ports), null);

        /// <summary>
        /// Looks for a public instance property, then a public field, then a public field with "m_"
        /// before the name, all ignoring case; returns null for a null config or when nothing
        /// matches.
        /// </summary>
        private static object Member(object config, string name)
        {
            if (config == null)
            {
                return null;
            }
            Type type = config.GetType();
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property != null)
            {
                return property.GetValue(config);
            }
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? type.GetField("m_" + name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return field?.GetValue(config);
        }

        private static int IdOf(object config, string name)
        {
            object value = Member(config, name);
            // A null config or a missing member gives id 0, which then is looked up as key 0 in
            // the name lookups.
            return value == null ? 0 : Convert.ToInt32(value);
        }

        private static string OwnerOf(object config, string ownerName, string ownerIdMember, Dictionary<int, string> names)
        {
            // An empty owner name counts as not given, the same as null.
            if (!string.IsNullOrEmpty(ownerName))
            {
                return ownerName;
            }
            // An owner id that was never registered yields an empty owner name, not null.
            return names.TryGetValue(IdOf(config, ownerIdMember), out string name) ? name : string.Empty;
        }

        private bool LogItem(KindOfChange kind, object config, string idMember, string nameMember, string ownerName, Dictionary<int, string> names)
        {
            int id = IdOf(config, idMember);
            string name = Convert.ToString(Member(config, nameMember));
            if (string.IsNullOrEmpty(name) && names != null)
            {
                // TryGetValue sets name to null when the id is absent, which the null check below
                // turns into an empty string.
                names.TryGetValue(id, out name);
            }
            // The owner id is reset to 0 on every entry, so only the owner name identifies the
            // owner.
            CurrentOwnerID = 0;
            CurrentOwnerName = ownerName ?? string.Empty;
            CurrentID = id;
            CurrentName = name ?? string.Empty;
            // The entry's type is the runtime type name of config (null for a null config); Add's
            // result is returned unchanged.
            return Add(kind, CurrentName, config?.GetType().Name);
        }
    }
}
