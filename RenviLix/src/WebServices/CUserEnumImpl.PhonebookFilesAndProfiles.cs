/*
 * Exposes WCF operations for one user's data: callback requests and call-list entries, phonebook,
 * stored files, signal relations, the profile settings blob, profile copies and defaults, and the
 * UTC bias of a location. Every public method follows one shape. It records the call with
 * SDiagnostics, asserts the caller's role, does the work through a data manager, an adapter or a
 * queued call-entry action, and turns any exception into a traced FaultException<TException>.
 * Methods that take a TUserEntry work on the DataSetUser bound to that entry. They fill a child
 * subtable into that shared dataset, or merge changes into it and save them, and call
 * RejectChanges on failure so the bound dataset keeps no half-applied edits. Client and device
 * notifications are sent only after the data has been written.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Info;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Async;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Defaults;
using RenviLix.Security;
using RenviLix.Server.SystemPhones;
using RenviLix.Transport;
using RenviLix.Transport.Users;
using RenviLix.WebServices.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using RenviLix.WebServices.WCFUtils;

namespace RenviLix.WebServices
{
    public partial class CUserEnumImpl : IUserEnum
    {

        /// <summary>
        /// Loads every callback request of the user into a fresh dataset, marks each row deleted
        /// and saves them in a single updateDataSet call; a user with no requests simply saves
        /// nothing and raises no error, unlike DeleteUserPhoneCallbackRequest.
        /// </summary>
        public void DeleteUserPhoneCallbackRequests(int UserID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserPhoneCallbackRequests", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                // OnCallReceived runs before the role check, so calls that are then refused still
                // pass through the diagnostics counter.
                SWSSecurityManager.AssertCallingPrincipalRole(DataSetPhoneCalls.writeRoles);

                var dm = new DMPhoneCalls();
                var ds = new DataSetPhoneCalls();
                dm.fillDataSetCallbackRequestsByUserID(ds, UserID);
                foreach (DataSetPhoneCalls.UserPhoneCallbackRequestsRow row in ds.UserPhoneCallbackRequests.Rows)
                {
                    // Delete only marks a loaded row as Deleted; the row stays in Rows until
                    // changes are accepted, so enumerating the collection while deleting is valid.
                    row.Delete();
                }
                // The deletions reach the database only here; until then they exist only in the
                // local dataset.
                dm.updateDataSet(ds);
            }
            catch (Exception he)
            {
                ClassTrace.TraceError("DeleteUserPhoneCallbackRequests", "Failed with {0}", he.Message);
                // Every failure, including a refused role, a missing row or a database error,
                // leaves as a FaultException carrying the TException built by SSoapException, and
                // only the message text is traced.
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }

        }

        /// <summary>
        /// Does not delete directly; it hands a CallEntryDeleteAction for this one call ID, wrapped
        /// in a one-element list, to CallEntryManager and returns once AddAction returns.
        /// </summary>
        public void DeleteUserPhoneCall(int UserID, int PhoneCallID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserPhoneCall", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(DataSetPhoneCalls.writeRoles);

                CallEntryManager.AddAction(new CallEntryDeleteAction(UserID, new List<int> { PhoneCallID }));
            }
            catch (Exception he)
            {
                ClassTrace.TraceError("DeleteUserPhoneCall", "Failed with {0}", he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Looks up callback requests by the IpPbx call ID and gives every matching row the new
        /// State before saving, so several rows with the same call ID all change together.
        /// </summary>
        public void SetUserPhoneCallbackRequestState(int PhoneCallID, short CallBackState)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetUserPhoneCallbackRequestState", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(DataSetPhoneCalls.writeRoles);

                var ds = new DataSetPhoneCalls();
                var dm = new DMPhoneCalls();

                dm.fillDataSetCallbackRequestsIpPbxCallID(ds, PhoneCallID, true);
                if (ds.UserPhoneCallbackRequests.Rows.Count == 0)
                {
                    // Thrown inside the try, so an unknown call ID is also traced and reaches the
                    // client as a TException fault.
                    throw new SArgumentException("PhoneCallBack not found");
                }
                foreach (DataSetPhoneCalls.UserPhoneCallbackRequestsRow row in ds.UserPhoneCallbackRequests.Rows)
                {
                    row.State = CallBackState;
                }
                dm.updateDataSet(ds);
            }
            catch (Exception he)
            {
                ClassTrace.TraceError("SetUserPhoneCallbackRequestState", "Failed with {0}", he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Uses the same lookup as SetUserPhoneCallbackRequestState but deletes the matches; here
        /// an unknown ID is an error, whereas DeleteUserPhoneCallbackRequests accepts a user with
        /// no requests.
        /// </summary>
        public void DeleteUserPhoneCallbackRequest(int IpPbxPhoneCallID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserPhoneCallbackRequest", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(DataSetPhoneCalls.writeRoles);

                var dm = new DMPhoneCalls();
                var ds = new DataSetPhoneCalls();
                dm.fillDataSetCallbackRequestsIpPbxCallID(ds, IpPbxPhoneCallID, true);
                if (ds.UserPhoneCallbackRequests.Rows.Count == 0)
                {
                    throw new SArgumentException("UserPhoneCallback not found");
                }
                foreach (DataSetPhoneCalls.UserPhoneCallbackRequestsRow row in ds.UserPhoneCallbackRequests.Rows)
                {
                    row.Delete();
                }
                dm.updateDataSet(ds);
            }
            catch (Exception he)
            {
                ClassTrace.TraceError("DeleteUserPhoneCallbackRequest", "Failed with {0}", he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Queues a CallEntryListSetViewdAction for the user, stamped with the UTC time at which
        /// this request arrives, together with the viewed flag to apply.
        /// </summary>
        public void SetUserPhoneCallsViewed(int UserID, bool value)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetUserPhoneCallsViewed", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(DataSetPhoneCalls.writeRoles);

                CallEntryManager.AddAction(new CallEntryListSetViewdAction(UserID, DateTime.UtcNow, value));
            }
            catch (Exception he)
            {
                ClassTrace.TraceError("SetUserPhoneCallsViewed", "Failed with {0}", he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Reads need only accessRoles, while the matching Set method requires writeRoles. The
        /// entry must already be bound to a UsersRow and its DataSetUser, because the phonebook
        /// rows are loaded into that same dataset and read back through the row's relation.
        /// </summary>
        public TPhoneBookEnum GetPhoneBook(TUserEnum.TUserEntry tEntry,
                                           String name)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetPhoneBook", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMUser dmUser = new DMUser();
                DataSetUser.UsersRow row = tEntry.GetBoundDataRow();
                DataSetUser dataSetUser = tEntry.GetBoundDataSet();
                // The fill must come before GetPhoneBookRows, since the relation returns only the
                // child rows already present in the dataset.
                dmUser.fillDataSetWithChildData(ref dataSetUser, row, DMUser.SubtableNames.sntPhoneBook);
                DataRow[] embeddedRows = row.GetPhoneBookRows();
                return new TPhoneBookEnum(embeddedRows);
            }
            catch (Exception he)
            {
                ClassTrace.TraceError("GetPhoneBook", "Failed with {0}",
                                            he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Merges the client's phonebook entries into the dataset bound to the user entry, then
        /// saves only the PhoneBook table for that user's UserID.
        /// </summary>
        public void SetPhoneBook(TUserEnum.TUserEntry tEntry,
                                 TPhoneBookEnum tEntries)
        {
            // Declared outside the try so that the catch block can roll back the bound dataset if
            // it was reached.
            DataSetUser dsUser = null;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetPhoneBook", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                DMUser dmUser = new DMUser();
                DataSetUser.UsersRow row = tEntry.GetBoundDataRow();
                // pick up the possibly new data rows
                dsUser = tEntry.GetBoundDataSet();
                tEntries.UpdateDataSet(ref dsUser);
                dmUser.updateSubtableDataTable(dsUser.PhoneBook, DMUser.SubtableNames.sntPhoneBook, row.UserID);
            }
            catch (Exception he)
            {
                if (dsUser != null)
                {
                    // RejectChanges reverts every pending change in the whole bound dataset, not
                    // just the PhoneBook table, leaving the data as last loaded or saved.
                    dsUser.RejectChanges();
                }
                ClassTrace.TraceError("SetPhoneBook", "Failed with {0}",
                                            he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Returns the rows of the UserFileNames subtable for the user; the file contents
        /// themselves are fetched separately by ID through GetUserFileData.
        /// </summary>
        public TUserFileNameEnum GetUserFileNames(TUserEnum.TUserEntry tEntry)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUserFileNames", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMUser dmUser = new DMUser();
                DataSetUser.UsersRow row = tEntry.GetBoundDataRow();
                DataSetUser dataSetUser = tEntry.GetBoundDataSet();
                dmUser.fillDataSetWithChildData(ref dataSetUser, row, DMUser.SubtableNames.sntUserFileNames);
                DataRow[] embeddedRows = row.GetUserFileNamesRows();
                return new TUserFileNameEnum(embeddedRows);
            }
            catch (Exception he)
            {
                ClassTrace.TraceError("GetUserFileNames", "Failed with {0}",
                                            he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Adds a named file with its data to the user's bound dataset through DMUser, then
        /// re-initialises the ref entry from the row, so the caller gets back an entry that
        /// reflects the new file.
        /// </summary>
        public void AddUserFile(ref TUserEnum.TUserEntry tEntry,
                                 String Name,
                                 String FileName,
                                 TFile tFile)
        {
            DataSetUser dsUser = null;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AddUserFile", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                DMUser dmUser = new DMUser();
                // pick up the possibly new data rows
                dsUser = tEntry.GetBoundDataSet();
                DataSetUser.UsersRow row = tEntry.GetBoundDataRow();
                // A null tFile throws when fileData is read, and that exception becomes a fault
                // after the bound dataset has been rolled back.
                dmUser.addUserFileEntry(ref dsUser, row, Name, FileName, tFile.fileData);
                tEntry.Init(row);
            }
            catch (Exception he)
            {
                if (dsUser != null)
                {
                    dsUser.RejectChanges();
                }
                ClassTrace.TraceError("AddUserFile", "Failed with {0}",
                                            he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Returns the stored bytes for the file ID straight from DMUser, without going through any
        /// bound dataset.
        /// </summary>
        public byte[] GetUserFileData(int FileID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUserFileData", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMUser dmUser = new DMUser();
                return dmUser.getFileData(FileID);
            }
            catch (Exception he)
            {
                ClassTrace.TraceError("GetUserFileData", "Failed with {0}",
                                            he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Deletes the file in the database first, then reloads the UserFileNames subtable into the
        /// bound dataset and re-initialises the ref entry so the returned entry no longer lists the
        /// file.
        /// </summary>
        public void RemoveFile(ref TUserEnum.TUserEntry tEntry,
                               int FileID)
        {
            DataSetUser dsUser = null;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "RemoveFile", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                DMUser dmUser = new DMUser();
                // dsUser is still null here, so if removeFile fails, the catch skips RejectChanges
                // and the bound dataset is left as it was.
                dmUser.removeFile(FileID);
                DataSetUser.UsersRow row = tEntry.GetBoundDataRow();
                dsUser = tEntry.GetBoundDataSet();
                dmUser.fillDataSetWithChildData(ref dsUser, row, DMUser.SubtableNames.sntUserFileNames);
                tEntry.Init(row);
            }
            catch (Exception he)
            {
                if (dsUser != null)
                {
                    dsUser.RejectChanges();
                }
                ClassTrace.TraceError("RemoveFile", "Failed with {0}",
                                            he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Same load-then-read pattern as GetPhoneBook, applied to the SignalRelations subtable of
        /// the bound user row.
        /// </summary>
        public TSignalRelationEnum GetSignalRelations(TUserEnum.TUserEntry tEntry)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetSignalRelations", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMUser dmUser = new DMUser();
                DataSetUser.UsersRow row = tEntry.GetBoundDataRow();
                DataSetUser dataSetUser = tEntry.GetBoundDataSet();
                dmUser.fillDataSetWithChildData(ref dataSetUser, row, DMUser.SubtableNames.sntSignalRelations);
                DataRow[] embeddedRows = row.GetSignalRelationsRows();
                return new TSignalRelationEnum(embeddedRows);
            }
            catch (Exception he)
            {
                ClassTrace.TraceError("GetSignalRelations", "Failed with {0}",
                                            he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Same merge-then-save pattern as SetPhoneBook, applied to the SignalRelations table and
        /// keyed by the bound row's UserID.
        /// </summary>
        public void SetSignalRelations(TUserEnum.TUserEntry tEntry,
                                 TSignalRelationEnum signalRelationItemList)
        {
            DataSetUser dsUser = null;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetSignalRelations", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                DMUser dmUser = new DMUser();
                DataSetUser.UsersRow row = tEntry.GetBoundDataRow();
                // pick up the possibly new data rows
                dsUser = tEntry.GetBoundDataSet();
                signalRelationItemList.UpdateDataSet(ref dsUser);
                dmUser.updateSubtableDataTable(dsUser.SignalRelations, DMUser.SubtableNames.sntSignalRelations, row.UserID);
            }
            catch (Exception he)
            {
                if (dsUser != null)
                {
                    dsUser.RejectChanges();
                }
                ClassTrace.TraceError("SetSignalRelations", "Failed with {0}",
                                            he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Works from the bound signal relation entry rather than from a user entry, and saves the
        /// SignalRelations table for the user that owns the deleted relation.
        /// </summary>
        public void DeleteSignalRelation(TSignalRelationEnum.TSignalRelationEntry tSignalRelationEntry)
        {
            DataSetUser dsUser = null;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteSignalRelation", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                DMUser dmUser = new DMUser();

                DataSetUser.SignalRelationsRow signalRelationRow = tSignalRelationEntry.GetBoundDataRow();

                dsUser = tSignalRelationEntry.GetBoundDataSet();

                // UserId must be read before Delete, because reading a column of a row in the
                // Deleted state throws DeletedRowInaccessibleException.
                var signalRelationUserId = signalRelationRow.UserId;
                signalRelationRow.Delete();

                dmUser.updateSubtableDataTable(dsUser.SignalRelations, DMUser.SubtableNames.sntSignalRelations, signalRelationUserId);
            }
            catch (Exception he)
            {
                if (dsUser != null)
                {
                    dsUser.RejectChanges();
                }
                ClassTrace.TraceError("DeleteSignalRelation", "Failed with {0}", he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Prefers the first deleted entry over the first live entry and returns null when both
        /// arrays are empty.
        /// </summary>
        private TUserEnum.TUserEntry getFirstEntry(TUserEnum tEnum)
        {
            if (tEnum.UsersDeletedEntries.Length > 0)
                return tEnum.UsersDeletedEntries[0];
            else if (tEnum.UsersEntries.Length > 0)
                return tEnum.UsersEntries[0];
            else
                return null;
        }

        /// <summary>
        /// Finds the one DataSetUser to which the enum's entries are bound, checking live entries
        /// first and then deleted ones. When no entry is bound it returns null, or a new empty
        /// dataset if autoCreate is set.
        /// </summary>
        private DataSetUser CheckEnumDataSet(TUserEnum tEnum,
                                             bool autoCreate)
        {
            DataSetUser ds = null;
            CheckEnumDataSet(ref ds, tEnum.UsersEntries);
            CheckEnumDataSet(ref ds, tEnum.UsersDeletedEntries);
            if ((ds == null) && autoCreate)
                return new DataSetUser();
            else
                return ds;
        }

        /// <summary>
        /// Accumulates into ds across both calls. Entries whose m_DataRowId is Guid.Empty are
        /// unbound and skipped, and the first bound entry fixes ds. Any later entry bound to a
        /// different dataset instance throws; for example, entries A and B bound to ds1 and C bound
        /// to ds2 throw at C.
        /// </summary>
        private void CheckEnumDataSet(ref DataSetUser ds,
                                      TUserEnum.TUserEntry[] entries)
        {
            foreach (TUserEnum.TUserEntry entry in entries)
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    if (ds == null)
                    {
                        ds = entry.GetBoundDataSet();
                    }
                    else if (ds != entry.GetBoundDataSet())
                    {
                        throw new SSystemCodeException("Enum contains entries in more than one dataset. UpdateEnum is impossible.");
                    }
                }
            }
        }


        #region UserDataCache
        /// <summary>
        /// Uses only the entry's m_UserID, not its bound dataset, and returns the settings blob
        /// that UserProfileDataAdapter holds for that user.
        /// </summary>
        public byte[] getUserData(TUserEnum.TUserEntry tEntry)
        {
            string methodName = "getUserData";
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, methodName, SPerformanceCounterManager.CounterName.SWSConfigCounter, false);

                ClassTrace.Trace(methodName, "({0})", tEntry.m_UserID);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var adapter = new UserProfileDataAdapter();
                byte[] userData = adapter.GetUserSettings(ClassTrace, tEntry.m_UserID);

                // If the adapter returned null, reading Length would throw here, and the caller
                // would receive a fault instead of the blob.
                ClassTrace.TraceVerbose(methodName, "Blob Size: {0}", userData.Length);

                return userData;
            }
            catch (Exception he)
            {
                ClassTrace.TraceError(methodName, "Failed with {0}", he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }


        /// <summary>
        /// UpdateUserSettings stores the blob and reports, through its out parameters, which client
        /// data and phone settings changed, while passing each change info to the ChangeLog. The
        /// notifications below run only after that call has returned.
        /// </summary>
        public void setUserData(TUserEnum.TUserEntry tEntry,
                                             byte[] userData)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "setUserData", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                var cl = new ChangeLog();

                UserClientDataUpdate updateUserClientData;
                PhoneSettingUpdate phoneSettingsUpdate;
                new UserProfileDataAdapter().UpdateUserSettings(ClassTrace, tEntry.m_UserID, userData, out updateUserClientData, out phoneSettingsUpdate, info => cl.Add(info));

                // do notifies after transaction
                if (updateUserClientData.ContainedClientDataUpdateTypes != UserClientDataUpdateType.None)
                    UserNotifyQueue.NotifyUserClientData(updateUserClientData);

                // Devices are provisioned only when one of the logged changes is the
                // SignalGroupNotificationCall attribute. In that case every Lorvenia device of
                // type ConfigManager belonging to the user is passed to Provisioning.NotifyDevice.
                if (cl.GetChanges().Any(x=>x.AttributeName == "SignalGroupNotificationCall"))
                    new LorveniaDataAdapter()
                        .GetUserLorveniaDevicesInfos(tEntry.m_UserID, LorveniaDeviceType.ConfigManager)
                        .ForEach(Provisioning.NotifyDevice);

                // Each phone-settings list is notified separately: the first flag is set only for
                // removed settings and the second only for added ones, and both are false for
                // updated settings.
                phoneSettingsUpdate.Removed.ForEach(x => ChangeManager.NotifyPhoneSettings(x, true, false));
                phoneSettingsUpdate.Updated.ForEach(x => ChangeManager.NotifyPhoneSettings(x, false, false));
                phoneSettingsUpdate.Added.ForEach(x => ChangeManager.NotifyPhoneSettings(x, false, true));
            }
            catch (Exception he)
            {
                ClassTrace.TraceError("setUserData", "Failed with {0}", he.Message);
                // Unlike the other methods, this one also traces the full exception, not just its
                // message.
                ClassTrace.TraceException(he, true);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }
        #endregion



        /// <summary>
        /// Copies one user's profile onto another user, writes a single summary change-log entry
        /// for the target, and then notifies the target's client data. For example, source 12 and
        /// target 40 log "Copied from UserID 12" against item 40.
        /// </summary>
        public void CopyUserProfile(int sourceUserId, int targetUserId)
        {
            var methodName = "CopyUserProfile";
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, methodName, SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                var changeLog = new ChangeLog();
                var adapter = new UserProfileDataAdapter();
                // Pre-filled with the target user and the list name "Default", so the adapter
                // receives the target user and list name with the object it is given during the
                // copy.
                var updateUserClientData = new UserClientDataUpdate { ListName = "Default", UserId = targetUserId };

                // write DataBase User in smart way
                adapter.CopyUserProfile(sourceUserId, targetUserId,
                                                updateUserClientData);

                //write denormalized log
                changeLog.Add(new ChangeInfo { ItemAttributeName = "UserProfile", ItemId = targetUserId, NewValue = "Copied from UserID " + sourceUserId, Type = KindOfChange.Updated });

                changeLog.WriteChangeLog();
                // notify only after (denormalized) change log, because we want all changeLog informations included (otherwise change log entry might be missing
                UserNotifyQueue.NotifyUserClientData(updateUserClientData);

            }
            catch (Exception he)
            {
                ClassTrace.TraceError(methodName, "Failed with {0}", he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Writes default profile values for the target user and logs one summary change. Unlike
        /// CopyUserProfile, it sends no client data notification.
        /// </summary>
        public void WriteDefaultUserProfile(int targetUserId)
        {
            var methodName = "WriteDefaultUserProfile";
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, methodName, SPerformanceCounterManager.CounterName.SWSConfigCounter, false);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                var changeLog = new ChangeLog();
                var defaults = new UserProfileDefaults();

                // write DataBase User in smart way
                defaults.CreateUserProfileDefaultValues(targetUserId);

                //write denormalized log
                changeLog.Add(new ChangeInfo { ItemAttributeName = "UserProfile", ItemId = targetUserId, NewValue = "Default UserProfile", Type = KindOfChange.Updated });

                // write change log here too. write denormalized log
                changeLog.WriteChangeLog();
            }
            catch (Exception he)
            {
                ClassTrace.TraceError(methodName, "Failed with {0}", he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

        /// <summary>
        /// Returns the location's TimeZoneDelta, adding DayLightSavingTimeDelta while the current
        /// time lies within the daylight saving window, both bounds included. For example, with
        /// deltas 60 and 60 it returns 120 inside the window and 60 before or after it.
        /// </summary>
        public int getUTCBias(int LocationID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "getUTCBias", SPerformanceCounterManager.CounterName.SWSConfigCounter, false);

                DMLocation dmLocation = new DMLocation();
                DataSetLocations dataSet =
                    new DataSetLocations();
                dmLocation.fillDataSetByID(ref dataSet,
                                           LocationID,
                                            DMLocation.SubtableNames.sntNone);

                // Both an unknown ID (zero rows) and more than one row are rejected, so the cast
                // below always reads exactly one location.
                if (dataSet.Locations.Rows.Count != 1)
                {
                    throw new SArgumentException(String.Format("Location not found by ID: {0}", LocationID));
                }

                DataSetLocations.LocationsRow locationsRow = (DataSetLocations.LocationsRow)dataSet.Locations.Rows[0];
                // DateTime.Now is the server's local time, and it is compared directly with the
                // stored begin and end values without any time-zone conversion.
                DateTime now = DateTime.Now;
                if (now < locationsRow.BeginDayLightSavingTime)
                {
                    return locationsRow.TimeZoneDelta;
                }
                if (now > locationsRow.EndDayLightSavingTime)
                {
                    return locationsRow.TimeZoneDelta;
                }
                return locationsRow.TimeZoneDelta + locationsRow.DayLightSavingTimeDelta;
            }
            catch (Exception he)
            {
                ClassTrace.TraceError("getUTCBias", "Failed with {0}", he.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(he));
            }
        }

    }
}
