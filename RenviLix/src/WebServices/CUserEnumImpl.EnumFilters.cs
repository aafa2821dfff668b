using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.Data.SqlTypes;
using System.ServiceModel;

using SWConfigDataLib.Helpers;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Factories;
using IpPbx.Cloud.RegistrationApi.Utils;
using RenviLix.Security;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Debug;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.IO;
using IpPbx.Configuration.Model.DataAnnotations;
using System.ComponentModel.DataAnnotations;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.ErrorHandling;
using IpPbx.Configuration.Model.Utils;
using RenviLix.Transport;
using RenviLix.Transport.Users;
using IpPbx.LORVENIA.Provisioning.Model;
using RenviLix.WebServices.WCFUtils;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using WSConfig = RenviLix.WSConfig;
using IpPbx.Configuration.Controller;
using PhonebookManager = RenviLix.Server.PhonebookManager;
using SyncManager = RenviLix.Server.SyncManager;

namespace RenviLix.WebServices
{
    /// <summary>
    /// Implementation of IUserEnum interface
    /// </summary>
    public partial class CUserEnumImpl : WebServices.Interfaces.IUserEnum
    {
        #region public interface-implementation methods

        /// <summary>
        /// Update user enum
        /// </summary>
        /// <param name="tEnum"></param>
        public void updateEnum(ref TUserEnum tEnum)
        {
            SWConfigDataLib.Datamanager.DataSetUser d = null;
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "updateEnum");

                ClassTrace.TraceInfo("updateEnum", "Writing Enum");
                // The client version is rejected before any role check, so unsupported admin
                // clients fail early.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.AdminClient).ContainsKey(SServerContext.Current.ClientVersion))
                {
                    throw new SConfigDataException(SMessageResources.ClientVersionErr, WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.AdminClient), SServerContext.Current.ClientVersion);
                }
                // asserl if principal is in the predefined role
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

