/*
 * Stores and reads federation settings and directory-synced data through Entity Framework
 * contexts. CreateGlobalSettingsContext holds endpoints, identity-import configurations and stored
 * credentials, while CreateContext holds users, federated identities, the federation log,
 * appointments, contacts and contact numbers; methods that need both open one after the other, or
 * side by side in SetServiceCredentials, and save each separately. Identity sync goes through
 * CreateOrReplaceIdentity, which maps a directory object to a local user by e-mail address, then
 * UpdateUserByFederatedIdentity, which copies address and display name across. Appointment and
 * contact sync rewrite the stored rows for one user object id and report the changed row ids back
 * to the caller. Most public methods pass any exception through HandleException and rethrow it;
 * the clear methods and PutContacts trace the failure and return false instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using VelbeNo.Certificate;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbxCDSSharedLib;
using SWConfigDataSharedLib.Enum;
using SWConfigDataSharedLib.Exceptions;

using SWConfigDataSharedLib.Helpers;
using SWConfigDataSharedLib.Model;
using SWConfigDataSharedLib.Security;

using SWConfigDataSharedLib.Services.DirectoryService;
using SWConfigDataSharedLib.Tracing;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Interfaces;
using IpPbx.Configuration.Model.Parameters;
using ActionOnRemovedFederationIdentity = IpPbx.Configuration.Model.Entities.ActionOnRemovedFederationIdentity;
using CredentialsStatus = IpPbx.Configuration.Model.Entities.CredentialsStatus;
using FederationEndpointType = IpPbx.Configuration.Model.Entities.FederationEndpointType;
using PresenceStatusSyncMode = IpPbx.Configuration.Model.Entities.PresenceStatusSyncMode;

namespace IpPbx.Configuration.Controller.Adapter
{
   /// <summary>
   /// Each public method opens its own short-lived context, so entities it returns are no longer
   /// tracked and later changes to them are not saved.
   /// </summary>
   public class FederationDataAdapter:Common.Controller
   {
      public FederationDataAdapter()
      {
      }

      /// <summary>
      /// The connection string goes to the base constructor and is also assigned to
      /// ConnectionString directly.
      /// </summary>
      public FederationDataAdapter( string connectionString ) : base( connectionString )
      {

         ConnectionString = connectionString;
      }

      /// <summary>
      /// Inserts the endpoint and maybe an import configuration in one SaveChanges call, so both
      /// inserts are written together or the exception is passed through HandleException.
      /// </summary>
      public void AddFederationEndpoint( FederationEndpoint config )
      {
         try
         {
            using ( var context = CreateGlobalSettingsContext() )
            {
               context.FederationEndpoints.Add( config );
               // The existence check looks only at MsEntraIdGraph rows, while the row it inserts
               // takes the new endpoint's type. For example, adding an ExchangeOnline endpoint
               // while no MsEntraIdGraph import row exists inserts an ExchangeOnline import row
               // with the default removal action.
               if ( !context.FederationIdentityImportConfigurations.Any( x => x.EndpointType == FederationEndpointType.MsEntraIdGraph ) )
                  context.FederationIdentityImportConfigurations.Add( new FederationIdentityImportConfiguration()
                  {
                     EndpointType = config.EndpointType,
                     RemoveVelvodexWareUserOnDeletedFederationIdentity = ActionOnRemovedFederationIdentity.TryDeleteVelvodexWareUser,
                  } );
               context.SaveChanges();
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Changes the function switches on the first MsEntraIdGraph endpoint only. If no such
      /// endpoint exists, nothing is changed, SaveChanges writes no rows and no error is raised.
      /// </summary>
      public void SetFederationEndpointFunctions( bool authentication, bool calendarSync, bool contactSync, PresenceStatusSyncMode mode )
      {
         try
         {
            using ( var context = CreateGlobalSettingsContext() )
            {
               var endpoint = context.FederationEndpoints.FirstOrDefault( x => x.EndpointType == FederationEndpointType.MsEntraIdGraph );
               if ( endpoint != null )
               {
                  endpoint.PresenceSyncMode = mode;
                  endpoint.AuthenticationEnabled = authentication;
                  endpoint.CalendarSyncEnabled = calendarSync;
                  endpoint.ContactSyncEnabled = contactSync;
               }

               context.SaveChanges();
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }

      }

      /// <summary>
      /// Creates or updates the endpoint row for config.EndpointType and its import configuration,
      /// then writes the display-name sync flag into the other database. The two contexts are saved
      /// separately, so an exception in the second block leaves the endpoint changes already
      /// stored.
      /// </summary>
      public void PutFederationConfiguration( FederationEndpointConfiguration config )
      {
         try
         {
            using ( var context = CreateGlobalSettingsContext() )
            {
               // The endpoint type serves as the key: at most one row per type is looked up and
               // updated, and a missing row is added.
               var entity = context.FederationEndpoints.FirstOrDefault( x => x.EndpointType == config.EndpointType );
               if ( entity == null )
               {
                  // DbSet.Add returns the added entity, so the following assignments work the same
                  // for new and existing rows.
                  entity = context.FederationEndpoints.Add( new FederationEndpoint()
                  {
                     EndpointType = config.EndpointType,
                     ApplicationId = config.ApplicationId
                  } );
               }

               entity.ApplicationId = config.ApplicationId;
               entity.UserSynchronization = config.UserSynchronization;
               entity.Enabled = config.Enabled;
               entity.MetadataDocument = config.MetadataDocument;
               entity.DomainId = config.DomainId;
               // A null Graph API address falls back to the fixed default address.
               // GetFederationConfiguration applies the same fallback when reading, so callers see
               // a value in both directions.
               entity.GraphApiUrl = config.GraphApiUrl ?? "https://graph.microsoft.com";
               // A null display name falls back to the enum name; an endpoint of type
               // ExchangeOnline with no name is stored as "ExchangeOnline".
               entity.DisplayName = config.DisplayName ?? config.EndpointType.ToString();
               entity.AuthenticationEnabled = config.AuthenticationEnabled;
               entity.ContactSyncEnabled = config.ContactSyncEnabled;
               entity.PresenceSyncMode = config.PresenceSyncMode;
               entity.CalendarSyncEnabled = config.CalendarSyncEnabled;

               // This first save writes the endpoint row before the import configuration is looked
               // up and before other endpoints are disabled.
               context.SaveChanges();

               // A null SyncConfiguration leaves any stored import configuration as it is. A
               // non-null one updates the row for this type, or creates it when it is missing.
               if ( config.SyncConfiguration != null )
               {
                  var syncConfigurationvar = context.FederationIdentityImportConfigurations.FirstOrDefault( x => x.EndpointType == config.EndpointType );
                  if ( syncConfigurationvar == null )
                     syncConfigurationvar = context.FederationIdentityImportConfigurations.Add( new FederationIdentityImportConfiguration() { EndpointType = config.EndpointType } );

                  syncConfigurationvar.RemoveVelvodexWareUserOnDeletedFederationIdentity = config.SyncConfiguration.RemoveVelvodexWareUserOnDeletedFederationIdentity;
               }

               // Enabling one endpoint disables every endpoint of another type, so
               // GetEnabledFederationEndpoint finds at most the one just enabled. Saving with
               // Enabled false leaves the other endpoints unchanged.
               if ( entity.Enabled )
                  context.FederationEndpoints.Where( x => x.EndpointType != entity.EndpointType )
                     .ToList()
                     .ForEach( x => x.Enabled = false );

               context.SaveChanges();
            }

            // The display-name sync switch lives in a GlobalConfigItems row (section CDS,
            // subsection Federation, key SyncDisplayName) in the other database. It is only
            // overwritten when that row exists and already holds an integer; it is never created
            // here.
            using ( var context = CreateContext() )
            {
               var item = context.GlobalConfigItems.FirstOrDefault( x => x.Section == "CDS" && x.SubSection == "Federation" && x.KeyName == "SyncDisplayName" );
               if ( item != null )
               {
                  if ( item.ValueInt.HasValue )
                  {
                     // Stores 1 for true and 0 for false; GetFederationConfiguration reads only
                     // the value 1 as true.
                     item.ValueInt = config.SyncFederatedDisplayNames ? 1 : 0;
                     context.SaveChanges();
                  }
               }
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Builds the configuration for one endpoint type as a single projection. The import
      /// configuration and stored credentials are read as nested subqueries. The credentials status
      /// and the presence telemetry come from the caller and are copied in unchanged, not read from
      /// the database.
      /// </summary>
      public FederationEndpointConfiguration GetFederationConfiguration( FederationEndpointType type, IpPbx.Configuration.Model.Entities.CredentialsStatus credentialsStatus, ServiceTelemetry presenceSyncServiceTelemetry )
      {
         try
         {
            FederationEndpointConfiguration returnValue = null;
            using ( var context = CreateGlobalSettingsContext() )
            {
               // Inside the projection, the ?? fallbacks and the nested FirstOrDefault calls are
               // translated into SQL. A missing credentials row yields a null
               // ServiceCredentialsInfo, and a missing import row yields a null SyncConfiguration,
               // which is filled in below.
               var query = context.FederationEndpoints.Where( x => x.EndpointType == type )
                  .Select( x => new FederationEndpointConfiguration()
                  {
                     EndpointType = x.EndpointType,
                     ApplicationId = x.ApplicationId,
                     Enabled = x.Enabled,
                     MetadataDocument = x.MetadataDocument,
                     DomainId = x.DomainId,
                     UserSynchronization = x.UserSynchronization,
                     GraphApiUrl = x.GraphApiUrl ?? "https://graph.microsoft.com",
                     DisplayName = x.DisplayName ?? x.EndpointType.ToString(),
                     SyncConfiguration = context.FederationIdentityImportConfigurations.Where( y => y.EndpointType == type ).Select( y => new SyncConfiguration()
                     {
                        RemoveVelvodexWareUserOnDeletedFederationIdentity = y.RemoveVelvodexWareUserOnDeletedFederationIdentity
                     } ).FirstOrDefault(),
                     ServiceCredentialsInfo = context.ServiceCredentialView
                        .Where( y => y.Id == x.CredentialsId )
                        .Select( y => new CredentialsConfigurationInfo()
                        {
                           Username = y.UserName,
                           CredentialsStatus = credentialsStatus,
                           CredentialType = y.CredentialType,
                           CertificateExpirationDate = y.ExpirationDate,
                           CertificateThumbprint = y.CertificateThumbprint
                        } ).FirstOrDefault(),
                     AuthenticationEnabled = x.AuthenticationEnabled,
                     CalendarSyncEnabled = x.CalendarSyncEnabled,
                     ContactSyncEnabled = x.ContactSyncEnabled,
                     PresenceSyncMode = x.PresenceSyncMode
                  } );

               // Yields null when no endpoint of the requested type is stored.
               returnValue = query.FirstOrDefault();

               // A missing import configuration is reported as the TryDeleteVelvodexWareUser
               // default, the same default GetFederationSyncConfiguration stores.
               if ( returnValue != null &&
                    returnValue.SyncConfiguration == null )
                  returnValue.SyncConfiguration = new SyncConfiguration() { RemoveVelvodexWareUserOnDeletedFederationIdentity = ActionOnRemovedFederationIdentity.TryDeleteVelvodexWareUser };

               if ( returnValue != null )
               {
                  returnValue.PresenceSyncServiceTelemetry = presenceSyncServiceTelemetry;
               }
            }

            // Without an endpoint, the method returns null before the second database is opened.
            if ( returnValue == null )
               return null;

            // SyncFederatedDisplayNames is set only when the SyncDisplayName row exists and holds
            // an integer. A value of 1 gives true, any other value such as 0 or 2 gives false, and
            // a missing row leaves the property at its default.
            using ( var context = CreateContext() )
            {
               var item = context.GlobalConfigItems.FirstOrDefault( x => x.Section == "CDS" && x.SubSection == "Federation" && x.KeyName == "SyncDisplayName" );
               if ( item != null )
               {
                  if ( item.ValueInt.HasValue )
                  {
                     returnValue.SyncFederatedDisplayNames = item.ValueInt == 1;
                  }
               }
            }

            return returnValue;
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Gets or creates the import configuration for a type. The first call for a type inserts a
      /// row with the default removal action and returns an equal object; later calls read the
      /// stored row.
      /// </summary>
      public SyncConfiguration GetFederationSyncConfiguration( FederationEndpointType type )
      {
         try
         {
            using ( var context = CreateGlobalSettingsContext() )
            {
               var query = context.FederationIdentityImportConfigurations.Where( x => x.EndpointType == type ).Select( x => new SyncConfiguration()
               {
                  RemoveVelvodexWareUserOnDeletedFederationIdentity = x.RemoveVelvodexWareUserOnDeletedFederationIdentity
               } );

               // Projects to a new SyncConfiguration, so the caller cannot change the stored row
               // through the returned object.
               var returnValue = query.FirstOrDefault();
               if ( returnValue != null )
                  return returnValue;

               context.FederationIdentityImportConfigurations.Add( new FederationIdentityImportConfiguration()
               {
                  EndpointType = type,
                  RemoveVelvodexWareUserOnDeletedFederationIdentity = ActionOnRemovedFederationIdentity.TryDeleteVelvodexWareUser,
               } );

               context.SaveChanges();

               return new SyncConfiguration() { RemoveVelvodexWareUserOnDeletedFederationIdentity = ActionOnRemovedFederationIdentity.TryDeleteVelvodexWareUser };
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Returns false when no endpoint of the type exists. Only the endpoint row is removed; its
      /// import configuration and any credentials row referenced by CredentialsId are left in place
      /// by this method.
      /// </summary>
      public bool DeleteFederationConfiguration( FederationEndpointType type )
      {
         try
         {
            using ( var context = CreateGlobalSettingsContext() )
            {
               var entity = context.FederationEndpoints.FirstOrDefault( x => x.EndpointType == type );
               if ( entity == null )
                  return false;

               context.FederationEndpoints.Remove( entity );
               context.SaveChanges();

               return true;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Replaces the stored credentials of one endpoint with a password or a newly generated
      /// certificate. It returns false, with nothing written, when the endpoint type has no row.
      /// The certificate row is saved in the second context before the credentials are saved in the
      /// first, so the two writes are not one transaction.
      /// </summary>
      public bool SetServiceCredentials( X509Certificate2 encryptionCert, FederationEndpointType federationEndpointType, CredentialsConfiguration credentialsConfiguration )
      {
         try
         {
            using ( var context = CreateGlobalSettingsContext() )
            using ( var subContext = CreateContext() )
            {
               var endpoint = context.FederationEndpoints.FirstOrDefault( x => x.EndpointType == federationEndpointType );
               if ( endpoint == null )
                  return false;

               // Only marks the old credentials row for deletion. The removal is written by the
               // SaveChanges call further down, together with the insert of the new row.
               if ( endpoint.CredentialsId.HasValue )
                  context.CredentialsList.RemoveRange( context.CredentialsList.Where( x => x.Id == endpoint.CredentialsId.Value ) );

               // A null user name is stored as "None", so the column always receives a value,
               // including certificate credentials that have no user name.
               var credentials = new Credentials()
               {
                  UserName = credentialsConfiguration.Username ?? "None",
                  CredentialType = credentialsConfiguration.CredentialType
               };

               switch ( credentials.CredentialType )
               {
                  case CredentialType.Undefined:
                     // Undefined is rejected before anything is saved. The old credentials marked
                     // for removal above are then discarded along with the context.
                     throw new ArgumentException( $"Invalid credential type: {credentialsConfiguration.CredentialType}" );

                  case CredentialType.Password:
                     // SetPassword is given the encryption certificate, so the password is handed
                     // over together with that certificate rather than simply copied in.
                     credentials.SetPassword( encryptionCert, credentialsConfiguration.Password );
                     break;

                  case CredentialType.Certificate:
                     // For certificate credentials, a random 10-character password is generated
                     // and written back into credentialsConfiguration. It is stored through
                     // SetPassword and also protects the PFX export below, so the caller can open
                     // the returned certificate data with it.
                     credentialsConfiguration.Password = SRandomPassword.GenerateWithoutSpecialCharacters( 10 );
                     credentials.SetPassword( encryptionCert, credentialsConfiguration.Password );

                     var cert = new X509CertGenerator();
                     // When no validity is given, the certificate is valid for 365 days;
                     // ValidForDays 30 gives a 30-day span.
                     cert.ValiditySpan = TimeSpan.FromDays( credentialsConfiguration.ValidForDays ?? 365 );
                     // The common name is the prefix EntraIdAuth_ followed by the current local
                     // time in the sortable "s" format. Because of the timestamp, repeated calls
                     // produce different subject names. All other name parts are left empty.
                     cert.SetDistinguishedNames( commonName: "EntraIdAuth_" + DateTimeOffset.Now.ToString( "s" ), countryCode: string.Empty, stateOrProvince: string.Empty, localityName: string.Empty,
                        organizationName: string.Empty, organizationalUnitName: string.Empty, new List<string>() );
                     // The key is created in the machine key store and persisted. It is marked
                     // exportable, which the Export call to PFX below depends on.
                     var clientCert = cert.CreateSelfSignedCert( X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet );
                     if ( clientCert == null )
                        throw new SystemException( "No certificate created" );
                     // The thumbprint connects the credentials row to the Certificates row.
                     // GetFederationEndpoint later uses it to load the certificate data.
                     credentials.CertThumbprint = clientCert.Thumbprint;

                     var cdsCertificate = new IpPbx.Configuration.Controller.Model.Certificate()
                     {
                        CertificateThumbprint = clientCert.Thumbprint,
                        CertificateData = clientCert.Export( X509ContentType.Pfx, credentialsConfiguration.Password),
                        ExpirationDate = clientCert.NotAfter
                     };

                     // The certificate row is written at once in the second context. It stays
                     // stored even if the later saves of the credentials fail.
                     subContext.Certificates.Add( cdsCertificate );
                     subContext.SaveChanges();

                     // The exported PFX bytes are handed back to the caller through
                     // credentialsConfiguration.
                     credentialsConfiguration.CertificateData = cdsCertificate.CertificateData;

                     break;

                  default:
                     throw new ArgumentOutOfRangeException( "CredentialType", credentialsConfiguration.CredentialType, null );
               }

               // The first SaveChanges inserts the credentials and fills in their generated Id.
               // The endpoint can only point at the row once that Id is known, which is why the
               // link is saved in a second call.
               credentials = context.CredentialsList.Add( credentials );

               context.SaveChanges();

               endpoint.CredentialsId = credentials.Id;

               context.SaveChanges();

               return true;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Stores a standalone credentials row with the password set through SetPassword and the
      /// given certificate, and returns the generated Id. CredentialType is not set here and no
      /// endpoint is linked.
      /// </summary>
      public int PostCredentials( X509Certificate2 cert, string username, string password )
      {
         try
         {
            using ( var context = CreateGlobalSettingsContext() )
            {
               var credentials = new Credentials()
               {
                  UserName = username,
               };

               credentials.SetPassword( cert, password );

               credentials = context.CredentialsList.Add( credentials );

               context.SaveChanges();

               return credentials.Id;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Returns the row or null. The context is disposed before the caller uses the entity.
      /// </summary>
      public Credentials GetCredentials( int id )
      {
         try
         {
            using ( var context = CreateGlobalSettingsContext() )
            {
               var entity = context.CredentialsList.FirstOrDefault( x => x.Id == id );
               return entity;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Loads an endpoint with its credentials and import configuration. The import configuration
      /// is read first, so that out value is set even when the method returns null for a missing
      /// endpoint. credentials stays null unless the endpoint has a CredentialsId that matches a
      /// stored row.
      /// </summary>
      public FederationEndpoint GetFederationEndpoint( FederationEndpointType type, out Credentials credentials , out FederationIdentityImportConfiguration federationIdentityImportConfiguration)
      {
         try
         {
            credentials = null;
            FederationEndpoint endpoint;
            using ( var context = CreateGlobalSettingsContext() )
            {
               federationIdentityImportConfiguration =
                  context.FederationIdentityImportConfigurations.FirstOrDefault( x => x.EndpointType == type );

               var entry = context.FederationEndpoints.FirstOrDefault( x => x.EndpointType == type );
               if ( entry == null )
               {
                  return null;
               }
               if ( entry.CredentialsId.HasValue )
                  credentials = context.CredentialsList.FirstOrDefault( x => x.Id == entry.CredentialsId.Value );

               endpoint = entry;
            }

            // Certificate credentials only hold a thumbprint. The PFX bytes are looked up in the
            // other database's Certificates table and attached as AuthenticationCertificateData;
            // when no row matches, that property is left unset.
            if ( credentials is { CredentialType: CredentialType.Certificate } )
            {
               var thumbprint = credentials.CertThumbprint;
               using ( var subContext = CreateContext() )
               {
                  var certificate = subContext.Certificates.FirstOrDefault( x => x.CertificateThumbprint == thumbprint );
                  if ( certificate != null )
                     credentials.AuthenticationCertificateData = certificate.CertificateData;
               }
            }

            return endpoint;
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Returns the first endpoint with Enabled set, or null when none is enabled.
      /// PutFederationConfiguration disables all other types whenever it enables one.
      /// </summary>
      public FederationEndpoint GetEnabledFederationEndpoint()
      {
         try
         {
            using ( var context = CreateGlobalSettingsContext() )
            {
               return context.FederationEndpoints.FirstOrDefault( x => x.Enabled );
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// The tenant is the DomainId string of the MsEntraIdGraph endpoint parsed as a Guid. The
      /// result is null when the endpoint is missing, DomainId is null, or the text is not a valid
      /// Guid.
      /// </summary>
      public Guid? GetMsEntraIdTenant()
      {
         try
         {
            using ( var context = CreateGlobalSettingsContext() )
            {
               var query = context.FederationEndpoints.Where( x => x.EndpointType == FederationEndpointType.MsEntraIdGraph ).Select( x => x.DomainId );
               var tenantId = query.FirstOrDefault();
               if ( Guid.TryParse( tenantId, out var guid ) )
                  return guid;
               
               return null;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }


      /// <summary>
      /// Copies the directory user's principal name and, when allowed, display name onto the mapped
      /// local user. Each change is saved at once together with a log entry. The result starts at
      /// Success and gains AddressUpdated and/or DisplayNameUpdated for each change that was
      /// written.
      /// </summary>
      public CreateOrUpdateFederatedIdentityResult UpdateUserByFederatedIdentity( string actor, FederationEndpointType federationEndpointType, IUserSyncInfo userSyncInfo, FederatedIdentityListEntry federatedIdentityListEntry, bool syncDisplayName )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               var returnValue = CreateOrUpdateFederatedIdentityResult.Success;
               // Only the user's address row with Type 0 is compared and updated; other addresses
               // of the user are not touched.
               var emailAddress = context.UserEmailAddresses
                  .FirstOrDefault( x =>
                     x.UserID == federatedIdentityListEntry.UserId &&
                     x.Type == 0 );

               if ( emailAddress != null &&
                    !emailAddress.Address.Equals( userSyncInfo.UniquePrincipalName, StringComparison.OrdinalIgnoreCase ) )
               {
                  var oldValue = emailAddress.Address;

                  emailAddress.Address = userSyncInfo.UniquePrincipalName;

                  context.FederationLog.Add( new FederationLogEntry()
                  {
                     By = actor,
                     At = DateTimeOffset.Now,
                     Oid = Guid.Parse( userSyncInfo.Id ),
                     DisplayName = userSyncInfo.DisplayName,
                     Upn = userSyncInfo.UniquePrincipalName,
                     Action = FederationLogAction.UpdateEmail,
                     Result = FederationLogResult.Success,
                     OldValue = oldValue
                  } );

                  context.SaveChanges();

                  returnValue |= CreateOrUpdateFederatedIdentityResult.AddressUpdated;
               }

               var currentName = context.Users.Where( x => x.UserID == federatedIdentityListEntry.UserId ).Select( x => x.Name ).FirstOrDefault();

               // A rename needs display-name sync on, a stored user, a case-sensitive difference,
               // no disallowed characters, and no user at all already carrying the new name.
               // Because of the last check, a change that differs only in case is blocked: the
               // user itself already holds the name under SQL Server's usual case-insensitive
               // comparison.
               if (
                  syncDisplayName &&
                  currentName != null &&
                  !currentName.Equals( userSyncInfo.DisplayName ) &&
                  !NameHelper.ContainsNotAllowedChars( userSyncInfo.DisplayName ) &&
                  !context.Users.Any( x => x.Name == userSyncInfo.DisplayName ) )
               {
                  // Loads the user again as a tracked entity. The name read above was only a
                  // projected string and cannot be changed.
                  var user = context.Users.FirstOrDefault( x => x.UserID == federatedIdentityListEntry.UserId );

                  if ( user == null )
                     throw new SSystemException( "User deleted while syncing!" );

                  var oldValue = user.Name;

                  user.Name = userSyncInfo.DisplayName;
                  // ScriptPath receives the display name as well, so both columns are renamed
                  // together.
                  user.ScriptPath = userSyncInfo.DisplayName;

                  context.FederationLog.Add( new FederationLogEntry()
                  {
                     By = actor,
                     At = DateTimeOffset.Now,
                     Oid = Guid.Parse( userSyncInfo.Id ),
                     DisplayName = userSyncInfo.DisplayName,
                     Upn = userSyncInfo.UniquePrincipalName,
                     Action = FederationLogAction.UpdateDisplayName,
                     Result = FederationLogResult.Success,
                     OldValue = oldValue
                  } );

                  context.SaveChanges();

                  returnValue |= CreateOrUpdateFederatedIdentityResult.DisplayNameUpdated;
               }
               else
               {
                  // When a rename was not done, a failed rename is logged only if a different user
                  // holds the name. A name with disallowed characters, or a clash with the user's
                  // own name, is skipped without a log entry.
                  if ( syncDisplayName &&
                       currentName != null &&
                       !currentName.Equals( userSyncInfo.DisplayName ) )
                  {
                     if ( context.Users.Any( x => x.Name == userSyncInfo.DisplayName && x.UserID != federatedIdentityListEntry.UserId ) )
                     {
                        context.FederationLog.Add( new FederationLogEntry()
                        {
                           By = actor,
                           At = DateTimeOffset.Now,
                           Oid = Guid.Parse( userSyncInfo.Id ),
                           DisplayName = userSyncInfo.DisplayName,
                           Upn = userSyncInfo.UniquePrincipalName,
                           Action = FederationLogAction.UpdateDisplayName,
                           Result = FederationLogResult.ErrorDisplayNameAlreadyExists
                        } );

                        context.SaveChanges();
                     }
                  }
               }

               // Only the caller's in-memory list entry is updated, not a stored row. The name
               // changes only with display-name sync on; the address is always copied.
               if ( syncDisplayName )
                  federatedIdentityListEntry.Name = userSyncInfo.DisplayName;
               federatedIdentityListEntry.Address = userSyncInfo.UniquePrincipalName;

               return returnValue;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Maps a directory object to the local user whose e-mail address equals its principal name
      /// exactly, with any address type. When no address matches, userId is 0, the method returns 0
      /// flags and the list entry stays null.
      /// </summary>
      public CreateOrUpdateFederatedIdentityResult CreateOrReplaceIdentity( string actor, FederationEndpointType federationEndpointType, IUserSyncInfo userSyncInfo, out FederatedIdentityListEntry federatedIdentityListEntry )
      {
         federatedIdentityListEntry = null;
         var returnValue = (CreateOrUpdateFederatedIdentityResult)0;

         try
         {
            using ( var context = CreateContext() )
            {
               var userId = context.UserEmailAddresses
                  .Where( x => x.Address == userSyncInfo.UniquePrincipalName )
                  .Select( x => x.UserID )
                  .FirstOrDefault();

               // UserID values start above 0, so 0 from FirstOrDefault means no address matched.
               if ( userId > 0 )
               {
                  returnValue |= CreateOrUpdateFederatedIdentityResult.EmailAddressFound;

                  // First looks for an identity already mapped to this user for the endpoint type.
                  var identity = context.FederatedIdentities.FirstOrDefault( x => x.UserId == userId && x.FederationEndpointType == federationEndpointType );
                  if ( identity != null )
                  {
                     // Same object id as before means the mapping is current. Nothing is written,
                     // and the result is EmailAddressFound together with the user's list entry.
                     if ( identity.Oid.Equals( userSyncInfo.Id ) )
                     {
                        federatedIdentityListEntry = GetFederatedIdentity( context, federationEndpointType, userId );
                        return returnValue;
                     }

                     // The user is mapped to a different object id, so the old identity is
                     // replaced and the entry is logged as Renewed.
                     returnValue |= CreateOrUpdateFederatedIdentityResult.AlreadyExists;
                  }
                  else
                  {
                     // The user has no identity yet, so a mapping of this object id to some other
                     // user is searched for. If one is found, it is moved over and logged as
                     // Mapped, with the previous user's name as OldValue.
                     identity = context.FederatedIdentities.FirstOrDefault( x => x.Oid == userSyncInfo.Id && x.FederationEndpointType == federationEndpointType );
                  }

                  // OldValue stays empty when no earlier identity existed, which is the plain
                  // first mapping.
                  var oldValue = string.Empty;

                  if ( identity != null )
                  {
                     oldValue = context.Users.Where( x => x.UserID == identity.UserId ).Select( x => x.Name ).FirstOrDefault();
                     context.FederatedIdentities.Remove( identity );
                  }

                  // For example, user 5 mapped to object A receives a sync for object B with the
                  // same address. A is removed, B is added, and the result is EmailAddressFound,
                  // AlreadyExists and Created, logged as Renewed with user 5's name as OldValue.
                  identity = context.FederatedIdentities.Add( new FederatedIdentity()
                  {
                     FederationEndpointType = federationEndpointType,
                     Oid = userSyncInfo.Id,
                     UniquePrincipalName = userSyncInfo.UniquePrincipalName,
                     UserId = userId
                  } );

                  returnValue |= CreateOrUpdateFederatedIdentityResult.Created;

                  context.FederationLog.Add( new FederationLogEntry()
                  {
                     By = actor,
                     At = DateTimeOffset.Now,
                     Oid = Guid.Parse( userSyncInfo.Id ),
                     DisplayName = context.Users.Where( x => x.UserID == userId ).Select( x => x.Name ).FirstOrDefault(),
                     Upn = userSyncInfo.UniquePrincipalName,
                     Action = returnValue.HasFlag( CreateOrUpdateFederatedIdentityResult.AlreadyExists ) ? FederationLogAction.Renewed : FederationLogAction.Mapped,
                     Result = FederationLogResult.Success,
                     OldValue = oldValue
                  } );

                  // The removal, the insert and the log row are written by this one save.
                  context.SaveChanges();

                  // The list entry is read again after the save, so it shows the new mapping.
                  federatedIdentityListEntry = GetFederatedIdentity( context, federationEndpointType, userId );
               }

               return returnValue;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Removes the first identity with the object id, whatever its endpoint type. It also deletes
      /// the user's default contacts and writes one DeleteUser log entry, with the local user id as
      /// OldValue, all in a single save. Returns null, with nothing written, when the object id is
      /// unknown.
      /// </summary>
      public FederatedIdentity DeleteFederatedIdentity( string actor, string oid )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               var identity = context.FederatedIdentities.FirstOrDefault( x => x.Oid == oid );

               if ( identity == null )
                  return null;

               context.FederationLog.Add( new FederationLogEntry()
               {
                  By = actor,
                  At = DateTimeOffset.Now,
                  Oid = Guid.Parse( oid ),
                  DisplayName = context.Users.Where( x => x.UserID == identity.UserId ).Select( x => x.Name ).FirstOrDefault(),
                  Upn = identity.UniquePrincipalName,
                  Action = FederationLogAction.DeleteUser,
                  OldValue = identity.UserId.ToString()
               } );

               context.FederatedIdentities.Remove( identity );
               // The helper only marks the contact rows for deletion; the SaveChanges call below
               // writes them together with the identity removal.
               DeleteDefaultFederatedContactsOfUserInternal( identity.Oid, context );

               context.SaveChanges();

               return identity;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Removes every federated identity, their default contacts, and writes one log entry for
      /// each identity. The returned count is SaveChanges' total of written rows, not the number of
      /// identities. For example, two identities without default contacts give 4: two removals plus
      /// two log rows.
      /// </summary>
      public int DeleteFederatedIdentities( string actor )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               // RemoveRange enumerates the set, which loads all identities. ToList keeps the
               // removed entities so the loop can read their object ids and user ids.
               var removed = context.FederatedIdentities.RemoveRange( context.FederatedIdentities ).ToList();

               foreach ( var federatedIdentity in removed )
               {
                  DeleteDefaultFederatedContactsOfUserInternal( federatedIdentity.Oid, context );

                  context.FederationLog.Add( new FederationLogEntry()
                  {
                     By = actor,
                     At = DateTimeOffset.Now,
                     Oid = Guid.Parse( federatedIdentity.Oid ),
                     DisplayName = context.Users.Where( x => x.UserID == federatedIdentity.UserId ).Select( x => x.Name ).FirstOrDefault(),
                     Upn = federatedIdentity.UniquePrincipalName,
                     Action = FederationLogAction.DeleteUser,
                     OldValue = federatedIdentity.UserId.ToString()
                  } );
               }

               return context.SaveChanges();
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Marks for deletion the owner links and the contacts of one object id whose source is
      /// "DefaultContact"; contacts from other sources are kept. The caller must call SaveChanges.
      /// </summary>
      private static void DeleteDefaultFederatedContactsOfUserInternal( string oid, IpPbxContext context )
      {
         // The owner rows and their contacts are loaded by two queries with the same filter, so
         // both sets can be passed to RemoveRange.
         var entries = context.FederatedContactOwners
            .Where( x => x.UserOid == oid && x.FederatedContact.Source == "DefaultContact" )
            .ToList();

         var contacts = context.FederatedContactOwners
            .Where( x => x.UserOid == oid && x.FederatedContact.Source == "DefaultContact" )
            .Select( x => x.FederatedContact )
            .ToList();

         context.FederatedContactOwners.RemoveRange( entries );
         context.FederatedContacts.RemoveRange( contacts );
      }

      public bool HasFederatedIdentity( int userId )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               return context.FederatedIdentities.Any( x => x.UserId == userId );
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Removes the identity of a local user and the DefaultContact contacts reachable through its
      /// object id, in one save. displayName is set before the identity check, so the caller gets
      /// the user name even when null is returned.
      /// </summary>
      public FederatedIdentity DeleteFederatedIdentity( int userId, out string displayName )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               displayName = context.Users.Where( x => x.UserID == userId ).Select( x => x.Name ).FirstOrDefault();

               var identity = context.FederatedIdentities.FirstOrDefault( x => x.UserId == userId );
               if ( identity == null )
                  return null;

               var contacts = context.FederatedContactOwners
                  .Where( x => x.UserOid == identity.Oid && x.FederatedContact.Source == "DefaultContact" )
                  .Select( x => x.FederatedContact )
                  .ToList();

               context.FederatedIdentities.Remove( identity );
               context.FederatedContacts.RemoveRange( contacts );
               context.SaveChanges();

               return identity;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Resolves a local user id for a directory key. For MsEntraIdGraph the key is compared with
      /// stored object ids; for ExchangeOnline it is compared with e-mail addresses of any type.
      /// The result is 0 when nothing matches or for any other endpoint type.
      /// </summary>
      public int GetFederatedIdentityUserId( FederationEndpointType federationEndpointType, string oid )
      {
         try
         {
            switch ( federationEndpointType )
            {
               case FederationEndpointType.MsEntraIdGraph:
                  using ( var context = CreateContext() )
                  {
                     return context.FederatedIdentities.Where( x => x.Oid == oid && x.FederationEndpointType == federationEndpointType ).Select( x => x.UserId ).FirstOrDefault();
                  }

               case FederationEndpointType.ExchangeOnline:
                  using ( var context = CreateContext() )
                  {
                     return context.UserEmailAddresses.Where( x => x.Address == oid ).Select( x => x.UserID ).FirstOrDefault();
                  }
            }

            return 0;
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      public List<FederatedIdentityListEntry> GetFederatedIdentityList()
      {
         try
         {
            using ( var context = CreateContext() )
            {
               return context.FederatedIdentityList.ToList();
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      public List<string> GetFederatedIdentityOidList( FederationEndpointType federationEndpointType )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               return context.FederatedIdentities.Where( x => x.FederationEndpointType == federationEndpointType ).Select( x => x.Oid ).ToList();
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Returns the address with Type 0, the same row UpdateUserByFederatedIdentity keeps in step
      /// with the principal name, or null.
      /// </summary>
      public string GetUserEmailAddress( int userId )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               return context.UserEmailAddresses
                  .Where( x => x.UserID == userId && x.Type == 0 )
                  .Select( x => x.Address )
                  .FirstOrDefault();
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Runs on the caller's context, so it sees changes that context has already saved.
      /// </summary>
      private static FederatedIdentityListEntry GetFederatedIdentity( IpPbxContext context, FederationEndpointType federationEndpointType, int userId )
      {
         return context.FederatedIdentityList.FirstOrDefault( x => x.FederationEndpointType == federationEndpointType && x.UserId == userId );
      }

      public void AddFederationLogEntry( FederationLogEntry entry )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               context.FederationLog.Add( entry );
               context.SaveChanges();
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Returns one page of log entries, newest Id first. totalCount is counted after the time
      /// range and text filter but before paging, so it covers all matching entries.
      /// </summary>
      public List<FederationLogEntry> GetFederationLog( FederationLogQuery queryParameter, out int totalCount )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               var query = context.FederationLog.AsQueryable();

               if(queryParameter.TimeRange != null)
               {
                  // Both ends of the time range are inclusive.
                  query = query.Where( x => x.At >= queryParameter.TimeRange.From && x.At <= queryParameter.TimeRange.To );
               }
               // The filter text matches when it appears in the display name, principal name, old
               // value or actor.
               query = query.Where( x => x.DisplayName.Contains( queryParameter.Filter ) || x.Upn.Contains( queryParameter.Filter ) || x.OldValue.Contains( queryParameter.Filter ) || x.By.Contains( queryParameter.Filter ) );
               totalCount = query.Count();
               query = query.OrderByDescending( x => x.Id );
               
               if ( queryParameter.PageSize.HasValue && queryParameter.Page.HasValue )
               {
                  // Pages start at 1. Page 3 with size 20 skips 40 entries and takes 20. Paging
                  // applies only when both values are set; otherwise every matching entry is
                  // returned.
                  query = query.Skip( ( queryParameter.Page.Value - 1 ) * queryParameter.PageSize.Value )
                     .Take( queryParameter.PageSize.Value );
               }

               return query.ToList();
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Replaces the stored appointments of one object id with the incoming list. Stored events
      /// missing from the list, occurrences of those events, and past non-master events are
      /// removed. New and changed rows are reported as UserAppointment, and removed rows as their
      /// database ids. Returns true when SaveChanges wrote at least one row.
      /// </summary>
      public bool ReplaceAppointments( string userOid, FederationEndpointType federationEndpointType, List<UserEvent> appointments, out int userId, out List<UserAppointment> newAppointments, out List<int> removedIds )
      {
         try
         {
            newAppointments = new List<UserAppointment>();
            var newEntries = new List<FederatedAppointment>();
            removedIds = new List<int>();
            userId = 0;

            var foundUserId = 0;
            var returnValue = 0;

            using ( var context = CreateContext() )
            {
               var incomingIds = appointments.Select( x => x.Id ).ToList();

               // The dictionary is keyed by EventId, so two stored rows with the same EventId for
               // one object make ToDictionary throw.
               var foundAppointments = context.FederatedAppointments.Where( x => x.UserOid == userOid ).ToDictionary( x => x.EventId );
               // Only events absent from the incoming list are removed. An incoming event marked
               // removed or cancelled is neither updated nor removed by this method.
               var removed = foundAppointments.Where( x => !incomingIds.Contains( x.Key ) ).Select( x => x.Value.EventId ).ToList();

               // userId is 0 when the object id has no identity. The appointments are still
               // stored, and the reported entries then carry user id 0.
               foundUserId = context.FederatedIdentities.Where( x => x.Oid == userOid ).Select( x => x.UserId ).FirstOrDefault();
               userId = foundUserId;

               foreach ( var appointment in appointments.Where( x => !x.IsRemovedOrCancelled ) )
               {
                  if ( foundAppointments.TryGetValue( appointment.Id, out var found ) )
                  {
                     found.EndTime = appointment.EndDate;
                     found.Header = appointment.Subject;
                     found.StartTime = appointment.StartDate;
                     found.ShowAs = appointment.ShowAs;
                     found.Sensitivity = appointment.Sensitivity;
                  }
                  else
                  {
                     newEntries.Add( context.FederatedAppointments.Add( new FederatedAppointment()
                     {
                        EndTime = appointment.EndDate,
                        Header = appointment.Subject,
                        EventId = appointment.Id,
                        StartTime = appointment.StartDate,
                        UserOid = userOid,
                        ShowAs = appointment.ShowAs,
                        Sensitivity = appointment.Sensitivity,
                        Type = appointment.Type,
                     } ) );
                  }
               }

               // Removal happens in three passes: events absent from the list, stored events whose
               // series master was among them, and events of this user ending before now that are
               // not series masters. RemoveRange returns the entities, whose ids are still
               // readable before the save.
               removedIds.AddRange( context.FederatedAppointments.RemoveRange( foundAppointments.Values.Where( x => removed.Contains( x.EventId ) ) ).Select( x => x.Id ) );
               removedIds.AddRange( context.FederatedAppointments.RemoveRange( foundAppointments.Values.Where( x => removed.Contains( x.SeriesMasterId ) ) ).Select( x => x.Id ) );
               removedIds.AddRange( context.FederatedAppointments.RemoveRange( context.FederatedAppointments.Where( x => x.UserOid == userOid && x.EndTime < DateTimeOffset.Now && x.Type != EventType.SeriesMaster ) ).Select( x => x.Id ) );

               // Tracked appointments in Modified state are the updated existing rows. Adding them
               // reports updates in the same list as inserts.
               newEntries.AddRange( context.ChangeTracker.Entries<FederatedAppointment>()
                  .Where( x => x.State == EntityState.Modified )
                  .Select( x => x.Entity ) );

               // After the save, the inserted rows have their generated Id values, which the
               // projection below reads.
               returnValue = context.SaveChanges();

               newAppointments.AddRange( newEntries
                  .Select( x => new UserAppointment()
                  {
                     UserId = foundUserId,
                     Id = x.Id,
                     StartTime = x.StartTime,
                     EndTime = x.EndTime,
                     Header = x.Header,
                     FederationEndpointType = federationEndpointType,
                     ShowAs = x.ShowAs,
                     Sensitivity = x.Sensitivity
                  } )
                  .ToList() );

               // An appointment can match more than one removal pass, for example a past
               // occurrence of a removed series, so duplicate ids are dropped.
               removedIds = removedIds.Distinct().ToList();

               userId = context.FederatedIdentities.Where( x => x.Oid == userOid ).Select( x => x.UserId ).FirstOrDefault();

               return returnValue > 0;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Merges incoming appointments for one object id. With fullSync, stored events missing from
      /// the list are removed; without it, only incoming events flagged removed or cancelled are.
      /// Series data is copied to occurrences, and the series masters themselves are stored but
      /// left out of the reported list.
      /// </summary>
      public bool PutAppointments( string userOid, FederationEndpointType federationEndpointType, bool fullSync, List<UserEvent> appointments, out int userId, out List<UserAppointment> newAppointments, out List<int> removedIds )
      {
         try
         {
            newAppointments = new List<UserAppointment>();
            var newEntries = new List<FederatedAppointment>();
            removedIds = new List<int>();
            userId = 0;

            var foundUserId = 0;
            var returnValue = 0;

            using ( var context = CreateContext() )
            {
               var incomingIds = appointments.Select( x => x.Id ).ToList();

               var foundAppointments = context.FederatedAppointments.Where( x => x.UserOid == userOid ).ToDictionary( x => x.EventId );
               var removed = fullSync
                  ? foundAppointments.Where( x => !incomingIds.Contains( x.Key ) ).Select( x => x.Value.EventId )
                     .ToList()
                  : appointments.Where( x => x.IsRemovedOrCancelled ).Select( x => x.Id ).ToList();

               foundUserId = context.FederatedIdentities.Where( x => x.Oid == userOid ).Select( x => x.UserId ).FirstOrDefault();
               userId = foundUserId;

               foreach ( var appointment in appointments.Where( x => !x.IsRemovedOrCancelled ) )
               {
                  // Occurrences and exceptions take subject, ShowAs and sensitivity from their
                  // series master when the master is in the same batch. This changes the caller's
                  // UserEvent objects.
                  if ( appointment.Type == EventType.Occurrence || appointment.Type == EventType.Exception )
                  {
                     var series = appointments.FirstOrDefault( x => x.Id == appointment.SeriesMasterId );

                     if ( series != null )
                     {
                        appointment.Subject = series.Subject;
                        appointment.ShowAs = series.ShowAs;
                        appointment.Sensitivity = series.Sensitivity;
                     }
                  }
                  
                  // For a series master in the batch, every stored occurrence of that master that
                  // is missing from the batch is scheduled for removal, even in a non-full sync.
                  if ( appointment.Type == EventType.SeriesMaster )
                  {
                     var incomingOccurrences = appointments.Where( x => x.SeriesMasterId == appointment.Id ).Select( x => x.Id )
                        .ToList();
                     var id = context.FederatedAppointments.Where( x => x.SeriesMasterId == appointment.Id ).Select( x => x.EventId )
                        .ToList();

                     removed.AddRange( id.Where( x => !incomingOccurrences.Contains( x ) ) );
                  }

                  // Unlike ReplaceAppointments, updates also rewrite the series master link and
                  // the event type.
                  if ( foundAppointments.TryGetValue( appointment.Id, out var found ))
                  {
                     found.EndTime = appointment.EndDate;
                     found.Header = appointment.Subject;
                     found.StartTime = appointment.StartDate;
                     found.ShowAs = appointment.ShowAs;
                     found.Sensitivity = appointment.Sensitivity;
                     found.SeriesMasterId = appointment.SeriesMasterId;
                     found.Type = appointment.Type;
                  }
                  else
                  {
                     newEntries.Add( context.FederatedAppointments.Add( new FederatedAppointment()
                     {
                        EndTime = appointment.EndDate,
                        Header = appointment.Subject,
                        EventId = appointment.Id,
                        StartTime = appointment.StartDate,
                        UserOid = userOid,
                        ShowAs = appointment.ShowAs,
                        Sensitivity = appointment.Sensitivity,
                        SeriesMasterId = appointment.SeriesMasterId,
                        Type = appointment.Type,
                     } ) );
                  }
               }

               // A row is removed when its own event id or its series master id is on the removal
               // list, so removing a master also takes its stored occurrences.
               removedIds.AddRange( context.FederatedAppointments.RemoveRange( foundAppointments.Values.Where( x => removed.Contains( x.EventId ) || removed.Contains( x.SeriesMasterId ) ) ).Select( x => x.Id ) );
               // Past events are cut off at today's local midnight and kept while they are in the
               // incoming list. An event that ended yesterday and is not in the batch is removed;
               // one that ended earlier today is kept.
               removedIds.AddRange( context.FederatedAppointments.RemoveRange(
                  context.FederatedAppointments.Where(
                     x => x.UserOid == userOid &&
                          !incomingIds.Contains( x.EventId ) &&
                          x.EndTime < DateTime.Today &&
                          x.Type != EventType.SeriesMaster ) )
                  .Select( x => x.Id ) );

               newEntries.AddRange( context.ChangeTracker.Entries<FederatedAppointment>()
                  .Where( x => x.State == EntityState.Modified )
                  .Select( x => x.Entity ) );

               returnValue = context.SaveChanges();

               // Series masters are stored but not reported, so only single events, occurrences
               // and exceptions reach the caller.
               newAppointments.AddRange( newEntries
                  .Where(x => x.Type != EventType.SeriesMaster)
                  .Select( x => new UserAppointment()
                  {
                     UserId = foundUserId,
                     Id = x.Id,
                     StartTime = x.StartTime,
                     EndTime = x.EndTime,
                     Header = x.Header,
                     FederationEndpointType = federationEndpointType,
                     ShowAs = x.ShowAs,
                     Sensitivity = x.Sensitivity
                  } )
                  .ToList() );

               removedIds = removedIds.Distinct().ToList();

               userId = context.FederatedIdentities.Where( x => x.Oid == userOid ).Select( x => x.UserId ).FirstOrDefault();

               return returnValue > 0;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Deletes every stored appointment with one raw SQL statement, with the command timeout
      /// raised to 300 seconds. Returns true when rows were deleted. Failures are traced as
      /// warnings and give false instead of an exception.
      /// </summary>
      public async Task<bool> ClearAppointments(STraceInfo trace)
      {
         try
         {
            using ( var context = CreateContext() )
            {
               const string statement = "DELETE FROM [DBO].[FederatedAppointments]";
               context.Database.CommandTimeout = (int)TimeSpan.FromMinutes( 5 ).TotalSeconds;
               var returnValue = await context.Database.ExecuteSqlCommandAsync( statement );
               return returnValue > 0;
            }
         }
         catch ( AggregateException e )
         {
            // For an AggregateException, all inner messages are joined with "|" so the trace shows
            // every one of them.
            trace.TraceWarning( nameof( ClearAppointments ), "Failed to clear contacts: " + string.Join( "|", e.InnerExceptions.Select( x => x.Message ) ) );
         }
         catch ( Exception e )
         {
            trace.TraceWarning( nameof( ClearAppointments ), "Failed to clear contacts: " + e.Message );
         }

         return false;
      }

      /// <summary>
      /// Merges loaded contacts and their numbers for one object id. Returns true when SaveChanges
      /// wrote rows. failed tells an error apart from a run that changed nothing: true with false
      /// is returned when the user is not mapped or an exception occurred.
      /// </summary>
      public bool PutContacts(STraceInfo trace, string userOid, string upn, FederationEndpointType federationEndpointType, LoadContactsResult loadContactsResult, out int userId, out bool failed )
      {
         userId = 0;

         try
         {
            var returnValue = false;
            var shouldUpdateContactOwners = false;

            using ( var context = CreateContext() )
            {
               var incomingIds = loadContactsResult.Contacts.Select( x => x.Id ).ToList();
               var removed = new List<string>();

               // With FullSync, contacts of this source that the user owns but that are missing
               // from the load are removed. Otherwise only contacts flagged IsRemoved are removed.
               if ( loadContactsResult.FullSync )
               {
                  var foundContacts = context.FederatedContacts
                     .Where( x => x.FederatedContactOwners.Any( o => o.UserOid == userOid ) && x.Source == loadContactsResult.Source )
                     .Select( x => x.FederatedId )
                     .ToList();

                  removed = foundContacts.Where( x => !incomingIds.Contains( x ) ).ToList();
               }
               else
               {
                  removed = loadContactsResult.Contacts.Where( x => x.IsRemoved ).Select( x => x.Id ).ToList();
               }

               var foundUserId = context.FederatedIdentities.Where( x => x.Oid == userOid ).Select( x => x.UserId ).FirstOrDefault();
               userId = foundUserId;

               // The user's location drives number canonicalization. An unmapped object id gives
               // user id 0 and therefore location 0.
               var locationId = context.Users.Where( x => x.UserID == foundUserId ).Select( x => x.LocationID ).FirstOrDefault();

               // Contacts without numbers are skipped. They are neither added nor updated, and
               // unless a full sync leaves them out they are not removed either.
               foreach ( var contact in loadContactsResult.Contacts.Where( x => !x.IsRemoved && x.HasNumbers ) )
               {
                  IpPbx.Configuration.Controller.Model.FederatedContact foundContact;
                  // The lookup is by FederatedId across all sources and owners, so one contact row
                  // can be shared by several users. Numbers and owners are loaded with it so both
                  // collections can be checked in memory.
                  var foundContacts = context.FederatedContacts
                     .Where( x => x.FederatedId == contact.Id )
                     .Include( x => x.FederatedContactNumbers )
                     .Include( x => x.FederatedContactOwners )
                     .ToList();

                  // Duplicate default contacts with the same id are traced and the first one is
                  // used; for other sources the first match is taken without a trace.
                  if ( loadContactsResult.Source.Equals( "DefaultContact" ) &&
                       foundContacts.Count > 1 )
                  {
                     foundContact = foundContacts.FirstOrDefault( x => x.FederatedId == contact.Id );
                     trace.TraceWarning( nameof( PutContacts ), "Found multiple contacts for ID " + contact.Id );
                     foreach ( var federatedContact in foundContacts )
                        trace.TraceWarning( nameof( PutContacts ), $"{federatedContact.FederatedId}: {federatedContact.Name}" );

                     trace.TraceWarning( nameof( PutContacts ), $"Take: contact for ID {foundContact?.FederatedId}, {foundContact?.Name}" );
                  }
                  else
                     foundContact = foundContacts.FirstOrDefault();

                  if ( foundContact == null )
                  {
                     // A new contact receives this user as its only owner and starts with no
                     // numbers. UpdateContactNumbers below fills them in.
                     foundContact = context.FederatedContacts.Add( new IpPbx.Configuration.Controller.Model.FederatedContact()
                     {
                        FederatedId = contact.Id,
                        Source = loadContactsResult.Source,
                        Name = contact.DisplayName,
                        LastModifiedDateTime = contact.LastModifiedAt,
                        FederatedContactNumbers = new List<FederatedContactNumber>(),
                        FederatedContactOwners = new List<FederatedContactOwner>() { new FederatedContactOwner() { UserOid = userOid } },
                     } );
                  }
                  else
                  {
                     // An existing contact that this user does not own yet gets a new owner link.
                     // The flag leads to the mapping check before saving.
                     if ( foundContact.FederatedContactOwners.All( owner => owner.UserOid != userOid ) )
                     {
                        context.FederatedContactOwners.Add( new FederatedContactOwner()
                        {
                           FederatedContact = foundContact,
                           UserOid = userOid
                        } );

                        shouldUpdateContactOwners = true;
                     }

                     // A stored timestamp equal to the loaded one means the contact is unchanged,
                     // so its name and numbers are left alone. An owner link added just above is
                     // still saved.
                     if ( foundContact.LastModifiedDateTime.HasValue && foundContact.LastModifiedDateTime.Equals( contact.LastModifiedAt ) )
                     {
                        continue;
                     }

                     foundContact.Name = contact.DisplayName;
                     foundContact.LastModifiedDateTime = contact.LastModifiedAt;
                  }

                  UpdateContactNumbers( trace, upn, context, contact.GetContactNumbers(), foundContact, locationId );
               }

               // Removal matches by FederatedId only, so the whole contact row is deleted for
               // every owner, not just this user's link.
               context.FederatedContacts.RemoveRange( context.FederatedContacts.Where( x => removed.Contains( x.FederatedId ) ) );

               // When an owner link was added for an object id without an identity, the method
               // returns before saving. All tracked changes are dropped with the context, and
               // failed is set.
               if ( shouldUpdateContactOwners && !context.FederatedIdentities.Any( x => x.Oid == userOid ) )
               {
                  trace.TraceWarning( nameof( PutContacts ), "Entra ID user " + userOid + " is not assigned to any VelvodexWare user" );
                  failed = true;
                  return false;
               }

               returnValue |= context.SaveChanges() > 0;

               failed = false;
               return returnValue;
            }
         }
         catch ( Exception e )
         {
            // HandleException is used here only to get the message for the trace; the exception is
            // not rethrown.
            var ex = HandleException( e );
            trace.TraceError( nameof( PutContacts ), "User " + userOid + " failed: " + ex.Message );

            failed = true;
            return false;
         }
      }

      /// <summary>
      /// Deletes all stored contacts with one raw SQL statement and a 300-second timeout. Failures
      /// are traced and give false.
      /// </summary>
      public async Task<bool> ClearContacts( STraceInfo trace )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               const string statement = "DELETE FROM [DBO].[FederatedContact]";
               context.Database.CommandTimeout = (int)TimeSpan.FromMinutes( 5 ).TotalSeconds;
               var returnValue = await context.Database.ExecuteSqlCommandAsync( statement );
               return returnValue > 0;
            }
         }
         catch ( AggregateException e )
         {
            trace.TraceWarning( nameof( ClearContacts ), "Failed to clear contacts: " + string.Join( "|", e.InnerExceptions.Select( x => x.Message ) ) );
         }
         catch ( Exception e )
         {
            trace.TraceWarning( nameof( ClearContacts ), "Failed to clear contacts: " + e.Message );
         }

         return false;
      }

      /// <summary>
      /// Matches the stored numbers of a contact against the loaded ones. ids starts with every
      /// stored number id, and each matched loaded number takes its id off the list. Ids still left
      /// at the end are deleted, so stored numbers missing from the load disappear.
      /// </summary>
      private static void UpdateContactNumbers( STraceInfo trace, string upn, IpPbxContext context, List<LoadedContactNumber> contactListNumbers, IpPbx.Configuration.Controller.Model.FederatedContact foundContact, int locationId )
      {
         var ids = foundContact.FederatedContactNumbers.Where( x => x.NumberId != 0 ).Select( x => x.NumberId ).ToList();

         // Blank original numbers are ignored and remove nothing from ids.
         foreach ( var loadedContactNumber in contactListNumbers.Where( x => !string.IsNullOrWhiteSpace( x.OrigNumber ) ) )
         {
            var canonicalizedNumber = CanonicalizeNumber( context, locationId, loadedContactNumber.OrigNumber );

            // Numbers that canonicalize to a configured public, internal or inter-site number are
            // skipped and traced. They also leave their ids on the list, so a stored copy of such
            // a number is deleted at the end.
            if ( context.PublicNumbers.Any( x => x.Number == canonicalizedNumber ) )
            {
               trace.TraceInfo( nameof( UpdateContactNumbers ), "contact number " + canonicalizedNumber + " from user " + upn + " is a configured public number. The contact number will be ignored" );
               continue;
            }

            if ( context.InternalNumbers.Any( x => x.Number == canonicalizedNumber ) )
            {
               trace.TraceInfo( nameof( UpdateContactNumbers ), "contact number " + canonicalizedNumber + " from user " + upn + " is a configured internal number. The contact number will be ignored" );
               continue;
            }

            if ( context.ExternalNumbers.Any( x => x.Number == canonicalizedNumber ) )
            {
               trace.TraceInfo( nameof( UpdateContactNumbers ), "contact number " + canonicalizedNumber + " from user " + upn + " is a configured inter site number. The contact number will be ignored" );
               continue;
            }

            // A stored number matches on the exact original text and on the number type. The same
            // digits saved under a different type count as a new number.
            var foundNumber = foundContact.FederatedContactNumbers.FirstOrDefault( x => x.OrigNumber == loadedContactNumber.OrigNumber && loadedContactNumber.NumberType == x.NumberType && x.NumberId != 0 );

            if ( foundNumber == null )
            {
               // A ContactId of 0 means the contact has not been saved yet, so the number is
               // attached through the navigation collection and receives its key on save. Saved
               // contacts get the number added directly with their ContactId.
               if ( foundContact.ContactId == 0 )
               {
                  foundContact.FederatedContactNumbers.Add( new FederatedContactNumber()
                  {
                     OrigNumber = loadedContactNumber.OrigNumber,
                     SearchNumber = loadedContactNumber.SearchNumber,
                     NumberType = loadedContactNumber.NumberType,
                     CanonicalNumber = canonicalizedNumber,
                     LocationId = locationId,
                     FederatedContact = foundContact
                  } );
               }
               else
               {
                  context.FederatedContactNumbers.Add( new FederatedContactNumber()
                  {
                     OrigNumber = loadedContactNumber.OrigNumber,
                     SearchNumber = loadedContactNumber.SearchNumber,
                     CanonicalNumber = canonicalizedNumber,
                     NumberType = loadedContactNumber.NumberType,
                     ContactId = foundContact.ContactId,
                     LocationId = locationId
                  } );
               }
            }
            else
            {
               // Because OrigNumber was already matched above, a stored number is refreshed here
               // when its location differs. For example, after the user moves from location 1 to
               // 2, the canonical form is computed again for location 2.
               if ( !foundNumber.OrigNumber.Equals( loadedContactNumber.OrigNumber ) ||
                    foundNumber.LocationId != locationId )
               {
                  foundNumber.OrigNumber = loadedContactNumber.OrigNumber;
                  foundNumber.SearchNumber = loadedContactNumber.SearchNumber;
                  foundNumber.CanonicalNumber = CanonicalizeNumber( context, locationId, loadedContactNumber.OrigNumber );
                  foundNumber.LocationId = locationId;
               }

               ids.Remove( foundNumber.NumberId );
            }
         }

         // Numbers whose ids are still listed matched no loaded number and are marked for
         // deletion.
         foreach ( var id in ids )
         {
            context.FederatedContactNumbers.RemoveRange( context.FederatedContactNumbers.Where( x => ids.Contains( x.NumberId ) ) );
         }
      }

      /// <summary>
      /// Recomputes the canonical form of every contact number stored for one location and returns
      /// the number of rows written.
      /// </summary>
      public int UpdateContactNumbers( int locationId )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               foreach ( var federatedContactNumber in context.FederatedContactNumbers.Where( x => x.LocationId == locationId ).ToList() )
               {
                  federatedContactNumber.CanonicalNumber = CanonicalizeNumber( context, locationId, federatedContactNumber.OrigNumber );
               }

               return context.SaveChanges();
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Moves the contact numbers visible to one user to a new location and recomputes their
      /// canonical form. Rows already at that location, or whose number row no longer exists, are
      /// skipped. The number rows may be shared with other owners of the same contact.
      /// </summary>
      public int UpdateContactNumbers(int userId, int locationId )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               // UserFederatedContactNumbers only gives the number ids per user. The tracked
               // number entity is loaded separately so it can be changed.
               foreach ( var federatedContactNumber in context.UserFederatedContactNumbers.Where( x => x.UserId == userId ).ToList() )
               {
                  if (federatedContactNumber.LocationId == locationId)
                     continue;
                  var federatedContactNumberEntity = context.FederatedContactNumbers.FirstOrDefault( x => x.NumberId == federatedContactNumber.NumberId );
                  if (federatedContactNumberEntity == null)
                     continue;
                  federatedContactNumberEntity.LocationId = locationId;
                  federatedContactNumberEntity.CanonicalNumber = CanonicalizeNumber( context, locationId, federatedContactNumber.OrigNumber );
               }

               return context.SaveChanges();
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }


      /// <summary>
      /// Deletes contact numbers whose canonical form equals a configured public, internal or
      /// inter-site number, and traces each one. There are three join passes but a single save at
      /// the end, and the return value is the count of rows written.
      /// </summary>
      public int RemoveContactNumbersDefinedInPbx( STraceInfo trace )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               // The join runs in the database and returns only the canonical number and the id of
               // each match, which are enough for the trace and the delete.
               var numbersToRemove = context.FederatedContactNumbers
                  .Join( context.PublicNumbers, contactNumber => contactNumber.CanonicalNumber, publicNumber => publicNumber.Number, ( contactNumber, publicNumber ) => new { contactNumber.CanonicalNumber, NumberId = contactNumber.NumberId } ).ToList();

               numbersToRemove.ForEach( number =>
               {
                  trace.TraceInfo( nameof( RemoveContactNumbersDefinedInPbx ), $"Removing contact number {number.CanonicalNumber} with id {number.NumberId} as it is defined as public number in the PBX" );

                  context.FederatedContactNumbers.RemoveRange( context.FederatedContactNumbers.Where( x => x.NumberId == number.NumberId ) );
               } );

               numbersToRemove = context.FederatedContactNumbers
                  .Join( context.InternalNumbers, contactNumber => contactNumber.CanonicalNumber, internalNumber => internalNumber.Number, ( contactNumber, internalNumber ) => new { contactNumber.CanonicalNumber, NumberId = contactNumber.NumberId } ).ToList();

               numbersToRemove.ForEach( number =>
               {
                  trace.TraceInfo( nameof( RemoveContactNumbersDefinedInPbx ), $"Removing contact number {number.CanonicalNumber} with id {number.NumberId} as it is defined as internal number in the PBX" );

                  context.FederatedContactNumbers.RemoveRange( context.FederatedContactNumbers.Where( x => x.NumberId == number.NumberId ) );
               } );

               numbersToRemove = context.FederatedContactNumbers
                  .Join( context.ExternalNumbers, contactNumber => contactNumber.CanonicalNumber, externalNumber => externalNumber.Number, ( contactNumber, externalNumber ) => new { contactNumber.CanonicalNumber, NumberId = contactNumber.NumberId } ).ToList();

               numbersToRemove.ForEach( number =>
               {
                  trace.TraceInfo( nameof( RemoveContactNumbersDefinedInPbx ), $"Removing contact number {number.CanonicalNumber} with id {number.NumberId} as it is defined as inter site number in the PBX" );

                  context.FederatedContactNumbers.RemoveRange( context.FederatedContactNumbers.Where( x => x.NumberId == number.NumberId ) );
               } );

               return context.SaveChanges();
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Runs the database function dbo.swbpx_CanonicalizeNumber with the number, the location and
      /// false. The {0} to {2} placeholders are sent as SQL parameters, not pasted into the text.
      /// Returns null when the function yields no row.
      /// </summary>
      private static string CanonicalizeNumber( IpPbxContext context, int locationId, string number )
      {
         return context.Database.SqlQuery<string>( "SELECT dbo.swbpx_CanonicalizeNumber({0}, {1}, {2})", number, locationId, false ).FirstOrDefault();
      }

      /// <summary>
      /// Searches one user's contact numbers. The flags choose the columns and the match kind, and
      /// the result is capped at Take rows.
      /// </summary>
      public PersonalContactResult GetPersonalContacts( PersonalContactQuery queryParameters )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               var query = context.UserFederatedContactNumbers.AsQueryable();

               query = query.Where( x => x.UserId == queryParameters.UserId );

               // With both StringStartsWith and NumberStartsWith set, name and number are matched
               // in one OR condition and the result is sorted by name.
               if ( queryParameters.SearchFlags.HasFlag( PersonalContactSearchFlags.StringStartsWith ) &&
                    queryParameters.SearchFlags.HasFlag( PersonalContactSearchFlags.NumberStartsWith ) )
               {
                  // IgnoreCaseSearchString matches the text anywhere in the name or canonical
                  // number. MatchCaseSearchString matches name prefixes, and number prefixes
                  // through SearchNumber against the reversed search text, so "123" is looked up
                  // as "321". With neither flag the match is exact equality.
                  if ( queryParameters.SearchFlags.HasFlag( PersonalContactSearchFlags.IgnoreCaseSearchString ) )
                     query = query.Where( x => x.ContactName.Contains( queryParameters.SearchString ) || x.CanonicalNumber.Contains( queryParameters.SearchString ) );
                  else if ( queryParameters.SearchFlags.HasFlag( PersonalContactSearchFlags.MatchCaseSearchString ) )
                     query = query.Where( x => x.ContactName.StartsWith( queryParameters.SearchString ) ||
                                               x.SearchNumber.StartsWith( new string( queryParameters.SearchString.ToArray().Reverse().ToArray() ) ) );
                  else
                     query = query.Where( x => x.ContactName == queryParameters.SearchString || x.CanonicalNumber == queryParameters.SearchString );

                  query = query.OrderBy( x => x.ContactName );
               }
               else
               {
                  // With only one of the two flags, a single column is filtered. With neither,
                  // only the user filter and Take apply, and no order is set.
                  if ( queryParameters.SearchFlags.HasFlag( PersonalContactSearchFlags.StringStartsWith ) )
                  {
                     if ( queryParameters.SearchFlags.HasFlag( PersonalContactSearchFlags.IgnoreCaseSearchString ) )
                        query = query.Where( x => x.ContactName.Contains( queryParameters.SearchString ) );
                     else if ( queryParameters.SearchFlags.HasFlag( PersonalContactSearchFlags.MatchCaseSearchString ) )
                        query = query.Where( x => x.ContactName.StartsWith( queryParameters.SearchString ) );
                     else
                        query = query.Where( x => x.ContactName == queryParameters.SearchString );

                     query = query.OrderBy( x => x.ContactName );
                  }

                  // If both blocks were to apply, the number ordering would replace the name
                  // ordering; the combined case is handled above, so this branch sees one flag at
                  // most.
                  if ( queryParameters.SearchFlags.HasFlag( PersonalContactSearchFlags.NumberStartsWith ) )
                  {
                     if ( queryParameters.SearchFlags.HasFlag( PersonalContactSearchFlags.IgnoreCaseSearchString ) )
                        query = query.Where( x => x.CanonicalNumber.Contains( queryParameters.SearchString ) );
                     else if ( queryParameters.SearchFlags.HasFlag( PersonalContactSearchFlags.MatchCaseSearchString ) )
                        query = query.Where( x => x.SearchNumber.StartsWith( new string( queryParameters.SearchString.ToArray().Reverse().ToArray() ) ) );
                     else
                        query = query.Where( x => x.CanonicalNumber == queryParameters.SearchString );

                     query = query.OrderBy( x => x.CanonicalNumber );
                  }
               }

               // Take caps the row count; a Take of 0 returns an empty list.
               query = query.Take( queryParameters.Take );

               var returnValue = new PersonalContactResult()
               {
                  FederatedContacts = query.ToList()
               };

               return returnValue;
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Checks only the user's direct add-on assignment. Features that come from the user's
      /// feature profile are checked by IsFeatureAssignedByProfile.
      /// </summary>
      public bool IsUserAddOnFeatureAssigned( int userId, Guid featureId )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               return context.UserAddOnFeatures.Any( x => x.UserId == userId && x.FeatureId == featureId );
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }

      /// <summary>
      /// Joins the user's feature profile with its entries. It is true when any entry carries the
      /// feature id, and false for an unknown user or a user without a profile.
      /// </summary>
      public bool IsFeatureAssignedByProfile( int userId, Guid featureId )
      {
         try
         {
            using ( var context = CreateContext() )
            {
               return context.Users.Where( x => x.UserID == userId )
                  .Join(
                     context.FeatureProfileEntries,
                     user => user.FeatureProfileID,
                     profileEntry => profileEntry.FeatureProfileID,
                     ( user, profileEntry ) => profileEntry.FeatureID )
                  .Any( x => x == featureId );
            }
         }
         catch ( Exception e )
         {
            throw HandleException( e );
         }
      }
   }
}
