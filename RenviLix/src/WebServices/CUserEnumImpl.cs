/*
 * Implements the user-management operations of a WCF service: version and identity queries,
 * reading and saving a user entry, deleting a user, and locking or unlocking one. Most public
 * methods record the call with SDiagnostics, assert a caller role through SWSSecurityManager, do
 * the work, and turn any exception into a FaultException<TException> after tracing it. updateEntry
 * is the main path. In write mode it normalises the entry with ApplyAutomaticShortName, runs the
 * login, security-level and cloud-license checks, saves the row, revokes tokens of users whose
 * password changed, and raises change notifications. deleteUserEntry removes the cloud chat
 * subscription first, then local data and caches. LockUser shares the token-revocation and
 * device-unassignment steps with updateEntry.
 */
using System;
using System.Data;
using System.ServiceModel;
using System.Collections.Generic;
using System.Security.Principal;

using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.WebServices.WCFUtils;

using SWConfigDataLib.Server;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.DataView;
using SWConfigDataLib.Factories;
using SWConfigDataLib.BindingProxies;
using RenviLix.Transport;
using RenviLix.Transport.Users;
using RenviLix.Server;
using RenviLix.Server.SyncManager;
using RenviLix.Security;
using RenviLix.Server.Licensing;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement.Logging;
using System.ComponentModel.DataAnnotations;
using IpPbx.Configuration.Model.DataAnnotations;
using Newtonsoft.Json.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Cloud.RegistrationApi;
using IpPbx.Cloud.RegistrationApi.Model;
using RenviLix.Server.PowerCloud;
using IpPbx.Web.Controller;
using IpPbx.Web.Model;

namespace RenviLix.WebServices {
    [ServiceBehavior( InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = Int32.MaxValue )]
    public partial class CUserEnumImpl : Interfaces.IUserEnum {

        /// <summary>
        /// Returns at once, without recording the call or asserting any role, so it succeeds for
        /// any caller that reaches the endpoint.
        /// </summary>
        public void Ping() {
            return;
        }

        /// <summary>
        /// No role is asserted here, so any caller can read the list of versions accepted for the
        /// admin client type.
        /// </summary>
        public string[] GetSupportedClientVersions() {
            SDiagnostics.OnCallReceived( ClassTrace, "GetSupportedClientVersions" );
            ClassTrace.TraceInfo( "GetSupportedClientVersions", "()" );
            try {
                return WSConfig.GetSupportedClientVersionsStrings( WSConfig.ClientType.AdminClient );
            } catch( Exception e ) {
                ClassTrace.TraceError( "GetSupportedClientVersions", "Failed with {0}", e.Message );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );
            }
        }

