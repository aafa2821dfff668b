/*
 * Detects which user-to-group memberships a configuration save added, removed or changed, and
 * sends notifications for them. A constructor snapshots the current membership rows of a user or
 * group dataset into OriginalsMap and collects removals from the transport enum; this must happen
 * before the save. After the save, a DetectChanges overload compares the persisted rows with the
 * snapshot and fills NewList and changedList. NotifyUserChanges or NotifyGroupChanges then sends
 * change, client-data, message-count and call-journal notifications, clears the work lists and
 * records the affected user IDs in usersWithChangedMembership. RelationID is the (user, group) key
 * shared by the user-side and group-side row and entry types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.DbManager;
using SWConfigDataLib;
using RenviLix.Server;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Server.Messages;
using RenviLix.Transport.Users;
using RenviLix.Transport.Groups;
using BelvoNo.Utils;
using MiriZo;

namespace RenviLix.ChangeManagement.Detection
{
  public class MembershipChangeDetection
  {
    /// <summary>
    /// Value key for one membership. It can be built from either dataset row type or either
    /// transport entry type, so lookups match across all four sources.
    /// </summary>
    class RelationID
    {
      public readonly int UserId;
      public readonly int GroupId;

      internal RelationID(SWConfigDataLib.Datamanager.DataSetUser.MembershipRow row)
      {
        UserId = row.UserID;
        GroupId = row.GroupID;
      }

      internal RelationID(RenviLix.Transport.Users.TMembershipEnum.TMembershipEntry entry)
      {
        UserId = entry.m_UserID;
        GroupId = entry.m_GroupID;
      }

      internal RelationID(SWConfigDataLib.Datamanager.DataSetGroups.MembershipRow row)
      {
        UserId = row.UserID;
        GroupId = row.GroupID;
      }

      internal RelationID(RenviLix.Transport.Groups.TMembershipEnum.TMembershipEntry entry)
      {
        UserId = entry.m_UserID;
        GroupId = entry.m_GroupID;
      }

      public override bool Equals(object obj)
      {
        if (obj == null)
        {
          return false;
        }

        // Two RelationIDs are equal when both IDs match; an object of any other type falls back to
        // reference equality from object.
        RelationID other = obj as RelationID;

        if (other != null)
        {
          return other.GroupId == GroupId && other.UserId == UserId;
        }

        return base.Equals(obj);
      }

      /// <summary>
      /// Combines the two IDs with bitwise OR, so different pairs can share a hash: user 5/group 3
      /// and user 3/group 5 both give 7, and Equals then tells them apart.
      /// </summary>
      public override int GetHashCode()
      {
        return
            UserId.GetHashCode() |
            GroupId.GetHashCode();
      }
    }

    /// <summary>
    /// Receives user and group names at construction and the per-property change log while
    /// memberships are compared.
    /// </summary>
    private readonly ChangeLog ChangeLog;

    /// <summary>
    /// Returns a new list copied from the set, so callers hold a snapshot that later DetectChanges
    /// calls do not alter.
    /// </summary>
    public IReadOnlyList<int> UsersWithChangedMembership => usersWithChangedMembership.ToList();

    /// <summary>
    /// RemovedList is filled at construction, while NewList and changedList are filled by
    /// DetectChanges. The notify methods clear each list once its notifications are sent.
    /// </summary>
    private readonly List<TMembership> RemovedList = new();
    private readonly List<TMembership> NewList = new();
    /// <summary>
    /// Snapshot of the memberships present before the save, keyed by relation. DetectChanges treats
    /// any persisted relation missing from it as new.
    /// </summary>
    private readonly Dictionary<RelationID, TMembership> OriginalsMap = new();
    private readonly List<TMembership> changedList = new();
    /// <summary>
    /// This set is never cleared, so later DetectChanges calls on the same instance still include
    /// users recorded by earlier calls. NotifyLorvenia and the final client-data loop then notify those
    /// users again.
    /// </summary>
    private readonly HashSet<int> usersWithChangedMembership = new();

    // group member list, key is groupId, value are the userIds which band changed regarding this group
    // Necessary to write the ClientData File for these users.
    internal Dictionary<int, HashSet<int>> memberNotifyList = new();

    /// <summary>
    /// Constructor for detecting changes to all users
    /// </summary>
    /// <param name="ds">User configuration dataset</param>
    /// <param name="tUserEnum">Represent all possible leaf changes to validate the dataset actually contains all users</param>
    public MembershipChangeDetection(
        SWConfigDataLib.Datamanager.DataSetUser ds,
        TUserEnum tUserEnum,
        ChangeLog changeLog)
    {
      // Every user's memberships are snapshotted first, because the removal passes below only
      // record relations they can find in OriginalsMap.
      ChangeLog = changeLog;
      foreach (SWConfigDataLib.Datamanager.DataSetUser.UsersRow userRow in ds.Users)
      {
        InitUserOriginals(userRow);
      }

      // For entirely deleted users, deleteExisting is true, so all their listed memberships count
      // as removed, not only the explicitly deleted ones.
      foreach (TUserEnum.TUserEntry userEntry in tUserEnum.UsersDeletedEntries)
      {
        InitUserRemovedEntries(userEntry, true);
      }

      foreach (TUserEnum.TUserEntry userEntry in tUserEnum.UsersEntries)
      {
        InitUserRemovedEntries(userEntry, false);
      }
    }

    /// <summary>
    /// Constructor for detecting changes for one user
    /// </summary>
    public MembershipChangeDetection(
        SWConfigDataLib.Datamanager.DataSetUser.UsersRow userRow,
        TUserEnum.TUserEntry entry,
        ChangeLog changeLog)
    {
      ChangeLog = changeLog;
      // Only this user's memberships are snapshotted, so removal entries naming other relations
      // are not found and are ignored.
      InitUserOriginals(userRow);
      InitUserRemovedEntries(entry, false);
    }

    public MembershipChangeDetection(
        SWConfigDataLib.Datamanager.DataSetGroups ds,
        TGroupEnum tGroupEnum,
        ChangeLog changeLog)
    {
      ChangeLog = changeLog;
      foreach (SWConfigDataLib.Datamanager.DataSetGroups.GroupsRow groupRow in ds.Groups)
      {
        InitGroupOriginals(groupRow);
      }
      // Same order as the user-dataset constructor: snapshot all groups, then collect removals for
      // deleted groups and for explicitly deleted memberships.
      foreach (TGroupEnum.TGroupEntry groupEntry in tGroupEnum.GroupsDeletedEntries)
      {
        InitGroupRemovedEntries(groupEntry, true);
      }
      foreach (TGroupEnum.TGroupEntry groupEntry in tGroupEnum.GroupsEntries)
      {
        InitGroupRemovedEntries(groupEntry, false);
      }
    }

    public MembershipChangeDetection(
        SWConfigDataLib.Datamanager.DataSetGroups.GroupsRow groupRow,
        TGroupEnum.TGroupEntry entry,
        ChangeLog changeLog)
    {
      ChangeLog = changeLog;
      InitGroupOriginals(groupRow);
      InitGroupRemovedEntries(entry, false);
    }

    //Call this method after the changes are persisted to detect changes of one user
    public void DetectChanges(SWConfigDataLib.Datamanager.DataSetUser.UsersRow userRow
)
    {
      DetectUserChanges(userRow);
      NotifyUserChanges();
    }

    //Call this method after the changes are persisted to detect changes
    public void DetectChanges(SWConfigDataLib.Datamanager.DataSetUser ds)
    {
      foreach (SWConfigDataLib.Datamanager.DataSetUser.UsersRow userRow in ds.Users)
      {
        DetectUserChanges(userRow);
      }
      NotifyUserChanges();
    }

    //Call this method after the changes are persisted to detect changes
    public void DetectChanges(SWConfigDataLib.Datamanager.DataSetGroups.GroupsRow groupRow)
    {
      DetectGroupChanges(groupRow);
      NotifyGroupChanges();
    }

    //Call this method after the changes are persisted to detect changes
    public void DetectChanges(SWConfigDataLib.Datamanager.DataSetGroups ds)
    {
      foreach (SWConfigDataLib.Datamanager.DataSetGroups.GroupsRow groupRow in ds.Groups)
      {
        DetectGroupChanges(groupRow);
      }
      NotifyGroupChanges();
    }

    /// <summary>
    /// Records userId under groupId in memberNotifyList and creates the set on first use. Because
    /// it is a HashSet, repeated calls for the same pair add nothing.
    /// </summary>
    private void AddMemberShip(int groupId, int userId)
    {
      if (!memberNotifyList.TryGetValue(groupId, out HashSet<int> userIdList))
      {
        userIdList = new HashSet<int>();
        memberNotifyList[groupId] = userIdList;
      }
      userIdList.Add(userId);
    }

    private void InitUserOriginals(SWConfigDataLib.Datamanager.DataSetUser.UsersRow userRow)
    {
      ChangeLog.AddUserName(userRow.UserID, userRow.Name);
      foreach (SWConfigDataLib.Datamanager.DataSetUser.MembershipRow membershipRow in userRow.GetMembershipRows())
      {
        // Dictionary.Add throws if the same user/group pair appears twice, so the snapshot
        // requires unique relations.
        OriginalsMap.Add(new RelationID(membershipRow), getConfig(membershipRow));
        // Every original member is recorded, not only later changes, so memberNotifyList also
        // covers the full pre-save membership.
        AddMemberShip(membershipRow.GroupID, membershipRow.UserID);
      }
    }

    private void InitGroupOriginals(SWConfigDataLib.Datamanager.DataSetGroups.GroupsRow groupRow)
    {
      ChangeLog.AddGroupName(groupRow.GroupID, groupRow.Name);
      foreach (SWConfigDataLib.Datamanager.DataSetGroups.MembershipRow membershipRow in groupRow.GetMembershipRows())
      {
        OriginalsMap.Add(new RelationID(membershipRow), getConfig(membershipRow));
        AddMemberShip(membershipRow.GroupID, membershipRow.UserID);
      }
    }

    /// <summary>
    /// Copies the original memberships that the transport entry marks as deleted into RemovedList.
    /// Relations missing from the snapshot are skipped without error.
    /// </summary>
    private void InitUserRemovedEntries(TUserEnum.TUserEntry entry, bool deleteExisting)
    {
      if (deleteExisting)
      {
        foreach (RenviLix.Transport.Users.TMembershipEnum.TMembershipEntry deleteEntry in entry.m_TMembershipEnum.MembershipEntries)
        {
          TMembership orginal;
          if (OriginalsMap.TryGetValue(new RelationID(deleteEntry), out orginal))
          {
            RemovedList.Add(orginal);
          }
        }
      }
      // Explicitly deleted memberships are removed whether or not deleteExisting is set.
      foreach (RenviLix.Transport.Users.TMembershipEnum.TMembershipEntry deleteEntry in entry.m_TMembershipEnum.MembershipDeletedEntries)
      {
        TMembership orginal;
        if (OriginalsMap.TryGetValue(new RelationID(deleteEntry), out orginal))
        {
          RemovedList.Add(orginal);
        }
      }
    }

    /// <summary>
    /// Group-side counterpart of InitUserRemovedEntries, following the same rules.
    /// </summary>
    private void InitGroupRemovedEntries(TGroupEnum.TGroupEntry entry, bool deleteExisting)
    {
      if (deleteExisting)
      {
        foreach (var deleteEntry in entry.m_TMembershipEnum.MembershipEntries)
        {
          TMembership orginal;
          if (OriginalsMap.TryGetValue(new RelationID(deleteEntry), out orginal))
          {
            RemovedList.Add(orginal);
          }
        }
      }
      foreach (var deleteEntry in entry.m_TMembershipEnum.MembershipDeletedEntries)
      {
        TMembership orginal;
        if (OriginalsMap.TryGetValue(new RelationID(deleteEntry), out orginal))
        {
          RemovedList.Add(orginal);
        }
      }
    }

    /// <summary>
    /// Compares each persisted membership of the user with the snapshot: unknown relations become
    /// new, and known ones are checked property by property. Removals are not derived here; they
    /// come only from RemovedList.
    /// </summary>
    private void DetectUserChanges(SWConfigDataLib.Datamanager.DataSetUser.UsersRow userRow)
    {
      foreach (SWConfigDataLib.Datamanager.DataSetUser.MembershipRow membershipRow in userRow.GetMembershipRows())
      {
        RelationID relationID = new(membershipRow);
        TMembership origin;
        if (!OriginalsMap.TryGetValue(relationID, out origin))
        {
          NewList.Add(getConfig(membershipRow));
          AddMemberShip(membershipRow.GroupID, membershipRow.UserID);
          continue;
        }
        // changedMembershipConfig writes the row's values onto origin, so the instance added to
        // changedList carries the new values.
        if (changedMembershipConfig(origin, membershipRow))
        {
          changedList.Add(origin);
          AddMemberShip(membershipRow.GroupID, membershipRow.UserID);
        }
      }
    }

    /// <summary>
    /// Same comparison for a group's persisted memberships.
    /// </summary>
    private void DetectGroupChanges(SWConfigDataLib.Datamanager.DataSetGroups.GroupsRow groupRow)
    {
      foreach (SWConfigDataLib.Datamanager.DataSetGroups.MembershipRow membershipRow in groupRow.GetMembershipRows())
      {
        RelationID relationID = new(membershipRow);
        TMembership origin;
        if (!OriginalsMap.TryGetValue(relationID, out origin))
        {
          NewList.Add(getConfig(membershipRow));
          AddMemberShip(membershipRow.GroupID, membershipRow.UserID);
          continue;
        }
        bool chg = changedMembershipConfig(origin, membershipRow);
        if (chg)
        {
          changedList.Add(origin);
          AddMemberShip(membershipRow.GroupID, membershipRow.UserID);
        }
      }
    }

    /// <summary>
    /// Sends notifications in the order changed, removed, new, then Lorvenia devices. Each list is
    /// cleared after its loop, so a second call does not resend those entries.
    /// </summary>
    private void NotifyUserChanges()
    {
      foreach (TMembership changed in changedList)
      {
        ChangeManager.NotifyUserMembershipChanged(
            changed.UserID,
            changed,
            false,
            false,
            false);
        usersWithChangedMembership.Add(changed.UserID);
      }
      changedList.Clear();
      foreach (TMembership removed in RemovedList)
      {
        ChangeManager.NotifyUserMembershipChanged(
            removed.UserID,
            removed,
            true,
            false,
            false);
        // Removed and added memberships trigger a reload of the default list in the user's
        // group-membership client data; changed ones send no client-data update here.
        UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
        {
          UserId = removed.UserID,
          ContainedClientDataUpdateTypes = UserClientDataUpdateType.GROUP_MEMBERSHIP,
          ReloadContent = ReloadContent.LIST,
          ListName = "default"
        });
        usersWithChangedMembership.Add(removed.UserID);
        ChangeLog.LogMembershipRemoved(removed);
        UserMessageCounts.OnDeleteGroupMemberShip(removed.UserID, removed.GroupID);
      }
      RemovedList.Clear();
      if (NewList.Any())
      {
        foreach (TMembership none in NewList)
        {
          ChangeLog.LogMembershipAdded(none);
          ChangeManager.NotifyUserMembershipChanged(
              none.UserID,
              none,
              false,
              true,
              false);
          usersWithChangedMembership.Add(none.UserID);
          UserMessageCounts.OnNewGroupMemberShip(none.UserID, none.GroupID);
          UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
          {
            UserId = none.UserID,
            ContainedClientDataUpdateTypes = UserClientDataUpdateType.GROUP_MEMBERSHIP,
            ReloadContent = ReloadContent.LIST,
            ListName = "default"
          });
        }
      }
      NewList.Clear();
      NotifyLorvenia();
    }
    /// <summary>
    /// Group-side notification. Beyond what NotifyUserChanges sends, it updates the call journal
    /// for removed and new members. It finishes with a message-count notification and a client-data
    /// reload for every user in usersWithChangedMembership.
    /// </summary>
    private void NotifyGroupChanges()
    {
      foreach (TMembership changed in changedList)
      {
        ChangeManager.NotifyGroupMembershipChanged(
            changed.GroupID,
            changed,
            false,
            false,
            false);
        usersWithChangedMembership.Add(changed.UserID);
      }
      changedList.Clear();
      foreach (TMembership removed in RemovedList)
      {
        ChangeLog.LogMembershipRemoved(removed);
        ChangeManager.NotifyGroupMembershipChanged(
            removed.GroupID,
            removed,
            true,
            false,
            false);
        usersWithChangedMembership.Add(removed.UserID);
        UserMessageCounts.OnDeleteGroupMemberShip(removed.UserID, removed.GroupID);
        // The removed member's call journal receives a delete-from-group update for just this one
        // group.
        UserNotifyQueue.NotifyCallJournal(CallJournalUpdate.CreateDeleteFromGroupJournalUpdate(new List<int> { removed.GroupID }, removed.UserID));
      }
      RemovedList.Clear();
      if (NewList.Any())
      {
        VoiceMessageDataAdapter da = new VoiceMessageDataAdapter();
        Dictionary<int, List<VoiceMessage>> groupIdVMessageList = new Dictionary<int, List<VoiceMessage>>();
        // Voice messages are fetched for every new member's group before the loop, so the indexer
        // lookup inside the loop always finds a key.
        NewList.Select(x => x.GroupID).ToList().ForEach(x =>
        {
          groupIdVMessageList[x] = da.GetGroupVoiceMessages(x);
        });
        foreach (TMembership newMember in NewList)
        {
          ChangeLog.LogMembershipAdded(newMember);
          ChangeManager.NotifyGroupMembershipChanged(
              newMember.GroupID,
              newMember,
              false,
              true,
              false);
          usersWithChangedMembership.Add(newMember.UserID);
          UserMessageCounts.OnNewGroupMemberShip(newMember.UserID, newMember.GroupID);
          // Each new member receives the group's existing voice messages through a call-journal
          // update.
          CallJournalUpdate update = new CallJournalUpdate()
          {
            UserId = newMember.UserID,
            VoiceMessages = groupIdVMessageList[newMember.GroupID]
          };
          UserNotifyQueue.NotifyCallJournal(update);
        }
      }
      NewList.Clear();
      NotifyLorvenia();
      // Runs after all lists are processed, so it sees every user collected by this call and by
      // earlier ones.
      UserMessageCounts.NotifyUserWithChangedMessageCount(usersWithChangedMembership);
      foreach (int uId in usersWithChangedMembership)
      {
        UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
        {
          UserId = uId,
          ContainedClientDataUpdateTypes = UserClientDataUpdateType.GROUP_MEMBERSHIP,
          ReloadContent = ReloadContent.LIST,
          ListName = "default"
        });
      }
    }

    /// <summary>
    /// Sends one device notification per user in usersWithChangedMembership; since the set holds
    /// each user ID once, no user is notified twice within one call.
    /// </summary>
    private void NotifyLorvenia()
    {
      foreach (int userId in usersWithChangedMembership)
      {
        ChangeManager.NotifyUserLorveniaDevices(userId, false);
      }
    }

    /// <summary>
    /// Builds a separate TMembership from a row through Helper.ApplyPropertyValues. It is used both
    /// for the snapshot and for new relations.
    /// </summary>
    internal static TMembership getConfig(
        SWConfigDataLib.Datamanager.DataSetUser.MembershipRow membershipRow)
    {
      var membership = new TMembership();
      applyMembership(membership, membershipRow);
      return membership;
    }

    internal static TMembership getConfig(
        SWConfigDataLib.Datamanager.DataSetGroups.MembershipRow membershipRow)
    {
      var membership = new TMembership();
      applyMembership(membership, membershipRow);
      return membership;
    }
    private static void applyMembership(
        TMembership config,
        SWConfigDataLib.Datamanager.DataSetUser.MembershipRow membershipRow)
    {
      Helper.ApplyPropertyValues(config, membershipRow);
    }

    private static void applyMembership(
        TMembership config,
        SWConfigDataLib.Datamanager.DataSetGroups.MembershipRow membershipRow)
    {
      Helper.ApplyPropertyValues(config, membershipRow);
    }

    /// <summary>
    /// Reports whether writing the row's values onto config raises PropertyChanged. The tracker is
    /// attached only around applyMembership, and config.Log points at ChangeLog for that span and
    /// is stopped afterwards. The comparison therefore updates config in place before returning
    /// HasBeenChanged.
    /// </summary>
    internal bool changedMembershipConfig(
        TMembership config,
        SWConfigDataLib.Datamanager.DataSetUser.MembershipRow membershipRow)
    {
      ChangeTracker tracker = new(false);
      config.Log = ChangeLog;
      config.PropertyChanged += tracker.PropertyChangedEventHandler;
      applyMembership(config, membershipRow);
      config.PropertyChanged -= tracker.PropertyChangedEventHandler;
      config.StopLog();
      return tracker.HasBeenChanged;
    }

    /// <summary>
    /// Group-row counterpart, with the same steps and the same in-place update of config.
    /// </summary>
    internal bool changedMembershipConfig(
        TMembership config,
        SWConfigDataLib.Datamanager.DataSetGroups.MembershipRow membershipRow)
    {
      ChangeTracker tracker = new(false);
      config.Log = ChangeLog;
      config.PropertyChanged += tracker.PropertyChangedEventHandler;
      applyMembership(config, membershipRow);
      config.PropertyChanged -= tracker.PropertyChangedEventHandler;
      config.StopLog();
      return tracker.HasBeenChanged;
    }
  }
}
