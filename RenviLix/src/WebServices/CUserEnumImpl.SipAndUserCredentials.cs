using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Core.Serializable;
using IpPbxCDSSharedServiceLib.Security;
using Newtonsoft.Json;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server.SyncManager;
using RenviLix.Transport;
using RenviLix.WebServices;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using KindOfChange = IpPbx.Configuration.Model.Info.KindOfChange;
using PasswordPolicy = RenviLix.Security.PasswordPolicy;

namespace RenviLix.WebServices
{
  public partial class CUserEnumImpl : IUserEnum
  {
    #region Public Methods

    /// <summary>
    /// Set a fixed Pre Shared Key (PSK) for an existing user account.
    /// </summary>
    /// <param name="UserID">Unique identifier of the user account where a PSK should be set</param>
    /// <param name="PSK">PSK that should be set for the specified UserID</param>
    /// <remarks>This functions is used to set a static PSK for an existing user. About creating and 
    /// calculating the PSK used please take a look into the custom documents of the CDS product that 
    /// is cloud based for that.</remarks>
    /// <exception cref="System.ServiceModel.FaultException_01 However">If something bad happen.</exception>
    public void SetStaticPSK(int UserID, byte[] PSK)
    {
      // The trace line deliberately carries no arguments, so the key bytes never reach the trace
      // output.
      ClassTrace.TraceInfo("SetStaticPSK", "()");
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "SetStaticPSK", SPerformanceCounterManager.CounterName.None, false);

        // This function may only be executed when a valid administrative admin is logged in.
        SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

        DMUser vDMUser = new DMUser();
        DataSetUser vDSUser = new DataSetUser();
        // Only the row of type PSKType.Cloud is loaded, so the row check and the overwrite below
        // only ever touch that one key type.
        vDMUser.FillDataSetWithPSK(vDSUser, UserID, PSKType.Cloud);
        // This runs before the comparison and the store, so both work on the reverted bytes and
        // not on the value as received over the wire.
        StringHide.RevertSecureRelevantValues(UserID, ref PSK, false);

        bool modified = false;
        // Check if no entry for the user exists. If so, add a new entry.
        if (vDSUser.PSK.Rows.Count == 0)
        {
          vDSUser.PSK.AddPSKRow(UserID, (short)PSKType.Cloud, PSK);
          modified = true;
        }
        else
        {
          // The stored bytes are compared before they are overwritten. Swapping these two lines
          // would always report "unchanged" for an existing key.
          modified = !(ChangeManagement.Detection.Helper.CompareBytes(vDSUser.PSK[0].PSK, PSK));
          // The row is written back even when nothing changed, but the notification below is still
          // skipped in that case.
          vDSUser.PSK[0].PSK = PSK;
        }
        // This persists either the new row or the overwritten one. The dataset holds at most the
        // one row read above.
        vDMUser.UpdateDataSetWithPSK(vDSUser);

        if(modified)
        {
          // Listeners are told only about a real change, so sending the same key twice produces a
          // single notification.
          ChangeManager.NotifyUserStaticPSK(UserID, PSK);
        }
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("SetStaticPSK", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    /// <summary>
    /// Deletes a fixed Pre Shared Key (PSK) of an existing user account.
    /// </summary>
    /// <param name="UserID">Unique identifier of the user account where the PSK should be deleted</param>
    /// <returns>Returns <code>true</code> if the call successed and <code>false</code> if it failed.</returns>
    /// <remarks>This functions is used to delete a static PSK of an existing user.</remarks>
    /// <exception cref="System.ServiceModel.FaultException_01 However">If something bad happen.</exception>
    public bool DeleteStaticPSK(int UserID)
    {
      ClassTrace.TraceInfo("DeleteStaticPSK", "()");
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "DeleteStaticPSK", SPerformanceCounterManager.CounterName.None, false);

        // This function may only be executed when a valid administrative admin is logged in.
        SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

        DMUser DMUser = new DMUser();
        DataSetUser vDSUser = new DataSetUser();
        DMUser.FillDataSetWithPSK(vDSUser, UserID, PSKType.Cloud);

        // Check if entry for the user exists. If not, return false otherwise delete the entry.
        if (vDSUser.PSK.Rows.Count == 0)
        {
          // A missing key is reported as false rather than as a fault, so callers can treat
          // deleting an absent key as a normal outcome.
          return false;
        }
        // The row is only marked as deleted here. The database row goes away when
        // UpdateDataSetWithPSK runs on the next line.
        vDSUser.PSK[0].Delete();
        DMUser.UpdateDataSetWithPSK(vDSUser);

        // An empty array is how removal is announced, through the same notification that
        // SetStaticPSK uses for a new value.
        ChangeManager.NotifyUserStaticPSK(UserID, new byte[0]);

        return true;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("DeleteStaticPSK", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }

    }

