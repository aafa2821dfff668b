/*
 * Implements the fax server's WCF facade. It answers version and role queries, hands out per-user
 * login ids and keys, deletes fax jobs, tracks the registered fax server through a callback
 * channel, and reads and edits fax forwardings. Most operations record the call with SDiagnostics
 * and assert one of the role arrays against the caller. They then delegate to SWSSecurityManager,
 * LoginIDManager, FaxServerManager, a data adapter or a DM row editor. Failures are traced and
 * rethrown as FaultException<TException> from SSoapException.CreateTException. One service
 * instance serves all calls in parallel, so the trace and the role arrays are shared by every
 * caller.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Data;

using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataLib.Datamanager;
using RenviLix.Security;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using RenviLix.Server;
using RenviLix.Transport;
using RenviLix.Transport.FaxServer;
using SWConfigDataSharedLib.Config;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;

#endregion

namespace RenviLix.WebServices
{
  /// <summary>
  /// InstanceContextMode.Single keeps one object for every session, and ConcurrencyMode.Multiple
  /// lets calls run on it at the same time without serialization by WCF. MaxItemsInObjectGraph is
  /// raised to Int32.MaxValue so large forwarding or job lists can still be serialized.
  /// </summary>
  [ServiceBehavior(
        IncludeExceptionDetailInFaults = true,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single,
        MaxItemsInObjectGraph = Int32.MaxValue)]
  public class CFaxServerFacadeImpl:
      IFaxServerFacade
  {
    #region Class variables

    /// <summary>
    /// Roles for the fax server operations; holding either the fax administrator or the fax
    /// supervisor role passes.
    /// </summary>
    public BuildInRoles[] accessRoles = { 
               BuildInRoles.Administrator_FAX, 
               BuildInRoles.Supervisor_FAX};

    /// <summary>
    /// Roles that may read fax forwardings: the supervisor and the three SC_ roles.
    /// </summary>
    public BuildInRoles[] numbersAccessRoles = { 
               BuildInRoles.Supervisor, 
               BuildInRoles.SC_Admin,
               BuildInRoles.SC_ReadOnlyUser,
               BuildInRoles.SC_ReadWriteUser};

    /// <summary>
    /// Subset of numbersAccessRoles that may add or delete forwardings; Supervisor and
    /// SC_ReadOnlyUser are left out.
    /// </summary>
    public BuildInRoles[] numbersRWAccessRoles = {
               BuildInRoles.SC_Admin,
               BuildInRoles.SC_ReadWriteUser
                                              };

    #endregion

    #region IFaxServerFacade Members
    /// <summary>
    /// Lets a client test that the service answers; it has no trace, role check or diagnostics.
    /// </summary>
    public void Ping()
    {
      // do nothing
    }

    /// <summary>
    /// Returns the supported admin client versions from WSConfig as strings; no role is asserted.
    /// </summary>
    public string[] GetSupportedClientVersions()
    {
      SDiagnostics.OnCallReceived(ClassTrace, "GetSupportedClientVersions", SPerformanceCounterManager.CounterName.Invalid);
      ClassTrace.TraceInfo("GetSupportedClientVersions", "()");

      try
      {
        return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient);
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    } // GetSupportedClientVersions()
    
    /// <summary>
    /// Returns the caller's IpPbx user id after asserting the plain User role. On failure the full
    /// exception is traced as well, not just its message.
    /// </summary>
    public int GetCurrentUserID()
    {
      SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserID", SPerformanceCounterManager.CounterName.Invalid);
      ClassTrace.TraceInfo("GetCurrentUserID", "()");
      try
      {
        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.User);
        return SWSSecurityManager.GetCurrentIpPbxUserID();
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", e.Message);
        ClassTrace.TraceException(e, true);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Like GetCurrentUserID, but also yields the user name through UserName. Both values come from
    /// SWSSecurityManager for the same call.
    /// </summary>
    public int GetCurrentUserName(
       out string UserName)
    {
      SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentUserName", SPerformanceCounterManager.CounterName.Invalid);
      ClassTrace.TraceInfo("GetCurrentUserName", "()");
      try
      {
        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.User);
        int Result = SWSSecurityManager.GetCurrentIpPbxUserID();
        UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
        return Result;
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", e.Message);
        ClassTrace.TraceException(e, true);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Returns normally only when the client version from SServerContext is a key of WSConfig's
    /// supported ServerClient versions; otherwise the thrown SConfigDataException becomes a fault.
    /// </summary>
    public void CheckVersion()
    {
      SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion", SPerformanceCounterManager.CounterName.Invalid);
      ClassTrace.TraceInfo("CheckVersion", "()");
      try
      {
        IDictionary<string, Version> clientVersions =
               WSConfig.GetSupportedClientVersions(WSConfig.ClientType.ServerClient);
        string myVersion = SServerContext.Current.ClientVersion;
        if (!clientVersions.ContainsKey(myVersion))
        {
          throw new SConfigDataException(
                       SMessageResources.BadClientVersion,
                       WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient),
                       SServerContext.Current.ClientVersion);
        }
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("CheckVersion", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Turns the role assertion into a boolean. SSecurityAccessException means false, while any
    /// other error still becomes a fault, so a caller can tell missing rights from a failure.
    /// </summary>
    public bool HasRole(BuildInRoles role)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "HasRole", SPerformanceCounterManager.CounterName.Invalid);
        SWSSecurityManager.AssertCallingPrincipalRole(role);
        return (true);
      }
      catch (SSecurityAccessException)
      {
        return false;
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("HasRole", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Returns the IpPbx user names SWSSecurityManager allows for the current caller, without a
    /// role assertion.
    /// </summary>
    public string[] GetPossibleIpPbxUserNames()
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetPossibleIpPbxUserNames", SPerformanceCounterManager.CounterName.Invalid);
        return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Returns the server request timeout read by SCommon, without a role assertion.
    /// </summary>
    public TimeSpan GetServerRequestTimeOut()
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetServerRequestTimeOut", SPerformanceCounterManager.CounterName.Invalid);
        return SCommon.GetServerRequestTimeOut(ClassTrace);
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Passes 0, which GetUserLoginIDEx resolves to the calling user.
    /// </summary>
    public Guid GetUserLoginID()
    {
      return GetUserLoginIDEx(0);
    }

    /// <summary>
    /// Resolves the target user, checks rights and returns the login id from LoginIDManager. UserID
    /// 0 is replaced by the caller's id, and a second 0 means there is no user context, so it
    /// throws. Asking for oneself needs accessRoles; asking for another user needs
    /// Administrator_FAX. For example, caller 12 passing 0 or 12 needs either fax role, while
    /// passing 30 needs Administrator_FAX.
    /// </summary>
    public Guid GetUserLoginIDEx(int UserID)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetUserLoginIDEx", SPerformanceCounterManager.CounterName.Invalid);
        if (UserID == 0)
        {
          UserID = SWSSecurityManager.GetCurrentIpPbxUserID();
        }
        if (UserID == 0)
        {
          throw new SSystemException("Missing valid user context");
        }

        if (UserID == SWSSecurityManager.GetCurrentIpPbxUserID())
        {
          SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
        }
        else
        {
          SWSSecurityManager.AssertCallingPrincipalRole(
                 BuildInRoles.Administrator_FAX);
        }

        return LoginIDManager.GetUserLoginID(UserID);

      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetUserLoginIDEx", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Passes 0, which GetCurrentPSKEx resolves to the calling user.
    /// </summary>
    public byte[] GetCurrentPSK()
    {
      return GetCurrentPSKEx(0);
    }

    /// <summary>
    /// Resolves the user as GetUserLoginIDEx does and returns LoginIDManager.GetUserPSK. For one's
    /// own value the plain User role suffices; another user's still needs Administrator_FAX.
    /// </summary>
    public byte[] GetCurrentPSKEx(int UserID)
    {
      SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentPSKEx", SPerformanceCounterManager.CounterName.Invalid);
      try
      {

        if (UserID == 0)
        {
          UserID = SWSSecurityManager.GetCurrentIpPbxUserID();
        }
        if (UserID == 0)
        {
          throw new SSystemException("Missing valid user context");
        }

        if (UserID == SWSSecurityManager.GetCurrentIpPbxUserID())
        {
          SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.User);
        }
        else
        {
          SWSSecurityManager.AssertCallingPrincipalRole(
                 BuildInRoles.Administrator_FAX);
        }

        return LoginIDManager.GetUserPSK(UserID);
      }

      catch (Exception e)
      {
        ClassTrace.TraceError("GetUserLoginIDEx", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Deletes the listed fax jobs one at a time through a single FaxDataAdapter. Null is refused,
    /// and the trace runs before the role check. An empty array passes the check and deletes
    /// nothing. A failure partway stops the loop: earlier jobs stay deleted and later ones are left
    /// untouched.
    /// </summary>
    public void DeleteFaxJobs(
       int[] jobIDs)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "DeleteFaxJobs", SPerformanceCounterManager.CounterName.Invalid);
        if (jobIDs == null)
        {
          throw new SArgumentException("Parameter jobIds is null");
        }
        // One id is traced by value; longer lists only by their length.
        if (jobIDs.Length == 1)
        {
          ClassTrace.TraceInfo("DeleteFaxJobs", "(ID: {0})", jobIDs[0]);
        }
        else
        {
          ClassTrace.TraceInfo("DeleteFaxJobs", "(Count: {0})", jobIDs.Length);
        }
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
        FaxDataAdapter faxDataAdapter = new FaxDataAdapter();
        foreach (int jobId in jobIDs)
        {
          faxDataAdapter.DeleteFaxJob(ClassTrace, jobId);
        }
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("DeleteFaxJobs", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Registers the fax server host and its info together with the callback channel of this call,
    /// taken from OperationContext.Current. This lets FaxServerManager reach the server later.
    /// </summary>
    public void RegisterFaxServer(
       string szHost,
       TFaxServerInfo faxServerInfo)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "RegisterFaxServer", SPerformanceCounterManager.CounterName.Invalid);
        ClassTrace.TraceInfo("RegisterFaxServer", "({0})", szHost);
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
        IFaxFacadeCallback faxFacadeCallback = OperationContext.Current.GetCallbackChannel<IFaxFacadeCallback>();
        FaxServerManager.RegisterFaxServer(szHost, faxServerInfo, faxFacadeCallback);
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("RegisterFaxServer", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Drops the host's registration and returns FaxServerManager's answer.
    /// </summary>
    public bool UnregisterFaxServer(
       string szHost)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "UnregisterFaxServer", SPerformanceCounterManager.CounterName.Invalid);
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
        return FaxServerManager.UnregisterFaxServer(szHost);
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("UnregisterFaxServer", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }


    /// <summary>
    /// Returns the host FaxServerManager holds as the last registered fax server.
    /// </summary>
    public string GetRegisteredFaxServer()
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetRegisteredFaxServer", SPerformanceCounterManager.CounterName.Invalid);
        ClassTrace.Function = "GetRegisteredFaxServer";
        ClassTrace.TraceInfo("invoked");
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
        return FaxServerManager.LastRegistredFaxServerHost;
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetRegisteredFaxServer", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Looks up the owner id of an internal fax number with DMInternalNumbers, under the fax roles.
    /// </summary>
    public int GetInternalFaxNumberOwnerID(string number)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetRegisteredFaxServer", SPerformanceCounterManager.CounterName.Invalid);
        ClassTrace.Function = "GetInternalFaxNumberOwnerID";
        ClassTrace.TraceInfo("invoked");
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
        DMInternalNumbers rowEditor = new DMInternalNumbers();
        return rowEditor.GetInternalFaxNumberOwnerID(number);
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetInternalFaxNumberOwnerID", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Counts the users that have fax numbers through DMFaxServer.
    /// </summary>
    public int GetNumberOfUserWithFaxNumbers()
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetNumberOfUserWithFaxNumbers", SPerformanceCounterManager.CounterName.Invalid);
        ClassTrace.TraceInfo("GetNumberOfUserWithFaxNumbers", "()");
        DMFaxServer rowEditor = new DMFaxServer();
        return rowEditor.GetFaxUserCountCount();

      }
      catch (Exception e)
      {

        ClassTrace.TraceError("GetNumberOfUserWithFaxNumbers", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Finds one user by internal number, or failing that by user name. It returns that user's fax
    /// forwarding rows, with the id, name and e-mail address in the out values.
    /// </summary>
    public TFaxForwardingEnum GetFaxForwardingsForNumber
       (out int UserID, out string UserName, out string EMail, string numberOrName)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetFaxForwardingsForNumber", SPerformanceCounterManager.CounterName.Invalid);

        ClassTrace.TraceInfo(
               "GetFaxForwardingsForNumber",
               "({0})", numberOrName);
        // The outs get 0 and empty strings before the role check, so they already hold these
        // values when no single user matches.
        UserID = 0;
        UserName = string.Empty;
        EMail = string.Empty;
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
        DMUser user = new DMUser();
        DataSetUser dataSetUser = new DataSetUser();
        // Loads the user owning numberOrName together with its FaxForwarding subtable.
        user.fillDataSetByInternalNumber(ref dataSetUser, false, numberOrName,
            (DMUser.SubtableNames.FaxForwarding));
        // try also to interprete it as a username
        if (dataSetUser.Users.Count == 0)
        {
          // Second lookup that passes numberOrName with empty strings and NullBoolean for the
          // other filters, again loading FaxForwarding.
          user.fillDataSet(ref dataSetUser, new SWConfigDataLib.Factories.OrderBy[0], false, false,
            (DMUser.SubtableNames.FaxForwarding), 0, numberOrName, string.Empty,
            string.Empty, SWConfigDataLib.Factories.SBoolean.NullBoolean, 
            SWConfigDataLib.Factories.SBoolean.NullBoolean);
        }
        // Exactly one row is needed so the outs describe one user; no match or several matches
        // give an empty TFaxForwardingEnum.
        if (dataSetUser.Users.Rows.Count == 1)
        {
          DataSetUser.UsersRow userRow = dataSetUser.Users[0];
          UserID = userRow.UserID;
          UserName = userRow.Name;
          // A null e-mail column becomes an empty string, so EMail is never null.
          if (!userRow.IsEMailAddrNull())
          {
            EMail = userRow.EMailAddr;
          }
          else
          {
            EMail = string.Empty;
          }
          DataRow[] result = userRow.GetFaxForwardingRows();
          return new TFaxForwardingEnum(result);
        }
        return new TFaxForwardingEnum();
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetFaxForwardingsForNumber", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Returns the id of the single user with this name, or 0 when none or several match. A null or
    /// empty name throws SSecurityException before the role check, and that too becomes a fault.
    /// </summary>
    public int GetUserIdByUserName(string userName)
    {
      SDiagnostics.OnCallReceived(ClassTrace, "GetUserIdByUserName", SPerformanceCounterManager.CounterName.Invalid);
      ClassTrace.TraceInfo("GetUserIdByUserName", "()");
      try
      {
        if (string.IsNullOrEmpty(userName))
        {
          throw new SSecurityException("Empty username");
        }
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
        DMUserView user = new DMUserView();
        DataSetUserView dataSetUserView = new DataSetUserView();
        user.fillDataSet(dataSetUserView,
            UserViewQuery.QueryByUserName, userName, false);
        if (dataSetUserView.Users.Rows.Count != 1)
        {
          return (0);
        }
        return (dataSetUserView.Users[0].UserID);
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetUserIdByUserName", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Reads one user's forwardings through FaxForwardingDataAdapter. This method and the two edit
    /// methods below are guarded by the number roles, not the fax roles.
    /// </summary>
    public ICollection<FaxForwardingEntryInfo> GetFaxForwardingsByUserId(
       int userId)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetFaxForwardingsByUserId", SPerformanceCounterManager.CounterName.Invalid);

        SWSSecurityManager.AssertCallingPrincipalRole(numbersAccessRoles);
        FaxForwardingDataAdapter faxForwardingDataAdapter = new FaxForwardingDataAdapter();
        return faxForwardingDataAdapter.GetFaxForwardingEntries(userId);
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetFaxForwardingsByUserId", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    } 

    /// <summary>
    /// Adds a forwarding entry and returns the adapter's result; a read-write role is required.
    /// </summary>
    public int AddFaxForwardingEntry(FaxForwardingEntryInfo entryInfo)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "AddFaxForwardingEntry", SPerformanceCounterManager.CounterName.Invalid);

        SWSSecurityManager.AssertCallingPrincipalRole(numbersRWAccessRoles);
        FaxForwardingDataAdapter faxForwardingDataAdapter = new FaxForwardingDataAdapter();
        return faxForwardingDataAdapter.AddFaxForwardingEntry(entryInfo);
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("AddFaxForwardingEntry", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Removes a forwarding by its id; a read-write role is required.
    /// </summary>
    public void DeleteFaxForwardingEntry(int faxForwardingId)
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "DeleteFaxForwardingEntry", SPerformanceCounterManager.CounterName.Invalid);
        SWSSecurityManager.AssertCallingPrincipalRole(numbersRWAccessRoles);
        FaxForwardingDataAdapter faxForwardingDataAdapter = new FaxForwardingDataAdapter();
        faxForwardingDataAdapter.DeleteFaxForwardingEntry(faxForwardingId);
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("DeleteFaxForwardingEntry", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Reads the FaxSrv, Config, Culture global config item, passing the product language from
    /// Config as its default.
    /// </summary>
    public string GetProductCulture()
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetProductCulture", SPerformanceCounterManager.CounterName.Invalid);
        string defaultCulture = Config.GetProductLanguage(ClassTrace);
        DMGlobalConfig config = new DMGlobalConfig();
        return((string)config.ReadGlobalConfigItem("FaxSrv", "Config", "Culture",
            defaultCulture, true));
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetProductCulture", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Returns a default-type security token for the current principal, or null when there is no
    /// principal; no role is asserted.
    /// </summary>
    public string GetVelvodexAccessToken()
    {
      try 
      {
        var currentPrincipal = SWSSecurityManager.GetCurrentPrincipal();
        if (currentPrincipal == null)
        {
          return null;
        }
        return SWSSecurityManager.GetSecurityToken(currentPrincipal, AccessTokenType.Default); 
      }
      catch (Exception e) 
      {
        ClassTrace.TraceError("GetVelvodexAccessToken", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    /// <summary>
    /// Returns the platform's mail sender address to holders of the fax roles.
    /// </summary>
    public string GetMailSenderAddress()
    {
      try
      {
        SDiagnostics.OnCallReceived(ClassTrace, "GetMailSenderAddress", SPerformanceCounterManager.CounterName.Invalid);
        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
        PlatformDataAdatper platformDataAdapter = new PlatformDataAdatper();
        return platformDataAdapter.GetMailSenderAddress();
      }
      catch (Exception e)
      {
        ClassTrace.TraceError("GetMailSenderAddress", "Failed with {0}", e.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(e));
      }
    }

    #endregion

    #region private members

    /// <summary>
    /// Static trace shared by every call of the single service instance, logged under the web
    /// services UI module.
    /// </summary>
    private static STraceInfo ClassTrace = new
           STraceInfo(TraceModules.WebServicesUIModule,
                  typeof(CFaxServerFacadeImpl));

    #endregion
    
  } // class CFaxServerFacadeImpl
}
