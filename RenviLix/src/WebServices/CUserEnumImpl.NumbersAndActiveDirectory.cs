/*
 * Implements part of a WCF service for the phone system's user and number configuration. It covers
 * a location's current UTC offset and next daylight-saving switch, user existence checks,
 * intrusion-number lookups, number-owner views, feature-profile usage counts, Active Directory
 * owner SIDs and NT accounts, and a user's static PSK. Most public operations follow the same
 * path: record the call with WCFUtils.SDiagnostics, assert the caller's role, delegate to a DM*
 * data manager or a data adapter, and on any exception trace its message and rethrow it as
 * FaultException<TException>. The directory lookups share AccessActiveDirectory,
 * EscapeLdapFilterValue and ConvertToSid. SIDs stored as owners mostly pass through NormalizeSID
 * first.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.WebServices.Interfaces;
using RenviLix.Security;
using RenviLix.Transport.Users;

namespace RenviLix.WebServices
{
  public partial class CUserEnumImpl : IUserEnum
  {
    /// <summary>
    /// Gets the UTC bias for a given location identifier.
    /// Bias means, the offset which is needed to be added to get UTC time at that moment
    /// </summary>
    /// <param name="LocationID">The location identifier.</param>
    /// <param name="nextDLSTSwitchDate">Absolute date of next dayLight SavingTime Switch, if any scheduled </param>
    /// <returns>Timezone Delta + applicable DaylightSavingsBias - which is the bias of UTC at the moment called</returns>
    public int getUTCBiasEx(int LocationID, out DateTime nextDLSTSwitchDate)
    {
      try
      {
        WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getUTCBiasEx", default(SPerformanceCounterManager.CounterName), false);
        DMLocation dmLoc = new DMLocation();
        DataSetLocations locations = new DataSetLocations();
        // Loads only the location row, with no subtables, into a fresh data set.
        dmLoc.fillDataSetByID(ref locations, LocationID, DMLocation.SubtableNames.None);
        // Exactly one row is required; zero or several rows raise SArgumentException, which the
        // catch below turns into a fault.
        if (locations.Locations.Rows.Count != 1)
        {
          throw new SArgumentException(string.Format("Location not found by ID: {0}", LocationID));
        }
        DataSetLocations.LocationsRow loc = (DataSetLocations.LocationsRow)locations.Locations.Rows[0];
        // The current UTC instant comes from the server clock. The line below adds TimeZoneDelta
        // minutes to turn it into the location's standard (non-daylight) wall time, which is then
        // compared with the stored switch dates.
        DateTime UTCNow = DateTime.Now.ToUniversalTime();

        //examine with timezone bias no dlst bias
        UTCNow = UTCNow.Add(new TimeSpan(0, loc.TimeZoneDelta, 0));

        // Before the daylight period begins, only the zone delta applies. Example: TimeZoneDelta
        // 60, DayLightSavingTimeDelta 60, UTC 10:00 gives 11:00 standard time. If Begin is later
        // than that, the method returns 60 and reports Begin as the next switch. A time exactly
        // equal to Begin falls through and counts as inside the period.
        if (UTCNow < loc.BeginDayLightSavingTime)
        {
          nextDLSTSwitchDate = loc.BeginDayLightSavingTime;
          return loc.TimeZoneDelta;
        }
        //add DLST Bias
        UTCNow = UTCNow.Add(new TimeSpan(0, loc.DayLightSavingTimeDelta, 0));
        // The end test uses wall time that includes the daylight delta. Continuing the example,
        // 11:00 becomes 12:00; if End is earlier than 12:00, the period is over and only the zone
        // delta of 60 is returned.
        if (UTCNow > loc.EndDayLightSavingTime)
        {
          // After the period has ended, the next switch is reported as the stored Begin date moved
          // forward by one calendar year, not by a value read from the location.
          nextDLSTSwitchDate = loc.BeginDayLightSavingTime.AddYears(1);
          return loc.TimeZoneDelta;
        }

        //between
        nextDLSTSwitchDate = loc.EndDayLightSavingTime;
        // Inside the period both deltas apply (60 + 60 = 120 in the example), and the next switch
        // is the period's end.
        return loc.TimeZoneDelta + loc.DayLightSavingTimeDelta;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("getUTCBiasEx", "Failed with {0}", ex.Message);
        // Every failure, including the not-found SArgumentException above, reaches the client only
        // as a FaultException carrying a TException built from the original exception.
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    public void CheckUserFolder(int UserID)
    {
        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "CheckUserFolder", default(SPerformanceCounterManager.CounterName), false);
            
            DMUser user = new DMUser();

            DataSetUser users = new DataSetUser();
            // Filters by UserID only; the empty strings and null booleans leave the other filter
            // arguments unset.
            user.fillDataSet(ref users, new OrderBy[] {}, true, false, DMUser.embeddedSubTables, UserID, "", "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, "", "");

            // The loaded rows are not used further. A normal return means the user exists, and
            // zero rows become an SArgumentException that is converted into a fault below.
            if (users.Users.Rows.Count == 0)
            {
                throw new SArgumentException("User not found");
            }

        }
        catch (Exception ex)
        {
            // trace the error with the function, fault contract cannot
            // serialize our exceptions
            ClassTrace.TraceError("CheckUserFolder", "Failed with {0}", ex.Message);

            // in this project, this is ok, since we do not have another
            // client than our own
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }
    }

    public void CheckAllUsersFolder()
    {
        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "CheckAllUsersFolder", default(SPerformanceCounterManager.CounterName), false);
            
            DMUser user = new DMUser();

            DataSetUser users = new DataSetUser();
            // Loads every user. The call succeeds only if at least one user row exists, otherwise
            // the caller receives a fault.
            user.fillDataSetAll(ref users, true, new OrderBy[] { });

            if (users.Users.Rows.Count == 0)
            {
                throw new SArgumentException("No User found");
            }
        }
        catch (Exception ex)
        {
            // trace the error with the function, fault contract cannot
            // serialize our exceptions
            ClassTrace.TraceError("CheckAllUsersFolder", "Failed with {0}", ex.Message);

            // in this project, this is ok, since we do not have another
            // client than our own
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }
    } 


    public int GetUserLocationId(int userId)
    {
        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetUserLocationId", default(SPerformanceCounterManager.CounterName), false);

            // Only administrators pass. A failed role assertion throws inside the try block, so it
            // is also delivered as a fault.
            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Administrator);

            UserDataAdapter adapter = new UserDataAdapter();
            return adapter.GetUserLocation(userId);
        }
        catch (Exception ex)
        {
            // trace the error with the function, fault contract cannot
            // serialize our exceptions
            ClassTrace.TraceError("GetUserLocationId", "Failed with {0}", ex.Message);

            // in this project, this is ok, since we do not have another
            // client than our own
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }
    }

    public string[] getIntrusionNumbers(System.Guid RowID)
    {
      try
      {
        WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "getIntrusionNumbers", default(SPerformanceCounterManager.CounterName), false);

        // The data manager is created before the role check, but it is only used inside the loop
        // after the check has passed.
        var dm = new DMInternalNumbers();

        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

        // RowID is a key into the process-wide DataRowStore. The stored entry must already hold a
        // DataSetUser.UsersRow, otherwise the cast or the lookup throws and the caller gets a
        // fault.
        var parentUser = (DataSetUser.UsersRow)DataRowStore.Instance[RowID].dataRow;

        // The array is sized from the user's intrusion-number child rows. Each slot is filled in
        // child-row order with the internal number text resolved from that row's InternalNumberID,
        // so a user with no such rows yields an empty array.
        var result = new string[parentUser.GetUserIntrusionNumbersRows().Length];

        var idx = 0;
        foreach (var intrusionNumber in parentUser.GetUserIntrusionNumbersRows())
        {
          result[idx++] = dm.GetInternalNumberByID(intrusionNumber.InternalNumberID);
        }

        return result;
      }
      catch (Exception ex)
      {
        // trace the error with the function, fault contract cannot
        // serialize our exceptions
        ClassTrace.TraceError("getIntrusionNumbers", "Failed with {0}", ex.Message);

        // in this project, this is ok, since we do not have another
        // client than our own
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    public string[] GetIntrusionNumbersByUserId(int userId)
    {
      try
      {
        WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetIntrusionNumbers", default(SPerformanceCounterManager.CounterName), false);

        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

        var adapter = new InternalNumberDataAdapter();
        // The adapter looks up intrusion numbers by user ID directly, without the row store used
        // by getIntrusionNumbers; its result is copied into an array for the service contract.
        return adapter.GetIntrusionNumbers(userId).ToArray();
      }
      catch (Exception ex)
      {
        // trace the error with the function, fault contract cannot
        // serialize our exceptions
        ClassTrace.TraceError("getIntrusionNumbers", "Failed with {0}", ex.Message);

        // in this project, this is ok, since we do not have another
        // client than our own
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    public ICollection<CallIntrusionInfo> GetIntrusionInfo(int userId)
    {
      try
      {
        WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetIntrusionInfo", default(SPerformanceCounterManager.CounterName), false);

        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

        var adapter = new InternalNumberDataAdapter();
        // Returns the adapter's collection as is, after the same role check as the other intrusion
        // lookups.
        return adapter.GetIntrusionInfo(userId);
      }
      catch (Exception ex)
      {
        // trace the error with the function, fault contract cannot
        // serialize our exceptions
        ClassTrace.TraceError("GetIntrusionInfo", "Failed with {0}", ex.Message);

        // in this project, this is ok, since we do not have another
        // client than our own
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    public TPublicNumbersWithOwnersViewEnum GetPublicNumberWithOwnerView()
    {
      try
      {
        WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetPublicNumberWithOwnerView", default(SPerformanceCounterManager.CounterName), false);
        // The public-number owner view is limited to administrators, while the internal-number
        // view below also admits operators and receptionists.
        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Administrator);
        ClassTrace.TraceInfo("GetPublicNumberWithOwnerView", "()");
        DMUser userMaster = new DMUser();

        DataSetUser users = new DataSetUser();
        // Fills the user data set with the public-number view, and the transport object is then
        // built from that data set.
        userMaster.FillDataSetWithPublicNumberView(users);

        // assign to transport object
        TPublicNumbersWithOwnersViewEnum list = new TPublicNumbersWithOwnersViewEnum(users);
        return list;
      }
      catch (Exception ex)
      {
        // trace the error with the function, fault contract cannot
        // serialize our exceptions
        ClassTrace.TraceError("GetPublicNumberWithOwnerView", "Failed with {0}", ex.Message);

        // in this project, this is ok, since we do not have another
        // client than our own
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }
    public TInternalNumbersWithOwnersViewEnum GetInternalNumberWithOwnerView()
    {
      try
      {
        WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetInternalNumberWithOwnerView", default(SPerformanceCounterManager.CounterName), false);
        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Administrator, BuildInRoles.Operator, BuildInRoles.Receptionist);
        ClassTrace.TraceInfo("GetInternalNumberWithOwnerView", "()");
        DMUser userMaster = new DMUser();

        DataSetUser users = new DataSetUser();
        // Same pattern as the public-number view: fill the view into a fresh DataSetUser and wrap
        // it in its transport object.
        userMaster.FillDataSetWithInternalNumberView(users);

        TInternalNumbersWithOwnersViewEnum list = new TInternalNumbersWithOwnersViewEnum(users);

        return list;
      }
      catch (Exception ex)
      {
        // trace the error with the function, fault contract cannot
        // serialize our exceptions
        ClassTrace.TraceError("GetInternalNumberWithOwnerView", "Failed with {0}", ex.Message);

        // in this project, this is ok, since we do not have another
        // client than our own
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    public int[] GetAssignedUserCountsForFeatureProfile(int[] ProfileIDs)
    {
        // Sets Function on ClassTrace and writes the invocation trace before the try block, so
        // these two steps happen before diagnostics and role checks run.
        ClassTrace.Function = "GetAssignedUserCountsForFeatureProfile";
        ClassTrace.TraceInfo("invoked");
        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetAssignedUserCountsForFeatureProfile", default(SPerformanceCounterManager.CounterName), false);

            SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

            var dm = new DMFeatureProfiles();
            // Returns the data manager's usage array unchanged, one entry per requested profile ID
            // as produced by GetFeatureUsage.
            var result = dm.GetFeatureUsage(ProfileIDs);
            return result;
        }
        catch (Exception ex)
        {
            // trace the error with the function, fault contract cannot
            // serialize our exceptions
            ClassTrace.TraceError("GetAssignedUserCountsForFeatureProfile", "Failed with {0}", ex.Message);

            // in this project, this is ok, since we do not have another
            // client than our own
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }
    }

    private string NormalizeSID(string inputSID)
    {
        // Parsing through SecurityIdentifier gives every stored or compared SID the same canonical
        // string form. A string that is not a valid SID throws here, and callers turn that into a
        // fault.
        SecurityIdentifier sSID = new SecurityIdentifier(inputSID);
        return sSID.ToString();
    }

    public int GetIpPbxUserByOwnerSID(string sid, string[] oldSids)
    {
        ClassTrace.Function = "GetIpPbxUserByOwnerSID";
        ClassTrace.TraceInfo("invoked");
        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetIpPbxUserByOwnerSID", default(SPerformanceCounterManager.CounterName), false);
            SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

            DMUser user = new DMUser();
            // The current SID is tried first; a result of 0 means no user owns it.
            int candidateID = user.GetIpPbxUserBySID(NormalizeSID(sid));
            if (candidateID != 0)
                return candidateID;

            // check oldSids
            foreach (var oldSid in oldSids)
            {
                candidateID = user.GetIpPbxUserBySID(NormalizeSID(oldSid));

                if (candidateID != 0)
                {
                    user.SetOwnerSID(candidateID, NormalizeSID(sid));
                    return candidateID;
                }

            }

            // Reached only when no SID matched, so the value is 0, which is also the result for an
            // empty oldSids.
            return candidateID;

        }
        catch (Exception ex)
        {
            ClassTrace.TraceError("GetIpPbxUserByOwnerSID", "Failed with {0}", ex.Message);
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }
    }



    public void SetADOwner(int UserID, string Sid)
    {
        ClassTrace.Function = "SetADOwner";
        ClassTrace.TraceInfo("invoked", "{0},{1}", UserID, Sid);
        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "SetADOwner", default(SPerformanceCounterManager.CounterName), false);

            SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

            DMUser user = new DMUser();

            // A non-empty stored owner SID means an owner row already exists and is overwritten;
            // otherwise a new owner entry is added. Either way the SID is normalized first.
            if (user.GetIpPbxOwnerSIDByUserID(UserID).Length > 0)
                user.SetOwnerSID(UserID, NormalizeSID(Sid));
            else
                user.AddOwnerSID(UserID, NormalizeSID(Sid));

        }
        catch (Exception ex)
        {
            ClassTrace.TraceError("SetADOwner", "Failed with {0}", ex.Message);
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }
    }

    public void DeleteADOwner(int UserID)
    {
        ClassTrace.Function = "DeleteADOwner";
        ClassTrace.TraceInfo("invoked");
        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "DeleteADOwner", default(SPerformanceCounterManager.CounterName), false);

            SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

            DMUser user = new DMUser();
            // Removes the AD owner of the given user; write roles are required, as for SetADOwner.
            user.DeleteADOwner(UserID);

        }
        catch (Exception ex)
        {
            ClassTrace.TraceError("DeleteADOwner", "Failed with {0}", ex.Message);
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }
    }

    public string GetADOwner(int UserID)
    {
        ClassTrace.Function = "SetADOwner";
        ClassTrace.TraceInfo("invoked");
        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "DeleteADOwner", default(SPerformanceCounterManager.CounterName), false);

            SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

            DMUser user = new DMUser();
            // Returns the stored owner SID string, which is empty when no owner exists, as
            // SetADOwner's length test relies on.
            return user.GetIpPbxOwnerSIDByUserID(UserID);

        }
        catch (Exception ex)
        {
            ClassTrace.TraceError("DeleteADOwner", "Failed with {0}", ex.Message);
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }
    }

    /// <summary>
    /// set Ownersids for users without owners, based on Mapping AD.account == IpPBX.user
    /// </summary>
    /// <param name="Sids"></param>
    public void AutoAssignADOwners(string[] Sids)
    {
        ClassTrace.Function = "AutoAssignADOwners";
        ClassTrace.TraceInfo("invoked");
        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "AutoAssignADOwners", default(SPerformanceCounterManager.CounterName), false);

            SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

            DMUser userMaster = new DMUser();

            // Maps IpPbx user IDs to SIDs for NT accounts that map uniquely to one user.
            Dictionary<int, string> mappings = userMaster.GetUniqueNTAccountMappings();
            // A null Sids array makes this constructor throw, which becomes a fault. An empty
            // array means no filter, so every unowned mapped user is assigned.
            List<string> sids = new List<string>(Sids);

            foreach (int userId in mappings.Keys)
            {
                // Users that already have an owner SID are never overwritten; they are only
                // traced.
                if (userMaster.GetIpPbxOwnerSIDByUserID(userId).Length == 0)
                {
                    // The filter uses the default ordinal string comparison, and the mapped SID is
                    // stored without NormalizeSID. Example: with Sids empty, users 5 and 7, both
                    // unowned, both receive their mapped SID; with Sids holding only user 7's SID,
                    // only user 7 is assigned.
                    if (sids.Count == 0 || sids.Contains(mappings[userId]))
                    {
                        userMaster.AddOwnerSID(userId, mappings[userId]);
                        ClassTrace.Trace("AutoAssignADOwners", "Ownership added for user {0}", userId);
                    }
                }
                else
                {
                    ClassTrace.Trace("AutoAssignADOwners", "User Mapping ignored because User {0} is already owned", userId);
                }

            }

        }
        catch (Exception ex)
        {
            ClassTrace.TraceError("AutoAssignADOwners", "Failed with {0}", ex.Message);
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }
    }

    public IList<String> GetADUserSids(string suggestion)
    {
        ClassTrace.Function = "GetADUserSids";
        ClassTrace.TraceInfo("invoked");

        // The trailing wildcard makes this a prefix search on sAMAccountName. The suggestion is
        // escaped before being inserted, so wildcards typed by the caller cannot widen the match.
        const string filterFormat = "(&(objectCategory=person)(objectClass=user)(sAMAccountName={0}*))";
        const string propertyName = "objectSid";

        IList<String> result = new List<String>();

        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetADUserSids", default(SPerformanceCounterManager.CounterName), false);

            // A null suggestion becomes an empty prefix, which matches any user account up to the
            // searcher's size limit of 10.
            using (var searchResults = AccessActiveDirectory(filterFormat, suggestion, propertyName))
            {
                foreach (var searchResult in searchResults)
                {
                    var sidProperty = ((SearchResult)searchResult).Properties[propertyName];
                    // Results without an objectSid value are skipped; the others are added as
                    // string SIDs in search order.
                    var sidBytes = sidProperty.Count > 0 ? (byte[])sidProperty[0] : null;
                    if (sidBytes != null)
                    {
                        result.Add(ConvertToSid(sidBytes));
                    }
                }
            }

            ClassTrace.Trace("GetADUserSids", "Active directory users retrieved.");
        }
        catch (Exception ex)
        {
            ClassTrace.TraceError("GetADUserSids", "Failed with {0}", ex.Message);
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }

        return result;
    }

    public string GetADUserAccountName(string sid)
    {
        ClassTrace.Function = "GetADUserAccountName";
        ClassTrace.TraceInfo("invoked");

        var filterFormat = "(&(objectCategory=person)(objectClass=user)(objectSid={0}))";
        const string propertyNameToLoad = "sAMAccountName";

        // Falls back to the SID itself when the directory is unreachable or no account matches.
        var accountName = sid;  //if exception then return sid 

        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetADUserAccountName", default(SPerformanceCounterManager.CounterName), false);

            try
            {
                // Only the first match is used. A match without a sAMAccountName value yields an
                // empty string rather than the SID.
                using (var searchResults = AccessActiveDirectory(filterFormat, sid, propertyNameToLoad))
                {
                    var searchResult = searchResults.Cast<SearchResult>().FirstOrDefault();

                    if (searchResult != null)
                    {
                        var nameProperty = searchResult.Properties[propertyNameToLoad];
                        accountName = nameProperty.Count > 0 ? nameProperty[0].ToString() : string.Empty;
                    }
                }
            }
            catch (ActiveDirectoryOperationException)
            {
                ClassTrace.TraceWarning("GetADUserAccountName", string.Format("Could not retrieve the AD user account name for SID {0}", sid));
            }

            ClassTrace.Trace("GetADUserAccountName", "Active directory user account name retrived.");
        }
        catch (Exception ex)
        {
            ClassTrace.TraceError("GetADUserAccountName", "Failed with {0}", ex.Message);
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }

        return accountName;
    }


    public string GetADUserSid(string samAccountName)
    {
        ClassTrace.Function = "GetADUserSid";
        ClassTrace.TraceInfo("invoked");

        var filterFormat = "(&(objectCategory=person)(objectClass=user)(sAMAccountName={0}))";
        const string propertyName = "objectSid";

        // If the account is not found or the search fails with ActiveDirectoryOperationException,
        // the account name is returned unchanged in place of a SID.
        var sid = samAccountName;  //if not found then return account name 

        try
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetADUserSid", default(SPerformanceCounterManager.CounterName), false);

            try
            {
                // This is an exact match on sAMAccountName, unlike the prefix search in
                // GetADUserSids.
                using (var searchResults = AccessActiveDirectory(filterFormat, samAccountName, propertyName))
                {
                    var searchResult = searchResults.Cast<SearchResult>().FirstOrDefault();

                    if (searchResult != null)
                    {
                        var sidProperty = searchResult.Properties[propertyName];
                        var sidBytes = sidProperty.Count > 0 ? (byte[])sidProperty[0] : null;
                        if (sidBytes != null)
                        {
                            sid = ConvertToSid(sidBytes);
                        }
                    }
                }
            }
            catch (ActiveDirectoryOperationException)
            {
                ClassTrace.TraceWarning("GetADUserAccountName", string.Format("Could not retrieve the AD security Id for the account name {0}", samAccountName));
            }

            ClassTrace.Trace("GetADUserSid", "Active directory user sid retrived.");
        }
        catch (Exception ex)
        {
            ClassTrace.TraceError("GetADUserSid", "Failed with {0}", ex.Message);
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }

        return sid;
    }


    private SearchResultCollection AccessActiveDirectory(string filterFormat, string searchText, string propertyNameToLoad)
    {
        // Binds to the global catalog of the forest this process runs in, so accounts from every
        // domain in the forest are searched.
        using (var directorySearcher = new DirectorySearcher(new DirectoryEntry(string.Format("GC://{0}", Forest.GetCurrentForest().Name))))
        {
            // The search text is escaped before it is formatted into the caller's filter template;
            // null is treated as an empty string.
            directorySearcher.Filter = string.Format(filterFormat, EscapeLdapFilterValue(searchText ?? string.Empty));
            // Caps every search at 10 results, which bounds both the prefix search and the
            // single-result lookups.
            directorySearcher.SizeLimit = 10;
            directorySearcher.PropertiesToLoad.Add(propertyNameToLoad);

            // The returned collection is disposed by the callers' using blocks.
            return directorySearcher.FindAll();
        }
    }

    private static string EscapeLdapFilterValue(string value)
    {
        // Each LDAP filter metacharacter is replaced by a backslash and its two-digit hex code,
        // and all other characters are copied as they are. Example: a*(b becomes a\2a\28b.
        var builder = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            switch (c)
            {
                case '\\': builder.Append("\\5c"); break;
                case '*': builder.Append("\\2a"); break;
                case '(': builder.Append("\\28"); break;
                case ')': builder.Append("\\29"); break;
                case '\0': builder.Append("\\00"); break;
                default: builder.Append(c); break;
            }
        }
        return builder.ToString();
    }

    private string ConvertToSid(byte[] sidBytes)
    {
        var sid = string.Empty;

        // Reads the binary SID from offset 0 and returns its standard S- string form; malformed
        // bytes throw from the SecurityIdentifier constructor.
        var sidReference = new SecurityIdentifier(sidBytes, 0);
        sid = sidReference.ToString();

        return sid;
    }

    /// <summary>
    /// Adds the NT account.
    /// </summary>
    /// <param name="userId">The user id.</param>
    /// <param name="ntAccount">The nt account.</param>
    /// <returns>true if account added, false if account already existed</returns>
    /// <exception cref="System.ServiceModel.FaultException"></exception>
    public bool AddNtAccount(int userId, string ntAccount)
    {
      ClassTrace.Function = "AddNtAccount";
      ClassTrace.TraceInfo("invoked");
      try
      {
        WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "AddNtAccount", default(SPerformanceCounterManager.CounterName), false);

        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

        UserDataAdapter adapter = new UserDataAdapter();

        // Returns the adapter's result, true when the account was added and false when it already
        // existed.
        return adapter.AddNtAccount(userId, ntAccount);
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("AddNtAccount", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }

    }

    /// <summary>
    /// Removes the NT accounts from user.
    /// </summary>
    /// <param name="userId">The user id.</param>
    /// <returns>true, when removed</returns>
    /// <exception cref="System.ServiceModel.FaultException"></exception>
    public bool RemoveNtAccounts(int userId)
    {
      ClassTrace.Function = "RemoveNtAccount";
      ClassTrace.TraceInfo("invoked");
      try
      {
        WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "RemoveNtAccount", default(SPerformanceCounterManager.CounterName), false);

        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

        UserDataAdapter adapter = new UserDataAdapter();

        // Removes all NT accounts of the user at once; the result comes directly from the adapter.
        return adapter.RemoveNtAccounts(userId);
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("RemoveNtAccount", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }

    }

    /// <summary>
    /// Gets the NT accounts for specific user id
    /// </summary>
    /// <param name="userId">The user id.</param>
    /// <returns>the list of nt accounts</returns>
    /// <exception cref="System.ServiceModel.FaultException"></exception>
    public string[] GetNtAccounts(int userId)
    {
      ClassTrace.Function = "GetNtAccounts";
      ClassTrace.TraceInfo("invoked");
      try
      {
        WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetNtAccounts", default(SPerformanceCounterManager.CounterName), false);

        // user should be able to get his own nt accouts
        if (userId != SWSSecurityManager.GetCurrentIpPbxUserID())
        {
          SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
        }

        UserDataAdapter adapter = new UserDataAdapter();

        return adapter.GetNtAccounts(userId);
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("GetNtAccounts", "Failed with {0}", ex.Message);
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }

    }

      public byte[] GetStaticPSK(int UserID)
      {
          ClassTrace.TraceInfo("GetStaticPSK", "()");
          try
          {
              WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetStaticPSK", default(SPerformanceCounterManager.CounterName), false);

              SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

              DMUser user = new DMUser();
              DataSetUser dt = new DataSetUser();
              // Loads only PSK rows of the static type for this user.
              user.FillDataSetWithPSK(dt, UserID, PSKType.Static);
              // A missing static PSK raises SConfigDataException, so the dedicated catch below
              // traces it at info level instead of as an error.
              if (dt.PSK.Rows.Count == 0)
              {
                  throw new SConfigDataException(SMessageResources.StaticPskNotFoundForUser);
              }
  
              // Only the first static PSK row is returned.
              byte[] retVal = dt.PSK[0].PSK;
              
              // The array is passed by reference, so the returned value is whatever the array
              // reference holds after HideSecureRelevantValues.
              StringHide.HideSecureRelevantValues(ref retVal);
              return retVal;
          }
          catch (SConfigDataException e)
          {
              ClassTrace.TraceInfo("GetStaticPSK", "No static PSK configured for user {0}.", UserID);
              throw new FaultException<TException>(SSoapException.CreateTException(e));                
          }
          catch (Exception ex)
          {
              ClassTrace.TraceError("GetStaticPSK", "Failed with {0}", ex.Message);
              throw new FaultException<TException>(SSoapException.CreateTException(ex));
          }
      }
  }
}