    /// <summary>
    /// Gets the ID of the local site
    /// </summary>
    /// <returns>SiteID of the local site</returns>
    /// <exception cref="System.ServiceModel.FaultException_01 However">If something bad happen.</exception>
    public int GetLocalSiteID()
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetLocalSiteID", SPerformanceCounterManager.CounterName.None, false);

        // This reads a static value and does no role check, so any caller that reaches the service
        // can get the site ID.
        return SyncManager.iSideID;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("GetLocalSiteID", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    /// <summary>
    /// Returns all MINs that are associated with a specific user.
    /// </summary>
    /// <param name="UserID">Unique ID of the user account for which the associated MINs should be returned.</param>
    /// <returns>Returns an array of MINs that are associated with the specified user.</returns>
    /// <exception cref="System.ServiceModel.FaultException_01 However">If something bad happen.</exception>
    public string[] GetUserMINs(int UserID)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetUserMINs", SPerformanceCounterManager.CounterName.None, false);
        // A UserID of 0 is rejected because fillDataSetWithMINs treats 0 as "all users" (see
        // SetUserMINs). Without this check, every user's MINs would be returned.
        if (UserID == 0)
          throw new SSystemException("Missing valid user context");

        // This function may only be executed when a valid administrative admin is logged in.
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

        DMPhoneClient mdPhoneClient = new DMPhoneClient();
        DataSetPhoneClient ds = new DataSetPhoneClient();

        // Load only the MIN data from the database
        mdPhoneClient.fillDataSetWithMINs(ds, UserID);

        List<string> MINs = new List<string>();
        foreach (DataSetPhoneClient.MobileIdentificationNumbersRow drUser in ds.MobileIdentificationNumbers.Rows)
        {
          // The MINs keep the order in which the rows were loaded. No sorting or de-duplication is
          // done here.
          MINs.Add(drUser.MIN);
        }

        return MINs.ToArray();
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("GetUserMINs", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    /// <summary>
    /// Sets the user to be associated to the specific MINs. It is possible to set more than one MIN to a user account.
    /// </summary>
    /// <param name="UserID">Unique ID of the user.</param>
    /// <param name="MINs">String arry that holds the MINs that should be associated to the user.</param>
    /// <exception cref="System.ServiceModel.FaultException_01 However">If something bad happen.</exception>
    public void SetUserMINs(int UserID, string[] MINs)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "SetUserMINs", SPerformanceCounterManager.CounterName.None, false);
        // 0 is refused for the same reason as in GetUserMINs: passing it on would load and rewrite
        // the MINs of all users.
        if (UserID == 0)
          throw new SSystemException("Missing valid user context");

        StringBuilder sb = new StringBuilder();
        // A null MINs array fails here with an exception that is turned into a fault. An empty
        // array is allowed and removes all of the user's MINs.
        foreach (string min in MINs)
        {
          if (sb.Length > 0)
            sb.Append(", ");

          sb.Append(min);
        }

        // This trace is written before the role check, so the MIN list is logged even for callers
        // that are then refused.
        ClassTrace.TraceInfo("SetUserMINs", "(UserID: {0}, MINs: {1})", UserID, sb.ToString());

        // This function may only be executed when a valid administrative admin is logged in.
        SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

        // make a dictionary of the current entries of this user:
        Dictionary<string, DataSetPhoneClient.MobileIdentificationNumbersRow> allExistingUsers = new Dictionary<string, DataSetPhoneClient.MobileIdentificationNumbersRow>();

        // make a lookup dictionary for the MINs that are already associated with any user
        Dictionary<string, int> existingMINsForAllUsers = new Dictionary<string, int>();

        DMPhoneClient mdPhoneClient = new DMPhoneClient();
        DataSetPhoneClient dsThisUser = new DataSetPhoneClient();
        DataSetPhoneClient dsAllUsers = new DataSetPhoneClient();

        // Load the MIN data from the Database for all for the user and for all users
        // (we want to check if someones tries to use an existing MIN)
        mdPhoneClient.fillDataSetWithMINs(dsAllUsers, 0);
        // The same MINs are loaded twice: once as a read-only lookup over all users, and once as
        // the dataset that is edited and saved for this user.
        mdPhoneClient.fillDataSetWithMINs(dsThisUser, UserID);

        // Create Changedetection for this user
        MobileIdentificationNumberChangeDetection detection = new MobileIdentificationNumberChangeDetection(dsThisUser);

        // fill the minLookUp dictionary with entries for each user
        foreach (DataSetPhoneClient.MobileIdentificationNumbersRow dr in dsAllUsers.MobileIdentificationNumbers.Rows)
        {
          // Dictionary.Add throws if one MIN is stored for more than one row. The whole call then
          // fails before anything is changed.
          existingMINsForAllUsers.Add(dr.MIN, dr.UserID);
        }

        // store keys to remove after deleting the elements in all existing users dictionary
        List<string> keysToRemove = new List<string>();

        //based on the dataset for the user, create a dictionary of existing entries
        foreach (DataSetPhoneClient.MobileIdentificationNumbersRow dr in dsThisUser.MobileIdentificationNumbers.Rows)
        {
          // This guards against the same MIN appearing twice for the user; only the first row is
          // kept as the one to keep or delete.
          if (!allExistingUsers.ContainsKey(dr.MIN))
            allExistingUsers.Add(dr.MIN, dr);
        }

        // iterate through parameter list and detect any modifications:
        foreach (string min in MINs)
        {
          // If a MIN is already held by this user, its row is left as it is. The key is collected
          // rather than removed at once, so the lookup stays complete for the rest of the loop.
          if (allExistingUsers.ContainsKey(min))
          {
            //entry is unchanged!
            keysToRemove.Add(min);
          }
          else
          {
            // A MIN held by the same user never reaches this branch. One held by another user
            // aborts the whole call, and because no row has been written yet, nothing is saved.
            if (existingMINsForAllUsers.ContainsKey(min) && existingMINsForAllUsers[min] != UserID)
            {
              // special case: this phone is already bound to another user!
              throw new SConfigDataException(SMessageResources.MIN_Already_Assigned, min);

            }
            //new entry!
            dsThisUser.MobileIdentificationNumbers.AddMobileIdentificationNumbersRow(UserID, min);
            // Example: the user currently has {A, B} and the call passes {B, C}. B is kept, C is
            // added here, and A is deleted in the loop below.
            ClassTrace.TraceVerbose("SetUserMINs", "(UserID: {0}) adding: {1}", UserID, min);
          }
        }

        // Delete the unchanged items from the current entries dictionary
        foreach (string key in keysToRemove)
        {
          // What remains after this is exactly the set of current MINs missing from the parameter
          // list. Those are the ones removed below.
          allExistingUsers.Remove(key);
        }

        foreach (DataSetPhoneClient.MobileIdentificationNumbersRow dr in allExistingUsers.Values)
        {
          ClassTrace.TraceVerbose("SetUserMINs", "(UserID: {0}) removing: {1}", UserID, dr.MIN);
          // The row is recorded before Delete() is called, because a row marked as deleted in
          // ADO.NET no longer exposes its current values.
          detection.AddRemovedEntry(dr);
          // Delete() only marks the row. The database delete happens in updateDataSetWithMINs.
          dr.Delete();
        }

        // write the modified data set back into the database
        mdPhoneClient.updateDataSetWithMINs(dsThisUser);

        // and emit change notifications:
        detection.DetectChanges(dsThisUser);
      }
      catch (Exception ex)
      {
        // Every failure, including the MIN_Already_Assigned case above, reaches the client as the
        // same FaultException<TException> type.
        ClassTrace.TraceError("SetUserMINs", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    /// <summary>
    /// Revokes the refresh token for the specified user or all users, if null is provided
    /// </summary>
    /// <param name="userId">User Id or null</param>
    /// <exception cref="FaultException-of-TException_" />
    public void RevokeRefreshToken(int? userId)
    {

      // The call is counted and traced before the role check, so refused calls still appear in
      // diagnostics.
      SDiagnostics.OnCallReceived(ClassTrace, "RevokeRefreshToken", SPerformanceCounterManager.CounterName.None, false);
      ClassTrace.TraceInfo("RevokeRefreshToken", "(userId:{0})", userId);

      try
      {
        // This function may only be executed when a valid administrative admin is logged in.
        SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

        var adapter = new SecurityDataAdapter();

        // Per the contract above, a null userId revokes the refresh tokens of all users, not of
        // none.
        adapter.DeleteUserTokenReference(userId);
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("RevokeRefreshToken", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    /// <summary>
    /// Deletes the two factor authentication key for specified user.
    /// </summary>
    /// <param name="userId">User Id</param>
    /// <exception cref="FaultException-of-TException_" />
    public bool DeleteTwoFactorAuthKey(int userId)
    {
      SDiagnostics.OnCallReceived(ClassTrace, "DeleteTwoFactorAuthKey", SPerformanceCounterManager.CounterName.None, false);
      ClassTrace.TraceInfo("DeleteTwoFactorAuthKey", "(userId:{0})", userId);

      try
      {
        // This function may only be executed when a valid administrative admin is logged in.
        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.AdminRole);

        var adapter = new UserDataAdapter();

        // A null result from the adapter means there was no key to delete, so this returns false
        // rather than raising a fault.
        return adapter.DeleteTwoFactorAuthKey(userId) != null;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("DeleteTwoFactorAuthKey", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    #region SIP User Credentials

    public void SetSipCredentials(int userId, string sipUserId, string sipUserName, string sipPassword)
    {
      SDiagnostics.OnCallReceived(ClassTrace, "SetSipCredentials", SPerformanceCounterManager.CounterName.None, false);
      try
      {
        // This function may only be executed when a valid administrative admin is logged in.
        SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

        DataSetGlobalConfig dsConfig = new DataSetGlobalConfig();
        // The realm comes from the first GlobalConfig row. If that table is empty, indexing it
        // fails and the call ends in a fault.
        new DMGlobalConfig().fillDataSet(ref dsConfig);
        string sipRealm = dsConfig.GlobalConfig[0].DefaultSIPRealm;
        // The password is left out of this trace, while the user ID, name and realm are included.
        ClassTrace.TraceInfo("SetSipCredentials", "(UserID: {0}, SipUserId: '{1}', SipUserName: '{2}', DomainName: '{3}')", userId, sipUserId, sipUserName, sipRealm);

        var credentials = new SipCredentials()
        {
          UserID = userId,
          DeviceConfigType = DeviceConfigType.PBX,
          DeviceID = "",
          SIPUserID = sipUserId,
          SIPUserName = sipUserName,
          SipPasswordHash = PasswordHasher.Md5HashPassword(sipUserName, sipRealm, sipPassword)
        };

        var adapter = new UserDataAdapter();
        // The old credentials are read before the put, so they can decide below whether the change
        // is announced as Created or as Modified.
        var oldCredentials = adapter.GetSipCredentials(userId, DeviceConfigType.PBX, string.Empty);

        // When the adapter reports no write, nothing is logged and nothing is announced.
        if (adapter.PutSipCredentials(credentials))
        {
          ChangeLog changeLog = new ChangeLog(SWSSecurityManager.GetCurrentPrincipal().Identity.Name);

          var userAdapter = new UserDataAdapter();
          changeLog.CurrentName = userAdapter.GetUserName(userId);

          // A stored entry with an empty SIP user ID or name counts as absent, so it is announced
          // as Created and not as Modified.
          if (oldCredentials == null || string.IsNullOrEmpty(oldCredentials.SIPUserID) || string.IsNullOrEmpty(oldCredentials.SIPUserName))
          {
            // Create an empty entry and change it with new information.
            ChangeManager.NotifyUserSipCredentialsChanged(credentials.EntryID, credentials, DataModification.Created);

            changeLog.Add(KindOfChange.AddUser_Sipinfo, credentials.SIPUserID, "SIPUserID");
            changeLog.Add(KindOfChange.AddUser_Sipinfo, credentials.SIPUserName, "SIPUserName");
            // The password is always logged as a mask, never as a value or a hash.
            changeLog.Add(KindOfChange.AddUser_Sipinfo, "*****", "SIPUserPassword");
          }
          else
          {
            // Modify the existing entry.
            ChangeManager.NotifyUserSipCredentialsChanged(oldCredentials.EntryID, credentials, DataModification.Modified);

            // Log inserted and changed items only
            if (!oldCredentials.SIPUserID.Equals(credentials.SIPUserID))
            {
              // Only fields whose value really changed are logged, together with the old value for
              // comparison.
              changeLog.Add(KindOfChange.AddUser_Sipinfo, credentials.SIPUserID, "SIPUserID", oldCredentials.SIPUserID);
            }
            if (!oldCredentials.SIPUserName.Equals(credentials.SIPUserName))
            {
              changeLog.Add(KindOfChange.AddUser_Sipinfo, credentials.SIPUserName, "SIPUserName", oldCredentials.SIPUserName);
            }
            // The password entry is logged on every modify, because the incoming hash is never
            // compared with the stored one.
            changeLog.Add(KindOfChange.AddUser_Sipinfo, "*****", "SIPUserPassword");
          }

          changeLog.WriteChangeLog();
        }
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("SetSipCredentials", "Failed with {0}", ex.Message);
        ClassTrace.TraceExceptionVerbose(ex);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    public bool DeleteSipCredentials(int userId)
    {
      SDiagnostics.OnCallReceived(ClassTrace, "DeleteSipCredentials", SPerformanceCounterManager.CounterName.None, false);
      try
      {
        // This function may only be executed when a valid administrative admin is logged in.
        SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

        var adapter = new UserDataAdapter();
        // The returned credentials are the removed entry. Their values feed the change log and the
        // Deleted notification below.
        var credentials = adapter.RemoveSipCredentials(userId, DeviceConfigType.PBX, "");
        if (credentials == null)
        {
          // Having nothing to delete is reported as false, with no log entry and no notification.
          return false;
        }

        ChangeLog changeLog = new ChangeLog(SWSSecurityManager.GetCurrentPrincipal().Identity.Name)
        {
          CurrentName = adapter.GetUserName(userId),
          CurrentID = userId,
          CurrentOwnerName = adapter.GetUserName(userId),
          CurrentOwnerID = userId
        };
        // An empty new value next to the old one is how the change log records a removal.
        changeLog.Add(KindOfChange.AddUser_Sipinfo, string.Empty, "SIPUserID", credentials.SIPUserID);
        changeLog.Add(KindOfChange.AddUser_Sipinfo, string.Empty, "SIPUserName", credentials.SIPUserName);
        // The log is written before the notification, so a failing notification leaves the
        // deletion logged but unannounced.
        changeLog.WriteChangeLog();

        // Delete "old" entry.
        ChangeManager.NotifyUserSipCredentialsChanged(credentials.EntryID, credentials, DataModification.Deleted);

        return true;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("DeleteSipCredentials", "Failed with {0}", ex.Message);
        ClassTrace.TraceExceptionVerbose(ex);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    public ICollection<TUserSipCredentialsShort> GetAllSipCredentials()
    {
      // Calls to this method are counted and traced under the same name as GetSipCredentials(int).
      SDiagnostics.OnCallReceived(ClassTrace, "GetSipCredentials", SPerformanceCounterManager.CounterName.None, false);
      try
      {
        ClassTrace.TraceInfo("GetSipCredentials");

        // This function may only be executed when at least guest access is given.
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

        var adapter = new UserDataAdapter();
        var sipCredentialList = adapter.GetSipCredentials();

        DataSetGlobalConfig dsConfig = new DataSetGlobalConfig();
        new DMGlobalConfig().fillDataSet(ref dsConfig);
        // Every entry gets the one global default realm. No realm is stored per user.
        string sipRealm = dsConfig.GlobalConfig[0].DefaultSIPRealm;

        List<TUserSipCredentialsShort> shortCredentialList = new List<TUserSipCredentialsShort>();

        // Both null and empty results from the adapter give back an empty list, never null.
        if (sipCredentialList != null && sipCredentialList.Count != 0)
        {
          // copy elements from source to destination:
          foreach (var sipCredentials in sipCredentialList)
          {
            TUserSipCredentialsShort tSipCredentials = new TUserSipCredentialsShort()
            {
              UserID = sipCredentials.UserID,
              SipRealm = sipRealm,
              SipUserID = sipCredentials.SIPUserID,
              SipUserName = sipCredentials.SIPUserName
            };
            shortCredentialList.Add(tSipCredentials);
          }
        }
        return shortCredentialList;

      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("GetSipCredentials", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    public TUserSipCredentialsShort GetSipCredentials(int userId)
    {
      SDiagnostics.OnCallReceived(ClassTrace, "GetSipCredentials", SPerformanceCounterManager.CounterName.None, false);
      try
      {
        ClassTrace.TraceInfo("GetSipCredentials", "(UserID: {0})", userId);

        // This function may only be executed when at least guest access is given.
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

        var adapter = new UserDataAdapter();
        var sipCredentials = adapter.GetSipCredentials(userId, DeviceConfigType.PBX, string.Empty);

        DataSetGlobalConfig dsConfig = new DataSetGlobalConfig();
        new DMGlobalConfig().fillDataSet(ref dsConfig);
        string sipRealm = dsConfig.GlobalConfig[0].DefaultSIPRealm;

        if (sipCredentials != null)
        {
          // The password hash is never copied into the short type; only the ID, name and realm
          // leave this method.
          TUserSipCredentialsShort tsipCredentials = new TUserSipCredentialsShort()
          {
            UserID = userId,
            SipRealm = sipRealm,
            SipUserID = sipCredentials.SIPUserID,
            SipUserName = sipCredentials.SIPUserName
          };
          return tsipCredentials;
        }
        else
        {
          // A user without credentials gets an object with empty fields and an empty realm instead
          // of null, so callers test the fields, not the reference.
          TUserSipCredentialsShort tsipCredentials = new TUserSipCredentialsShort()
          {
            UserID = userId,
            SipRealm = "",
            SipUserID = string.Empty,
            SipUserName = string.Empty
          };
          return tsipCredentials;
        }
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("GetSipCredentials", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    public TUserSipCredentialsShort GetSipCredentialsBySipUserId(string sipUserId)
    {
      SDiagnostics.OnCallReceived(ClassTrace, "GetSipCredentialsBySipUserId", SPerformanceCounterManager.CounterName.None, false);
      try
      {
        ClassTrace.TraceInfo("GetSipCredentialsBySipUserId", "(sipUserId: {0})", sipUserId);

        // This function may only be executed when at least guest access is given.
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

        var adapter = new UserDataAdapter();
        var sipCredentials = adapter.GetSipCredentials(sipUserId);

        DataSetGlobalConfig dsConfig = new DataSetGlobalConfig();
        new DMGlobalConfig().fillDataSet(ref dsConfig);
        string sipRealm = dsConfig.GlobalConfig[0].DefaultSIPRealm;

        if (sipCredentials != null)
        {
          TUserSipCredentialsShort tsipCredentials = new TUserSipCredentialsShort()
          {
            UserID = sipCredentials.UserID,
            SipRealm = sipRealm,
            SipUserID = sipCredentials.SIPUserID,
            SipUserName = sipCredentials.SIPUserName
          };
          return tsipCredentials;
        }
        else
        {
          // The not-found result uses UserID 0, which the MIN methods treat as "no user".
          TUserSipCredentialsShort tsipCredentials = new TUserSipCredentialsShort()
          {
            UserID = 0,
            SipRealm = "",
            SipUserID = string.Empty,
            SipUserName = string.Empty
          };
          return tsipCredentials;
        }
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("GetSipCredentialsBySipUserId", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    /// <summary>
    /// Removes all third party SIP Credentials
    /// </summary>
    /// <exception cref="FaultException-of-TException_" />
    [Obsolete("No functionality. Still exists for backwards compablitly with old administrations. (<11.30)")]
    public void RemoveAllThirdPartySipCredentials()
    {
      SDiagnostics.OnCallReceived(ClassTrace, "RemoveAllThirdPartySipCredentials", SPerformanceCounterManager.CounterName.None, false);
      // The method keeps its place in the interface but does nothing except count and trace the
      // call.
      ClassTrace.Trace("RemoveAllThirdPartySipCredentials", "No longer implemented");
    }

    public bool DoesThirdPartySipCredentialsExist()
    {
      SDiagnostics.OnCallReceived(ClassTrace, "DoesThirdPartySipCredentialsExist", SPerformanceCounterManager.CounterName.None, false);
      try
      {
        ClassTrace.TraceInfo("DoesThirdPartySipCredentialsExist");
        var adapter = new UserDataAdapter();
        var sipCredentials = adapter.GetSipCredentials();

        // The answer is true when any entry has DeviceConfigType.PBX.
        return sipCredentials.Where(s => s.DeviceConfigType.Equals(DeviceConfigType.PBX)).FirstOrDefault() != null;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("DoesThirdPartySipCredentialsExist", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    #endregion

    #region User Credentials

    public IpPbx.Configuration.Model.Info.UserPasswordSetResult SetUserCredentials(int userId, string login, string password, bool userHasToChangePassword)
    {
      var functionName = "SetUserCredentials";
      SDiagnostics.OnCallReceived(ClassTrace, nameof(SetUserCredentials), SPerformanceCounterManager.CounterName.None, false);
      try
      {
        // This function may only be executed when a valid administrative admin is logged in.
        SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

        var loginAdapter = new LoginDataAdapter();

        // The required security level is checked per target user, on top of the role check above.
        SWSSecurityManager.CheckForSecurityLevel(loginAdapter.GetRequiredSecurityLevel(userId));

        // Check if the password matches the password policy only in the scenario that a password will be set
        if (loginAdapter.IsPasswordPolicyEnabled(userId))
        {
          // Complexity is tested before length, so a password that breaks both rules is reported
          // as PasswordComplexityViolation.
          if (!PasswordPolicy.IsValid(password))
          {
            return new UserPasswordSetResult() { Result = UserPasswordSetResultType.PasswordComplexityViolation, Details = "PasswordComplexityViolation" };
          }

          if(!PasswordPolicy.HasMinimumLength(password))
          {
            return new UserPasswordSetResult() { Result = UserPasswordSetResultType.PasswordLengthViolation, Details = "PasswordLengthViolation" };
          }
        }

        // Create the log message
        var changeLog = new ChangeLog();

        // Set the credentials
        loginAdapter.SetUserCredentials(userId, login, password, userHasToChangePassword, (info) => changeLog.Add(info));

        changeLog.WriteChangeLog();

        // Remove legacy SIP credentials without device configuration
        var userAdapter = new UserDataAdapter();
        // device configuration Android was earlier used for credentials without SIP device
        if (userAdapter.DeleteSipCredentials(userId, DeviceConfigType.Android))
        {
          ClassTrace.Trace(functionName, $"Legacy SipCredentials of user {userId} removed after changing password.");
        }

        // Revoke all access tokens for the user
        var securityAdapter = new SecurityDataAdapter();
        // The stored token references are deleted first, then tokens held by principals cached in
        // memory are revoked as well. Without both steps, sessions opened with the old password
        // could stay valid.
        securityAdapter.DeleteUserTokenReference(userId);


        SLoginManager.GetCachedPrincipals(userId).ForEach(x => x.RevokeAllTokens());

        // The login is copied into the user table last, after all token revocation has run.
        loginAdapter.SetLoginInUserTable(userId, login);

        return new UserPasswordSetResult() { Result = UserPasswordSetResultType.Success, Details = "Password Set Successfully" };
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(functionName, "Failed with {0}", ex.Message);
        ClassTrace.TraceExceptionVerbose(ex);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    public UserCredentialsInfo GetUserCredentials(int userId)
    {
      var functionName = "GetUserCredentials";
      SDiagnostics.OnCallReceived(ClassTrace, nameof(GetUserCredentials), SPerformanceCounterManager.CounterName.None, false);
      try
      {
        // This function makes no sense in CDSW and may only be executed when a valid administrative admin is logged in.
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

        var adapter = new LoginDataAdapter();

        var userCredentials = adapter.GetUserCredentials(userId);

        // A user without credentials gets Empty = true and only the UserId instead of a fault, so
        // callers branch on Empty.
        if (userCredentials == null)
        {
          return new UserCredentialsInfo() { Empty = true, UserId = userId };
        }

        return new UserCredentialsInfo() { Empty = false, Login = userCredentials.Login, UserId = userCredentials.UserId, Expired = userCredentials.Expired, NotValidAfter = userCredentials.NotValidAfter };
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(functionName, "Failed with {0}", ex.Message);
        ClassTrace.TraceExceptionVerbose(ex);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }
    #endregion


    #endregion
  }
}
