/*
 * Collects configuration changes in memory and writes them in one batch through a DMChangeLog data
 * manager, keeping at most one change per Change.Key. Callers either set the Current* context and
 * call the kind-based Add, or use the Log* helpers, which build Change objects from configuration
 * records and resolve owner names from ObjectNames or local id-to-name caches. Each accepted
 * change also updates two flags: whether the phonebook must be reloaded, and which ids need a
 * phone notification. WriteChangeLog calls the virtual Proccess hook on each change, passes the
 * entries to dm, then writes them, so subclasses fill in names or translate values only at write
 * time.
 */
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ChangeLog;
using SWConfigDataSharedLib.Extensions;
using SWConfigDataSharedLib.Service;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Security;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace RenviLix.ChangeManagement.Logging
{
    public class ChangeLog
    {
        /// <summary>
        /// Shared by all instances and built from AllUserFeatureIDs; FeatureProfileChangeLog
        /// indexes it by feature id to get localized feature names.
        /// </summary>
        internal static FeatureList FeatureListNames = new FeatureList();
        protected DMChangeLog dm;

        /// <summary>
        /// Internal number id to number text; AddInternal or LoadAllInternalNames fill it, and the
        /// public number and substitute helpers read it for display names.
        /// </summary>
        protected Dictionary<int, string> internals = new Dictionary<int, string>(100);
        protected Dictionary<int, string> featureProfiles = new Dictionary<int, string>(10);

        public string CurrentAdminUserName
        {
            get { return dm?.CurrentAdminUserName; }
        }
        /// <summary>
        /// Context for the kind-based Add: every change logged through it gets these ids and names
        /// until they are changed or ClearCurrent resets them.
        /// </summary>
        public int CurrentID { get; set; }
        public string CurrentName { get; set; }
        public int CurrentOwnerID { get; set; }
        public string CurrentOwnerName { get; set; }

        /// <summary>
        /// Holds the pending changes keyed by Change.Key; the first change with a key wins, and
        /// later ones with the same key are rejected, not merged.
        /// </summary>
        readonly protected Dictionary<string, Change> list = new Dictionary<string, Change>(20);
        /// <summary>
        /// Ids needing a phone notification, without duplicates; searched linearly.
        /// </summary>
        protected List<int> notifyPhoneRequired = new List<int>();
        public int Count => list.Count;
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.ConfigurationService, typeof(ChangeLog));

        /// <summary>
        /// Becomes true once and stays true; only the constructors set it false.
        /// </summary>
        internal bool ReloadPhoneBookRequired { get; set; }

        internal class FeatureList : SWConfigDataSharedLib.Config.FeatureListBase
        {
            internal FeatureList() : base(SWConfigDataSharedLib.Config.FeatureListBase.AllUserFeatureIDs)
            {
            }
        }

        /// <summary>
        /// Checks the kind first, then, for a plain Changed entry, the Name and Comment attributes;
        /// once the flag is set, later calls return at once.
        /// </summary>
        protected void CheckForPhonebookRelevantChanges(Change change)
        {
            if (ReloadPhoneBookRequired)
            {
                return;
            }
            else
            {
                CheckForPhonebookRelevantChanges(change.KindOfChange);
                if (ReloadPhoneBookRequired)
                {
                    return;
                }
                else
                {
                    if (change.KindOfChange == KindOfChange.Changed)
                    {
                        if ("Name".Equals(change.AttributeName) || "Comment".Equals(change.AttributeName))
                        {
                            ReloadPhoneBookRequired = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only Changed entries for the UseAsSystemPhone or Name attribute add an id, and the id
        /// added is the change's item id.
        /// </summary>
        protected void CheckForLORVENIARelevantChanges(Change change)
        {
            if (IsNotifyPhoneRequiredForUser(change.OwnerID))
            {
                return;
            }

            if (change.KindOfChange == KindOfChange.Changed)
            {
                if ("UseAsSystemPhone".Equals(change.AttributeName) || "Name".Equals(change.AttributeName))
                {
                    SetNotifyPhoneRequiredForUser(change.ItemID);
                }
            }
        }

        private void SetNotifyPhoneRequiredForUser(int userID)
        {
            // Keeps the list free of duplicates, so repeated changes for one user add it only
            // once.
            if (!notifyPhoneRequired.Any(entry => entry == userID))
            {
                notifyPhoneRequired.Add(userID);
            }
        }

        internal bool IsNotifyPhoneRequiredForUser(int userID)
        {
            return notifyPhoneRequired.Any(entry => entry == userID);
        }

        /// <summary>
        /// The listed kinds change user, group or number data, or phonebook read rights; any other
        /// kind leaves the flag as it is.
        /// </summary>
        protected void CheckForPhonebookRelevantChanges(KindOfChange kindOfChange)
        {
            if (ReloadPhoneBookRequired)
            {
                return;
            }

            switch (kindOfChange)
            {
                case KindOfChange.UserAdded:
                case KindOfChange.UserRemoved:
                case KindOfChange.UserNameChanged:
                case KindOfChange.InternalNumberAdded:
                case KindOfChange.InternalNumberRemoved:
                case KindOfChange.GroupNameChanged:
                case KindOfChange.GroupInternalNumberAdded:
                case KindOfChange.GroupInternalNumberRemoved:
                case KindOfChange.UserGroupMembershipAdded:
                case KindOfChange.UserGroupMembershipRemoved:
                case KindOfChange.PublicNumberAdded:
                case KindOfChange.PublicNumberRemoved:
                case KindOfChange.UserPhonebookPermissionReadGranted:
                case KindOfChange.UserPhonebookPermissionReadRevoked:
                    ReloadPhoneBookRequired = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Uses the name of the current security principal as the admin user name passed to
        /// DMChangeLog.
        /// </summary>
        public ChangeLog()
        {
            ReloadPhoneBookRequired = false;
            dm = new DMChangeLog(SWSSecurityManager.GetCurrentPrincipal().Identity.Name);
        }

        public ChangeLog(string currentUserName)
        {
            ReloadPhoneBookRequired = false;
            dm = new DMChangeLog(currentUserName);
        }

        /// <summary>
        /// Gives DMChangeLog a new SqlConnection built from the given configuration instead of its
        /// default one.
        /// </summary>
        public ChangeLog(SWConfigDataSharedLib.Config.SDBConnection dbConnection, string currentUserName)
        {
            ReloadPhoneBookRequired = false;
            dm = new DMChangeLog(currentUserName, new SqlConnection(dbConnection.ConnectionString(false)));
        }

        /// <summary>
        /// Registers names in ObjectNames so that later membership and internal number helpers can
        /// show names instead of ids.
        /// </summary>
        public void AddUserName(int userID, string name)
        {
            ObjectNames.AddUserName(userID, name);
        }
        public void AddGroupName(int groupID, string name)
        {
            ObjectNames.AddGroupName(groupID, name);
        }

        public void AddInternal(int internalNumberID, string number)
        {
            internals[internalNumberID] = number;
        }

        /// <summary>
        /// Builds an ownerless change; the result of Add is discarded, so a duplicate key passes
        /// without notice.
        /// </summary>
        public void Add(IpPbx.Configuration.Model.Info.ChangeInfo change)
        {
            Add(new Change(change.ItemId, change.ItemName, change.Type, change.NewValue, change.ItemAttributeName, change.OldValue));
        }

        public void AddFeatureProfile(int featureProfileID, string name)
        {
            featureProfiles[featureProfileID] = name;
        }

        /// <summary>
        /// Replaces cached names with all feature profiles from the database; column 0 holds the id
        /// and column 1 the name.
        /// </summary>
        private void LoadAllFeatureProfileNames()
        {
            DMUser dmUser = new DMUser();
            DataSet ds = dmUser.getValueLists(DMUser.ValueLists.FeatureProfiles);
            foreach (DataRow profile in ds.Tables[0].Rows)
            {
                featureProfiles[(int)profile[0]] = (string)profile[1];
            }
            ClassTrace.Trace("LoadAllFeatureProfileNames", "{0} feature profile names read", featureProfiles.Count);
        }

        /// <summary>
        /// The loop variable shares the field's name, so the field is reached through this inside
        /// the loop; the trace after the loop counts the field.
        /// </summary>
        protected void LoadAllInternalNames()
        {
            DMUser dmUser = new DMUser();
            DataSet ds = dmUser.getValueLists(DMUser.ValueLists.InternalNumbers);
            foreach (DataRow internals in ds.Tables[0].Rows)
            {
                this.internals[(int)internals[0]] = (string)internals[1];
            }
            ClassTrace.Trace("LoadAllInternalNames", "{0} internal numbers read", internals.Count);
        }

        /// <summary>
        /// Uses the Current* context; a null CurrentOwnerName becomes empty. Returns false when a
        /// change with the same key is already pending.
        /// </summary>
        public virtual bool Add(KindOfChange kindOfChange, object newValue, string attributeName = null, object oldValue = null, Change.ForeignKeyType foreignKey = Change.ForeignKeyType.None)
        {
            return Add(new Change(CurrentOwnerID, CurrentOwnerName ?? string.Empty, CurrentID, CurrentName, kindOfChange, newValue, attributeName, oldValue, foreignKey));
        }

        /// <summary>
        /// If both a user and a group id are positive, the group name is resolved last and
        /// overwrites the user name.
        /// </summary>
        public bool LogInternalAdded(TInternalNumber config, string ownerName=null)
        {
            if (string.IsNullOrEmpty(ownerName))
            {
                if (config.UserID.HasValue)
                {
                    if (config.UserID.Value > 0) { 
                        ownerName = ObjectNames.GetUserName(config.UserID.Value);
                    }
                }
                if (config.GroupID.HasValue)
                {
                    if (config.GroupID.Value > 0)
                    {
                        ownerName = ObjectNames.GetGroupName(config.GroupID.Value);
                    }
                }
            }

            //adding a conference number,beside the entry for IncomingReplacementConferenceNumber we need an internal change for it
             if (config.IsConferenceNumber)
            {
                if (config.UserID.HasValue)
                {
                    // Same key shape as an ownerless Change with the user id as item id, so the
                    // lookup finds a max-conference entry added earlier in this log.
                    var key = Change.CreateKey(0, config.UserID.Value, KindOfChange.InternalMaxConferenceNumberChanged);
                    Change change;
                    if (!list.ContainsKey(key))
                    {
                        // First conference number for this user: old value is the current count
                        // and new value one more; with NumOwnerInternals 2, old 2 and new 3.
                        change = new Change(config.UserID.Value, ownerName, KindOfChange.InternalMaxConferenceNumberChanged, config.NumOwnerInternals + 1, null, config.NumOwnerInternals);
                        Add(change);
                    }
                    else
                    {
                        change = list[key];
                        // Later conference numbers only bump the pending new value, so two
                        // additions from a count of 2 give old 2 and new 4.
                        change.NewValue = (int)change.NewValue + 1;
                    }
                }
            }

            // A positive user id wins over a group id for the logged change; returns false when
            // neither id is positive.
            if (config.UserID.HasValue)
            {
                if (config.UserID.Value > 0)
                { 
                    return Add(new Change(config.UserID.Value, ownerName, config.InternalNumberID, config.Number, config.IsFaxNumber ? KindOfChange.InternalFaxNumberAdded : KindOfChange.InternalNumberAdded, config.Number));
                }
            }

            if (config.GroupID.HasValue)
            {
                if (config.GroupID.Value > 0) { 
                    return Add(new Change(config.GroupID.Value, ownerName, config.InternalNumberID, config.Number, config.IsFaxNumber ? KindOfChange.GroupInternalFaxNumberAdded : KindOfChange.GroupInternalNumberAdded, config.Number));
                }
            }

            return false;
        }

        /// <summary>
        /// Mirrors LogInternalAdded: same owner resolution and user-before-group order, with the
        /// removed number in the old value.
        /// </summary>
        public bool LogInternalRemoved(TInternalNumber config, string ownerName = null)
        {
            if (string.IsNullOrEmpty(ownerName))
            {
                if (config.UserID.HasValue)
                {
                    if (config.UserID.Value > 0)
                    {
                        ownerName = ObjectNames.GetUserName(config.UserID.Value);
                    }
                }
                if (config.GroupID.HasValue)
                {
                    if (config.GroupID.Value > 0)
                    {
                        ownerName = ObjectNames.GetGroupName(config.GroupID.Value);
                    }
                }
            }

            //remving a conference number,beside the entry for IncomingReplacementConferenceNumber we need an internal change for it
            if (config.IsConferenceNumber)
            {
                if (config.UserID.HasValue)
                {
                    var key = Change.CreateKey(0, config.UserID.Value, KindOfChange.InternalMaxConferenceNumberChanged);
                    Change change;
                    if (!list.ContainsKey(key))
                    {
                        // First removal for this user: new value is one less than the current
                        // count; further removals decrement it further.
                        change = new Change(config.UserID.Value, ownerName, KindOfChange.InternalMaxConferenceNumberChanged, config.NumOwnerInternals - 1, null, config.NumOwnerInternals);
                        Add(change);
                    }
                    else
                    {
                        change = list[key];
                        change.NewValue = (int)change.NewValue - 1;
                    }
                }
            }
            
            if (config.UserID.HasValue)
            {
                if (config.UserID.Value > 0)
                {
                    return Add(new Change(config.UserID.Value, ownerName, config.InternalNumberID, config.Number, config.IsFaxNumber ? KindOfChange.InternalFaxNumberRemoved : KindOfChange.InternalNumberRemoved, null, null, config.Number));
                }
            }
            
            if (config.GroupID.HasValue)
            {
                if (config.GroupID.Value > 0)
                {
                    return Add(new Change(config.GroupID.Value, ownerName, config.InternalNumberID, config.Number, config.IsFaxNumber ? KindOfChange.GroupInternalFaxNumberRemoved : KindOfChange.GroupInternalNumberRemoved, null, null, config.Number));
                }
            }

            return false;
        }

        /// <summary>
        /// The owner is the internal number the public number belongs to; its text comes only from
        /// the cache, with no database load, so it stays null if the number was never registered.
        /// </summary>
        public bool LogPublicAdded(TPublicNumber config, string ownerName=null)
        {
            if (string.IsNullOrEmpty(ownerName) && internals.ContainsKey(config.InternalNumberID))
            {
                ownerName = internals[config.InternalNumberID];
            }
            return Add(new Change(config.InternalNumberID, ownerName, config.PublicNumberID, config.Number, KindOfChange.PublicNumberAdded, config.Number));
        }

        public bool LogPublicRemoved(TPublicNumber config, String ownerName = null)
        {
            if (string.IsNullOrEmpty(ownerName) && internals.ContainsKey(config.InternalNumberID))
            {
                ownerName = internals[config.InternalNumberID];
            }

            // Passing string.Empty as the attribute name gives the same key as passing none.
            return Add(new Change(config.InternalNumberID, ownerName, config.PublicNumberID, config.Number, KindOfChange.PublicNumberRemoved, string.Empty, string.Empty, config.Number));
        }

        /// <summary>
        /// All outputs start empty. A cache miss for the internal number reloads every internal
        /// number once and retries; if the id is still missing, TryGetValue leaves the output null.
        /// </summary>
        private void resolveMembershipNames(int? groupID, out string groupName, int? userID, out string userName, int? internalID, out string internalNumber)
        {
            userName = string.Empty;
            groupName = string.Empty;
            internalNumber = string.Empty;
            if (userID.HasValue)
            {
                userName = ObjectNames.GetUserName(userID.Value);
            }
            if (groupID.HasValue)
            {
                groupName = ObjectNames.GetGroupName(groupID.Value);
            }
            if (internalID.HasValue)
            { 
                if (!internals.TryGetValue(internalID.Value, out internalNumber))
                {
                    LoadAllInternalNames();
                    internals.TryGetValue(internalID.Value, out internalNumber);
                }
            }
        }

        public bool LogMembershipRemoved(TMembership config)
        {
            string groupName, userName, internalNumber;
            resolveMembershipNames(config.GroupID, out groupName, config.UserID, out userName, null, out internalNumber);
            // The group is the owner and the user the item, so one membership has one key per
            // kind.
            return Add(new Change(config.GroupID, groupName, config.UserID, userName, KindOfChange.UserGroupMembershipRemoved, string.Empty, string.Empty, userName));
        }

        public bool LogMembershipAdded(TMembership config)
        {
            string groupName, userName, internalNumber;
            resolveMembershipNames(config.GroupID, out groupName, config.UserID, out userName, null, out internalNumber);
            return Add(new Change(config.GroupID, groupName, config.UserID, userName, KindOfChange.UserGroupMembershipAdded, userName));
        }

        public bool LogMembershipChanged(TMembership config, string attributeName, object newValue, object oldValue)
        {
            string groupName, userName, internalNumber;
            resolveMembershipNames(config.GroupID, out groupName, config.UserID, out userName, null, out internalNumber);
            groupName = ObjectNames.GetGroupName(config.GroupID);
            return Add(new Change(config.GroupID, groupName, config.UserID, userName, KindOfChange.UserGroupMembershipChanged, newValue, attributeName, oldValue));
        }

        /// <summary>
        /// A group id wins over a user id; the change is ownerless, keyed by that id, and its value
        /// is the substituted internal number. Returns false when neither id is set.
        /// </summary>
        public bool LogSubstituteAdded(TSubstitutedNumber config)
        {
            string groupName, userName, internalNumber;
            resolveMembershipNames(config.GroupID, out groupName, config.UserID, out userName, config.InternalNumberID, out internalNumber);

            if (config.GroupID.HasValue)
            {
                return Add(new Change(config.GroupID.Value, groupName, KindOfChange.UserGroupSubstituteAdded, internalNumber));
            }
            else if (config.UserID.HasValue)
            {
                return Add(new Change(config.UserID.Value, userName, KindOfChange.UserSubstitutedByUserAdded, internalNumber));
            }
            return false;
        }

        public bool LogSubstituteRemoved(TSubstitutedNumber config)
        {
            string groupName, userName, internalNumber;
            resolveMembershipNames(config.GroupID, out groupName, config.UserID, out userName, config.InternalNumberID, out internalNumber);

            if (config.GroupID.HasValue)
            {
                return Add(new Change(config.GroupID.Value, groupName, KindOfChange.UserGroupSubstituteRemoved, null, null, internalNumber));
            }
            else if (config.UserID.HasValue)
            {
                return Add(new Change(config.UserID.Value, userName, KindOfChange.UserSubstitutedByUserRemoved, null, null, internalNumber));
            }
            return false;
        }

        /// <summary>
        /// Resets the kind-based Add context so later changes do not inherit the previous object's
        /// ids and names.
        /// </summary>
        public void ClearCurrent()
        {
            CurrentID = 0;
            CurrentName = string.Empty;
            CurrentOwnerID = 0;
            CurrentOwnerName = string.Empty;
        }

        /// <summary>
        /// Rejects null and duplicate keys before updating the phonebook and notification flags, so
        /// rejected changes never set either flag.
        /// </summary>
        protected bool Add(Change change)
        {
            if (change == null)
            {
                return false;
            }

            if (list.ContainsKey(change.Key))
            {
                return false;
            }

            CheckForPhonebookRelevantChanges(change);
            CheckForLORVENIARelevantChanges(change);

            list.Add(change.Key, change);
            return true;
        }

        private string Verbose()
        {
            // Reserves room for about 200 characters per change to limit buffer growth.
            StringBuilder sb = new StringBuilder(list.Count * 200);
            foreach (var entry in list.Values)
            {
                sb.AppendLine(entry.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sets every pending old value to an empty string, so written entries show no old value.
        /// </summary>
        public void SetAllOriginalValuesToNull()
        {
            foreach (var entry in list.Values)
            {
                entry.OldValue = string.Empty;
            }
        }

        /// <summary>
        /// Per-change hook run by WriteChangeLog before each entry is handed to dm; the base
        /// version does nothing.
        /// </summary>
        protected virtual void Proccess(Change change)
        {
        }

        public IReadOnlyList<Change> GetChanges()
        {
            // Returns a copied list, so changes added later do not show up in the returned list.
            return list.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Exceptions are traced and swallowed, so callers are not told when writing fails; the
        /// pending list is not cleared here.
        /// </summary>
        public virtual void WriteChangeLog()
        {
            try
            {
                StopWatch sw = new StopWatch();
                foreach (var change in list.Values)
                {
                    Proccess(change);
                    // Null values are written as empty strings; other values go through ToString
                    // and Shorten(120).
                    dm.AddLogEntry(change.KindOfChange, change.OwnerName, change.ItemName, change.AttributeName, change.OldValue == null ? string.Empty : change.OldValue.ToString().Shorten(120), change.NewValue == null ? string.Empty : change.NewValue.ToString().Shorten(120));
                }

                dm.WriteLogEntries();
                ClassTrace.TraceInfo("WriteChangeLog", "{0}: {1} ChangeLogEntries written in: {2} ms", GetType().Name, Count, sw.Stop().TotalMilliseconds);
                // Dumps every change only at Verbose level, so the text is not built otherwise.
                if (ClassTrace.TraceSwitch.Level == TraceLevel.Verbose)
                {
                    STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, Verbose());
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("WriteChangeLog", "{0}: {1}", GetType().Name, ex.Message);
            }
        }
    }
}
