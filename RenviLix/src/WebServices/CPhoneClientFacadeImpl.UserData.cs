/*
 * Serves the phone client's calls about one user's own configuration. Each public method records
 * the call with SDiagnostics and then either passes the user id through CheckUserAccess or asserts
 * a caller role. CheckUserAccess gets true in methods that write and false in methods that only
 * read, and the id it returns is used from then on. Reads fill a data set or call a data adapter
 * and convert the result to a transport type. Writes load the current state first, so a change
 * detector or change log can compare old and new after the save; then they notify subscribers, the
 * phonebook, sync or push endpoints. Any exception leaves through Fault with the method's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Controller;
using IpPbx.Web.Model;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement.Detection.RestServices;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Server.Devices;
using RenviLix.Server.Licensing;
using RenviLix.Server.PhonebookManager;
using RenviLix.Server.SyncManager;
using RenviLix.Transport;
using RenviLix.Transport.PhoneClient;
using RenviLix.WebServices.WCFUtils;
using FeatureProfile = IpPbx.Web.Model.FeatureProfile;
using Number = IpPbx.Web.Model.Number;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The user's own configuration as the phone client reads and changes it: user data, numbers,
    /// features, forwarding, parallel calls, mobile numbers, CTI, devices and quotas.
    /// </summary>
    public partial class CPhoneClientFacadeImpl
    {
        #region User data

        /// <summary>The phone client's view of the user, with its remote inquiry PIN hidden.</summary>
        public TPhoneClientViewEnum GetPhoneClientView(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetPhoneClientView");
            try
            {
                // The id returned by the check replaces the argument, so the fill below reads the
                // user the check settled on, not simply the number the client sent.
                UserID = CheckUserAccess(UserID, false);
                var ds = new DataSetPhoneClient();
                new DMPhoneClient().fillDataSetWithPhoneClientView(ds, UserID);
                var result = new TPhoneClientViewEnum(ds);
                // Hidden only in the entries being returned; the data set is never written back
                // here, so the stored values stay as they are.
                StringHide.HideSecureRelevantValues(result.PhoneClientViewEntries);
                return result;
            }
            catch (Exception e)
            {
                // Fault turns the method name and the original exception into the exception that
                // is thrown; every method below ends the same way.
                throw Fault("GetPhoneClientView", e);
            }
        }

        /// <summary>The caller's user data; the passwords and the remote inquiry PIN are hidden.</summary>
        public TUserEnum GetUserDataEnum()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserDataEnum");
            try
            {
                // The client sends no id; 0 goes to CheckUserAccess and the id it returns is the
                // user that is read.
                int userId = CheckUserAccess(0, false);
                var ds = new DataSetPhoneClient();
                new DMPhoneClient().fillDataSet(ds, userId);
                var result = new TUserEnum(ds);
                // Each entry is hidden on its own, so every row the data set returned is covered,
                // not only the first.
                foreach (TUserEnum.TUserEntry entry in result.UsersEntries)
                    StringHide.HideSecureRelevantValues(entry);
                return result;
            }
            catch (Exception e)
            {
                throw Fault("GetUserDataEnum", e);
            }
        }

        /// <summary>
        /// Writes the user data the client changed (hidden values are put back first) and tells the
        /// subscribers and the change log what changed.
        /// </summary>
        public void UpdateUserData(int UserID, TUserEnum.TUserEntry UserEntryData)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "UpdateUserData");
            try
            {
                // The access check runs before the null test, so a caller without write access
                // fails on access even when it sends a null entry.
                UserID = CheckUserAccess(UserID, true);
                if (UserEntryData == null) throw new SArgumentException("UserEntryData is null");
                ClassTrace.TraceInfo("UpdateUserData", "(UserID: {0})", UserID);

                var dm = new DMPhoneClient();
                var ds = new DataSetPhoneClient();
                dm.fillDataSet(ds, UserID);
                // Without this test, indexing row 0 below would fail with a general indexing error
                // instead of UserNotFound.
                if (ds.Users.Count == 0) throw new UserDbException(UserDbException.Err.UserNotFound, "User not found");
                DataSetPhoneClient.UsersRow row = ds.Users[0];

                // Created before any value of the row changes, so detectChanges later has the row
                // as it was loaded, plus the user's name, to compare with.
                var detector = new PhoneClientFacadeChangeDetector(row, new UserDataAdapter().GetUserName(UserID));
                // The entry's own id is overwritten with the checked id, so ExecuteChanges works
                // on the checked user whatever id the client put in the entry.
                UserEntryData.m_UserID = UserID;
                // Values that went out hidden by GetUserDataEnum are restored before the entry is
                // applied; in the other order the row would receive the hidden form.
                StringHide.RevertSecureRelevantValues(UserEntryData);
                UserEntryData.ExecuteChanges(ref row);
                // Saved before detection and logging, so an update that throws leaves no change
                // log entry behind.
                dm.updateDataSet(ds);

                detector.detectChanges(row);
                detector.ChangeLog.WriteChangeLog();
            }
            catch (Exception e)
            {
                throw Fault("UpdateUserData", e);
            }
        }

        /// <summary>
        /// Stores the user's app mode and, only when the adapter reports a change, logs it and
        /// notifies UserData subscribers.
        /// </summary>
        public void SetAppMode(int userId, AppMode appMode)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetAppMode");
            try
            {
                userId = CheckUserAccess(userId, true);
                var log = new ChangeLog();
                // The enum is cast through int, so AppMode and UserAppMode must keep the same
                // numeric values; the adapter reports each change through the callback into the
                // log.
                new UserDataAdapter().PutAppMode(userId, (UserAppMode)(int)appMode, info => log.Add(info));
                // When the callback was never called, nothing is written to the log and no
                // notification is sent.
                if (log.Count > 0)
                {
                    log.WriteChangeLog();
                    ChangeManager.NotifyChanged(SubscriptionType.UserData, userId);
                }
            }
            catch (Exception e)
            {
                throw Fault("SetAppMode", e);
            }
        }

        /// <summary>
        /// Returns the app mode stored for the checked user, read through the same adapter
        /// SetAppMode writes with.
        /// </summary>
        public UserAppMode GetAppMode(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetAppMode");
            try
            {
                return new UserDataAdapter().GetAppMode(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetAppMode", e);
            }
        }

        public bool GetRecordingWizardPopupState(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetRecordingWizardPopupState");
            try
            {
                // Unboxes the RecordingWizard column of the user row; an unknown user already
                // fails in LoadUserRow with UserNotFound.
                return (bool)LoadUserRow(CheckUserAccess(UserID, false))["RecordingWizard"];
            }
            catch (Exception e)
            {
                throw Fault("GetRecordingWizardPopupState", e);
            }
        }

        public void SetRecordingWizardPopupState(int UserID, bool value)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetRecordingWizardPopupState");
            try
            {
                DataSetUser.UsersRow row = LoadUserRow(CheckUserAccess(UserID, true));
                // Built before the column is set, so detectChanges after the save compares against
                // the value that was loaded.
                var detector = new UserEnumChangeDetector(row);
                row["RecordingWizard"] = value;
                // Saved before detection, so a failed save reaches the client as a fault with
                // nothing detected.
                new DMUser().updateDataSet(row);
                detector.detectChanges(row);
            }
            catch (Exception e)
            {
                throw Fault("SetRecordingWizardPopupState", e);
            }
        }

        /// <summary>
        /// Loads exactly one user row into a DataSetUser with no ordering and no subtables, and
        /// throws UserNotFound when the id matches no user, so both recording wizard methods need
        /// no check of their own.
        /// </summary>
        private static DataSetUser.UsersRow LoadUserRow(int userId)
        {
            var ds = new DataSetUser();
            new DMUser().fillDataSet(ref ds, new OrderBy[0], true, false, DMUser.SubtableNames.None, userId);
            if (ds.Users.Count == 0) throw new UserDbException(UserDbException.Err.UserNotFound, "User not found");
            return ds.Users[0];
        }

        /// <summary>
        /// Reads the default media encryption type as an int, the same form
        /// SetDefaultMediaEncryptionType accepts.
        /// </summary>
        public int GetDefaultMediaEncryptionType(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetDefaultMediaEncryptionType");
            try
            {
                return new UserDataAdapter().GetDefaultMediaEncryptionType(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetDefaultMediaEncryptionType", e);
            }
        }

        public void SetDefaultMediaEncryptionType(int userId, int defaultMediaEncryptionType)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetDefaultMediaEncryptionType");
            try
            {
                userId = CheckUserAccess(userId, true);
                // Enum.IsDefined needs a value of the enum's underlying type, hence the short
                // cast; an undefined value is refused before anything is stored.
                if (!Enum.IsDefined(typeof(UserMediaEncryptionType), (short)defaultMediaEncryptionType))
                    throw new SArgumentException("Unknown media encryption type " + defaultMediaEncryptionType);
                new UserDataAdapter().PutDefaultMediaEncryptionType(userId, defaultMediaEncryptionType);
                // UserMediaConfig subscribers are notified, not UserData; the notification follows
                // the put, so a failed write sends nothing.
                ChangeManager.NotifyChanged(SubscriptionType.UserMediaConfig, userId);
            }
            catch (Exception e)
            {
                throw Fault("SetDefaultMediaEncryptionType", e);
            }
        }

        public UserFileQuotaInfo GetUserFileQuotas(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserFileQuotas");
            try
            {
                // The quota info is read for the checked id from the object UserFileQuotas.Get
                // returns.
                return UserFileQuotas.Get().GetUserFileQuotaInfo(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetUserFileQuotas", e);
            }
        }

        #endregion

        #region Numbers

        public TUserNumberMappingViewEnum GetNumberMappings(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetNumberMappings");
            try
            {
                UserID = CheckUserAccess(UserID, false);
                var ds = new DataSetIppbxServer();
                // The data set goes by ref and is filled with the number mappings of the checked
                // user only.
                new DMIppbxServer().fillDataSetWithNumberMappingByUserID(ref ds, UserID);
                return new TUserNumberMappingViewEnum(ds);
            }
            catch (Exception e)
            {
                throw Fault("GetNumberMappings", e);
            }
        }

        public ICollection<GroupNumberViewEntry> GetGroupNumberMappings(int groupId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetGroupNumberMappings");
            try
            {
                // The input is a group id, not a user id, so only the caller's role is asserted
                // and groupId is passed on as given.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new UserDataAdapter().GetGroupNumberMappings(groupId);
            }
            catch (Exception e)
            {
                throw Fault("GetGroupNumberMappings", e);
            }
        }

        public ICollection<UserNumberViewEntry> GetUserNumberMappings(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserNumberMappings");
            try
            {
                // Same per-user check as GetNumberMappings, but the result comes from
                // UserDataAdapter as a collection of view entries.
                return new UserDataAdapter().GetUserNumberMappings(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetUserNumberMappings", e);
            }
        }

        public ICollection<Number> GetNumbers(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetNumbers");
            try
            {
                // Returns the numbers MobileClientDataAdapter lists for the checked user;
                // GetInternalNumber filters this same list.
                return new MobileClientDataAdapter().GetNumbers(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetNumbers", e);
            }
        }

        /// <summary>The number entry of the user an internal number belongs to; null for a number of no user.</summary>
        public Number GetInternalNumber(string internalNumber)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetInternalNumber");
            try
            {
                // The input is a number, not a user id, so instead of CheckUserAccess the caller
                // must hold one of these three roles.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbx, BuildInRoles.Self, BuildInRoles.SystemPhone);
                if (string.IsNullOrEmpty(internalNumber)) throw new SArgumentException("Empty internal number");
                // A number that maps to no user makes the method return null instead of a fault;
                // the name given out by the lookup is discarded.
                if (!new InternalNumberDataAdapter().GetInternalNumberInfo(internalNumber, out int userId, out string _))
                    return null;
                string number = internalNumber.Trim();
                // Group numbers are skipped, and the trimmed number is compared with each entry's
                // InternalNumber; FirstOrDefault gives null when no entry matches.
                return new MobileClientDataAdapter().GetNumbers(userId).FirstOrDefault(x => !x.IsGroupNumber && x.InternalNumber == number);
            }
            catch (Exception e)
            {
                throw Fault("GetInternalNumber", e);
            }
        }

        /// <summary>
        /// The number in canonical form (+country area number) for the location (0: the user's own);
        /// internal numbers come back as they are.
        /// </summary>
        public string MakeNumberCanonical(string Number, int LocationID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "MakeNumberCanonical");
            try
            {
                int userId = CheckUserAccess(0, false);
                // Null and empty input and internal numbers skip canonical conversion: null stays
                // null through the ?. operator, empty stays empty, and an internal number comes
                // back trimmed.
                if (string.IsNullOrEmpty(Number) || new InternalNumberDataAdapter().IsInternalPhoneNumber(Number))
                    return Number?.Trim();
                // Location 0 is replaced by the location of the user the access check returned.
                if (LocationID == 0) LocationID = new UserDataAdapter().GetUserLocation(userId);
                return new DMIppbxServer().MakeNumberCanonical(Number, LocationID);
            }
            catch (Exception e)
            {
                throw Fault("MakeNumberCanonical", e);
            }
        }

        /// <summary>Owner (user or group) of a public number; both flags false when it has none.</summary>
        public void GetPublicNumberOwner(string PublicNumber, out bool userFound, out bool groupFound, out int FoundEntryID, out string FoundName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetPublicNumberOwner");
            // The out values are set before the try, so a number with no owner returns false,
            // false, 0 and an empty name.
            userFound = false;
            groupFound = false;
            FoundEntryID = 0;
            FoundName = string.Empty;
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                InternalNumber internalNumber = new InternalNumberDataAdapter().GetInternalNumberByPublicNumber(PublicNumber);
                // The user owner is tested first, so a number carrying both a user id and a group
                // id is reported as the user's; a null lookup result falls through both branches.
                if (internalNumber?.UserID != null)
                {
                    userFound = true;
                    FoundEntryID = internalNumber.UserID.Value;
                    FoundName = new UserDataAdapter().GetUserName(FoundEntryID);
                }
                else if (internalNumber?.GroupID != null)
                {
                    groupFound = true;
                    FoundEntryID = internalNumber.GroupID.Value;
                    // The ?. gives null when the group is not found, so FoundName can be null here
                    // even though it starts as an empty string.
                    FoundName = new GroupDataAdapter().GetGroup(FoundEntryID)?.Name;
                }
            }
            catch (Exception e)
            {
                throw Fault("GetPublicNumberOwner", e);
            }
        }

        public string[] GetUserParallelCalls(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserParallelCalls");
            try
            {
                UserID = CheckUserAccess(UserID, false);
                var ds = new DataSetPhoneClient();
                new DMPhoneClient().fillDataSetWithUserParallelCalls(ds, UserID);
                // Only the Number column is returned, in the order the data set holds the rows.
                return ds.ParallelCalls.Select(x => x.Number).ToArray();
            }
            catch (Exception e)
            {
                throw Fault("GetUserParallelCalls", e);
            }
        }

        /// <summary>Replaces the numbers called in parallel with the user's calls.</summary>
        public void SetUserParallelCalls(int UserID, string[] Numbers)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetUserParallelCalls");
            try
            {
                UserID = CheckUserAccess(UserID, true);
                // A null list is treated as empty, which removes every parallel call of the user.
                Numbers = Numbers ?? new string[0];
                var dm = new DMPhoneClient();
                var ds = new DataSetPhoneClient();
                dm.fillDataSetWithUserParallelCalls(ds, UserID);
                var log = new UserChangeLog();
                // Created with the data set before any row is added or deleted, so DetectChanges
                // can compare against the loaded state.
                var changeDetection = new ParallelCallChangeDetection(ds, log);

                // Rows to remove are chosen before new rows are added, so a row added below is
                // never among them; the comparison is exact string equality.
                var removed = ds.ParallelCalls.Where(x => !Numbers.Contains(x.Number)).ToList();
                // Each distinct number is added only when no row that is not deleted already holds
                // it. Example: stored {100, 200}, new {200, 300, 300} gives 100 removed, 200 kept
                // and 300 added once.
                foreach (string number in Numbers.Distinct().Where(n => ds.ParallelCalls.All(x => x.RowState == System.Data.DataRowState.Deleted || x.Number != n)))
                    ds.ParallelCalls.AddParallelCallsRow(UserID, number);
                // EntryIDs are read before Delete, because a deleted row's current values can no
                // longer be read; they go to DetectChanges after the save.
                var removedIds = removed.Select(x => x.EntryID).ToList();
                removed.ForEach(x => x.Delete());

                // Saved before detection and logging, so a failed save writes no log entry.
                dm.updateDataSetWithUserParallelCalls(ds);
                changeDetection.DetectChanges(ds, removedIds);
                log.WriteChangeLog();
            }
            catch (Exception e)
            {
                throw Fault("SetUserParallelCalls", e);
            }
        }

        public string[] GetUserMINs(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserMINs");
            try
            {
                UserID = CheckUserAccess(UserID, false);
                var ds = new DataSetPhoneClient();
                new DMPhoneClient().fillDataSetWithMINs(ds, UserID);
                // Returns only the MIN column of the checked user's rows.
                return ds.MobileIdentificationNumbers.Select(x => x.MIN).ToArray();
            }
            catch (Exception e)
            {
                throw Fault("GetUserMINs", e);
            }
        }

        /// <summary>Replaces the user's mobile identification numbers; a MIN of another user is refused.</summary>
        public void SetUserMINs(int UserID, string[] MINs)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetUserMINs");
            try
            {
                UserID = CheckUserAccess(UserID, true);
                // A null list is treated as empty, which removes every MIN of the user.
                MINs = MINs ?? new string[0];
                ClassTrace.TraceInfo("SetUserMINs", "(UserID: {0}, MINs: {1})", UserID, string.Join(", ", MINs));

                var dm = new DMPhoneClient();
                var allMins = new DataSetPhoneClient();
                var userMins = new DataSetPhoneClient();
                // This fill passes 0 instead of the user id; the loop below searches it for MINs
                // held by another user.
                dm.fillDataSetWithMINs(allMins, 0);
                dm.fillDataSetWithMINs(userMins, UserID);
                var detector = new MobileIdentificationNumberChangeDetection(userMins);

                foreach (string min in MINs.Distinct())
                {
                    // A MIN the user already has is kept unchanged and not added again.
                    if (userMins.MobileIdentificationNumbers.Any(x => x.MIN == min)) continue;
                    // A MIN held by another user stops the whole call before anything is saved, so
                    // MINs added earlier in this loop are dropped too.
                    if (allMins.MobileIdentificationNumbers.Any(x => x.MIN == min && x.UserID != UserID))
                        throw new SConfigDataException(SMessageResources.MIN_Already_Assigned, min);
                    userMins.MobileIdentificationNumbers.AddMobileIdentificationNumbersRow(UserID, min);
                }
                // Only Unchanged rows are candidates, so rows added above are never removed. Each
                // removed row goes to the detector before Delete, while its values can still be
                // read. Example: stored {A, B}, new {B, C} adds C and removes A.
                foreach (var row in userMins.MobileIdentificationNumbers.Where(x => x.RowState == System.Data.DataRowState.Unchanged && !MINs.Contains(x.MIN)).ToList())
                {
                    detector.AddRemovedEntry(row);
                    row.Delete();
                }

                // Saved before DetectChanges, so a failed save reports no change.
                dm.updateDataSetWithMINs(userMins);
                detector.DetectChanges(userMins);
            }
            catch (Exception e)
            {
                throw Fault("SetUserMINs", e);
            }
        }

        #endregion

        #region Features, rules

        /// <summary>
        /// Sets Enabled (for the user) and Licensed (for the server) of the given features and returns
        /// the user's domain name.
        /// </summary>
        public string FillFeatureList(int UserID, ref TFeature[] Features)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "FillFeatureList");
            try
            {
                UserID = CheckUserAccess(UserID, false);
                // Keyed by the feature Guid; Dictionary.Add throws on a second entry with the same
                // Guid, so a list naming one feature twice fails the call.
                var features = new Dictionary<Guid, TFeature>();
                foreach (TFeature feature in Features ?? new TFeature[0])
                {
                    // Every feature starts disabled, so any feature LicenseManager does not enable
                    // comes back with Enabled false.
                    feature.Enabled = false;
                    features.Add(feature.Feature, feature);
                }

                // Passes the dictionary by ref and returns the user's domain name through the out
                // value.
                LicenseManager.FillFeatureList(UserID, ref features, out string domainName);
                foreach (TFeature feature in features.Values)
                    feature.Licensed = LicenseManager.LicensedFeatureList.TryGetValue(feature.Feature, out var licensed) && licensed.Licensed;
                return domainName;
            }
            catch (Exception e)
            {
                throw Fault("FillFeatureList", e);
            }
        }

        public FeatureProfile GetFeatureProfile(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetFeatureProfile");
            try
            {
                // Only the ids of features the server has licensed are passed with the checked
                // user id.
                return new MobileClientDataAdapter().GetFeatureProfile(CheckUserAccess(userId, false),
                    LicenseManager.LicensedFeatureList.Values.Where(x => x.Licensed).Select(x => x.FeatureID).ToList());
            }
            catch (Exception e)
            {
                throw Fault("GetFeatureProfile", e);
            }
        }

        /// <summary>The user profile element that holds the names of the CRM rules the user enabled.</summary>
        private const string EnabledCrmRulesKey = "EnabledCRMRules";

        public string[] GetEnabledCRMRules(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetEnabledCRMRules");
            try
            {
                // The rules are kept as one profile string with a newline between names; a missing
                // element or an empty value gives an empty array, and "A\nB" gives ["A", "B"].
                string rules = BlobManager.GetUserProfileElements(CheckUserAccess(UserID, false), new[] { EnabledCrmRulesKey }).FirstOrDefault()?.ValueString;
                return string.IsNullOrEmpty(rules) ? new string[0] : rules.Split('\n');
            }
            catch (Exception e)
            {
                throw Fault("GetEnabledCRMRules", e);
            }
        }

        public void SetEnabledCRMRules(int UserID, string[] RuleNames)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetEnabledCRMRules");
            try
            {
                UserID = CheckUserAccess(UserID, true);
                // Empty names and duplicates are dropped before joining, so {A, "", A, B} is
                // stored as "A\nB"; null stores an empty string, which GetEnabledCRMRules reads
                // back as no rules.
                string rules = string.Join("\n", (RuleNames ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct());
                BlobManager.SetUserProfileElements(UserID, new[] { new TUserProfileElement { Key = EnabledCrmRulesKey, ValueString = rules } });
            }
            catch (Exception e)
            {
                throw Fault("SetEnabledCRMRules", e);
            }
        }

        #endregion

        #region Configurations (forwarding, remote inquiry, chat, CTI)

        public ForwardingConfiguration GetForwardingConfiguration(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetForwardingConfiguration");
            try
            {
                // Returns the forwarding configuration that PutForwardingConfiguration writes, for
                // the checked user.
                return new MobileClientDataAdapter().GetForwardingConfiguration(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetForwardingConfiguration", e);
            }
        }

        public bool PutForwardingConfiguration(int userId, ForwardingConfiguration forwardingconfiguration)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutForwardingConfiguration");
            try
            {
                userId = CheckUserAccess(userId, true);
                // Created before the put, with the calling principal's name, so DetectChanges
                // afterwards can compare against the state before the write.
                var changeDetection = new UserServiceChangeDetection(userId, SWSSecurityManager.GetCurrentPrincipalName());
                bool updated = new MobileClientDataAdapter().PutForwardingConfiguration(userId, forwardingconfiguration);
                changeDetection.DetectChanges();
                // The adapter's result is returned as is; detection runs whether or not the
                // adapter reported an update.
                return updated;
            }
            catch (Exception e)
            {
                throw Fault("PutForwardingConfiguration", e);
            }
        }

        public RemoteInquiryConfiguration GetRemoteInquiryConfiguration(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetRemoteInquiryConfiguration");
            try
            {
                // Read only; no put method for this configuration appears in this class.
                return new MobileClientDataAdapter().GetRemoteInquiryConfiguration(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetRemoteInquiryConfiguration", e);
            }
        }

        /// <summary>A changed chat user id goes into the phonebook and to the other sites.</summary>
        public bool PutChatConfiguration(int userId, ChatConfiguration chatConfiguration)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutChatConfiguration");
            try
            {
                userId = CheckUserAccess(userId, true);
                // The phonebook and sync steps below run only when the adapter reports a change.
                bool updated = new MobileClientDataAdapter().PutChatConfiguration(userId, chatConfiguration);
                if (updated)
                {
                    // The phonebook is marked dirty before the new chat id is announced, and an
                    // update message for the other sites is queued last.
                    PhonebookManager.SetDirty();
                    PhonebookManager.NotifyChatUserIdChangedChanged(userId, chatConfiguration.ChatUserId);
                    SyncManager.EnqueueSendUpdateMessage();
                }
                return updated;
            }
            catch (Exception e)
            {
                throw Fault("PutChatConfiguration", e);
            }
        }

        public TCtiSettings GetCtiSettings(int iUserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCtiSettings");
            try
            {
                iUserID = CheckUserAccess(iUserID, false);
                CtiConfiguration cti = new MobileClientDataAdapter().GetCtiConfiguration(iUserID);
                // Copies the configuration field by field into the transport type, including
                // Use3pccAllowed, which UpdateCtiSettings never writes.
                return new TCtiSettings
                {
                    m_UserID = iUserID,
                    m_ControlledNumber = cti.ControlledNumber,
                    m_EnableDeliveryTo3pcc = cti.IsDeliveryTo3pccEnabled,
                    m_UseAsSystemPhone = cti.UseAsSystemPhone,
                    m_Use3pccAllowed = cti.Use3pccAllowed
                };
            }
            catch (Exception e)
            {
                throw Fault("GetCtiSettings", e);
            }
        }

        /// <summary>Stores the user's CTI settings (the administrator grants Use3pccAllowed, which is not written).</summary>
        public bool UpdateCtiSettings(TCtiSettings tCtiSetting)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "UpdateCtiSettings");
            try
            {
                // Tested before the access check, because the user id is read from the entry
                // itself.
                if (tCtiSetting == null) throw new SArgumentException("tCtiSetting is null");
                int userId = CheckUserAccess(tCtiSetting.m_UserID, true);
                bool updated = new MobileClientDataAdapter().PutCtiConfiguration(userId, new CtiConfiguration
                {
                    ControlledNumber = tCtiSetting.m_ControlledNumber,
                    IsDeliveryTo3pccEnabled = tCtiSetting.m_EnableDeliveryTo3pcc,
                    UseAsSystemPhone = tCtiSetting.m_UseAsSystemPhone
                });
                // Subscribers and push endpoints are told only when the adapter reports a change.
                if (updated) NotifyCtiChanged(userId, false);
                return updated;
            }
            catch (Exception e)
            {
                throw Fault("UpdateCtiSettings", e);
            }
        }

        public bool DeleteCtiSettings(int iUserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteCtiSettings");
            try
            {
                iUserID = CheckUserAccess(iUserID, true);
                bool deleted = new MobileClientDataAdapter().DeleteCtiConfiguration(iUserID);
                // A delete that changed nothing sends no notification; otherwise the change is
                // sent with the deleted flag set.
                if (deleted) NotifyCtiChanged(iUserID, true);
                return deleted;
            }
            catch (Exception e)
            {
                throw Fault("DeleteCtiSettings", e);
            }
        }

        private static void NotifyCtiChanged(int userId, bool deleted)
        {
            // The setting passed carries only the user id; both callers send the same two fixed
            // flags after the deleted flag, and web socket clients are told in addition.
            ChangeManager.NotifyCti(userId, new TCtiSetting { UserID = userId }, deleted, false, true);
            WebSockets.PushNotificationEndpoint.NotifyCtiConfigurationChanged(userId);
        }

        #endregion

        #region Devices, users

        /// <summary>The names of the devices the caller is logged in with.</summary>
        public string[] GetCurrentUserDevices()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserDevices");
            try
            {
                // Only the device names are returned; GetCurrentUserDevicesEx returns the full
                // entries for a given id.
                return DeviceListManager.GetUserDevices(CheckUserAccess(0, false)).Select(x => x.m_sDeviceName).ToArray();
            }
            catch (Exception e)
            {
                throw Fault("GetCurrentUserDevices", e);
            }
        }

        public TUserDevice[] GetCurrentUserDevicesEx(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserDevicesEx");
            try
            {
                return DeviceListManager.GetUserDevices(CheckUserAccess(UserID, false));
            }
            catch (Exception e)
            {
                throw Fault("GetCurrentUserDevicesEx", e);
            }
        }

        /// <summary>The MAC address of the desk phone the user is logged in at automatically.</summary>
        public void SetAutoLoginMACAddress(int iUserID, string strMacAddress)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetAutoLoginMACAddress");
            try
            {
                iUserID = CheckUserAccess(iUserID, true);
                // Only when setAutoLoginPhone reports true is the change logged, under the user's
                // name and with the MAC address as its value.
                if (new DMIppbxServer().setAutoLoginPhone(iUserID, strMacAddress))
                {
                    var log = new UserChangeLog { CurrentName = ObjectNames.GetUserName(iUserID) };
                    log.Add(KindOfChange.AutoLoginPhone, strMacAddress, "AutoLoginPhone", null, Change.ForeignKeyType.None);
                    log.WriteChangeLog();
                }
            }
            catch (Exception e)
            {
                throw Fault("SetAutoLoginMACAddress", e);
            }
        }

        /// <summary>The users (id, name, short name) a phone client lists.</summary>
        public TNarrowUserListEnum GetNarrowUserList()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetNarrowUserList");
            try
            {
                // Reads every user, so there is no per-user check; only the caller's role is
                // asserted.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var ds = new DataSetUserView();
                new DMUserView().fillDataSet(ds);
                return new TNarrowUserListEnum(ds);
            }
            catch (Exception e)
            {
                throw Fault("GetNarrowUserList", e);
            }
        }

        /// <summary>The LAN phone PIN and auto login phone of every user, for the desk phone login.</summary>
        public TUserLanPhonePINMACListEnum GetLanPhonePinAndMACList()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetLanPhonePinAndMACList");
            try
            {
                // Fills the same DataSetUserView as GetNarrowUserList but asserts
                // accessRolesServer, and a different result type is built from it.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRolesServer);
                var ds = new DataSetUserView();
                new DMUserView().fillDataSet(ds);
                return new TUserLanPhonePINMACListEnum(ds);
            }
            catch (Exception e)
            {
                throw Fault("GetLanPhonePinAndMACList", e);
            }
        }

        public ICollection<WebExtensionUserAssignment> GetWebExtensionUserAssignments(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetWebExtensionUserAssignments");
            try
            {
                // Returns the web extension assignments of the checked user.
                return new WebExtensionDataAdapter().GetWebExtensionUserAssignments(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetWebExtensionUserAssignments", e);
            }
        }

        public string GetWebExtensionContent(int userId, int webExtensionId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetWebExtensionContent");
            try
            {
                userId = CheckUserAccess(userId, false);
                // Content that comes back null becomes a UserDbException naming both ids, which
                // Fault then wraps like any other error.
                return new WebExtensionDataAdapter().GetWebExtensionContent(userId, webExtensionId)
                    ?? throw new UserDbException(UserDbException.Err.UNEXPECTED_ERROR, $"No content found for webExtensionId: {webExtensionId} and userId: {userId}");
            }
            catch (Exception e)
            {
                throw Fault("GetWebExtensionContent", e);
            }
        }

        #endregion
    }
}
