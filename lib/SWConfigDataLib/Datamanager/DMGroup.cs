/*
 * Reads groups into a typed DataSetGroups, either by optional filters or by ID or name, loads the
 * child tables chosen by SubtableNames flags, and writes the data set back. Every read goes
 * through FillGroups. It fills the Groups table first and then hands the keys now in that table to
 * FillSubtables, so child rows always follow the groups present in the data set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>The groups (Groups) with their members, numbers and signal relations.</summary>
    public class DMGroup : DMBase
    {
        [Flags]
        public enum SubtableNames { None = 0, Members = 1, InternalNumbers = 2, SubstitutedNumbers = 4, SignalRelation = 8, All = 15 }

        [Flags]
        public enum ValueLists { None = 0, Locations = 1, Charge_Components = 2, Users = 4 }

        /// <summary>
        /// These are the subtables selectSingleEntry loads when withSubtables is set;
        /// SignalRelation is not among them.
        /// </summary>
        public static SubtableNames embeddedSubTables = SubtableNames.Members | SubtableNames.InternalNumbers | SubtableNames.SubstitutedNumbers;

        public DMGroup() { }

        public DMGroup(SDBConnection connection, bool unused = false) : base(connection) { }

        /// <summary>Groups matching the set filters (a GroupID above 0, non-empty LIKE patterns, a set flag).</summary>
        public void fillDataSet(ref DataSetGroups ds, OrderBy[] orderBy, int GroupID, string Name, string InternalName, SBoolean isEveryoneGroup, SubtableNames sub)
        {
            var conditions = new List<string>();
            var args = new List<object>();
            // Numbers each parameter by the count of values so far, which keeps conditions and
            // values paired: GroupID 5 and Name "A%" give "[GroupID] = @p0 AND [Name] LIKE @p1"
            // with args { 5, "A%" }.
            void Add(string condition, object value)
            {
                conditions.Add(condition + args.Count);
                args.Add(value);
            }
            if (GroupID > 0) Add("[GroupID] = @p", GroupID);
            if (!string.IsNullOrEmpty(Name)) Add("[Name] LIKE @p", Name);
            if (!string.IsNullOrEmpty(InternalName)) Add("[InternalName] LIKE @p", InternalName);
            if (!isEveryoneGroup.IsNull) Add("[IsEveryoneGroup] = @p", isEveryoneGroup.Value);
            // With no filter set, the joined condition is an empty string.
            FillGroups(ds, orderBy, string.Join(" AND ", conditions), sub, args.ToArray());
        }

        public void fillDataSetByID(ref DataSetGroups ds, OrderBy[] orderBy, int GroupID, SubtableNames sub) => FillGroups(ds, orderBy, "[GroupID] = @p0", sub, GroupID);

        public void fillDataSetByName(ref DataSetGroups ds, string Name, SubtableNames sub) => FillGroups(ds, null, "[Name] = @p0", sub, Name);

        public DataSetGroups.GroupsRow selectSingleEntry(ref DataSetGroups ds, int GroupID, bool withSubtables)
        {
            FillGroups(ds, null, "[GroupID] = @p0", withSubtables ? embeddedSubTables : SubtableNames.None, GroupID);
            // Returns null when no group has that ID.
            return ds.Groups.FindByGroupID(GroupID);
        }

        /// <summary>
        /// Loads the child rows of this one group only, whatever other groups the data set holds.
        /// </summary>
        public void fillDataSetWithChildData(ref DataSetGroups ds, DataSetGroups.GroupsRow row, SubtableNames sub) => FillSubtables(ds, sub, new object[] { row.GroupID });

        private void FillGroups(DataSetGroups ds, OrderBy[] orderBy, string where, SubtableNames sub, params object[] args)
        {
            FillWhere(ds.Groups, orderBy, where, args);
            FillSubtables(ds, sub, Keys(ds.Groups, "GroupID"));
        }

        private void FillSubtables(DataSetGroups ds, SubtableNames sub, IEnumerable<object> groupIDs)
        {
            var ids = new List<object>(groupIDs);
            if ((sub & SubtableNames.Members) != 0) FillChildren(ds.Membership, "GroupID", ids);
            if ((sub & SubtableNames.InternalNumbers) != 0) FillChildren(ds.InternalNumbers, "GroupID", ids);
            if ((sub & SubtableNames.SubstitutedNumbers) != 0) FillChildren(ds.SubstitutedNumbers, "GroupID", ids);
            if ((sub & SubtableNames.SignalRelation) != 0) FillChildren(ds.SignalRelations, "GroupId", ids);
        }

        /// <summary>
        /// Groups is passed ahead of its child tables.
        /// </summary>
        public int updateDataSet(DataSetGroups ds) => Update(ds, "Groups", "Membership", "InternalNumbers", "SubstitutedNumbers", "SignalRelations");

        public DataSet getValueLists(ValueLists lists) => ValueLists(lists,
            List(ValueLists.Locations, "SELECT [LocationID], [Name] FROM [Locations]"),
            List(ValueLists.Charge_Components, "SELECT [ProfileID], [Name] FROM [Profiles]"),
            List(ValueLists.Users, "SELECT [UserID], [Name] FROM [Users]"));
    }
}
