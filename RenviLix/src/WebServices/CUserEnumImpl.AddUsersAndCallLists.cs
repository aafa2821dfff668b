/*
 * Exposes service operations that look up a user by id, name, H323 alias, LAN phone PIN or
 * auto-login phone and add that user to a DataSetUser kept in DataRowStore, plus operations on a
 * user's redial items, situations, phone call list and callback requests. Every public operation
 * follows the same sequence: trace the call, report it to SDiagnostics, assert the caller's role,
 * do the work, and on any exception trace it and rethrow it as a FaultException<TException> built
 * by SSoapException. The addUserBy* methods load the matching user and its embedded subtables into
 * a fresh DataSetUser, then pass the first row to addUserToDataSet. That method merges the row
 * into the dataset identified by DataRowID and returns a TUserEntry with secure values hidden.
 * Situation methods work on the dataset bound to the entry they are given, while redial and
 * call-list deletions are passed to CallEntryManager as action objects.
 */
#pragma warning disable 1591 // disable xml documentation warnings

namespace RenviLix.WebServices
{
    using System;
    using System.Data;
    using System.Linq;
    using System.ServiceModel;
    using System.Collections.Generic;

    using System.ServiceModel.Web;


    using WebServices;
    using WebServices.WCFUtils;

    using Transport.Users;
    using Transport.Common;

    using RenviLix.Async;
    using RenviLix.Security;
    using RenviLix.VersionInfo;

    using SWConfigDataLib.Factories;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataLib.Datamanager.ViewConfig;

    using SWConfigDataSharedLib.Tracing;
    using SWConfigDataSharedLib.Exceptions;
    using SWConfigDataSharedLib.GlobalConst;
    using SWConfigDataSharedLib.Config;
    using SWConfigDataSharedLib.Config.ConfigRegistry;

    using IpPbx.Web.Controller;
    using static SWConfigDataLib.Datamanager.DataSetUser;
    using IpPbx.Configuration.Controller;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;