                // deleting another users is only permitted to RootAdministrators
                if (tEnum.UsersDeletedEntries.Length > 0)
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.RootAdministrator);
                }

                foreach (var entry in tEnum.UsersEntries)
                {
                    ApplyAutomaticShortName(entry);
                }

                foreach (var entry in tEnum.UsersEntries)
                {
                    ApplyAutomaticShortName(entry);
                }

                foreach (var entry in tEnum.UsersEntries)
                {
                    // Logins that are null or empty skip validation. Any other login that fails
                    // LoginAttribute aborts the whole update before the DataSet is touched.
                    if (!entry.m_Login_Is_Null && !string.IsNullOrEmpty(entry.m_Login))
                    {
                        var attr = new LoginAttribute(false);
                        if (!attr.IsValid(entry.m_Login))
                        {
                            throw new SArgumentException(SMessageResources.LoginNotValid);
                        }
                    }
                }

                DMUser dmuser = new DMUser();
                // check if user enumeration contains any data
                if (getFirstEntry(tEnum) != null)
                {
                    // Masked secure values coming back from the client are restored before the
                    // DataSet is built, so placeholders are never written to the database.
                    StringHide.RevertSecureRelevantValues(tEnum.UsersEntries);
                    
                    // fill dataset with all users
                    d = CheckEnumDataSet(tEnum, true);

                    // create Change Detection object which is able to filter the changed Table elements that requires to be
                    // updated  at the module RSs.
                    var userEnumChangeDetector = new ChangeManagement.Detection.UserEnumChangeDetector(d, tEnum);

                    tEnum.UpdateDataSet(ref d);

                    // New rows are collected before the save. After updateDataSet the rows are no
                    // longer in the Added state and could not be told apart.
                    List<DataSetUser.UsersRow> newUserRows = dmuser.GetNewUsers(d);

                    Dictionary<int, short> requiredSecurityLevels = new DMSecurity().GetRequiredSecurityLevels();

                    //Check max security level required & check if current user has higher security level than required for the tUserEnum
                    var maxSecurityLevelRequired = dmuser.GetMaxSecurityLevelRequired(d, requiredSecurityLevels, SWSSecurityManager.GetCurrentIpPbxUserID(), out bool userIsNonMuster, out bool isAdmin);

                    if (isAdmin)
                    {
                        throw new SSecurityAccessException(SSecurityAccessException.AccessErr.AccessDenied, SMessageResources.AdminAccountLoginNotAllowed);
                    }

                    if (userIsNonMuster)
                    {
                        throw new SSecurityAccessException(SSecurityAccessException.AccessErr.AccessDenied, SMessageResources.CannotChangeWithoutMusterRole);
                    }

                    SWSSecurityManager.CheckForSecurityLevel(maxSecurityLevelRequired);

                    //password policy change for user can only do a local super admin
                    ICollection<int> UsersWithPasswordPolicyChanged = dmuser.GetUsersWithPasswordPolicyChanged(d);


                    foreach (var entry in tEnum.UsersEntries)
                    {
                        // A row with a null or zero UserID is a new user. New users, and users
                        // whose password policy changed, need SuperAdministrator unless
                        // m_PasswordPolicyEnabled is 2.
                        if (entry.m_UserID_Is_Null || entry.m_UserID == 0 || UsersWithPasswordPolicyChanged.Contains(entry.m_UserID))
                        {
                            if (entry.m_PasswordPolicyEnabled != 2)
                            {
                                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdministrator);
                            }
                        }

                        ValidateLogin(entry);

                        ValidateFeatureProfile(entry);
                        
                        ValidateInternalNumbers(entry);
                    }

                    // Get the users, for which the password shall be changed
                    List<string> passwordChangeSet = dmuser.CreateUserPasswordChangeSet(d);

                    // Voice messages and provisioning data for deleted users are removed before
                    // the database update. Provisioning OnDeleteUser is called again after the
                    // save.
                    foreach (var entry in tEnum.UsersDeletedEntries)
                    {
                        IEnumerable<Guid> guids;
                        new VoiceMessageDataAdapter().DeleteVoiceMessages(entry.m_UserID, out guids);
                        Server.SystemPhones.Provisioning.OnDeleteUser(entry.m_UserID);

                    }

                    // The row count returned here decides whether the phonebook is marked dirty
                    // and sync messages are sent. Zero changed rows skips all of that.
                    int nrOfRowsChanged = dmuser.updateDataSet(d);

                    // Cleanup of remote services, devices, federated identities, the principal
                    // cache and the technical contact runs only after the rows were saved
                    // successfully.
                    foreach(var deletedEntry in tEnum.UsersDeletedEntries)
                    {
                        OnDeleteRemoteServiceUser(deletedEntry.m_UserID);
                        Server.SystemPhones.Provisioning.OnDeleteUser(deletedEntry.m_UserID);
                        Server.Devices.DeviceListManager.RemoveAllUserDevices(deletedEntry.m_UserID);
                        Server.UserSync.FederatedIdentityImporter.OnDeleteUser(deletedEntry.m_UserID);
                        SLoginManager.RemovePrincipalFromCache(deletedEntry.m_Name);
                        Server.CurrentTechnicalContact.OnUserDeleted(deletedEntry.m_UserID);
                    }

                    // get the updated version (RowChangeVersion uses sequences now)
                    tEnum = new TUserEnum(d);

                    //Reset User Principal
                    foreach (var username in passwordChangeSet)
                    {
                        // The cache key uses the "ippbx:" prefix followed by the user name. A
                        // missing principal is only traced, because there is nothing cached to
                        // revoke.
                        var principal = SLoginManager.GetCachedPrincipal(
                            new System.Security.Principal.GenericIdentity("ippbx:" + username));
                        ClassTrace.TraceInfo("updateEnum", "User principal of {0} has to be reseted", username);
                        if (principal != null)
                        {
                            ClassTrace.TraceInfo("updateEnum", "Principal reseted");
                            principal.RevokeAllTokens();
                        }
                        else
                        {
                            ClassTrace.TraceInfo("updateEnum", "Principal not found");
                        }
                    }


                    // File quota information is loaded only for users that were new in this
                    // update.
                    newUserRows.ForEach(x => Server.UserFileQuotas.Get().LoadUserFileQuotaInfo(x.UserID));

                    // submit to RS
                    userEnumChangeDetector.detectChanges(d);

                    // if we have applied changes, mark the phonebook as dirty
                    if (nrOfRowsChanged > 0)
                    {
                        PhonebookManager.PhonebookManager.SetDirty();
                        SyncManager.SyncManager.EnqueueSendUpdateMessage();

                        // A phonebook reload notification is sent only when rows actually changed
                        // and the detector flagged a reload as required.
                        if (userEnumChangeDetector.IsPhonebookReloadRequired)
                        {
                            ChangeManagement.UserNotifyQueue.NotifyPhonebookReload();
                        }

                        Server.Licensing.CloudLicenseBroker.Get()?.UpdatePerformanceCounter();
                    }
                }// End if()

                ClassTrace.TraceInfo("Done");
            }
            catch (Exception e)
            {
                // roll back any outstanding database changes
                if (d != null) d.RejectChanges();
                ClassTrace.TraceError("updateEnum", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e, true);

                // Every failure reaches the client as a FaultException carrying a TException,
                // never as a raw exception.
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
                                    SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(e));
            }
            finally
            {
                // tEnum can be null here, because the ref parameter can be replaced. The null
                // check guards the masking step.
                if (tEnum != null && tEnum.UsersEntries != null)
                {
                    StringHide.HideSecureRelevantValues(tEnum.UsersEntries);
                }
            }
        }

        /// <summary>
        /// Reload user enum and refill from DB
        /// </summary>
        /// <param name="tEnum"></param>
        public void reloadEnum(ref TUserEnum tEnum)
        {
            ClassTrace.TraceInfo("reloadEnum", "invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "reloadEnum");

                // asserl if principal is in the predefined role
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMUser dmuser = new DMUser();
                DataSetUser ds = new DataSetUser();
                // Each entry is refilled by its UserID into one DataSet, so the returned enum
                // holds only the current database state of the requested users. An empty input
                // gives an empty enum.
                foreach (var entry in tEnum.UsersEntries)
                {
                    dmuser.fillDataSet(ref ds, new OrderBy[] { }, false, false, DMUser.embeddedSubTables,
                        entry.m_UserID, "", "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, "", "");
                }
                tEnum = new TUserEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("reloadEnum", "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
                                    SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(e));
            }
            finally
            {
                if (tEnum != null && tEnum.UsersEntries != null)
                {
                    StringHide.HideSecureRelevantValues(tEnum.UsersEntries);
                }
            }
        }

        /// <summary>
        /// Shared implementation behind the filter getters. Empty strings, 0 IDs and NullBoolean
        /// values mean "no filter" for the fields they stand for, and `or` selects how the set
        /// filters are combined.
        /// </summary>
        private TUserEnum getEnumFilter(Guid aRowId, bool clear, bool or, TOrderBy[] orderByList, DMUser.SubtableNames sub, int firstRow, int maxRows,
            int UserID, string Name, string ShortName, string H323Alias, SBoolean H323LoginAllowed, SBoolean SipLoginAllowed,
            string LanPhonePin, string AutoLoginPhone, int LocationID, int ProfileID, bool forUpdate = true)
        {
            ClassTrace.TraceInfo("getEnumFilter", "invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getEnumFilter");

                // assert if principal is in the predefined role
                if (SWSSecurityManager.GetCurrentIpPbxUserID() != UserID || !aRowId.Equals(Guid.Empty))
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                }

                TUserEnum usrEnum;
                DataSetUser ds;
                if (aRowId.Equals(Guid.Empty))
                {
                    DMUser dm = new DMUser();
                    ds = new DataSetUser();

                    dm.fillDataSet(ref ds,
                        TOrderBy.FromTransportOrderByList(orderByList), clear,
                        or, sub, UserID, Name, ShortName,
                        H323Alias, H323LoginAllowed, SipLoginAllowed, LanPhonePin, AutoLoginPhone, LocationID, ProfileID);
                }
                else
                {
                    // A non-empty row id reuses the DataSet that already holds that row in the
                    // shared DataRowStore, and the filter arguments are ignored. Paging then runs
                    // over rows loaded by an earlier call.
                    ds = (DataSetUser)DataRowStore.Instance[aRowId].dataRow.Table.DataSet;
                }

                // LoginTime is recalculated from the device list on every read, so it reflects the
                // latest device login rather than a stored column. A null SqlDateTime clears the
                // column.
                foreach(DataSetUser.UsersRow usersRow in ds.Users.Rows)
                {
                    SqlDateTime loginTime = Server.Devices.DeviceListManager.GetLatestUserLoginTime(usersRow.UserID);
                    if(loginTime.IsNull)
                    {
                        usersRow.SetLoginTimeNull();
                    }
                    else
                    {
                        usersRow.LoginTime = loginTime.Value;
                    }
                }

                // firstRow 0 together with a negative maxRows means "everything", so the whole
                // DataSet is wrapped directly instead of copying a row slice.
                if (firstRow == 0 && maxRows < 0)
                {
                    usrEnum = new TUserEnum(ds, forUpdate);
                }
                else
                {
                    // return only required number of rows
                    if (maxRows < 0)
                    {
                        // Capping maxRows at Int32.MaxValue - firstRow keeps firstRow + maxRows
                        // from overflowing. For example, firstRow 40 gives maxRows 2147483607, so
                        // the sum is exactly Int32.MaxValue and is then clamped to the row count.
                        maxRows = Int32.MaxValue - firstRow;
                    }
                    // The end index is exclusive. firstRow 20 and maxRows 10 over a table of 25
                    // rows gives tmp 25, which copies rows 20 to 24. If firstRow is past the row
                    // count, tmp - firstRow is negative and the array allocation throws.
                    int tmp = firstRow + maxRows;
                    if (tmp > ds.Users.Rows.Count) tmp = ds.Users.Rows.Count;

                    // fill subset of dataset
                    System.Data.DataRow[] rows = new System.Data.DataRow[tmp - firstRow];
                    for (int i = firstRow; i < tmp; i++)
                        rows[i - firstRow] = ds.Users.Rows[i];

                    usrEnum = new TUserEnum(rows, forUpdate);
                }
                // Secure values are masked before the enum leaves the service. updateEnum reverts
                // them with RevertSecureRelevantValues before saving.
                StringHide.HideSecureRelevantValues(usrEnum.UsersEntries);
                return usrEnum;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getEnumFilter", "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
                                    SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// This is a paging variant for users that already have a fax number. It always requires
        /// accessRoles, and unlike getEnumFilter it does not refresh LoginTime or mask secure
        /// values.
        /// </summary>
        private TUserEnum getFaxUserEnumFilter(Guid aRowId, bool clear, TOrderBy[] orderByList, DMUser.SubtableNames sub, int firstRow, int maxRows)
        {
            ClassTrace.TraceInfo("getFaxUserEnumFilter", "invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getFaxUserEnumFilter");

                // assert if principal is in the predefined role
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                TUserEnum usrEnum;
                DataSetUser ds;
                if (aRowId.Equals(Guid.Empty))
                {
                    DMUser dm = new DMUser();
                    ds = new DataSetUser();

                    dm.fillDataSetByExistingFaxNumber(ref ds, clear, TOrderBy.FromTransportOrderByList(orderByList));
                }
                else
                {
                    ds = (DataSetUser)DataRowStore.Instance[aRowId].dataRow.Table.DataSet;
                }

                if (firstRow == 0 && maxRows < 0)
                {
                    usrEnum = new TUserEnum(ds);
                }
                else
                {
                    // return only required number of rows
                    if (maxRows < 0)
                    {
                        maxRows = Int32.MaxValue - firstRow;
                    }
                    int tmp = firstRow + maxRows;
                    if (tmp > ds.Users.Rows.Count) tmp = ds.Users.Rows.Count;

                    // fill subset of dataset
                    System.Data.DataRow[] rows = new System.Data.DataRow[tmp - firstRow];
                    for (int i = firstRow; i < tmp; i++)
                        rows[i - firstRow] = ds.Users.Rows[i];

                    usrEnum = new TUserEnum(rows);
                }
                return usrEnum;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getFaxUserEnumFilter", "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
                                    SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Get subset of IDS enumeration - based on Name filter
        /// </summary>
        /// <param name="aRowId">Where is DataSet for new enum allocated. If Guid.Empty alocate in this method.</param>
        /// <param name="firstRow">First row to be included</param>
        /// <param name="maxRows">Maximum number of rows to be included</param>
        /// <param name="szFilter">filter to be used</param>
        /// <returns>Subset - enumeration according parameters</returns>
        public TUserEnum getEnumByNameFilter(Guid aRowId, int firstRow, int maxRows, string szFilter, TOrderBy[] orderByList)
        {
            return getEnumFilter(aRowId, true, false, orderByList, DMUser.embeddedSubTables, firstRow, maxRows,
                0, szFilter, "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, "", "", 0, 0);
        }

        public TUserEnum getEnumByLocationFilter(Guid aRowId, int firstRow, int maxRows, int LocationID, TOrderBy[] orderByList)
        {
            return getEnumFilter(aRowId, true, false, orderByList, DMUser.embeddedSubTables, firstRow, maxRows,
                0, "", "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, "", "", LocationID, 0);
        }

        public TUserEnum getEnumByProfileFilter(Guid aRowId, int firstRow, int maxRows, int ProfileID, TOrderBy[] orderByList)
        {
            return getEnumFilter(aRowId, true, false, orderByList, DMUser.embeddedSubTables, firstRow, maxRows,
                0, "", "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, "", "", 0, ProfileID);
        }

        /// <summary>
        /// Get subset of IDS enumeration - based on InternalName filter
        /// </summary>
        /// <param name="aRowId">Where is DataSet for new enum allocated. If Guid.Empty alocate in this method.</param>
        /// <param name="firstRow">First row to be included</param>
        /// <param name="maxRows">Maximum number of rows to be included</param>
        /// <param name="szInternalName">InternalName filter to be used</param>
        /// <returns>Subset - enumeration according parameters</returns>
        public TUserEnum getEnumByInternalNameFilter(Guid aRowId, int firstRow, int maxRows, string szInternalName, TOrderBy[] orderByList)
        {
            return getEnumFilter(aRowId, true, false, orderByList, DMUser.embeddedSubTables, firstRow, maxRows,
                0, "", szInternalName, "", SBoolean.NullBoolean, SBoolean.NullBoolean, "", "", 0, 0);
        }

        /// <summary>
        /// Get subset of IDS enumeration - based on UserID filter
        /// </summary>
        /// <param name="aRowId">Where is DataSet for new enum allocated. If Guid.Empty alocate in this method.</param>
        /// <param name="firstRow">First row to be included</param>
        /// <param name="maxRows">Maximum number of rows to be included</param>
        /// <param name="UserID">UserID to be included</param>
        /// <returns>Subset - enumeration according parameters</returns>
        public TUserEnum getEnumUserIDFilter(Guid aRowId, int firstRow, int maxRows, int UserID)
        {
            return getEnumFilter(aRowId, true, false, new TOrderBy[0], DMUser.embeddedSubTables, firstRow, maxRows,
                UserID, "", "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, "", "", 0, 0);
        }

        public TUserEnum getEnumUserIDFilterEx(int UserID, bool forUpdate)
        {
            // This always loads fresh, starting at row 0 with no row limit, and passes forUpdate
            // through to TUserEnum.
            return getEnumFilter(Guid.Empty, true, false, new TOrderBy[0], DMUser.embeddedSubTables, 0, -1,
                UserID, "", "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, "", "", 0, 0, forUpdate);
        }


        /// <summary>
        /// Get subset of IDS enumeration - based on Name or H323Alias filter
        /// </summary>
        /// <param name="aRowId">Where is DataSet for new enum allocated. If Guid.Empty alocate in this method.</param>
        /// <param name="firstRow">First row to be included</param>
        /// <param name="maxRows">Maximum number of rows to be included</param>
        /// <param name="szFilter">P112 filter for Name or H323Alias to be used</param>
        /// <returns>Subset - enumeration according parameters</returns>
        public TUserEnum getEnumByNameOrH323Alias(Guid aRowId, int firstRow, int maxRows, string szFilter)
        {
            // The same text is used for both Name and H323Alias, with `or` set to true, so a match
            // on either field is returned.
            return getEnumFilter(aRowId, true, true, new TOrderBy[0],
                DMUser.embeddedSubTables, firstRow, maxRows, 0, szFilter, "", szFilter, SBoolean.NullBoolean, SBoolean.NullBoolean, "", "", 0, 0);


        }
        /// <summary>
        /// Get subset of IDS enumeration - based on the H323Alias or MobileForwardingNumbers.
        /// </summary>
        /// <param name="aRowId">Where is DataSet for new enum allocated. If Guid.Empty alocate in this method.</param>
        /// <param name="firstRow">First row to be included</param>
        /// <param name="maxRows">Maximum number of rows to be included</param>
        /// <param name="szFilter">P112 filter for Name or H323Alias to be used</param>
        /// <param name="checkLoginPermission">flag is used when calling service by dial extension number for inbound calls</param>
        /// <returns>Subset - enumeration according parameters</returns>
        public TUserEnum getEnumByH323Alias(Guid aRowId, int firstRow, int maxRows, string szFilter, bool checkLoginPermission)
        {
            // When checkLoginPermission is set, only users with H323 login allowed are matched.
            // Otherwise the field is left unfiltered.
            SBoolean login = new SBoolean();
            if (checkLoginPermission)
            {
                login.Value = true;
            }
            else
            {
                login = SBoolean.NullBoolean;
            }
            return getEnumFilter(aRowId, true, false, new TOrderBy[0],
                DMUser.embeddedSubTables, firstRow, maxRows, 0, "", "", szFilter, login, SBoolean.NullBoolean, "", "", 0, 0);
        }

        public TUserEnum getEnumByVanityNumberName(Guid aRowId, int firstRow, int maxRows, string szFilter)
        {
            // Name is matched with a vanity SQL filter built from the input, while H323Alias uses
            // the raw input. The two are combined with OR.
            return getEnumFilter(aRowId, true, true, new TOrderBy[0],
                DMUser.embeddedSubTables, firstRow, maxRows, 0, SWConfigDataSharedLib.Helpers.NumberHelper.GetVanitySQLFilter(szFilter), "", szFilter, SBoolean.NullBoolean, SBoolean.NullBoolean, "", "", 0, 0);
        }

        public TUserEnum getEnumByUsersWithFaxNumber(Guid aRowId, TOrderBy[] orderByList, int firstRow, int maxRows)
        {
            return getFaxUserEnumFilter(aRowId, true, orderByList, DMUser.embeddedSubTables, firstRow, maxRows);
        }

        public TUserEnum getEnumByLanPhonePin(Guid aRowId, int firstRow, int maxRows, string LanPhonePin)
        {
            return getEnumFilter(aRowId, true, false, new TOrderBy[0], DMUser.embeddedSubTables, firstRow, maxRows, 0,
                "", "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, LanPhonePin, "", 0, 0);
        }

        public TUserEnum getEnumByAutoLoginPhone(Guid aRowId, int firstRow, int maxRows, string AutoLoginPhone)
        {
            return getEnumFilter(aRowId, true, false, new TOrderBy[0], DMUser.embeddedSubTables, firstRow, maxRows, 0,
                "", "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, "", AutoLoginPhone, 0, 0);
        }


        /// <summary>
        /// Remove subset of IDS enumeration - based on rowId
        /// </summary>
        /// <param name="aRowId">rowId to be removed</param>
        /// <returns>Removed entry</returns>
        public TUserEnum.TUserEntry removeUserFromDataSet(Guid aRowId)
        {
            ClassTrace.TraceInfo("removeUserFromDataSet", "invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "removeUserFromDataSet");

                // asserl if principal is in the predefined role
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // An empty row id means nothing to remove, so null is returned without touching
                // any DataSet.
                if (aRowId.Equals(Guid.Empty))
                    return null;
                // remove row from dataset
                DataSetUser.UsersRow r = (DataSetUser.UsersRow)DataRowStore.Instance[aRowId].dataRow;
                // The entry is built before the row is removed, so the returned copy still
                // reflects the row's data.
                TUserEnum.TUserEntry ue = new TUserEnum.TUserEntry(r);

                ((DataSetUser)DataRowStore.Instance[aRowId].dataRow.Table.DataSet).Users.Rows.Remove(r);
                return ue;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("removeUserFromDataSet", "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
                                SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Get Active Directory entry according NT account name
        /// </summary>
        /// <param name="ntAccount">NT account name</param>
        /// <returns>Active Directory entry</returns>
        public TUserEnum getEnumByNTAccountName(string ntAccount)
        {
            ClassTrace.TraceInfo("getEnumByNTAccountName", "invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getEnumByNTAccountName");

                // asserl if principal is in the predefined role
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMUser dmuser = new DMUser();
                DataSetUser ds = new DataSetUser();
                dmuser.fillDataSetByNTAccountName(ref ds, true, ntAccount);
                return new TUserEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getEnumByNTAccountName", "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
                                    SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Get user by longest number in either Login or DirectNumber
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public TUserEnum getEnumByLongestNumber(string number)
        {
            ClassTrace.TraceInfo("getEnumByLongestNumber", "invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getEnumByLongestNumber");

                // asserl if principal is in the predefined role
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMUser dmuser = new DMUser();
                DataSetUser ds = new DataSetUser();
                dmuser.fillDataSetByLongestNumber(ref ds, true, number);
                return new TUserEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getEnumByLongestNumber", "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
                                    SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(e));
            }
        }

        public TUserEnum.TUserEntry[] addUserByNTAccountName(Guid DataRowID, string ntAccount)
        {
            ClassTrace.TraceInfo("addUserByNTAccountName", "invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "addUserByNTAccountName");

                // asserl if principal is in the predefined role
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMUser dmuser = new DMUser();
                DataSetUser ds = new DataSetUser();
                dmuser.fillDataSetByNTAccountName(ref ds, true, ntAccount);
                // An unknown NT account becomes a UserNotFound error instead of adding an empty
                // set of users.
                if (ds.Users.Rows.Count == 0)
                {
                    throw new UserDbException(
                        UserDbException.Err.UserNotFound,
                        "User Not Found");
                }
                return addUsersToDataSet(DataRowID, ds.Users);

            }
            catch (Exception e)
            {
                ClassTrace.TraceError("addUserByNTAccountName", "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
                    SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Get all users which are assigned to specified group
        /// </summary>
        /// <param name="GroupID">id of the groupe</param>
        /// <returns>all users which belong to the group</returns>
        public TUserEnum getEnumByGroupID(int GroupID, TOrderBy[] orderBy)
        {
            ClassTrace.TraceInfo("getEnumByGroupID", "invoked");
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getEnumByGroupID");

                // asserl if principal is in the predefined role
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMUser dmuser = new DMUser();
                DataSetUser ds = new DataSetUser();
                dmuser.fillDataSetByGroupID(ref ds, true, GroupID, TOrderBy.FromTransportOrderByList(orderBy));
                return new TUserEnum(ds);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("getEnumByGroupID", "Failed with {0}", e.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
                                    SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(e));
            }
        }
        #endregion

    }
}