        public int GetCurrentUserID() {
            SDiagnostics.OnCallReceived( ClassTrace, "GetCurrentUserID" );
            ClassTrace.TraceInfo( "GetCurrentUserID", "()" );
            try {
                // A missing role raises an exception inside the try. The caller gets it as a
                // fault, like any other error, not as a special return value.
                SWSSecurityManager.AssertCallingPrincipalRole( BuildInRoles.AccessRoleToUseThePBX );
                return SWSSecurityManager.GetCurrentIpPbxUserID();
            } catch( Exception e ) {
                ClassTrace.TraceError( "GetCurrentUserID", "Failed with {0}", e.Message );
                ClassTrace.TraceException( e, true );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );
            }
        }

        /// <summary>
        /// Returns the user ID and passes the user name back through the out parameter. When an
        /// exception is thrown, the method leaves through the fault, so UserName is never returned
        /// to the caller.
        /// </summary>
        public int GetCurrentUserName( out string UserName ) {
            SDiagnostics.OnCallReceived( ClassTrace, "GetCurrentUserName" );
            ClassTrace.TraceInfo( "GetCurrentUserName", "()" );
            try {
                SWSSecurityManager.AssertCallingPrincipalRole( BuildInRoles.AccessRoleToUseThePBX );
                int theUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
                return theUserID;
            } catch( Exception e ) {
                ClassTrace.TraceError( "GetCurrentUserName", "Failed with {0}", e.Message );
                ClassTrace.TraceException( e, true );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );
            }
        }

        public void CheckVersion() {
            SDiagnostics.OnCallReceived( ClassTrace, "CheckVersion" );
            ClassTrace.TraceInfo( "CheckVersion", "()" );
            try {
                // The client version from the current server context must be a key of the
                // supported-versions dictionary. On a mismatch the exception carries both the
                // supported list and the client's version, and the catch turns it into a fault. No
                // role is asserted.
                if(!WSConfig.GetSupportedClientVersions( WSConfig.ClientType.AdminClient ).ContainsKey( IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion ) ) {
                    throw new SConfigDataException( SMessageResources.ERR_WRONG_ADMINCLIENTVERSION, WSConfig.GetSupportedClientVersionsString( WSConfig.ClientType.AdminClient ), IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion );
                }
            } catch( Exception e ) {
                ClassTrace.TraceError( "CheckVersion", "Failed with {0}", e.Message );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );
            }
            return;
        }
        /// <summary>
        /// Turns a role check into a boolean. Only SSecurityAccessException means false. Any other
        /// failure from the assertion still reaches the client as a fault.
        /// </summary>
        public bool HasRole( BuildInRoles role ) {
            try {
                SDiagnostics.OnCallReceived( ClassTrace, "HasRole" );
                SWSSecurityManager.AssertCallingPrincipalRole( role );
                return true;
            } catch( SSecurityAccessException ) {
                return false;
            } catch( Exception e ) {
                ClassTrace.TraceError( "HasRole", "Failed with {0}", e.Message );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );
            }
        }

        public string[] GetPossibleIpPbxUserNames() {
            try {
                SDiagnostics.OnCallReceived( ClassTrace, "GetPossibleIpPbxUserNames" );
                return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
            } catch( Exception e ) {
                ClassTrace.TraceError( "GetPossibleIpPbxUserNames", "Failed with {0}", e.Message );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );
            }
        }

        public TimeSpan GetServerRequestTimeOut() {
            try {
                SDiagnostics.OnCallReceived( ClassTrace, "GetServerRequestTimeOut" );
                return SCommon.GetServerRequestTimeOut( ClassTrace );
            } catch( Exception e ) {
                ClassTrace.TraceError( "GetServerRequestTimeOut", "Failed with {0}", e.Message );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );
            }
        }

        public void Clear( Guid RowId ) {
            try {
                SDiagnostics.OnCallReceived( ClassTrace, "Clear" );
                // Drops the data set stored under RowId from the shared DataRowStore singleton. No
                // caller role is asserted before removal.
                DataRowStore.Instance.RemoveDataSet( RowId );
            } catch( Exception e ) {
                ClassTrace.TraceError( "Clear", "Failed with {0}", e.Message );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );
            }
        }

        public TOrderBy[] getOrderByList() {
            try {
                SDiagnostics.OnCallReceived( ClassTrace, "getOrderByList" );
                SWSSecurityManager.AssertCallingPrincipalRole( accessRoles );
                // The order-by list comes from the Users table of a fresh, empty DataSetUser, so
                // it reflects the table's columns and not any stored data.
                return TOrderBy.CreateTransportOrderByList( OrderByFactory.generateCompleteOrderByList( new DataSetUser().Users ) );
            } catch( Exception e ) {
                ClassTrace.TraceError( "getOrderByList", "Failed with {0}", e.Message );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );
            }
        }

        public TValueList[] getValueLists( uint ValueLists ) {
            ClassTrace.TraceInfo( "getValueLists", "invoked" );
            try {
                SDiagnostics.OnCallReceived( ClassTrace, "getValueLists" );
                SWSSecurityManager.AssertCallingPrincipalRole( accessRoles );
                // The uint from the client is cast straight to the DMUser.ValueLists enum. The
                // value is not range-checked before being passed to DMUser.
                return TValueList.GetTransport( new DMUser().getValueLists( ( DMUser.ValueLists )ValueLists ) );
            } catch( Exception e ) {
                ClassTrace.TraceError( "getValueLists", "Failed with {0}", e.Message );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );
            }
        }

        /// <summary>
        /// validateAndSave picks the mode. When true, the entry is validated, written, and reloaded
        /// into entry. When false, the stored user with entry.m_UserID is only read into entry. In
        /// both modes entry is passed by ref and comes back with its secure values hidden by the
        /// finally block.
        /// </summary>
        public void updateEntry( ref TUserEnum.TUserEntry entry, bool validateAndSave ) {
            ClassTrace.TraceInfo( "updateEntry", "(UserID: {0})", entry.m_UserID );
            DataSetUser theDataSet = null;
            DataSetUser.UsersRow theRow = null;
            try {
                SDiagnostics.OnCallReceived( ClassTrace, "updateEntry" );
                // Saving needs writeRoles, while reading needs only accessRoles.
                if( validateAndSave ) SWSSecurityManager.AssertCallingPrincipalRole( writeRoles ); else SWSSecurityManager.AssertCallingPrincipalRole( accessRoles );
                DMUser theDM = new DMUser();
                if( validateAndSave ) {
                    // This is the same version gate as CheckVersion, applied only to saves.
                    if( !WSConfig.GetSupportedClientVersions( WSConfig.ClientType.AdminClient ).ContainsKey( IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion ) ) {
                        throw new SConfigDataException( SMessageResources.ERR_WRONG_ADMINCLIENTVERSION, WSConfig.GetSupportedClientVersionsString( WSConfig.ClientType.AdminClient ), IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion );
                    }
                    // The short name and feature profile are normalised before the entry is bound
                    // to a row, so the adjusted values are what gets validated and stored.
                    ApplyAutomaticShortName( entry );
                    ValidateLogin( entry );
                    ClassTrace.TraceInfo( "Writing UserEntry" );
                    // The entry arrives with secure values hidden. They are restored before
                    // binding so the row does not receive the hidden form, and the finally block
                    // hides them again.
                    StringHide.RevertSecureRelevantValues( entry );
                    theRow = entry.GetBoundDataRow( false );
                    byte oldPasswordPolicyEnabled = theRow.PasswordPolicyEnabled;
                    UserEnumChangeDetector theDetector = new UserEnumChangeDetector( theRow, entry );
                    theRow = entry.GetBoundDataRow( true );
                    theDataSet = entry.GetBoundDataSet();
                    Dictionary<int, short> securityLevelsByField = new DMSecurity().GetRequiredSecurityLevels();
                    Boolean securityLockout, securityConcurrentWrite;
                    // This reports the highest security level that the changed fields require for
                    // the calling user. It also sets two flags: one for a concurrent change and
                    // one for a lockout.
                    short theMaxSecurityLevelRequired = theDM.GetMaxSecurityLevelRequired( theDataSet, securityLevelsByField, SWSSecurityManager.GetCurrentIpPbxUserID(),
                                                                                           out securityLockout, out securityConcurrentWrite );
                    // A concurrent change is checked before a lockout. Both raise ACCESSMINLEVEL,
                    // and only the message tells them apart.
                    if( securityConcurrentWrite ) {
                        throw new SSecurityAccessException( SSecurityAccessException.AccessErr.ACCESSMINLEVEL, SMessageResources.SE_CONCURRENTCHANGE );
                    }
                    if( securityLockout ) {
                        throw new SSecurityAccessException( SSecurityAccessException.AccessErr.ACCESSMINLEVEL, SMessageResources.SE_ACCESSMINLEVEL );
                    }
                    SWSSecurityManager.CheckForSecurityLevel( theMaxSecurityLevelRequired );
                    // Only a change to a value other than 2 needs the extended security role. For
                    // example, 0 to 1 needs the role, 1 to 2 does not, and an unchanged value
                    // never does.
                    if( oldPasswordPolicyEnabled != theRow.PasswordPolicyEnabled && theRow.PasswordPolicyEnabled != 2 ) {
                        SWSSecurityManager.AssertCallingPrincipalRole( BuildInRoles.AccessRoleExtendedSecurityLevel24 );
                    }
                    ValidateFeatureProfile( entry );
                    ValidateInternalNumbers( entry );
                    // This second login check skips an empty login string as well as a null one.
                    if( ( !entry.m_Login_Is_Null ) && ( !String.IsNullOrEmpty( entry.m_Login ) ) && ( !new LoginAttribute( false ).IsValid( entry.m_Login ) ) ) {
                        throw new SArgumentException( SMessageResources.SE_LOGIN_HAS_WRONG_FORM );
                    }
                    // The logins whose passwords change are collected from the row before
                    // updateDataSet writes it.
                    List<String> usersToUpdatePassword = theDM.CreateUserPasswordChangeSetForRow( theRow );
                    var theResult = theDM.updateDataSet( theRow );
                    foreach( String loginNameToReset in usersToUpdatePassword ) {
                        // The cached principal is looked up first under the "ippbx:"-prefixed
                        // identity and then under the bare login name.
                        SPrincipal theUserPrincipal = SLoginManager.GetCachedPrincipal( new GenericIdentity( "ippbx:" + loginNameToReset ) );
                        if( theUserPrincipal == null ) {
                            theUserPrincipal = SLoginManager.GetCachedPrincipal( new GenericIdentity( loginNameToReset ) );
                        }
                        ClassTrace.TraceInfo( "updateEntry", "User principal of {0} has to be reseted", loginNameToReset );
                        if( theUserPrincipal != null ) {
                            ClassTrace.TraceInfo( "updateEntry", "Principal reseted" );
                            theUserPrincipal.RevokeAllTokens();
                        } else {
                            // When no cached principal is found, the token reference is deleted by
                            // theRow.UserID, the user being saved, rather than by the login name
                            // in the loop.
                            new SecurityDataAdapter().DeleteUserTokenReference( theRow.UserID );
                            ClassTrace.TraceInfo( "updateEntry", "Principal not found" );
                            SLoginManager.TraceVerbosePrincipalCache( ClassTrace );
                        }
                    }
                    // A row deleted by the save cannot initialise the entry, so the caller gets a
                    // blank entry instead. Otherwise the entry is refreshed from the saved row.
                    if( theRow.RowState == DataRowState.Deleted ) {
                        entry = new TUserEnum.TUserEntry();
                    }
                    else {
                        entry.Init( theRow );
                    }
                    theDetector.detectChanges( theRow );
                    // Notifications run only when updateDataSet reports at least one written row.
                    // A save that changes nothing skips them.
                    if( theResult > 0 ) {
                        SyncManager.EnqueueSendUpdateMessage();
                        Server.PhonebookManager.PhonebookManager.SetDirty();
                        if( theDetector.IsPhonebookReloadRequired ) {
                            UserNotifyQueue.NotifyPhonebookReload();
                        }
                        // The null-conditional call skips the counter update when no license
                        // broker is available.
                        CloudLicenseBroker.Get()?.UpdatePerformanceCounter();
                        SLoginManager.GetAllFederatedPrincipals().ForEach( x => x.ResetGroupList() );
                        ObjectNames.AddUserName( theRow.UserID, theRow.Name );

                        // Saving a user as locked also unassigns their LORVENIA devices, the same as
                        // LockUser does.
                        if( !entry.m_Locked_Is_Null && entry.m_Locked ) {
                            ClassTrace.TraceInfo( "updateEntry", "unassign LORVENIA devices from locked user" );
                            Server.SystemPhones.Provisioning.OnDeleteUser( entry.m_UserID );
                        }
                    }

                    // This runs after every successful save, even when no row was written.
                    CurrentTechnicalContact.OnUserUpdated( entry.m_UserID );
                } else {
                    ClassTrace.TraceInfo( "Reading UserEntry" );
                    try {
                        // Any failure to get a bound data set is swallowed, and an empty
                        // DataSetUser is used for the lookup instead.
                        theDataSet = entry.GetBoundDataSet();
                    } catch {
                        theDataSet = new DataSetUser();
                    }
                    entry.Init( theDM.selectSingleEntry( ref theDataSet, entry.m_UserID, false ) );
                }
                return;

            } catch( Exception e ) {

                // Pending changes on the data set are rolled back only if the data set was
                // obtained before the failure. A failure before binding leaves nothing to reject.
                if( theDataSet != null ) theDataSet.RejectChanges();
                ClassTrace.TraceError( "updateEntry", "Failed with {0}", e.Message );
                ClassTrace.TraceExceptionStackTraceOnVerbose( e );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );

            } finally {
                // The finally block runs on success and on failure in both modes, so read results
                // are also returned with secure values hidden.
                if( entry != null ) {
                    StringHide.HideSecureRelevantValues( entry );
                }
            }
        }

        private static void ValidateLogin( TUserEnum.TUserEntry entry ) {
            // A null login passes. Any other value, including an empty one, must satisfy
            // LoginAttribute(false).
            if( ! entry.m_Login_Is_Null && !new LoginAttribute( false ).IsValid( entry.m_Login ) ) {
                throw new SArgumentException( SMessageResources.SE_LOGIN_HAS_WRONG_FORM );
            }
        }

        private static void ValidateFeatureProfile( TUserEnum.TUserEntry entry ) {
            // The license broker decides whether this user may take the chosen feature profile.
            // The service-user flag is passed because service users are treated differently in
            // ApplyAutomaticShortName.
            if( !CloudLicenseBroker.Get().CanAssignUserOnFeatureProfile( entry.m_UserID, entry.m_FeatureProfileID, IsServiceUser( entry ) ) ) {
                throw new SArgumentException( SMessageResources.SE_EXCEED_CLOUD_LICENSE_HANDLING_USERS );
            }
        }

        private static void ValidateInternalNumbers( TUserEnum.TUserEntry entry ) {
            // activeIds is passed by ref on every call, so the broker can carry a running count
            // across all internal numbers of this entry. The first refused number throws, using
            // the broker's message or, if it gives none, the default active-identities message.
            int activeIds = 0;

            foreach( TInternalNumberEnum.TInternalNumberEntry intNumberEntry in entry.m_TInternalNumberEnum.InternalNumbersEntries ) {
                SMessageResources? errorMessage;
                if( !CloudLicenseBroker.Get().CanCreateInternalNumber( entry.m_UserID, intNumberEntry.m_Number, ref activeIds, out errorMessage ) ) {
                    throw new SArgumentException( errorMessage.GetValueOrDefault( SMessageResources.SE_EXCEED_CLOUD_LICENSE_HANDLING_ACTIVE_IDENTITIES ) );
                }
            }
        }

        private static void ApplyAutomaticShortName( TUserEnum.TUserEntry entry ) {
            // This captures whether the client sent "routing" before the recomputation below. The
            // feature-profile step then sees the sent value. For example, "routing" with IpPbx
            // login allowed is cleared to null, but hasShortNameRouting stays true.
            bool hasShortNameRouting = "routing".Equals( entry.m_ShortName );

            // Only the value is set to false here. m_FederatedLoginAllowed_Is_Null is left
            // unchanged, so the branch below that tests it still sees the flag as null.
            if (entry.m_FederatedLoginAllowed_Is_Null) {
                entry.m_FederatedLoginAllowed = false;
            }

            // A null short name or "routing" is recomputed. Any login method, a LAN phone PIN,
            // auto login, a LORVENIA phone device or a federated identity clears it to null. Only a
            // user with none of these gets "routing". A record with no user ID skips both device
            // lookups and counts as having neither.
            if (entry.m_ShortName_Is_Null || "routing".Equals(entry.m_ShortName)) {

                bool hasLORVENIAPhone = false;
                if (!entry.m_UserID_Is_Null) {
                    hasLORVENIAPhone = new LorveniaDataAdapter().HasUserPhoneDevices(entry.m_UserID);
                }

                bool hasFederatedIdentity = false;
                if (!entry.m_UserID_Is_Null) {
                    hasFederatedIdentity = new FederationDataAdapter().HasFederatedIdentity(entry.m_UserID);
                }

                // The branches are tested in order, and each clearing branch does the same thing.
                // So the first enabled login method decides, and a short name other than null or
                // "routing" is never touched.
                if( (!entry.m_IpPbxLoginAllowed_Is_Null) && entry.m_IpPbxLoginAllowed ) { entry.m_ShortName_Is_Null = true; entry.m_ShortName = null; }
                else if( ( !entry.m_WindowsLoginAllowed_Is_Null ) && entry.m_WindowsLoginAllowed ) { entry.m_ShortName_Is_Null = true; entry.m_ShortName = null; }
                else if( ( !entry.m_SIPLoginAllowed_Is_Null ) && entry.m_SIPLoginAllowed ) { entry.m_ShortName_Is_Null = true; entry.m_ShortName = null; }
                else if( ( !entry.m_FederatedLoginAllowed_Is_Null ) && entry.m_FederatedLoginAllowed ) { entry.m_ShortName_Is_Null = true; entry.m_ShortName = null; }
                else if( ( !entry.m_LanPhonePin_Is_Null ) ||
                         entry.m_AutoLogin ||
                         hasLORVENIAPhone ||
                         hasFederatedIdentity ) { entry.m_ShortName_Is_Null = true; entry.m_ShortName = null; }
                else {
                    entry.m_ShortName = "routing";
                    entry.m_ShortName_Is_Null = false;
                }
            }
            // The global ID of the empty-profile import is looked up once and used in both
            // branches below.
            var featureProfileAdapter = new FeatureProfileDataAdapter();
            var deactivatedProfileId = featureProfileAdapter.GetGlobalId( FeatureProfileImport.EmptyPofileId );
            if( IsServiceUser( entry ) ) {
                // Service users are moved to that profile only when the lookup returns a non-zero
                // ID. Otherwise their profile is kept.
                if( deactivatedProfileId != 0 ) {
                    entry.m_FeatureProfileID = deactivatedProfileId;
                }
            }
            else {
                // A non-service user sent with "routing" who is still on that profile is moved to
                // the configured default profile if the license broker allows it. Otherwise the
                // user goes to the deactivated profile.
                if( deactivatedProfileId == entry.m_FeatureProfileID && hasShortNameRouting ) {
                    int defaultFeatureProfileId = ( int )new DMGlobalConfig().ReadGlobalConfigItem( "CDS", "GlobalConfig", "DefaultFeatureProfile", 1, false );
                    if( CloudLicenseBroker.Get().CanAssignUserOnFeatureProfile( entry.m_UserID, defaultFeatureProfileId, false ) ) {
                        entry.m_FeatureProfileID = defaultFeatureProfileId;
                    }
                    else {
                        entry.m_FeatureProfileID = featureProfileAdapter.GetGlobalId( FeatureProfileImport.DeactivatedPofileId );
                    }
                }
            }
        }

        /// <summary>
        /// Deletion needs the data-admin role. The cloud chat subscription is removed first, so a
        /// cloud failure stops everything before any local change. The device, voicemail and
        /// federated-contact removals that follow run before the user row is written, and the catch
        /// does not undo them if a later step fails.
        /// </summary>
        public void deleteUserEntry( int UserID ) {
            ClassTrace.TraceInfo( "deleteUserEntry", "invoked" );
            DataSetUser theDataSet = null;
            try {
                SDiagnostics.OnCallReceived( ClassTrace, "deleteUserEntry" );
                SWSSecurityManager.AssertCallingPrincipalRole( WCFUtils.SCommon.RequiredRole_DataAdmin );

                OnDeleteRemoteServiceUser( UserID );

                Server.SystemPhones.Provisioning.OnDeleteUser( UserID );

                IEnumerable<Guid> recordedVoicemailList;
                new VoiceMessageDataAdapter().DeleteVoiceMessages( UserID, out recordedVoicemailList );

                new UserDataAdapter().DeleteDefaultFederatedContactsOfUser(UserID);

                var theDM = new DMUser();
                theDataSet = new DataSetUser();
                // The user row must exist. All child tables are then loaded so their rows can be
                // deleted in the same update.
                DataSetUser.UsersRow theRow = theDM.selectSingleEntry( ref theDataSet, UserID, true );
                // The name is read before Delete, because a deleted DataRow no longer gives access
                // to its current values, and the name is needed for the change notification.
                String theName = theRow.Name;
                theDM.fillDataSetWithChildData( ref theDataSet, theRow, DMUser.SubtableNames.ALL );

                // Child rows are marked deleted before the parent row, and all of them are written
                // together by the single updateDataSet call below.
                foreach( DataSetUser.UserSituationsRow theChildRow in theRow.GetUserSituationsRows() ) {
                    theChildRow.Delete();
                }
                foreach( DataSetUser.UserNTAccountsRow theChildRow in theRow.GetUserNTAccountsRows() ) {
                    theChildRow.Delete();
                }
                foreach( DataSetUser.PhoneBookRow theChildRow in theRow.GetPhoneBookRows() ) {
                    theChildRow.Delete();
                }
                foreach( DataSetUser.SignalRelationsRow theChildRow in theRow.GetSignalRelationsRows() ) {
                    theChildRow.Delete();
                }
                theRow.Delete();

                theDM.updateDataSet( theDataSet );

                ClassTrace.TraceInfo( "Done" );
                // Caches, device lists, phonebook and sync state are updated only after the
                // database delete succeeds.
                UserEnumChangeDetector.OnDeleteUser( ClassTrace, UserID, theName );
                SLoginManager.RemovePrincipalFromCache( UserID );
                RenviLix.Server.Devices.DeviceListManager.RemoveAllUserDevices( UserID );
                Server.PhonebookManager.PhonebookManager.SetDirty();
                SyncManager.EnqueueSendUpdateMessage();
                Server.UserSync.FederatedIdentityImporter.OnDeleteUser( UserID );
                ChangeManager.NotifyUserStaticChanged( UserID, null, true, false, false );
            } catch( Exception e ) {
                ClassTrace.TraceError( "deleteUserEntry", "Failed with {0}", e.Message );
                ClassTrace.TraceException( e, true );
                throw new FaultException<TException>( SSoapException.CreateTException( e ) );
            }
        }

        private static void OnDeleteRemoteServiceUser( int UserID ) {

            try {
                var clientAdapter = new MobileClientDataAdapter();
                // Only a user whose chat configuration has a ChatUserId that parses as a Guid has
                // a cloud subscription to remove. Anyone else passes through without contacting
                // the cloud.
                var clientConfig = clientAdapter.GetChatConfiguration( UserID );
                if (clientConfig != null) {
                    Guid chatUserId;
                    if( clientConfig != null && Guid.TryParse( clientConfig.ChatUserId, out chatUserId ) ) {
                        //  Connect to register API and check if it is connected
                        using( PbxRegisterApi api = new PbxRegisterApi( true ) ) {
                            if( !api.Connected ) {
                                throw new SSystemException( "Cannot delete user because no connection to cloud services." );
                            } else {
                                // .Result blocks until the cloud call finishes. A failure inside
                                // the task arrives as an AggregateException.
                                bool success = api.DeleteOperatorUserSubscription( chatUserId ).Result;

                                //  if operation was not successful, throw an exception 
                                if( !success ) {
                                    throw new SSystemException( "Cannot delete user because user could not be deleted in cloud services." );
                                }
                            }
                        }
                    }
                }
            } catch( AggregateException ae ) {
                // Nested aggregates are merged into one flattened AggregateException, which
                // deleteUserEntry then wraps into a fault.
                throw ae.Flatten();
            }
        }
        public void LockUser(int userID, bool value) {
            try {
                SDiagnostics.OnCallReceived(ClassTrace, "LockUser");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.AccessRoleToAllowToLockUsers);
                ClassTrace.TraceInfo("LockUser", "(UserID: {0}, value: {1})", userID, value);
                string loginName;
                // SLoginManager sets the lock state and returns the login name, which is then used
                // to find and revoke the cached principal in the same two-step lookup as
                // updateEntry.
                SLoginManager.LockUser(userID, value, out loginName);
                SPrincipal theUserPrincipal = SLoginManager.GetCachedPrincipal(new GenericIdentity("ippbx:" + loginName));
                if (theUserPrincipal == null) {
                    theUserPrincipal = SLoginManager.GetCachedPrincipal(new GenericIdentity(loginName));
                }
                ClassTrace.TraceInfo("LockUser", "User principal of {0} has to be reseted", loginName);
                if (theUserPrincipal != null) {
                    ClassTrace.TraceInfo("LockUser", "Principal reseted");
                    theUserPrincipal.RevokeAllTokens();
                }
                else {
                    new SecurityDataAdapter().DeleteUserTokenReference(userID);
                }
                // Failed login attempts are reset on both locking and unlocking.
                SLoginManager.ResetFailedLoginAttempts(userID);
                // Only locking unassigns LORVENIA devices. Unlocking does not restore them.
                if (value) {
                    ClassTrace.TraceInfo("LockUser", "unassign LORVENIA devices from locked user");
                    Server.SystemPhones.Provisioning.OnDeleteUser(userID);
                }
                ClassTrace.TraceInfo("LockUser", "done");
            } catch (Exception e) {
                ClassTrace.TraceError("LockUser", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
    }
}