    public partial class CUserEnumImpl : Interfaces.IUserEnum
    {
        /// <summary>
        /// Loads one user by numeric id and adds it to the dataset named by DataRowID, where
        /// Guid.Empty starts a new dataset. An empty result is rejected and the first row is used.
        /// </summary>
        public TUserEnum.TUserEntry addUserByUserID(Guid DataRowID, int UserID)
        {
            ClassTrace.TraceInfo("addUserByUserID", "invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace);
                // The role check is inside the try, so a caller without one of accessRoles also
                // gets a FaultException rather than the raw exception.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMUser User = new DMUser();
                DataSetUser fullDS = new DataSetUser();
                // The id goes in the position where the other lookups pass -1. The fresh
                // DataSetUser is filled with the user and DMUser.embeddedSubTables, which gives
                // addUserToDataSet a complete record to merge.
                User.fillDataSet(ref fullDS, new OrderBy[0], true, false, DMUser.embeddedSubTables, UserID);
                if (fullDS.Users.Rows.Count == 0)
                    throw new UserDbException(UserDbException.Err.RecordNotFound, "User Not Found");
                // fullDS.Users[0] still belongs to fullDS, which addUserToDataSet merges whole
                // when the user is not yet in the target dataset.
                return (addUserToDataSet(DataRowID, fullDS.Users[0]));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("addUserByUserID", "Failed with {0}", exp.Message);
                // Every exception, including a RecordNotFound UserDbException or a failed role
                // check, leaves the service as a FaultException<TException> built by
                // SSoapException.
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// A name lookup can match several rows, so a second check rejects any result that is not
        /// exactly one user.
        /// </summary>
        public TUserEnum.TUserEntry addUserByName(Guid DataRowID, string UserName)
        {
            ClassTrace.TraceInfo("addUserByName", "invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMUser User = new DMUser();
                DataSetUser fullDS = new DataSetUser();
                // -1 in the id position leaves the lookup to the name, which is passed in the next
                // position.
                User.fillDataSet(ref fullDS, new OrderBy[0], true, false, DMUser.embeddedSubTables, -1, UserName);
                if (fullDS.Users.Rows.Count == 0)
                    throw new UserDbException(UserDbException.Err.RecordNotFound, "User Not Found");
                // If two users match, Rows.Count is 2, so NotUnique is thrown before
                // addUserToDataSet runs and the target dataset is left untouched.
                if (fullDS.Users.Rows.Count != 1)
                    throw new UserDbException(UserDbException.Err.NotUnique, "More than one User Found. AddUserByName can only add one User.");
                return (addUserToDataSet(DataRowID, fullDS.Users[0]));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("addUserByName", "Failed with {0}", exp.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// checkLoginPermission decides whether the alias lookup also passes a filter on users
        /// without a VoIP login.
        /// </summary>
        public TUserEnum.TUserEntry addUserByH323Name(Guid DataRowID, string H323Alias, bool checkLoginPermission)
        {
            ClassTrace.TraceInfo("addUserByH323Name", "invoked");
            // true becomes SBoolean(true); false passes SBoolean.NullBoolean, the same value the
            // PIN and auto-login lookups pass in this argument position.
            SBoolean filterExcludeUsersWithoutVoipLogin;
            if (checkLoginPermission)
                filterExcludeUsersWithoutVoipLogin = new SBoolean(true);
            else
                filterExcludeUsersWithoutVoipLogin = SBoolean.NullBoolean;

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMUser User = new DMUser();
                DataSetUser fullDS = new DataSetUser();
                // Arguments in order are id -1, two empty strings, then the alias and the filter
                // value chosen above.
                User.fillDataSet(ref fullDS, new OrderBy[0], true, false, DMUser.embeddedSubTables, -1, "", "", H323Alias, filterExcludeUsersWithoutVoipLogin);
                if (fullDS.Users.Rows.Count == 0)
                    throw new UserDbException(UserDbException.Err.RecordNotFound, "User Not Found");
                if (fullDS.Users.Rows.Count != 1)
                    throw new UserDbException(UserDbException.Err.NotUnique, "More than one User Found. AddUserByH323Name can only add one User.");
                return (addUserToDataSet(DataRowID, fullDS.Users[0]));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("addUserByH323Name", "Failed with {0}", exp.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// Same single-match rule as addUserByName, with the LAN phone PIN as the only non-empty
        /// criterion.
        /// </summary>
        public TUserEnum.TUserEntry addUserByLanPhonePin(Guid DataRowID, string LanPhonePin)
        {
            ClassTrace.TraceInfo("addUserByLanPhonePin", "invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMUser User = new DMUser();
                DataSetUser fullDS = new DataSetUser();
                // The PIN comes after two SBoolean.NullBoolean arguments, and the earlier string
                // criteria are left empty.
                User.fillDataSet(ref fullDS, new OrderBy[0], true, false, DMUser.embeddedSubTables, -1, "", "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, LanPhonePin);
                if (fullDS.Users.Rows.Count == 0)
                    throw new UserDbException(UserDbException.Err.RecordNotFound, "User Not Found");
                if (fullDS.Users.Rows.Count != 1)
                    throw new UserDbException(UserDbException.Err.NotUnique, "More than one User Found. addUserByLanPhonePin can only add one User.");
                return (addUserToDataSet(DataRowID, fullDS.Users[0]));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("addUserByLanPhonePin", "Failed with {0}", exp.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// Same single-match rule, with the auto-login phone as the lookup criterion.
        /// </summary>
        public TUserEnum.TUserEntry addUserByAutoLoginPhone(Guid DataRowID, string AutoLoginPhone)
        {
            ClassTrace.TraceInfo("addUserByAutoLoginPhone", "invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMUser User = new DMUser();
                DataSetUser fullDS = new DataSetUser();
                User.fillDataSet(ref fullDS, new OrderBy[0],
                    true, false, DMUser.embeddedSubTables, -1, "", "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, "", AutoLoginPhone);
                if (fullDS.Users.Rows.Count == 0)
                    throw new UserDbException(UserDbException.Err.RecordNotFound, "User Not Found: " + AutoLoginPhone);
                if (fullDS.Users.Rows.Count != 1)
                    throw new UserDbException(UserDbException.Err.NotUnique, "More than one User Found. addUserByAutoLoginPhone can only add one User.");
                return (addUserToDataSet(DataRowID, fullDS.Users[0]));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("addUserByAutoLoginPhone", "Failed with {0}", exp.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// Returns an entry for userRowToBeAdded taken from the target dataset. The target is a new
        /// DataSetUser for Guid.Empty, or the dataset owning the row stored under DataRowID. On
        /// failure, RejectChanges reverts every uncommitted change in that dataset, including any
        /// made before this call when it came from DataRowStore.
        /// </summary>
        private TUserEnum.TUserEntry addUserToDataSet(Guid DataRowID, DataSetUser.UsersRow userRowToBeAdded)
        {
            ClassTrace.TraceVerbose("addUserToDataSet / TUserEntry");
            DataSetUser DataSet = null;
            try
            {
                DMUser oUser = new DMUser();
                // Guid.Empty means the caller has no dataset yet, so the user lives only in a new
                // DataSetUser.
                if (DataRowID.Equals(Guid.Empty))
                {
                    DataSet = new DataSetUser();
                    ClassTrace.Function = "addUserToDataSet";
                    ClassTrace.TraceInfo("Creating new DataSet.");
                    ClassTrace.Function = "";
                }
                else
                {
                    //  Attention: Exceptions ARE NEEDED in this case!! DO NOT REMOVE!!!!
                    try
                    {
                        // The target is reached through the stored row's table. Any failure here,
                        // such as an unknown DataRowID, falls back to a new dataset with a warning
                        // instead of failing the call.
                        DataSet = (DataSetUser)DataRowStore.Instance[DataRowID].dataRow.Table.DataSet;
                    }
                    catch
                    {
                        DataSet = new DataSetUser();
                        ClassTrace.Function = "addUserToDataSet";
                        ClassTrace.TraceWarning("DataSet was not found. Creating new One");
                        ClassTrace.Function = "";
                    }
                }
                int UserID = userRowToBeAdded.UserID;
                // Example: for UserID 42, if the target already has one row with UserID=42,
                // selectSingleEntry reloads it in place. If it has none, the whole source DataSet
                // is merged, which brings its embedded subtables along.
                if (DataSet.Users.Select("UserID=" + UserID.ToString()).Length == 1)
                    oUser.selectSingleEntry(ref DataSet, UserID, false);
                else
                    DataSet.Merge(userRowToBeAdded.Table.DataSet, false);
                // The row is selected again after the merge, so the entry is built from the row in
                // the target dataset and not from userRowToBeAdded.
                TUserEnum.TUserEntry newUserEntry = new TUserEnum.TUserEntry((DataSetUser.UsersRow)DataSet.Users.Select("UserID=" + UserID.ToString())[0]);
                // Secure values are hidden on the entry before it is returned to the caller.
                StringHide.HideSecureRelevantValues(newUserEntry);

                return (newUserEntry);
            }
            catch (Exception exp)
            {
                //    Reject Changes
                if (DataSet != null)
                    DataSet.RejectChanges();
                ClassTrace.TraceError("addUserToDataSet", "Failed with {0}", exp.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// Batch form of addUserToDataSet. Here a failed DataRowStore lookup is not caught locally:
        /// it reaches the outer catch while DataSet is still null, so nothing is rejected and the
        /// call faults.
        /// </summary>
        private TUserEnum.TUserEntry[] addUsersToDataSet(Guid DataRowID, DataSetUser.UsersDataTable userTable)
        {
            ClassTrace.TraceVerbose("addUserToDataSet / TUserEntry[]");
            DataSetUser DataSet = null;
            try
            {
                DMUser oUser = new DMUser();
                if (DataRowID.Equals(Guid.Empty))
                    DataSet = new DataSetUser();
                else
                    DataSet = (DataSetUser)DataRowStore.Instance[DataRowID].dataRow.Table.DataSet;
                // Ids are recorded in input order, so the returned array follows the row order of
                // userTable.
                int[] userIDList = new int[userTable.Rows.Count];
                int k = 0;
                foreach (DataSetUser.UsersRow userRow in userTable.Rows)
                {
                    userIDList[k++] = userRow.UserID;
                    if (DataSet.Users.Select("UserID=" + userRow.UserID.ToString()).Length == 1)
                        oUser.selectSingleEntry(ref DataSet, userRow.UserID, false);
                    else
                    {
                        // Merging a one-row array brings over only that UsersRow, not its child
                        // rows, unlike the whole-dataset merge in addUserToDataSet.
                        DataRow[] rows = new DataRow[1];
                        rows[0] = userRow;
                        DataSet.Merge(rows);
                    }
                }
                TUserEnum.TUserEntry[] tEntry = new TUserEnum.TUserEntry[userIDList.Length];
                k = 0;
                // Example: for input users 7 and 9, where 7 was already present and reloaded and 9
                // was merged, the result is [entry for 7, entry for 9], both read from the target
                // dataset.
                foreach (int userID in userIDList)
                {
                    UsersRow row = (UsersRow)DataSet.Users.Select("UserID=" + userID.ToString())[0];
                    tEntry[k] = new TUserEnum.TUserEntry(row);
                    k++;
                }
                // Secure values are hidden on the whole array at once after all entries are built.
                StringHide.HideSecureRelevantValues(tEntry);

                return (tEntry);
            }
            catch (Exception exp)
            {
                //    Reject Changes
                if (DataSet != null)
                    DataSet.RejectChanges();
                ClassTrace.TraceError("addUsersToDataSet", "Failed with {0}", exp.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// Returns whatever UserDataAdapter.IsUser reports for the id. It needs only accessRoles
        /// and loads no dataset.
        /// </summary>
        public bool IsUserId(int userId)
        {
            ClassTrace.TraceInfo("IsUserId", "invoked");

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var userDataAdapter = new UserDataAdapter();
                bool isUser = userDataAdapter.IsUser(userId);

                return isUser;
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("IsUserId", "Failed with {0}", exp.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// Only tEntry.m_UserID is used. The redial items are loaded into a fresh DataSetUser on
        /// each call, not into the entry's bound dataset.
        /// </summary>
        public TRedialItemEnum GetRedialItems(TUserEnum.TUserEntry tEntry)
        {
            ClassTrace.TraceInfo("GetRedialItems", "invoked");
            try
            {
                //    Debugging & Tracing
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMUser User = new DMUser();
                DataSetUser DataSet = new DataSetUser();
                User.fillDataSetWithRedialItems(ref DataSet, tEntry.m_UserID);
                return new TRedialItemEnum(DataSet);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("GetRedialItems", "Failed with {0}", exp.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }
        public void DeleteRedialItems(int UserID)
        {
            ClassTrace.TraceInfo("DeleteRedialItems", "invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                // The deletion is handed to CallEntryManager as a RedialEntryDeleteListAction.
                // Only an exception thrown by AddAction itself is reported to the caller.
                CallEntryManager.AddAction(new RedialEntryDeleteListAction(UserID));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("DeleteRedialItems", "Failed with {0}", exp.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }
        /// <summary>
        /// Needs writeRoles. The user id and each redial field are copied into a
        /// RedialEntryAddAction, which is queued through CallEntryManager like the delete
        /// operations.
        /// </summary>
        public void AddRedialItem(TUserEnum.TUserEntry UserEntry, ref TRedialItemEnum.TRedialItemEntry RedialEntry)
        {
            ClassTrace.TraceInfo("AddRedialItem", "invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                CallEntryManager.AddAction(new RedialEntryAddAction(
                    UserEntry.m_UserID,
                    RedialEntry.m_Number,
                    RedialEntry.m_NumberCanonical,
                    RedialEntry.m_Name,
                    RedialEntry.m_DateTime,
                    RedialEntry.m_StartTime,
                    RedialEntry.m_EndTime));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("AddRedialItem", "Failed with {0}", exp.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        public void DeleteRedialItem(int RedialItemID)
        {
            ClassTrace.TraceInfo("DeleteRedialItem", "invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                // Unlike DeleteRedialItems, this deletes directly through the adapter and then
                // records a journal update itself.
                var redialItemRepository = new VoiceMessageDataAdapter();
                RedialItem deletedRedialItem = redialItemRepository.DeleteRedialItems(new List<int>() { RedialItemID }).FirstOrDefault();

                // If no item was deleted, for example because the id does not exist, the method
                // returns quietly and records no journal update.
                if (deletedRedialItem == null)
                    return;

                // The journal update uses the id and UserId of the item the adapter reports as
                // deleted, not the requested RedialItemID.
                CallJournalUpdate.CreateDeleteRedialItemJournalUpdate(new List<int> { deletedRedialItem.Id }, deletedRedialItem.UserId);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("DeleteRedialItem", "Failed with {0}", exp.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// Works on the row and dataset the entry is bound to, so the loaded situations become
        /// child rows in that dataset.
        /// </summary>
        public TUserSituationEnum GetSituations(TUserEnum.TUserEntry tEntry)
        {
            try
            {
                //    Debugging & Tracing
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                DMUser User = new DMUser();
                DataSetUser.UsersRow oRow = tEntry.GetBoundDataRow();
                DataSetUser oDS = tEntry.GetBoundDataSet();
                // Child situations must be filled before GetUserSituationsRows is called, because
                // that call only reads rows already present under oRow.
                User.fillDataSetWithChildData(ref oDS, oRow, DMUser.SubtableNames.UserSituations);
                DataRow[] rows = oRow.GetUserSituationsRows();
                return (new TUserSituationEnum(rows));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("GetSituations", "Failed with {0}", exp.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// Needs writeRoles. The entry must be bound to a dataset, because the new list is applied
        /// there before it is saved.
        /// </summary>
        public void SetSituations(TUserEnum.TUserEntry tEntry, TUserSituationEnum situationItemList)
        {
            DataSetUser oDS = null;
            try
            {
                //    Debugging & Tracing
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                DMUser User = new DMUser();
                UsersRow oRow = tEntry.GetBoundDataRow();
                oDS = tEntry.GetBoundDataSet();
                // The dataset is updated first, then its UserSituations table is written for
                // oRow.UserID. Reversing the two steps would save the old rows.
                situationItemList.UpdateDataSet(ref oDS);
                User.updateSubtableDataTable(oDS.UserSituations, DMUser.SubtableNames.UserSituations, oRow.UserID);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("SetSituations", "Failed with {0}", exp.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        public TUserPhoneCallListEnum GetUserPhoneCallList(int UserID)
        {
            // Shortcut that returns every call by passing OnlyNew as false.
            return GetUserPhoneCallListEx(UserID, false);
        }
        public TUserPhoneCallListEnum GetUserPhoneCallListEx(int UserID, bool OnlyNew)
        {
            try
            {
                //    Debugging & Tracing
                SDiagnostics.OnCallReceived(ClassTrace);
                // Call lists use BuildInRoles.PhoneCallRead rather than this class's accessRoles.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.PhoneCallRead);
                ClassTrace.TraceInfo("GetUserPhoneCallListEx", "({0})", UserID);

                DMPhoneCalls DMPhoneCalls = new DMPhoneCalls();
                DataSetPhoneCalls phoneCalls = new DataSetPhoneCalls();
                // OnlyNew is passed straight to the fill, so true limits the list to new calls and
                // false returns all of them.
                DMPhoneCalls.fillDataSetUserPhoneCallList(phoneCalls, UserID, OnlyNew);
                ClassTrace.TraceVerbose("GetUserPhoneCallListEx", "done");
                return (new TUserPhoneCallListEnum(phoneCalls));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("GetUserPhoneCallListEx", "Failed with {0}", exp.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

        /// <summary>
        /// Needs PhoneCallRead and reads only a count, not the call rows.
        /// </summary>
        public bool HasUserNewPhoneCalls(int UserID)
        {
            try
            {
                //    Debugging & Tracing
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.PhoneCallRead);
                ClassTrace.TraceInfo("HsUserNewPhoneCalls", "({0})", UserID);

                DMPhoneCalls DMPhoneCalls = new DMPhoneCalls();
                DataSetPhoneCalls phoneCalls = new DataSetPhoneCalls();
                int Count = DMPhoneCalls.GetNewPhoneCallsCount(UserID);
                ClassTrace.TraceVerbose("GetNewPhoneCallsCount", "returned {0}", Count);
                // Example: a count of 3 returns true and 0 returns false. Any count above zero
                // counts as having new calls.
                return (Count > 0);
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("HasUserNewPhoneCalls", "Failed with {0}", exp.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }


        public void DeleteUserPhoneCalls(int UserID)
        {
            try
            {
                //    Debugging & Tracing
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                ClassTrace.TraceInfo("DeleteUserPhoneCalls", "({0})", UserID);

                // Needs writeRoles. Deleting the user's call list is queued as a
                // CallEntryDeleteListAction through CallEntryManager, as the redial deletion is.
                CallEntryManager.AddAction(new CallEntryDeleteListAction(UserID));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("DeleteUserPhoneCalls", "Failed with {0}", exp.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }
        public TUserPhoneCallbackRequestEnum GetUserPhoneCallbackRequests(int UserID)
        {
            try
            {
                //    Debugging & Tracing
                SDiagnostics.OnCallReceived(ClassTrace);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.PhoneCallRead);
                DMPhoneCalls Request = new DMPhoneCalls();
                DataSetPhoneCalls DS = new DataSetPhoneCalls();
                // Loads the callback requests in which UserID is the requester into a fresh
                // DataSetPhoneCalls, which is then wrapped for the caller.
                Request.fillDataSetPhoneCallbackRequestForRequester(DS, UserID);
                return (new TUserPhoneCallbackRequestEnum(DS));
            }
            catch (Exception exp)
            {
                ClassTrace.TraceError("GetUserPhoneCallbackRequests", "Failed with {0}", exp.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exp));
            }
        }

    }
}
