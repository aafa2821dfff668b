/*
 * Serves the admin's reads and changes on signal relations, public numbers and number ranges,
 * phone PINs, the editable phonebook and substituted numbers. Each public method counts the call,
 * checks the caller's view or write roles, then works on data loaded anew for that call. Any
 * failure is traced by message and rethrown as a FaultException<TException>. Signal relations are
 * read through PlatformDataAdatper and written as DataSetGroups rows through DMGroup, and every
 * change marks the phonebook dirty. Range queries test the stored public numbers against ranges
 * with InRange, and each range's free numbers are kept as one semicolon-separated global config
 * item. All PINs come from one shared Random, used under a lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Text;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using RenviLix.Security;
using RenviLix.Server.PhonebookManager;
using RenviLix.Server.SyncManager;
using RenviLix.Transport.Admin;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using SignalType = IpPbxCDSSharedServiceLib.CommonModules.SignalType;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's signal relations, public numbers (owners, number ranges, free numbers),
    /// phone PINs, editable phonebook and substituted numbers.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>Global config section of the free public numbers found per number range (key: the range ID).</summary>
        private const string FreeNumbersSection = "PublicNumbers";
        /// <summary>
        /// Together with FreeNumbersSection, this names the config item. The item key is the range
        /// ID as a string, and its value is the free numbers joined by ";".
        /// </summary>
        private const string FreeNumbersSubSection = "FreeNumbers";

        /// <summary>
        /// A single instance is shared by every call, so GetUnusedPin only touches it inside a lock
        /// on it.
        /// </summary>
        private static readonly Random PinRandom = new Random();

        #region signal relations

        /// <summary>
        /// The int is cast to SignalType without a range check. Each ID the data manager returns
        /// becomes one TUserID.
        /// </summary>
        public TUserID[] GetSignalDestinations(int UserID, int signalType)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetSignalDestinations");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // The data manager's ID list is copied into TUserID objects; an empty list gives
                // an empty array.
                return new DMIppbxServer().GetUsersSignalRelationDestinations(UserID, (SignalType)signalType, false).Select(id => new TUserID { m_UserID = id }).ToArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetSignalDestinations", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TUserID[] GetSignalSenders(int UserID, int signalType)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetSignalSenders");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // This is the reverse direction of GetSignalDestinations, with the same cast and
                // mapping.
                return new DMIppbxServer().GetUsersSignalRelationSenders(UserID, (SignalType)signalType, false).Select(id => new TUserID { m_UserID = id }).ToArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetSignalSenders", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public TSignalRelationEnum GetAllSignalRelations()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllSignalRelations");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Every stored relation is returned, with null IDs mapped to 0 plus a set Is_Null
                // flag by ToSignalRelationEntry.
                return ToSignalRelationEnum(new PlatformDataAdatper().GetAllSignalRelations());
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAllSignalRelations", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>One entry per source and target of the relations, with all the types it has between them.</summary>
        public TSignalRelationsAggregatedTypeEnum GetAllSignalRelationsWitAggregatedType()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllSignalRelationsWitAggregatedType");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Relations are grouped by all six end fields, site IDs included. Null user or
                // group IDs become 0 in the entry. The types of a group are made distinct and
                // sorted ascending. Example: user 5 to user 7 with types 2, 1 and 2 again gives
                // one entry with types [1, 2].
                return new TSignalRelationsAggregatedTypeEnum
                {
                    SignalRelationsAggregatedTypeEntries = new PlatformDataAdatper().GetAllSignalRelations()
                        .GroupBy(r => new { r.UserId, r.GroupId, r.SiteId, r.SignalToUserId, r.SignalToGroupId, r.SignalToSiteId })
                        .Select(g => new TSignalRelationsAggregatedTypeEnum.TSignalRelationsAggregatedTypeEntry
                        {
                            m_UserId = g.Key.UserId ?? 0,
                            m_GroupId = g.Key.GroupId ?? 0,
                            m_SiteId = g.Key.SiteId,
                            m_SignalToUserId = g.Key.SignalToUserId ?? 0,
                            m_SignalToGroupId = g.Key.SignalToGroupId ?? 0,
                            m_SignalToSiteId = g.Key.SignalToSiteId,
                            m_Types = g.Select(r => r.Type).Distinct().OrderBy(t => t).ToArray()
                        }).ToArray()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAllSignalRelationsWitAggregatedType", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The relations from the user (and to him with bBothDirections).</summary>
        public TSignalRelationEnum GetUsersSignalRelations(int UserID, bool bBothDirections)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUsersSignalRelations");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Every relation is loaded and filtered in memory. Without bBothDirections, only
                // relations whose source user matches are kept.
                return ToSignalRelationEnum(new PlatformDataAdatper().GetAllSignalRelations()
                    .Where(r => r.UserId == UserID || (bBothDirections && r.SignalToUserId == UserID)));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetUsersSignalRelations", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The relations from the group (and to it with bBothDirections).</summary>
        public TSignalRelationEnum GetGroupSignalRelations(int GroupID, bool bBothDirections)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetGroupSignalRelations");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // This filters by group the same way GetUsersSignalRelations filters by user.
                return ToSignalRelationEnum(new PlatformDataAdatper().GetAllSignalRelations()
                    .Where(r => r.GroupId == GroupID || (bBothDirections && r.SignalToGroupId == GroupID)));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetGroupSignalRelations", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Stores a relation of this site from a user or group to a user or group. An ID column that is
        /// flagged null or not above 0 is unset; a source, a target and the type are required.
        /// </summary>
        public TSignalRelationEnum.TSignalRelationEntry AddSignalRelation(TSignalRelationEnum.TSignalRelationEntry newEntry)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AddSignalRelation");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // IdOrNull treats an ID of 0 or below as unset even when its Is_Null flag is
                // false. Example: m_UserId 0 with the flag false gives null.
                int? userId = IdOrNull(newEntry.m_UserId, newEntry.m_UserId_Is_Null);
                int? groupId = IdOrNull(newEntry.m_GroupId, newEntry.m_GroupId_Is_Null);
                int? signalToUserId = IdOrNull(newEntry.m_SignalToUserId, newEntry.m_SignalToUserId_Is_Null);
                int? signalToGroupId = IdOrNull(newEntry.m_SignalToGroupId, newEntry.m_SignalToGroupId_Is_Null);
                // At least one source ID and one target ID must remain, and the type must be
                // flagged present. Having both a user and a group on one end is not rejected.
                if ((userId == null && groupId == null) || (signalToUserId == null && signalToGroupId == null) || newEntry.m_Type_Is_Null)
                {
                    throw new SArgumentException("A signal relation needs a source, a target and a type.");
                }

                // Both ends are stamped with the local site, whatever site IDs the entry carried.
                int siteId = new DMSyncManager().GetLocalSiteID();
                var ds = new DataSetGroups();
                DataRow row = ds.SignalRelations.NewRow();
                row["UserId"] = (object)userId ?? DBNull.Value;
                row["GroupId"] = (object)groupId ?? DBNull.Value;
                row["Type"] = newEntry.m_Type;
                row["SignalToUserId"] = (object)signalToUserId ?? DBNull.Value;
                row["SignalToGroupId"] = (object)signalToGroupId ?? DBNull.Value;
                row["SiteId"] = siteId;
                row["SignalToSiteId"] = siteId;
                // Each new relation gets a new GlobalID. DeleteSignalRelation later reports this
                // ID to the sync manager.
                row["GlobalID"] = Guid.NewGuid();
                ds.SignalRelations.Rows.Add(row);
                // The row is added as a new row, so the update stores it as an insert.
                new DMGroup().updateDataSet(ds);

                // The phonebook is marked dirty only after the store succeeded.
                PhonebookManager.SetDirty();

                // The ID is read back from the row after the update. The cast to int only works if
                // the row holds an ID by then.
                return ToSignalRelationEntry(new SignalRelation
                {
                    SigRelID = (int)row["SigRelID"],
                    UserId = userId,
                    GroupId = groupId,
                    Type = newEntry.m_Type,
                    SignalToUserId = signalToUserId,
                    SignalToGroupId = signalToGroupId,
                    SiteId = siteId,
                    SignalToSiteId = siteId
                });
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("AddSignalRelation", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>Deletes the relation; false where there is none of the ID. The other sites learn of the removal.</summary>
        public bool DeleteSignalRelation(int SignalRelationID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteSignalRelation");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // All relations are loaded to find the one with this ID. An unknown ID returns
                // false and changes nothing.
                SignalRelation relation = new PlatformDataAdatper().GetAllSignalRelations().FirstOrDefault(r => r.SigRelID == SignalRelationID);
                if (relation == null)
                {
                    return false;
                }

                // The stored relation is rebuilt as a row so that the data manager can send a
                // delete for it.
                var ds = new DataSetGroups();
                DataRow row = ds.SignalRelations.NewRow();
                row["SigRelID"] = relation.SigRelID;
                row["UserId"] = (object)relation.UserId ?? DBNull.Value;
                row["GroupId"] = (object)relation.GroupId ?? DBNull.Value;
                row["Type"] = relation.Type;
                row["SignalToUserId"] = (object)relation.SignalToUserId ?? DBNull.Value;
                row["SignalToGroupId"] = (object)relation.SignalToGroupId ?? DBNull.Value;
                row["SiteId"] = relation.SiteId;
                row["SignalToSiteId"] = relation.SignalToSiteId;
                row["GlobalID"] = (object)relation.GlobalID ?? DBNull.Value;
                ds.SignalRelations.Rows.Add(row);
                // AcceptChanges marks the row as unchanged first. Deleting a row that is still in
                // the added state would only drop it from the table, and nothing would reach the
                // store.
                ds.SignalRelations.AcceptChanges();
                row.Delete();
                new DMGroup().updateDataSet(ds);

                // Only relations that have a GlobalID can be reported as removed to the sync
                // manager.
                if (relation.GlobalID.HasValue)
                {
                    SyncManager.AddRemovedSignalRelationEntry(relation.GlobalID.Value);
                }
                PhonebookManager.SetDirty();
                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("DeleteSignalRelation", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The relations of this site from or to the user, or the group (all with both 0), with the names of both ends.</summary>
        public TSignalRelationViewEnum GetSignalRelationView(int UserID, int GroupID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetSignalRelationView");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // An ID of 0 or below means no filter on that end, so passing 0 for both lists
                // every relation of the local site. The other filters are passed as null and the
                // count out value is discarded.
                var view = new UserDataAdapter().GetSignalRelationsView(new DMSyncManager().GetLocalSiteID(),
                    UserID > 0 ? UserID : (int?)null, GroupID > 0 ? GroupID : (int?)null, null, out int _, null, null);
                return new TSignalRelationViewEnum
                {
                    SignalRelationViewEntries = view.Select(v => new TSignalRelationViewEnum.TSignalRelationViewEntry
                    {
                        m_SigRelID = v.SigRelID,
                        m_UserId = v.UserId,
                        m_GroupId = v.GroupId,
                        m_SiteId = v.SiteId,
                        m_SignalToUserId = v.SignalToUserId,
                        m_SignalToGroupId = v.SignalToGroupId,
                        m_SignalToSiteId = v.SignalToSiteId,
                        m_FromUserName = v.FromUserName,
                        m_FromGroupsName = v.FromGroupsName,
                        m_ToUserName = v.ToUserName,
                        m_ToGroupsName = v.ToGroupsName
                    }).ToArray()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetSignalRelationView", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The inverse of ToSignalRelationEntry: an ID with its Is_Null flag set, or an ID of 0 or
        /// below, becomes null.
        /// </summary>
        private static int? IdOrNull(int id, bool isNull) => isNull || id <= 0 ? (int?)null : id;

        private static TSignalRelationEnum ToSignalRelationEnum(IEnumerable<SignalRelation> relations) =>
            new TSignalRelationEnum { SignalRelationEntries = relations.Select(ToSignalRelationEntry).ToArray() };

        /// <summary>
        /// Each nullable ID is sent as 0 plus an Is_Null flag set to true. The type is always
        /// flagged present, because a stored relation always has one.
        /// </summary>
        private static TSignalRelationEnum.TSignalRelationEntry ToSignalRelationEntry(SignalRelation r) =>
            new TSignalRelationEnum.TSignalRelationEntry
            {
                m_SigRelID = r.SigRelID,
                m_UserId = r.UserId ?? 0,
                m_UserId_Is_Null = !r.UserId.HasValue,
                m_GroupId = r.GroupId ?? 0,
                m_GroupId_Is_Null = !r.GroupId.HasValue,
                m_Type = r.Type,
                m_Type_Is_Null = false,
                m_SignalToUserId = r.SignalToUserId ?? 0,
                m_SignalToUserId_Is_Null = !r.SignalToUserId.HasValue,
                m_SignalToGroupId = r.SignalToGroupId ?? 0,
                m_SignalToGroupId_Is_Null = !r.SignalToGroupId.HasValue,
                m_SiteId = r.SiteId,
                m_SignalToSiteId = r.SignalToSiteId
            };

        #endregion

        #region public numbers and number ranges

        public bool IsPublicNumberConfiguredOnTrunk(string PublicNumber)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "IsPublicNumberConfiguredOnTrunk");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Only the result of the check is returned; its out flag is discarded.
                return new DMPublicNumbers().CheckNewPublicNumber(PublicNumber, out bool _);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("IsPublicNumberConfiguredOnTrunk", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// With overlapped dialing a call is routed as soon as the dialed digits match a number, so no
        /// public number may begin with another one: true where the number is no prefix of another
        /// public number and has none as its prefix.
        /// </summary>
        public bool CheckPublicNumberForOverlappedDialingIntegrity(string PublicNumber)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "CheckPublicNumberForOverlappedDialingIntegrity");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // A null number is checked as an empty string. Since every number starts with "",
                // any other stored number then makes the result false.
                string number = PublicNumber ?? string.Empty;
                // Equal numbers are skipped, so a number that is already stored does not clash
                // with itself. Example: checking "0711" against the stored "07112" gives false,
                // because "07112" starts with "0711".
                return !LoadPublicNumbers().Select(p => p.Number).Any(other => other != number
                    && (other.StartsWith(number, StringComparison.Ordinal) || number.StartsWith(other, StringComparison.Ordinal)));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("CheckPublicNumberForOverlappedDialingIntegrity", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The owner (user or group) of the public number, found as the server facade finds it.</summary>
        public void GetPublicNumberOwner(string PublicNumber, out bool userFound, out bool groupFound, out int FoundEntryID, out string FoundName)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPublicNumberOwner");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetPublicNumberOwner", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
            // The delegated call is outside the try, so its failures reach the caller without
            // being traced or wrapped here. Only the count and the role check are covered by the
            // fault handling.
            new CIppbxServerFacadeImpl().GetPublicNumberOwner(PublicNumber, out userFound, out groupFound, out FoundEntryID, out FoundName);
        }

        /// <summary>
        /// Public numbers that only the trunk's number ranges cover: no range of another trunk
        /// covers them.
        /// </summary>
        public string[] GetDependantPublicNumbersByPort(int PortID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetDependantPublicNumbersByPort");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // The stored ranges are split into this trunk's ranges and every other trunk's
                // ranges.
                var ranges = LoadPortNumberRanges();
                var own = ranges.Where(r => r.m_PortID == PortID).ToList();
                var others = ranges.Where(r => r.m_PortID != PortID).ToList();
                // A number is kept when at least one own range covers it and no other trunk's
                // range does. Example: a number covered by ranges of trunks 1 and 2 is not
                // dependent on either trunk.
                return LoadPublicNumbers().Select(p => p.Number)
                    .Where(n => own.Any(r => InRange(n, r)) && !others.Any(r => InRange(n, r))).ToArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetDependantPublicNumbersByPort", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The public numbers the number range covers.</summary>
        public string[] GetDirectlyDependantPublicNumbersByPortRange(int PortNumberRangeID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetDirectlyDependantPublicNumbersByPortRange");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var range = LoadPortNumberRanges().FirstOrDefault(r => r.m_PortNumberRangeID == PortNumberRangeID);
                if (range == null)
                {
                    // An unknown range ID gives an empty array rather than a fault.
                    return new string[0];
                }
                // Other ranges are ignored, so a number that another range also covers is still
                // listed.
                return LoadPublicNumbers().Select(p => p.Number).Where(n => InRange(n, range)).ToArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetDirectlyDependantPublicNumbersByPortRange", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The public numbers the given range covers and no other stored range does (a stored range
        /// equal to the given one counts as the same range).
        /// </summary>
        public string[] GetDependantPublicNumbersByPortRange(int PortNumberRangeType, string CountryCode, string AreaCode, string HeadNumber, string TailNumberStart, string TailNumberEnd, string Realm)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetDependantPublicNumbersByPortRange");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var range = new TNumberRangeAdminViewEnum.TNumberRangeAdminViewEntry
                {
                    m_NumberType = PortNumberRangeType,
                    m_CountryCode = CountryCode,
                    m_AreaCode = AreaCode,
                    m_HeadNumber = HeadNumber,
                    m_TailNumberStart = TailNumberStart,
                    m_TailNumberEnd = TailNumberEnd,
                    m_Realm = Realm
                };
                // SameRange compares all seven fields with exact string equality, so null and ""
                // count as different. Only stored ranges equal to the given one are left out of
                // the others.
                var others = LoadPortNumberRanges().Where(r => !SameRange(r, range)).ToList();
                // InRange ignores the number type and the realm, so a range differing only in
                // those still covers the same numbers.
                return LoadPublicNumbers().Select(p => p.Number)
                    .Where(n => InRange(n, range) && !others.Any(r => InRange(n, r))).ToArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetDependantPublicNumbersByPortRange", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The IDs of the public numbers that none of the given ranges covers.</summary>
        public int[] GetAbandonedPublicNumbersByNumberRangeList(TNumberRangeAdminViewEnum NumberRanges)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAbandonedPublicNumbersByNumberRangeList");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // A null list counts as no ranges, so the IDs of all public numbers are returned.
                var ranges = NumberRanges?.NumberRangeAdminViewEntries ?? new TNumberRangeAdminViewEnum.TNumberRangeAdminViewEntry[0];
                // The ranges come only from the argument; stored ranges play no part here.
                return LoadPublicNumbers().Where(p => !ranges.Any(r => InRange(p.Number, r))).Select(p => p.PublicNumberID).ToArray();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAbandonedPublicNumbersByNumberRangeList", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The public numbers no stored number range covers, leaving out the ranges of the given IDs.</summary>
        public ICollection<string> GetAbandonedPublicNumbers(ICollection<int> excludeRanges)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAbandonedPublicNumbers");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // A null exclusion list leaves out nothing, so every stored range is checked.
                var ranges = LoadPortNumberRanges().Where(r => excludeRanges == null || !excludeRanges.Contains(r.m_PortNumberRangeID)).ToList();
                return LoadPublicNumbers().Select(p => p.Number).Where(n => !ranges.Any(r => InRange(n, r))).ToList();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAbandonedPublicNumbers", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Finds the numbers of the range that no public number uses and stores them as the range's
        /// free numbers: in place of the stored ones with reset, else added to those still free.
        /// </summary>
        public void FindAndPersistFreeNumbers(int portNumberRangeId, bool reset)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "FindAndPersistFreeNumbers");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // An unknown range ends the call with an SArgumentException fault, and nothing is
                // written.
                var range = LoadPortNumberRanges().FirstOrDefault(r => r.m_PortNumberRangeID == portNumberRangeId)
                            ?? throw new SArgumentException("Number range not found");
                // Stored numbers are compared without their leading "+", so "+49711" and "49711"
                // count as the same number.
                var used = new HashSet<string>(LoadPublicNumbers().Select(p => p.Number.TrimStart('+')));

                // With reset, the stored list is dropped. Without it, stored numbers that have
                // been used since are removed, and the rest keep their order ahead of the numbers
                // found now.
                var free = reset ? new List<string>() : ReadFreeNumbers(portNumberRangeId).Where(n => !IsUsed(n, range, used)).ToList();
                // RangeNumbers yields its numbers only while this loop runs, so a range whose
                // tails are not numbers throws here and the stored list stays unchanged.
                foreach (string number in RangeNumbers(range))
                {
                    // The Contains check keeps a number that is already in the list from being
                    // added a second time.
                    if (!IsUsed(number, range, used) && !free.Contains(number))
                    {
                        free.Add(number);
                    }
                }
                // The whole list replaces the range's stored item.
                WriteFreeNumbers(portNumberRangeId, free);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("FindAndPersistFreeNumbers", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The first stored free number of the range that no public number uses by now; null where there is none.</summary>
        public string GetFreePublicNumberFromRange(int rangeId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetFreePublicNumberFromRange");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // An unknown range gives null, just as a range with no free number does.
                var range = LoadPortNumberRanges().FirstOrDefault(r => r.m_PortNumberRangeID == rangeId);
                if (range == null)
                {
                    return null;
                }
                var used = new HashSet<string>(LoadPublicNumbers().Select(p => p.Number.TrimStart('+')));
                // Numbers that have been used since the last search are skipped but stay stored.
                // Only FindAndPersistFreeNumbers and DeleteFromFreeNumbersList rewrite the list.
                return ReadFreeNumbers(rangeId).FirstOrDefault(n => !IsUsed(n, range, used));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetFreePublicNumberFromRange", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>Removes the number from the free numbers of every range; returns how many lists held it.</summary>
        public int DeleteFromFreeNumbersList(string publicNumber)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteFromFreeNumbersList");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                int removed = 0;
                // The number is looked up in every range's list. Only lists that held it are
                // written back.
                foreach (var range in LoadPortNumberRanges())
                {
                    var free = ReadFreeNumbers(range.m_PortNumberRangeID);
                    // The match is exact. List.Remove takes out only the first occurrence, and a
                    // "+" prefix must match as stored.
                    if (free.Remove(publicNumber))
                    {
                        WriteFreeNumbers(range.m_PortNumberRangeID, free);
                        removed++;
                    }
                }
                return removed;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("DeleteFromFreeNumbersList", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        private static List<DataSetPublicNumbers.PublicNumbersRow> LoadPublicNumbers()
        {
            var ds = new DataSetPublicNumbers();
            // Each call reads the table afresh; nothing is cached between calls.
            new DMPublicNumbers().fillDataSetByNumber(ref ds, null, "%", DMPublicNumbers.SubtableNames.None);
            return ds.PublicNumbers.ToList();
        }

        /// <summary>
        /// Only the country code, area code, head number and tail bounds are used; the number type
        /// and realm play no part.
        /// </summary>
        private static bool InRange(string number, TNumberRangeAdminViewEnum.TNumberRangeAdminViewEntry r) =>
            DMPublicNumbers.IsInNumberRange(number, r.m_CountryCode, r.m_AreaCode, r.m_HeadNumber, r.m_TailNumberStart, r.m_TailNumberEnd);

        private static bool SameRange(TNumberRangeAdminViewEnum.TNumberRangeAdminViewEntry a, TNumberRangeAdminViewEnum.TNumberRangeAdminViewEntry b) =>
            a.m_NumberType == b.m_NumberType && a.m_CountryCode == b.m_CountryCode && a.m_AreaCode == b.m_AreaCode && a.m_HeadNumber == b.m_HeadNumber
            && a.m_TailNumberStart == b.m_TailNumberStart && a.m_TailNumberEnd == b.m_TailNumberEnd && a.m_Realm == b.m_Realm;

        /// <summary>The numbers of the range in canonical form ("+", country, area, head number, tail), tails counted from start to end.</summary>
        private static IEnumerable<string> RangeNumbers(TNumberRangeAdminViewEnum.TNumberRangeAdminViewEntry r)
        {
            // An empty or missing end makes the range a single tail, the start itself.
            string start = r.m_TailNumberStart ?? string.Empty;
            string end = string.IsNullOrEmpty(r.m_TailNumberEnd) ? start : r.m_TailNumberEnd;
            string prefix = "+" + r.m_CountryCode + r.m_AreaCode + r.m_HeadNumber;
            // With no tail start, the range is just the prefix itself.
            if (start.Length == 0)
            {
                yield return prefix;
                yield break;
            }
            // The tail bounds must parse as longs. If the start is greater than the end, nothing
            // is yielded.
            if (!long.TryParse(start, out long first) || !long.TryParse(end, out long last))
            {
                throw new SArgumentException("The tail numbers of the range are no numbers.");
            }
            for (long tail = first; tail <= last; tail++)
            {
                // Tails are padded to the length of the start. Example: start "007" and end "120"
                // give prefix+"007" up to prefix+"120". A tail longer than the start keeps its own
                // length.
                yield return prefix + tail.ToString().PadLeft(start.Length, '0');
            }
        }

        /// <summary>Whether a public number (stored with or without country and area code) is the number of the range.</summary>
        private static bool IsUsed(string number, TNumberRangeAdminViewEnum.TNumberRangeAdminViewEntry r, HashSet<string> used)
        {
            string full = number.TrimStart('+');
            // This cuts off as many characters as the country, area and head number have together;
            // Math.Min keeps a short number from failing. Example: with 49, 711 and 123, the
            // number "+4971112305" leaves the tail "05".
            string tail = full.Substring(Math.Min(full.Length, (r.m_CountryCode + r.m_AreaCode + r.m_HeadNumber).Length));
            // The number counts as used when it is stored in full, without its country code, or as
            // head number and tail only. In the example above, these are "4971112305", "71112305"
            // and "12305".
            return used.Contains(full) || used.Contains(r.m_AreaCode + r.m_HeadNumber + tail) || used.Contains(r.m_HeadNumber + tail);
        }

        private static List<string> ReadFreeNumbers(int rangeId)
        {
            // A missing item, or one that is not a string, reads as an empty list.
            string stored = new DMGlobalConfig().ReadGlobalConfigItem(FreeNumbersSection, FreeNumbersSubSection, rangeId.ToString(), string.Empty) as string;
            // Empty entries are dropped, so an item with nothing between the separators reads as
            // an empty list.
            return (stored ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// This writes the format ReadFreeNumbers reads back: the numbers joined by ";".
        /// </summary>
        private static void WriteFreeNumbers(int rangeId, List<string> numbers) =>
            new DMGlobalConfig().WriteGlobalConfigItem(FreeNumbersSection, FreeNumbersSubSection, rangeId.ToString(), string.Join(";", numbers));

        #endregion

        #region phone PINs

        /// <summary>Whether no user has the PIN.</summary>
        public bool IsPinUnused(string lanPhonePin)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "IsPinUnused");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Passing 0 as the second argument of the check is what separates this from
                // IsUserPinUnused.
                return !new DMUser().IsLanPhonePinUsed(lanPhonePin, 0);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("IsPinUnused", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>Whether no user but the given one has the PIN.</summary>
        public bool IsUserPinUnused(int userId, string lanPhonePin)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "IsUserPinUnused");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // The user's ID goes to the data manager, whose check the summary describes as
                // ignoring that user's own PIN.
                return !new DMUser().IsLanPhonePinUsed(lanPhonePin, userId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("IsUserPinUnused", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>A random PIN of the length (digits) that no user has.</summary>
        public string GetUnusedPin(byte PinLength)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUnusedPin");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // A length of 0 is rejected; a byte cannot be negative.
                if (PinLength == 0)
                {
                    throw new SArgumentException("The PIN length must be above 0.");
                }
                var dm = new DMUser();
                // Every PIN of the length can be in use, so the tries are bounded by their number.
                double possible = Math.Pow(10, PinLength);
                // The number of tries is twice the count of possible PINs, capped at 10000.
                // Example: length 2 allows 100 PINs and 200 tries, and length 4 reaches the cap.
                // Digits are drawn at random, so a PIN can come up more than once.
                for (int attempt = 0; attempt < Math.Min(possible * 2, 10000); attempt++)
                {
                    var pin = new StringBuilder(PinLength);
                    // Only drawing the digits is locked; the check against the users runs outside
                    // the lock.
                    lock (PinRandom)
                    {
                        for (int i = 0; i < PinLength; i++)
                        {
                            pin.Append((char)('0' + PinRandom.Next(10)));
                        }
                    }
                    if (!dm.IsLanPhonePinUsed(pin.ToString(), 0))
                    {
                        return pin.ToString();
                    }
                }
                // When every try hits a used PIN, the call ends as a fault.
                throw new SSystemException("No unused PIN found.");
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetUnusedPin", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion

        #region editable phonebook

        // The server facade keeps the editable phonebook; these calls reach it after the admin's role check.

        public int addEditablePhoneBookEntry(string Name, string Number, string SearchNumber, string Description, bool Hide)
        {
            // AssertAdminCall turns a failed count or role check into a fault. Failures of the
            // delegated call below reach the caller as thrown, without being traced here.
            AssertAdminCall("addEditablePhoneBookEntry", AdminWriteRoles);
            return new CIppbxServerFacadeImpl().addEditablePhoneBookEntry(Name, Number, SearchNumber, Description, Hide);
        }

        public void modifyEditablePhoneBookEntry(int EntryID, string Name, string Number, string SearchNumber, string Description, bool Hide)
        {
            AssertAdminCall("modifyEditablePhoneBookEntry", AdminWriteRoles);
            new CIppbxServerFacadeImpl().modifyEditablePhoneBookEntry(EntryID, Name, Number, SearchNumber, Description, Hide);
        }

        public void deleteEditablePhoneBookEntry(int EntryID)
        {
            AssertAdminCall("deleteEditablePhoneBookEntry", AdminWriteRoles);
            new CIppbxServerFacadeImpl().deleteEditablePhoneBookEntry(EntryID);
        }

        /// <summary>Counts the call and checks the caller's roles; a failure reaches the caller as a fault.</summary>
        private static void AssertAdminCall(string operation, BuildInRoles[] roles)
        {
            // Only the count and the role check are covered, so the callers' own work runs outside
            // this fault handling.
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, operation);
                SWSSecurityManager.AssertCallingPrincipalRole(roles);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion

        #region substituted numbers

        /// <summary>The group's internal numbers that users or groups use as substituted numbers.</summary>
        public TUsedSubstitutionNumberEnum GetUsedSubstitutedNumbersByGroup(int GroupID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUsedSubstitutedNumbersByGroup");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // The three arguments filter by user, group and internal number, in that order.
                // Only the group filter is set here.
                return ToUsedSubstitutionNumbers(new DMInternalNumbers().GetUsedSubstitutedNumbers(0, GroupID, 0));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetUsedSubstitutedNumbersByGroup", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The user's internal numbers that users or groups use as substituted numbers.</summary>
        public TUsedSubstitutionNumberEnum GetUsedSubstitutedNumbersByUser(int UserID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUsedSubstitutedNumbersByUser");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Only the user filter is set here, in the first position.
                return ToUsedSubstitutionNumbers(new DMInternalNumbers().GetUsedSubstitutedNumbers(UserID, 0, 0));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetUsedSubstitutedNumbersByUser", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>The users and groups that use the internal number as substituted number.</summary>
        public TUsedSubstitutionNumberEnum GetUsedSubstitutedNumbersByInternalNumber(int InternalNumberID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUsedSubstitutedNumbersByInternalNumber");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);
                // Only the internal number filter is set here, in the third position.
                return ToUsedSubstitutionNumbers(new DMInternalNumbers().GetUsedSubstitutedNumbers(0, 0, InternalNumberID));
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetUsedSubstitutedNumbersByInternalNumber", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// One entry is made for each row of the table, reading the named columns; an empty table
        /// gives an empty array.
        /// </summary>
        private static TUsedSubstitutionNumberEnum ToUsedSubstitutionNumbers(DataTable table) =>
            new TUsedSubstitutionNumberEnum
            {
                UsedSubstitutionNumberEntries = table.Rows.Cast<DataRow>().Select(r => new TUsedSubstitutionNumberEnum.TUsedSubstitutionNumberEntry
                {
                    m_SubstitutedNumberID = Col<int>(r, "SubstitutedNumberID"),
                    m_InternalNumberID = Col<int>(r, "InternalNumberID"),
                    m_Number = Col<string>(r, "Number"),
                    m_UserID = Col<int>(r, "UserID"),
                    m_GroupID = Col<int>(r, "GroupID"),
                    m_Name = Col<string>(r, "Name")
                }).ToArray()
            };

        #endregion
    }
}
