/*
 * Exposes user, feature, public-number and editable-phonebook operations of the server facade over
 * WCF. Each method has the same shape: report the call with its name and the queue-time counter,
 * check the caller's role, hand the work to a DM* data manager or an adapter, and on any exception
 * trace the message and rethrow it as FaultException<TException> so the client receives a SOAP
 * fault. Lookups fill typed DataSets and read typed rows. The phonebook methods add, change or
 * delete a row in a DataSet and write it back with updateDataSet. The feature methods merge
 * per-user or per-profile Enabled flags with the Licensed flags held by LicenseManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Newtonsoft.Json.Linq;

using SWConfigDataSharedLib.Exceptions;

using SWConfigDataLib.Datamanager;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Server.Messages;
using RenviLix.WebServices;
using RenviLix.WebServices.Interfaces;
using RenviLix.Transport;
using RenviLix.Transport.IppbxServer;
using SWConfigDataLib.Factories;
using SWConfigDataLib.Querys;
using RenviLix.Converters;

using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Model;
using IpPbx.Model.Info;
using IpPbx.Configuration.Controller.Model;

using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Helpers;
using SWConfigDataLib.DataTrace;
using SWConfigDataSharedLib.Config;
using RenviLix.WSHelpers;
using RenviLix.Transport.StationConfig;
using RenviLix.Server.PublicNumbers;
using RenviLix.Server.OctoAttendantClassesByDN;

using RenviLix.WebServices.WCFUtils;
using static RenviLix.WebServices.WCFUtils.SDiagnostics;
using static RenviLix.Security.StringHide;
using static RenviLix.Security.SWSSecurityManager;
using static RenviLix.Server.GroupManagement.GroupInviteHelper;
using static RenviLix.Server.GroupManagement.GroupAPIAuthorization;
using static IpPbx.Configuration.Controller.UserDataAdapter;
using static IpPbx.Configuration.Controller.ExternalUsers.ExternalUserManagementAdapter;
using static System.Configuration.ConfigurationManager;
using static IpPbx.Web.Controller.CdCAdapter.UcRestAdapter;
using IpPbx.Web.Controller.CdCAdapter;
using IpPbx.Web.Controller;
using SWConfigDataLib.API.SWCloudstar.SWMeApi;
using SWConfigDataSharedLib.Model;
using SWConfigDataSharedLib.Model.API.SWMeApi;
using static RenviLix.WSHelpers.WSLegacyDataTransformation;
using System.ComponentModel.Design;
using System.Web;
using IpPbx.Service.Controller.Model.TeamsCalendar;
using SWConfigDataLib.API.TeamsCalendar;
using IpPbx.Service.Controller.TeamsCalendar;
using IpPbx.Service.Controller;

namespace RenviLix.WebServices{
    /// <summary>
    /// This class implements the interface 'IIppbxServerFacade'.
    /// </summary>
    public partial class CIppbxServerFacadeImpl : RenviLix.WebServices.Interfaces.IIppbxServerFacade{

        /// <summary>
        /// Resolves a public number to its owner in three steps: public number row, then internal
        /// number, then user or group. All four out values are set on every normal return. "Nothing
        /// found" is reported as both flags false, ID 0 and an empty name. That happens when no
        /// public number matches, when the public number has no internal number, or when the
        /// internal number has neither a user nor a group.
        /// </summary>
        public void GetPublicNumberOwner(string PublicNumber, out bool userFound, out bool groupFound, out int FoundEntryID, out string FoundName){
   
            try{
                OnCallReceived(ClassTrace, "GetPublicNumberOwner", SPerformanceCounterManager.CounterName.WSServerQueueTime);

                // The role check comes right after the call is reported and before any data is
                // read; accessRoles is the set used here and by most methods in this file.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMPublicNumbers pubDM = new DMPublicNumbers();

                DataSetPublicNumbers pubDS = new DataSetPublicNumbers();

                // The query uses no ordering and no subtables; only the first returned row is
                // looked at below.
                pubDM.fillDataSetByNumber(ref pubDS, new  OrderBy[] {},
                                                      PublicNumber,
                                                      DMPublicNumbers.SubtableNames.None);
                
                // No row: the number is unknown, so the out values are set to the not-found state.
                if (pubDS.PublicNumbers.Rows.Count == 0){
                    userFound = false;
                    groupFound = false;
                    FoundEntryID = 0;
                    FoundName = "";
                    return;
                }
                
                DataSetPublicNumbers.PublicNumbersRow pubRow = (DataSetPublicNumbers.PublicNumbersRow)pubDS.PublicNumbers.Rows[0];    

                // A public number can exist without being mapped to an internal number; this is
                // also reported as not found.
                if (pubRow.IsInternalNumberIDNull()){
                    userFound = false;
                    groupFound = false;
                    FoundEntryID = 0;
                    FoundName = "";
                    return;
                }
            
                DMInternalNumbers numDM = new DMInternalNumbers();
                DataSetInternalNumbers numDS = new DataSetInternalNumbers();
                
                // Rows[0] is read without a count check; if the ID yields no row, the indexing
                // throws and the catch turns that into a SOAP fault.
                numDM.fillDataSetByID(ref numDS, (Int32)pubRow.InternalNumberID, DMInternalNumbers.SubtableNames.User);

                DataSetInternalNumbers.InternalNumbersRow numRow = (DataSetInternalNumbers.InternalNumbersRow)numDS.InternalNumbers.Rows[0];
                
                // The user is tested before the group, so an internal number carrying both IDs is
                // reported as a user, with groupFound false.
                if (!numRow.IsUserIDNull()){
                    userFound = true;
                    groupFound = false;
                    
                    DMUser userDM = new DMUser();
                    DataSetUser userDS = new DataSetUser();
                    
                    // The user is loaded by the UserID from the internal number with no subtables;
                    // the ID and name are taken from its first row.
                    userDM.fillDataSet(ref userDS,     new  OrderBy[] {},
                    true,
                    false,
                    DMUser.SubtableNames.None,
                    (Int32)numRow.UserID);
                    
                    DataSetUser.UsersRow userRow = (DataSetUser.UsersRow)userDS.Users.Rows[0];     
                    
                    FoundEntryID = userRow.UserID;
                    FoundName = userRow.Name;
                    return;
                }
                
                if (!numRow.IsGroupIDNull()){
                    userFound = false;
                    groupFound = true;
                    
                    DMGroup groupDM = new DMGroup();
                    DataSetGroups groupDS = new DataSetGroups();
                    
                    // The group is loaded by ID with its Members subtable; only GroupID and Name
                    // are copied to the out values.
                    groupDM.fillDataSetByID(ref groupDS,       new  OrderBy[] {},
                    (Int32)numRow.GroupID,
                    DMGroup.SubtableNames.Members);
                    
                    DataSetGroups.GroupsRow groupRow = (DataSetGroups.GroupsRow)groupDS.Groups.Rows[0];
                    
                    FoundEntryID = groupRow.GroupID;
                    FoundName = groupRow.Name;   
                    return;
                }
                
                // Reached when the internal number references neither a user nor a group.
                userFound = false;
                groupFound = false;
                FoundEntryID = 0;
                FoundName = "";
                
            }
            catch(Exception e){
                
                // Only the exception message is traced; SSoapException.CreateTException wraps the
                // exception so that WCF sends it as a typed fault. Every method below ends the
                // same way.
                ClassTrace.TraceError("GetPublicNumberOwner","Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
        
        public string GetMatchingPublicNumber(Int32 UserID, Int32 PortID, Int32 PortBundleID, string InternalNumber){
 
            try{
                
                OnCallReceived(ClassTrace, "GetMatchingPublicNumber", SPerformanceCounterManager.CounterName.WSServerQueueTime);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMIppbxServer IppbxServerDM = new DMIppbxServer();
                
                // All matching logic sits in DMIppbxServer; the facade adds only call reporting,
                // the role check and fault wrapping.
                return IppbxServerDM.GetMatchingPublicNumber(UserID, PortID, PortBundleID, InternalNumber);

            }
            catch(Exception e){
                
                ClassTrace.TraceError("GetMatchingPublicNumber","Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
       
        /// <summary>
        /// Updates the caller's Features array in place and returns the user's domain name. On
        /// return each entry's Enabled reflects the user (or is false) and its Licensed reflects
        /// LicenseManager.
        /// </summary>
        public string FillFeatureList(Int32 UserID, ref TFeature[] Features){

            try{

                OnCallReceived(ClassTrace, "FillFeatureList", SPerformanceCounterManager.CounterName.WSServerQueueTime);
                
                string DomainName = "";

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);


                // Every Enabled flag is cleared first, so a feature the license manager does not
                // set stays disabled.
                for (int i = 0; i < Features.Length; i++)
                {
                    Features[i].Enabled = false;
                }

                // Umstellung auf Dictionary für "Lackierung" der nicht in der Db enthaltenen neuen Features
                Dictionary<Guid, TFeature> transferFeatures = new Dictionary<Guid, TFeature>();

                // TFeature is a reference type (its properties are assigned through the dictionary
                // indexer below), so the dictionary values are the same objects as the array
                // elements and every change reaches the caller's array. A Guid that appears twice
                // in Features makes Add throw, and the call ends in a fault.
                foreach (TFeature feature in Features)
                {
                    transferFeatures.Add(feature.Feature, feature);
                }
                
                  // if caller with UserID == 0 then assume that no user associated with Number.
                  // Could be Anonymous caller or number without user

                if (UserID != 0)
                {
                    // LicenseManager receives the dictionary by ref and supplies DomainName
                    // through an out parameter.
                    LicenseManager.FillFeatureList(UserID, ref transferFeatures, out DomainName);
                }
                else
                {
                    // With UserID 0 no user lookup happens: every feature stays disabled and
                    // DomainName stays "".
                    foreach (Guid feature in transferFeatures.Keys)
                    {
                        transferFeatures[feature].Enabled = false;
                    }
                }

                // Alle Features abfragen: Falls Lizenzmanager mit Features nicht konfiguriert wurde Lackieren als nicht Lizenziert
                foreach (Guid feature in transferFeatures.Keys)
                {
                    // Licensed is taken from the global license list whatever the user is. For
                    // example, if the input holds A and B and the list contains only A with
                    // Licensed true, A ends licensed, while B is set unlicensed and traced as an
                    // error.
                    if (LicenseManager.LicensedFeatureList.ContainsKey(feature))
                    { 
                        transferFeatures[feature].Licensed = LicenseManager.LicensedFeatureList[feature].Licensed;
                    }
                    else
                    {
                        transferFeatures[feature].Licensed = false;
                        
                        ClassTrace.TraceError("FillFeatureList", "The faeature {0} is not known in the LicenseManager", feature);
                    }
                }

                // This is the domain name filled in by LicenseManager, or "" when UserID is 0.
                return DomainName;

            }
            catch(Exception e){
                ClassTrace.TraceError("FillFeatureList","Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
        public List<UserAddOnFeature> GetUserAddOnFeatures(int userId)
        {
            try
            {
                OnCallReceived(ClassTrace, "GetUserAddOnFeatures", SPerformanceCounterManager.CounterName.WSServerQueueTime);
                
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // The caller's add-on features come straight from AddOnFeatureDataAdapter; no
                // conversion happens here.
                return new AddOnFeatureDataAdapter().GetUserAddOnFeatures(userId);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetUserAddOnFeatures", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns a list whose first entry is a synthetic profile with ID 0, followed by one
        /// profile for each feature profile row in the database. In profile 0 every feature is
        /// disabled, and its Licensed flag comes from LicenseManager.
        /// </summary>
        public TFeatureProfile[] GetAllFeatureInfo(){
            
            try{
                
                OnCallReceived(ClassTrace, "GetAllFeatureInfo", SPerformanceCounterManager.CounterName.WSServerQueueTime);
                
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                
                List<TFeatureProfile> profiles = new List<TFeatureProfile>();


                // 1.1 normal profile -> FeatureProfileID = 0
                TFeatureProfile featureProfile = new TFeatureProfile();

                featureProfile.FeatureProfileID = 0;

                // A SortedDictionary keeps profile 0's features in ascending Guid order. A Guid
                // repeated in AllUserFeatureIDs would make Add throw.
                SortedDictionary<Guid, TFeature> lTempCol = new SortedDictionary<Guid, TFeature>();

                foreach (Guid lFeatureIDUser in FeatureListBase.AllUserFeatureIDs)
                {
                    TFeature newFeature = new TFeature();

                    newFeature.Feature = lFeatureIDUser;
                    newFeature.Enabled = false;
                    newFeature.Licensed = false;

                    // The license list is read only once LicenseManager.Initialized is true;
                    // before that, every feature is reported unlicensed.
                    if (LicenseManager.Initialized && LicenseManager.LicensedFeatureList.ContainsKey(lFeatureIDUser))
                    {
                        newFeature.Licensed = LicenseManager.LicensedFeatureList[lFeatureIDUser].Licensed;
                    }

                    Feature HelpFeature = new Feature(newFeature.Feature, newFeature.Enabled, newFeature.Licensed);
                    ClassTrace.TraceInfo("GetAllFeatureInfo", "Feature: {0}", HelpFeature);

                    // FeatureGuids unique
                    lTempCol.Add(lFeatureIDUser, newFeature);
                }

                // Sicherung dass alle Features die lizensiert sind, auch ausgegeben werden; Sonst ist FE blind für evtl. neue Features
                List<TFeature> lMissedLicenseFeatures = new List<TFeature>();

                // Licensed features missing from AllUserFeatureIDs are added to profile 0 as
                // disabled, carrying their license flag, so the client also learns of them. They
                // are collected in a separate list and merged after the loop.
                if (LicenseManager.Initialized)
                {
                    foreach (Guid lLicensedFetures in LicenseManager.LicensedFeatureList.Keys)
                    {
                        if (!lTempCol.ContainsKey(lLicensedFetures))
                        {
                            TFeature newFeature = new TFeature();

                            newFeature.Feature = lLicensedFetures;
                            newFeature.Enabled = false;
                            newFeature.Licensed = LicenseManager.LicensedFeatureList[lLicensedFetures].Licensed;

                            lMissedLicenseFeatures.Add(newFeature);

                            Feature HelpFeature = new Feature(newFeature.Feature, newFeature.Enabled, newFeature.Licensed);
                            ClassTrace.TraceInfo("GetAllFeatureInfo", "Feature: {0}", HelpFeature);
                        }
                    }
                }

                foreach (TFeature lMissedLicenseFeature in lMissedLicenseFeatures)
                {
                    lTempCol.Add(lMissedLicenseFeature.Feature, lMissedLicenseFeature);
                }

                // Values come out in ascending Guid order because the collection is a
                // SortedDictionary.
                featureProfile.Features = lTempCol.Values.ToArray();

                profiles.Add(featureProfile);

                // 1.2 Profiles from DB
                DataSetFeatureProfile featureProfileDS = new DataSetFeatureProfile();
                DMFeatureProfiles featureProfileDM = new DMFeatureProfiles();

                // All stored profiles are loaded together with their feature entry rows; each
                // profile's rows are read through GetFeatureProfileEntryRows.
                featureProfileDM.fillDataSetAll(ref featureProfileDS,  DMFeatureProfiles.SubtableNames.Features);

                foreach (DataSetFeatureProfile.FeatureProfileRow featureProfileRow in featureProfileDS.FeatureProfile.Rows)
                {
                    TFeatureProfile newProfile = new TFeatureProfile();
                    newProfile.FeatureProfileID = featureProfileRow.FeatureProfileID;
                    // 2. Profile - Features
                    List<TFeature> helpList = new List<TFeature>(20);
                    TFeature feature;

                    #region All Features

                    // Unlike profile 0, each stored profile lists only AllUserFeatureIDs, in that
                    // list's order and without the extra licensed features. Entry rows whose
                    // FeatureID is not in that list are not reported.
                    foreach (Guid featureID in FeatureListBase.AllUserFeatureIDs)
                    {
                        feature = new TFeature();

                        feature.Feature = featureID;

                        // A feature counts as enabled when the profile has at least one entry row
                        // with its ID. For example, a profile with entry rows for X and Y reports
                        // X and Y as enabled and every other feature as disabled.
                        feature.Enabled = ((from DataSetFeatureProfile.FeatureProfileEntryRow entryRow in featureProfileRow.GetFeatureProfileEntryRows() where entryRow.FeatureID == featureID select entryRow).Count() > 0);

                        feature.Licensed = false;


                        if (LicenseManager.Initialized && LicenseManager.LicensedFeatureList.ContainsKey(featureID))
                        {
                            feature.Licensed = LicenseManager.LicensedFeatureList[featureID].Licensed;
                        }

                        helpList.Add(feature);
                    } 
                    #endregion

                    newProfile.Features = helpList.ToArray();
                    profiles.Add(newProfile);

                }

                return profiles.ToArray();
            }   
            catch(Exception e){
                ClassTrace.TraceError("GetAllFeatureInfo","Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public TUserEnum GetUserEnum(){
            // Builds a TUserEnum with its parameterless constructor; no data is read.
            return new TUserEnum();
        }

        public ICollection<int> GetAllUserIds(){

            try{

                OnCallReceived(ClassTrace, "GerAllUserIds", SPerformanceCounterManager.CounterName.WSServerQueueTime);
                ClassTrace.TraceInfo("GetUserView", "()");
                // Listing all user IDs needs adminRoles instead of accessRoles.
                SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);

                InvokeTestAction();

                // The IDs come directly from UserDataAdapter as an ICollection<int>.
                return new UserDataAdapter().GetAllUserIds();
            }
            catch(Exception e){
                ClassTrace.TraceError("GetUserView","Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// QueryType is cast to UserViewQuery, and what value has to hold depends on that query.
        /// Whichever branch runs, the filled DataSet passes through LoginIDManager, is converted
        /// into entries, and has secure values hidden before it is returned.
        /// </summary>
        public TUserEnum.TUserEntry[] GetUserView(int QueryType, object value, bool CheckPermission){
            
            try{
                
                OnCallReceived(ClassTrace, "GetUserView", SPerformanceCounterManager.CounterName.WSServerQueueTime);
                ClassTrace.TraceInfo("GetUserView", "{0},{1}", ((UserViewQuery)QueryType).ToString(), value);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                
                DMUserView UserViewDM = new DMUserView();
                DataSetUserView UserViewDS = new DataSetUserView();
                
                switch ((UserViewQuery)QueryType)
                {
                    case UserViewQuery.ForceUserLogout:
                        // perform a groupbyuser (no wildcard) action to invalidate user data in IppbxServerWS
                        // otherwise a pointer to a missing DataRow would exist in LoginID Manager and a later GetUsers call would break on a missing Guid
                        int userId = LoginIDManager.GetUserIDAndInvalidateLoginID((Guid)value);

                        // The user's rows are loaded only when a positive ID comes back; otherwise
                        // the DataSet stays empty.
                        if (userId > 0)
                        {
                            // fill Dataset with user
                            UserViewDM.fillDataSet(UserViewDS, UserViewQuery.GroupByUser, userId, CheckPermission);
                        }
                        break;

                    case UserViewQuery.GetAllUsers:

                        // When the PreloadAllUsers setting is on, a GetAllUsers request is served
                        // by the cached query, with value and CheckPermission still passed
                        // through.
                        if (LoadSettingsSync.GetWSLibSettings().PreloadAllUsers)
                        {
                            UserViewDM.fillDataSet(UserViewDS, UserViewQuery.GetAllUsersCached, value, CheckPermission);
                        }
                        else
                        {
                            UserViewDM.fillDataSet(UserViewDS, (UserViewQuery)QueryType, value, CheckPermission);
                        }
                        break;

                    case UserViewQuery.GetAllUsersCached:
                        // An explicit cached request uses the parameterless overload, so value and
                        // CheckPermission are ignored.
                        UserViewDM.fillDataSet(UserViewDS);
                        break;

                    default:
                        UserViewDM.fillDataSet(UserViewDS, (UserViewQuery)QueryType, value, CheckPermission);
                        break;
                }

                // Dynamic values are written into the DataSet before conversion, so the entries
                // built from it include them.
                LoginIDManager.SetDynamicValuesToDataSet(UserViewDS);
                
                TUserEnum.TUserEntry[] helpArray = (new TUserEnum(UserViewDS)).UsersEntries;
                // Hiding runs on the converted array, after every query branch, just before it is
                // returned.
                HideSecureRelevantValues(helpArray);
                return helpArray;
            }
            catch(Exception e){
                ClassTrace.TraceError("GetUserView","Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public int[] GetUserByVanitiyNumberAndExistingFile(string VanityNumber, string FileName, string FileCategory, bool bIncludeHiddenFiles, bool bIncludePrivateFiles){
            
            try{
                
                OnCallReceived(ClassTrace, "GetUserByVanitiyNumberAndExistingFile", SPerformanceCounterManager.CounterName.WSServerQueueTime);
                
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                
                DMIppbxServer IppbxServerDM = new DMIppbxServer();

                // NumberHelper.GetVanitySQLFilter turns the vanity number into a filter, which is
                // passed as the name argument; the file name, category and the hidden and private
                // flags further narrow which users are returned.
                return IppbxServerDM.GetUsersByNameAndExistingFile(NumberHelper.GetVanitySQLFilter(VanityNumber), FileName, FileCategory, bIncludeHiddenFiles, bIncludePrivateFiles);
            }
            catch(Exception e){
                
                ClassTrace.TraceError("GetUserByVanitiyNumberAndExistingFile", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Methods returns the enabled status of the mobile extension for each user
        /// </summary>
        /// <param name="UserIDs">The UserIDs</param>
        /// <returns>Array of booleans (ordered by UserID)</returns>
        public bool[] GetMEUEnabledFlags(int[] UserIDs)
        {
            try
            {
                OnCallReceived(ClassTrace, "GetMEUEnabledFlags", SPerformanceCounterManager.CounterName.WSServerQueueTime);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                DMUserView UserViewDM = new DMUserView();

                // The whole ID array goes to DMUserView in one call, and its result is returned
                // unchanged.
                return UserViewDM.GetMEUEnabledFlags(UserIDs);
            }
            catch (Exception e)
            {

                ClassTrace.TraceError("GetMEUEnabledFlags", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
        
        /// <summary>
        /// Neue Message-Count Abfrage für alle User
        /// </summary>
        public List<NumMessages> GetAllMessageCounts(){
            
            try
            {
                OnCallReceived(ClassTrace, "GetAllMessageCounts", SPerformanceCounterManager.CounterName.WSServerQueueTime);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var userDataAdapter = new UserDataAdapter();
                // Counts for all users are fetched in one call and then mapped one to one into
                // NumMessages.
                List<UserMessageCount> userMessageCounts = userDataAdapter.GetAllUserMessageCounts();

                // Nullable counters are converted with GetValueOrDefault, so a missing count
                // becomes 0. For example, a user whose NumVoiceMessages is null gets VoiceMessages
                // 0. NumNewVoicemails is copied as it is.
                return userMessageCounts.Select(counts => new NumMessages
                {
                    UserId = counts.UserId,
                    NewVoicemails = counts.NumNewVoicemails,
                    NewVoiceMessages = counts.NumNewVoiceMessages.GetValueOrDefault(),
                    VoiceMessages = counts.NumVoiceMessages.GetValueOrDefault(),
                    NewIncoming = counts.NumNewCallsIncoming.GetValueOrDefault(),
                    Outgoing = counts.NumCallsOutgoing.GetValueOrDefault(),
                    TotalIncoming = counts.NumCallsIncoming.GetValueOrDefault()
                }).ToList();

            }
            catch (Exception e)
            {

                ClassTrace.TraceError("GetAllMessageCounts", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public NumMessages GetUserMessageCounts(Int32 userId)
        {
            
            try
            {
                OnCallReceived(ClassTrace, "GetUserMessageCounts", SPerformanceCounterManager.CounterName.WSServerQueueTime);

                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var userDataAdapter = new UserDataAdapter();
                // The adapter's out value is discarded; only the returned count object is used.
                UserMessageCount userMessageCounts = userDataAdapter.GetUserMessageCount(userId, out _);
                // An unknown user, or one with no counts, gives null instead of a fault.
                if (userMessageCounts == null)
                    return null;

                // The mapping is the same as in GetAllMessageCounts, with nullable counters
                // becoming 0.
                return new NumMessages
                {
                    UserId = userMessageCounts.UserId,
                    NewVoicemails = userMessageCounts.NumNewVoicemails,
                    NewVoiceMessages = userMessageCounts.NumNewVoiceMessages.GetValueOrDefault(),
                    VoiceMessages = userMessageCounts.NumVoiceMessages.GetValueOrDefault(),
                    NewIncoming = userMessageCounts.NumNewCallsIncoming.GetValueOrDefault(),
                    Outgoing = userMessageCounts.NumCallsOutgoing.GetValueOrDefault(),
                    TotalIncoming = userMessageCounts.NumCallsIncoming.GetValueOrDefault()
                };

            }
            
            catch(Exception e){
                
                ClassTrace.TraceError("GetUserMessageCounts","Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public int addEditablePhoneBookEntry(string Name, string Number, string SearchNumber, string Description, bool Hide){
         
                try{
                    
                    OnCallReceived(ClassTrace, "addEditablePhoneBookEntry", SPerformanceCounterManager.CounterName.WSServerQueueTime);
                    
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                    
                    DMEditablePhoneBook EditableDM = new DMEditablePhoneBook();
                    DataSetEditablePhoneBook EditableDS = new DataSetEditablePhoneBook();
                    
                    // The new row is added to an empty DataSet, so updateDataSet writes just this
                    // entry.
                    DataSetEditablePhoneBook.EditablePhonebookRow newEditableRow =
                    EditableDS.EditablePhonebook.AddEditablePhonebookRow(Name,
                    Number,
                    SearchNumber,
                    Description,
                    Hide);

                    EditableDM.updateDataSet(EditableDS);
                    
                    // EntryID is read only after updateDataSet, so the caller gets whatever key
                    // the update leaves in the row.
                    return newEditableRow.EntryID;
                }
                catch(Exception e){
                    
                    ClassTrace.TraceError("addEditablePhoneBookEntry","Failed with {0}", e.Message);
                    throw new FaultException<TException>(SSoapException.CreateTException(e));
                }
        }

        public void modifyEditablePhoneBookEntry(Int32 EntryID, string Name, string Number, string SearchNumber, string Description, bool Hide){
    
                try{
                    
                    OnCallReceived(ClassTrace, "modifyEditablePhoneBookEntry", SPerformanceCounterManager.CounterName.WSServerQueueTime);
                    
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                    DMEditablePhoneBook EditableDM = new DMEditablePhoneBook();
                    DataSetEditablePhoneBook EditableDS = new DataSetEditablePhoneBook();

                    // The entry is loaded by its ID with the flag set to true, as the inline
                    // comment describes.
                    EditableDM.fillDataSet(ref EditableDS,
                    EntryID,
                    true);//Normale Private_Entries Editierbar

                    // Exactly one row is required; zero or several rows raise SArgumentException
                    // "Not Found", which the catch turns into a SOAP fault.
                    if (EditableDS.EditablePhonebook.Rows.Count != 1){
                        throw new SArgumentException("Not Found");
                    }

                    DataSetEditablePhoneBook.EditablePhonebookRow editableRow =
                    (DataSetEditablePhoneBook.EditablePhonebookRow)EditableDS.EditablePhonebook.Rows[0];

                    // All five fields are overwritten; a caller that wants to keep a value has to
                    // send its current content.
                    editableRow.Name = Name;
                    editableRow.Number = Number;
                    editableRow.SearchNumber = SearchNumber;
                    editableRow.Description = Description;
                    editableRow.Hide = Hide;

                    EditableDM.updateDataSet(EditableDS);
                    
                }
                catch(Exception e){
                    
                    ClassTrace.TraceError("modifyEditablePhoneBookEntry", "Failed with {0}", e.Message);
                    throw new FaultException<TException>(SSoapException.CreateTException(e));
                }
        }

        /// <summary>
        /// Same lookup as modifyEditablePhoneBookEntry, but the row is removed instead of changed.
        /// </summary>
        public void deleteEditablePhoneBookEntry(Int32 EntryID){
            
                try{
                    
                    OnCallReceived(ClassTrace, "OnCallReceived", SPerformanceCounterManager.CounterName.WSServerQueueTime);
                    
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);


                    DMEditablePhoneBook EditableDM = new DMEditablePhoneBook();

                    DataSetEditablePhoneBook EditableDS = new DataSetEditablePhoneBook();

                    EditableDM.fillDataSet(ref EditableDS,
                           EntryID,
                           true);

                    // Zero or several matching rows raise "Not Found" before anything is deleted.
                    if (EditableDS.EditablePhonebook.Rows.Count != 1){
                        throw new SArgumentException("Not Found");
                    }
                    
                    DataSetEditablePhoneBook.EditablePhonebookRow editableRow =
                    (DataSetEditablePhoneBook.EditablePhonebookRow)EditableDS.EditablePhonebook.Rows[0];
                    
                    // DataRow.Delete only marks the row as deleted; the following updateDataSet
                    // writes the removal to storage.
                    editableRow.Delete();

                    EditableDM.updateDataSet(EditableDS);
                }
                catch(Exception e){
                    
                    ClassTrace.TraceError("OnCallReceived", "Failed with {0}", e.Message);
                    throw new FaultException<TException>(SSoapException.CreateTException(e));
                }
        }
    }
}
