/*
 * Runs one-off maintenance, cleanup and lookup operations against a tenant database, each through
 * its own short-lived CpeCoreContext built from the inherited ConnectionString. The operations
 * wipe accounts, certificates, configuration, file data and port bundles, switch call detail
 * record mode, quotas and admin profiles, and seed feature profiles under fixed global ids. Other
 * operations count resources into TenantFeatureInfo objects and read the stored activation
 * document. No instance state changes between calls; the only shared data are the fixed feature
 * GUIDs and the _swonGuids list. GetFeatureProfiles and GetUsersInfo find profiles only once they
 * carry those global ids, which AddFenveDorFeatureProfiles assigns.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Databases.Model;
using Databases.FenveDor;
using Export.Database.Model;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using Newtonsoft.Json;

namespace Databases.DataAdapter
{
    /// <summary>
    /// Every public method creates and disposes its own context, so separate calls never share
    /// tracked entities or an open transaction.
    /// </summary>
    public class TenantDataAdapter : DataAdapter
    {
        public TenantDataAdapter(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Returns true only when no row in Files has a location other than Database; an empty
        /// Files table also gives true.
        /// </summary>
        public bool CheckForAllFilesInDatabase()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // The enum is cast to int because the column holds the raw number, so Database
                // compares as 1.
                var count = context.Files.Count(x => x.FileDataLocation != (int)FileDataLocation.Database);
                return count == 0;
            }
        }

        public bool IsColigoImEnabled()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // Only the first GlobalConfigs row is read. With no row, the null-propagated value
                // is null, which is not equal to 1, so the result is false.
                var globalConfig = context.GlobalConfigs.FirstOrDefault();
                return globalConfig?.MessagingSystem == 1;
            }
        }

        /// <summary>
        /// Updates the AutoDetectUrl item only when it already exists. Unlike SetSccUrlNeedsUpdate,
        /// it never creates the item, and without a match nothing is saved.
        /// </summary>
        public void SetLORVENIAProvisioningUrlAutoDetect()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var configItem =
                    context.GlobalConfigItems.FirstOrDefault(
                        x => x.Section == "LORVENIA" && x.SubSection == "Provisioning" && x.KeyName == "AutoDetectUrl");
                if (configItem == null) return;
                configItem.ValueInt = 1;
                context.SaveChanges();
            }
        }

        public void SetSccUrlNeedsUpdate()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var configItem =
                    context.GlobalConfigItems.FirstOrDefault(
                        x => x.Section == "CDS" && x.SubSection == "SCCPortal" &&
                             x.KeyName == "BaseUrlNeedsUpdate");
                // Create-or-update: a missing item is added with ValueInt 1 and ValueType 0, and
                // an existing one is forced to the same two values. Either way the saved row ends
                // in the same state.
                if (configItem == null)
                    configItem = context.GlobalConfigItems.Add(new GlobalConfigItem
                    {
                        Section = "CDS",
                        SubSection = "SCCPortal",
                        KeyName = "BaseUrlNeedsUpdate",
                        ValueInt = 1,
                        ValueType = 0
                    });
                else
                {
                    configItem.ValueType = 0;
                    configItem.ValueInt = 1;
                }

                context.SaveChanges();
            }
        }

        public void DeleteAllDatabaseUsers()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // Lists database principals from dbo.sysusers. It leaves out built-in names, names
                // starting with db_, SQL roles, application roles and aliased entries, then
                // materialises the list before dropping anything. Each remaining name loses its
                // same-named schema first and then its user, because SQL Server refuses to drop a
                // user that still owns a schema.
                context.Database.SqlQuery<string>(
                         "SELECT name FROM dbo.sysusers WHERE name NOT IN('dbo','guest','INFORMATION_SCHEMA','sys','public') AND LEFT(name,3) <> 'db_' and issqlrole = 0 and isapprole = 0 and isaliased = 0 order by name")
                    .ToList()
                    .ForEach(x =>
                    {
                        // Doubling a closing bracket keeps the name inside the bracket-quoted
                        // identifier: a]b becomes [a]]b]. The existence check gets the raw name as
                        // parameter @p0 instead.
                        var quotedName = x.Replace("]", "]]");
                        context.Database.ExecuteSqlCommand("IF EXISTS (SELECT * FROM sys.schemas WHERE name = @p0) BEGIN DROP SCHEMA [" + quotedName + "] END", x);
                        // Runs only after the schema drop above, so the user no longer owns that
                        // schema.
                        context.Database.ExecuteSqlCommand("DROP USER [" + quotedName + "]");
                    });
            }
        }

        public void DeleteAllUserNtAccounts()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // Removes every row without a filter.
                context.Database.ExecuteSqlCommand("delete from [dbo].[UserNTAccounts]");
            }
        }

        public void DeleteAllAdminUsers()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // Removes every row without a filter.
                context.Database.ExecuteSqlCommand("delete from [dbo].[AdminUsers]");
            }
        }

        /// <summary>
        /// These are the global ids of the feature profiles that can be mapped. They must match the
        /// ids passed in AddFenveDorFeatureProfiles.
        /// </summary>
        private readonly List<System.Guid> _swonGuids = new List<System.Guid>()
        {
            System.Guid.Parse("53D3A25E-3545-4579-A800-19F91770A686"),
            System.Guid.Parse("47E31BE4-FD3A-4A88-B2E6-83E4758B31EF"),
            System.Guid.Parse("60195795-93E0-486A-AC96-B094FAAE945F"),
            System.Guid.Parse("A7981DD5-2F35-43D9-B0C7-F1E5052FE441")
        };
        /// <summary>
        /// First removes certificates (except the one kept by DeleteCertificates), then clears
        /// every user's thumbprint reference, then empties RemoteConnectorConfig.
        /// </summary>
        public void DeleteRemoteConnectorConfig()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // DeleteCertificates calls SaveChanges itself, so the certificate removal is
                // committed before the raw SQL statements below run.
                DeleteCertificates(context);
                context.Database.ExecuteSqlCommand("update [dbo].[Users] set CertificateThumbprint = null");

                context.Database.ExecuteSqlCommand("delete from [dbo].[RemoteConnectorConfig]");
            }
        }

        /// <summary>
        /// Keeps at most one certificate: the one whose thumbprint belongs to the credentials of
        /// the first federation endpoint with EndpointType 1. With no such endpoint, no matching
        /// credentials or an empty thumbprint, the keep list stays empty and every certificate is
        /// removed.
        /// </summary>
        private void DeleteCertificates(CpeCoreContext context)
        {
            var doNotDeleteThumbPrints = new List<string>();
            var endpoint =
                context.FederationEndpoints.FirstOrDefault(x => x.EndpointType == 1);
            if (endpoint != null)
            {
                var federationEndpointCredentials =
                    context.Credentials.FirstOrDefault(x => x.Id == endpoint.CredentialsId);
                if (federationEndpointCredentials != null)
                {
                    if (!string.IsNullOrEmpty(federationEndpointCredentials.CertThumbprint))
                    {
                        doNotDeleteThumbPrints.Add(federationEndpointCredentials.CertThumbprint);
                    }
                }
            }
            // The filter runs in the database, with the keep list sent into the query. When the
            // list is empty, every certificate matches.
            context.Certificates.RemoveRange(
                context.Certificates.Where(c => !doNotDeleteThumbPrints.Contains(c.CertificateThumbprint)));
            context.SaveChanges();
        }

        public void DeleteBeldanixConfig()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                context.Database.ExecuteSqlCommand("delete from [dbo].[BeldanixConfiguration]");
                context.Database.ExecuteSqlCommand("delete from [dbo].[BeldanixCertificateInstallationState]");
                context.Database.ExecuteSqlCommand("delete from [dbo].[BeldanixCertificateInfo]");
            }
        }

        /// <summary>
        /// Any exception is swallowed and reported as false, so callers get no exception detail.
        /// True means the statement ran without throwing.
        /// </summary>
        public bool DeleteFileDataManagerConfig()
        {
            try
            {
                using (var context = new CpeCoreContext(ConnectionString))
                {
                    context.Database.ExecuteSqlCommand("DELETE FROM [dbo].[GlobalConfigItems] where Section = 'CDS' AND SubSection = 'FileDataManager' or SubSection = 'S3FileDataManager'");
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Empties ProvisioningTasks and AudioCodesLivePlatforms, then removes port bundles of type
        /// 128 together with their dependent rows, all committed by one SaveChanges.
        /// </summary>
        public void DeleteAudioCodesConfig()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                context.ProvisioningTasks.RemoveRange(context.ProvisioningTasks);
                context.AudioCodesLivePlatforms.RemoveRange(context.AudioCodesLivePlatforms);
                // The bundles are materialised first, and the dependent collections are gathered
                // through their navigation properties before any removal is staged.
                var portBundles = context.PortBundles.Where(x => x.PortBundleType == 128).ToList();
                var ports = portBundles.SelectMany(x => x.Ports).ToList();
                var portParameters = ports.SelectMany(x => x.PortParameters).ToList();
                var portBundleParameters = portBundles.SelectMany(x => x.PortBundleParameters).ToList();
                var portBundleLineOutNumRepls = portBundles.SelectMany(x => x.PortBundleLineOutNumRepls).ToList();
                var portNumberRanges = ports.SelectMany(x => x.PortNumberRanges).ToList();
                // Children are staged before their parents: number ranges and parameters before
                // ports, and bundle parameters and line-out replacements before bundles.
                context.PortNumberRanges.RemoveRange(portNumberRanges);
                context.PortParameters.RemoveRange(portParameters);
                context.Ports.RemoveRange(ports);
                context.PortBundleParameters.RemoveRange(portBundleParameters);
                context.PortBundleLineOutNumRepls.RemoveRange(portBundleLineOutNumRepls);
                context.PortBundles.RemoveRange(portBundles);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Removes every row without a filter.
        /// </summary>
        public void DeleteSchemaVersion()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                context.Database.ExecuteSqlCommand("delete from [dbo].[SchemaVersion]");
            }
        }

        /// <summary>
        /// Removes every row without a filter.
        /// </summary>
        public void DeleteLicenseData()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                context.Database.ExecuteSqlCommand("delete from [dbo].[LicenseData]");
            }
        }

        /// <summary>
        /// Looks the user up by Name, not by Login. Only the first match is deleted, and an unknown
        /// name does nothing.
        /// </summary>
        public void DeleteUser(string name)
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var user = context.Users.FirstOrDefault(x => x.Name == name);
                if (user != null)
                {
                    var parameterUserId = new SqlParameter
                    {
                        ParameterName = "@UserId",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Input,
                        Value = user.UserId
                    };
                    // The user's ParallelCalls rows are removed and committed before the stored
                    // procedure runs, so they are already gone when the procedure deletes the
                    // user.
                    context.ParallelCalls.RemoveRange(context.ParallelCalls.Where(x => x.UserId == user.UserId));
                    context.SaveChanges();
                    // The user id goes in as a typed int input parameter rather than being
                    // concatenated into the command text.
                    context.Database.ExecuteSqlCommand("exec dbo.ixtenex_delUser @UserId", parameterUserId);
                }
            }
        }

        /// <summary>
        /// Removes trunk recordings, voice messages and fax attachments that point at files whose
        /// location is not 1 (Database in the enum below), then removes those Files rows.
        /// Dependents go first so the Files rows are no longer referenced when deleted.
        /// </summary>
        public void DeleteFilesNotInDatabase()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                context.Database.ExecuteSqlCommand(
                    "delete from [dbo].[TrunkRecording] where FileId in (Select FileID from [dbo].[Files] where FileDataLocation<>1)");
                context.Database.ExecuteSqlCommand(
                    "delete from [dbo].[VoiceMessage] where FileId in (Select FileID from [dbo].[Files] where FileDataLocation<>1)");
                context.Database.ExecuteSqlCommand(
                    "delete from [dbo].[FaxAttachments] where FileId in (Select FileID from [dbo].[Files] where FileDataLocation<>1)");
                context.Database.ExecuteSqlCommand("delete from [dbo].[Files] where FileDataLocation<>1");
            }
        }

        /// <summary>
        /// Example: LogCdrMode 3 gives disabled false and returns true; 0 gives true and true; 2
        /// gives false and false. With no config row, both are false.
        /// </summary>
        public bool IsCdrConfgurationInternalOrDisabled(out bool disabled)
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var globalConfigs = context.GlobalConfigs.FirstOrDefault();
                if (globalConfigs == null)
                {
                    disabled = false;
                    return false;
                }
                disabled = globalConfigs.LogCdrMode == (int) LogCdrMode.LogCDRModeOff;
                return globalConfigs.LogCdrMode == (int) LogCdrMode.LogCDRModeOff ||
                       globalConfigs.LogCdrMode == (int)LogCdrMode.LogCDRModeInternal;
            }
        }

        /// <summary>
        /// Returns false without changing anything when no GlobalConfigs row exists.
        /// </summary>
        public bool DisableWritingCallDetailRecords()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var globalConfigs = context.GlobalConfigs.FirstOrDefault();
                if (globalConfigs == null)
                {
                    return false;
                }
                globalConfigs.LogCdrMode = (int) LogCdrMode.LogCDRModeOff;
                context.SaveChanges();
                return true;
            }
        }

        /// <summary>
        /// Set retention and quotas for voicemail
        /// </summary>
        /// <returns></returns>
        public bool SetRetentionAndQuotas()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var globalConfigs = context.GlobalConfigs.FirstOrDefault();
                if (globalConfigs == null)
                {
                    return false;
                }
                // Writes fixed values into the first GlobalConfigs row and commits them with one
                // SaveChanges.
                globalConfigs.RecordingsStorageSizeInMb = 5000;
                // user
                globalConfigs.VoiceMessageQuotaInMegaBytes = 20;
                globalConfigs.VoiceMessageRetentionMaxDays = 90;
                globalConfigs.VoiceMessageRetentionDays = 90;
                // group
                globalConfigs.GroupVoiceMessageQuotaInMegaBytes = 20;
                globalConfigs.VoiceMessageRetentionMaxDays = 30;
                globalConfigs.VoiceMessageRetentionDays = 30;
                context.SaveChanges();
                return true;
            }
        }

        /// <summary>
        /// Returns false without changing anything when no GlobalConfigs row exists.
        /// </summary>
        public bool SetInternalCallDetailRecords()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var globalConfigs = context.GlobalConfigs.FirstOrDefault();
                if (globalConfigs == null)
                {
                    return false;
                }
                globalConfigs.LogCdrMode = (int) LogCdrMode.LogCDRModeInternal;
                context.SaveChanges();
                return true;
            }
        }

        /// <summary>
        /// Treats the feature as active when the user with ShortName MEMU has at least one internal
        /// number; a missing user gives false.
        /// </summary>
        public bool IsMemActive()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var globalConfigs = context.GlobalConfigs.FirstOrDefault();
                var user = context.Users.FirstOrDefault(x => x.ShortName == "MEMU");
                if (user == null)
                {
                    return false;
                }
                return user.InternalNumbers.Any();
            }
        }

        /// <summary>
        /// Returns false and changes nothing when no MEMU user exists. Otherwise removes that
        /// user's internal numbers with their public numbers, then deletes the user named
        /// MobileExtensionManager.
        /// </summary>
        public bool DisableMem()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var globalConfigs = context.GlobalConfigs.FirstOrDefault();
                var user = context.Users.FirstOrDefault(x => x.ShortName == "MEMU");
                if (user == null)
                {
                    return false;
                }
                // Public numbers are staged for removal before the internal numbers they hang off,
                // and both are saved together.
                context.PublicNumbers.RemoveRange(user.InternalNumbers.SelectMany(x => x.PublicNumbers));
                context.InternalNumbers.RemoveRange(user.InternalNumbers);
                context.SaveChanges();
            }
            // Runs after the first context has saved and been disposed. DeleteUser opens its own
            // context and looks the user up by Name, not ShortName.
            DeleteUser("MobileExtensionManager");
            return true;
        }

        /// <summary>
        /// True when at least one user has MobileExtensionEnabled set.
        /// </summary>
        public bool AreThereAnyMobileExtensionUsers()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var globalConfigs = context.GlobalConfigs.FirstOrDefault();
                return context.Users.Any(x => x.MobileExtensionEnabled);
            }
        }
        /// <summary>
        /// Each of these wrappers pairs one fixed feature GUID with the caller's amount, which is
        /// passed through unchanged.
        /// </summary>
        public TenantFeatureInfo GetGroupVoiceTranscription(int amount)
        {
            return GetTenantFeatureInfo(_SCLTenantFeatureVoiceMessageTranscription, amount);
        }

        public TenantFeatureInfo GetConferenceFeature(int amount)
        {
            return GetTenantFeatureInfo(_SClTenantFeatureConferenceRooms, amount);
        }

        public TenantFeatureInfo GetFaxFeature(int amount)
        {
            return GetTenantFeatureInfo(_SClTenantFeatureFaxServerChannels, amount);
        }

        public TenantFeatureInfo GetVoiceFeature(int amount)
        {
            return GetTenantFeatureInfo(_SClTenantFeatureVoiceServerChannels, amount);
        }
        /// <summary>
        /// The name comes from the FeatureLists row with that FeatureId. A null or empty name falls
        /// back to GetTenantFeatureName. Example: the voice channel id with no FeatureLists row
        /// yields "f8e55656-4c00-11d3-80bc-00105a653379", because the fallback has no branch for
        /// it.
        /// </summary>
        private TenantFeatureInfo GetTenantFeatureInfo(System.Guid featureId, int amount)
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var name = context.FeatureLists.Where(x => x.FeatureId == featureId).Select(x => x.Name)
                    .FirstOrDefault();
                if (string.IsNullOrEmpty(name))
                {
                    name = GetTenantFeatureName(featureId);
                }
                return new TenantFeatureInfo() {Name = name, Amount = amount, FeatureId = featureId};
            }
        }
        /// <summary>
        /// Shared by the four getters above and by GetTenantFeatureName.
        /// </summary>
        private static System.Guid _SClTenantFeatureConferenceRooms = System.Guid.Parse("f8e55654-4c00-11d3-80bc-00105a653379");
        private static System.Guid _SClTenantFeatureFaxServerChannels = System.Guid.Parse("f8e55655-4c00-11d3-80bc-00105a653379");
        private static System.Guid _SClTenantFeatureVoiceServerChannels = System.Guid.Parse("f8e55656-4c00-11d3-80bc-00105a653379");
        private static System.Guid _SCLTenantFeatureVoiceMessageTranscription = System.Guid.Parse("f8e5567b-4c00-11d3-80bc-00105a653379");

        /// <summary>
        /// Maps three of the ids to display names; any other id, including the voice channel id,
        /// returns the GUID's string form.
        /// </summary>
        private string GetTenantFeatureName(System.Guid id)
        {
            if (_SClTenantFeatureConferenceRooms.Equals(id))
                return "Conference Room";
            if (_SClTenantFeatureFaxServerChannels.Equals(id))
                return "Fax Channel";
            if (_SCLTenantFeatureVoiceMessageTranscription.Equals(id))
                return "Group Voice Message Transcription";
            return id.ToString();
        }

        /// <summary>
        /// Seeds or tags the four profiles whose ids match _swonGuids. Only "Deactivated" passes
        /// checkForExistingByName. Nothing is saved until the end, and each lookup queries the
        /// database, so profiles added earlier in this call are not seen by later lookups.
        /// </summary>
        public void AddFenveDorFeatureProfiles()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // An existing "Deactivated" profile only gets the global id and keeps its ReadOnly
                // value.
                AddFenveDorFeatureProfile(context, System.Guid.Parse("53D3A25E-3545-4579-A800-19F91770A686"), "Deactivated", checkForExistingByName:true);
                AddFenveDorFeatureProfile(context, System.Guid.Parse("47E31BE4-FD3A-4A88-B2E6-83E4758B31EF"), "FenveDor Basic");
                AddFenveDorFeatureProfile(context, System.Guid.Parse("60195795-93E0-486A-AC96-B094FAAE945F"), "FenveDor Professional");
                AddFenveDorFeatureProfile(context, System.Guid.Parse("A7981DD5-2F35-43D9-B0C7-F1E5052FE441"), "FenveDor Premium");

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Returns the profiles whose GlobalId is in _swonGuids. BssProfileId is filled in memory
        /// after ToList, since GetBssFeatureProfileId is an ordinary method applied to each loaded
        /// item.
        /// </summary>
        public List<FeatureProfileInfo> GetFeatureProfiles()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // HasValue is checked first so that .Value is only read on non-null ids.
                var list = context.FeatureProfiles.Where(x=> x.GlobalId.HasValue && _swonGuids.Contains(x.GlobalId.Value))
                    .Select(x => new FeatureProfileInfo()
                    {
                        Name = x.Name, FeatureProfileId = x.FeatureProfileId, FeatureProfileGuidId = x.GlobalId
                    }).ToList();
                list.ForEach(x=>x.BssProfileId = FeatureProfileInfo.GetBssFeatureProfileId(x.FeatureProfileGuidId));
                return list;
            }
        }

        /// <summary>
        /// Loads every admin profile and merges "IpPbxAdministrator" into "Customer Administrator":
        /// it moves its users when that profile exists and renames it otherwise. It records the ids
        /// of the admin, none, user and server profiles and sets every DisplayName to "setup".
        /// Finally it reassigns users on any other profile to the none profile. Ids stay 0 for
        /// profiles that are not found, and 0 is then used both in the filter and as the assigned
        /// id.
        /// </summary>
        public void ApplyChangesToAdminProfiles()
        {
            AdminProfile customerAdminProfile;
            int adminProfileId;
            int noneProfileId;
            int userProfileId;
            int serverProfileId;
            using (var context = new CpeCoreContext(ConnectionString))
            {
                adminProfileId = 0;
                userProfileId = 0;
                noneProfileId = 0;
                serverProfileId = 0;
                var profiles = context.AdminProfiles.ToList();

                // This match is exact and case-sensitive, while the loop below compares names
                // ignoring case.
                customerAdminProfile = profiles.FirstOrDefault(x => x.Name == "Customer Administrator");
                if (customerAdminProfile != null)
                {
                    customerAdminProfile.DisplayName = "setup";
                }

                profiles.ForEach(profile =>
                {
                    if (profile.Name.Equals("IpPbxAdministrator", System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (customerAdminProfile == null)
                        {
                            // The renamed profile keeps its id, and its users stay on it.
                            profile.Name = "Customer Administrator";
                            adminProfileId = profile.AdminProfileId;
                        }
                        else
                        {
                            // Replace the new Customer Admin user profile with the old one to make sure everyone has permissions
                            var userList = context.Users.Where(x => x.AdminProfileId == profile.AdminProfileId);

                            // The users are tracked by this context; their new profile id is
                            // committed by the SaveChanges after the loop.
                            foreach (var user in userList)
                            {
                                user.AdminProfileId = customerAdminProfile.AdminProfileId;
                            }

                            adminProfileId = customerAdminProfile.AdminProfileId;
                        }
                    }

                    if (profile.Name.Equals("none", System.StringComparison.OrdinalIgnoreCase))
                    {
                        noneProfileId = profile.AdminProfileId;
                    }

                    if (profile.Name.Equals("IpPbxUser", System.StringComparison.OrdinalIgnoreCase))
                    {
                        userProfileId = profile.AdminProfileId;
                    }

                    if (profile.Name.Equals("IpPbxServer", System.StringComparison.OrdinalIgnoreCase))
                    {
                        serverProfileId = profile.AdminProfileId;
                    }

                    profile.DisplayName = "setup";
                });

                // Saving here is needed before the next query. It runs in the database, so moved
                // users must already carry the admin id there, or they would be reset to the none
                // profile.
                context.SaveChanges();

                // Replace all user profiles that do not exist anymore with 'none' profile
                foreach (var user in context.Users.Where(x => x.AdminProfileId != userProfileId && x.AdminProfileId != noneProfileId && x.AdminProfileId != serverProfileId && x.AdminProfileId != adminProfileId))
                {
                    // Example: with user 3, none 1, server 4 and admin 2, a user on profile 7 ends
                    // up on profile 1.
                    user.AdminProfileId = noneProfileId;
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Returns at once when a profile already has the id. Otherwise a name match gets the id,
        /// and also ReadOnly true unless checkForExistingByName is set; with no name match a new
        /// read-only profile is added. Additions are only staged; the caller saves.
        /// </summary>
        private static void AddFenveDorFeatureProfile(CpeCoreContext context, System.Guid id, string name,
            bool checkForExistingByName = false)
        {
            // exists already -> do nothing
            if (context.FeatureProfiles.Any(x=> x.GlobalId == id))
                return;

            var p = context.FeatureProfiles.FirstOrDefault(x => x.Name == name);
            // The non-short-circuit & evaluates both bool operands, which gives the same result as
            // && here.
            if (p != null & checkForExistingByName)
            {
                p.GlobalId = id;
                return;
            }


            // Reached when the flag is false or no profile has the name; it repeats the same name
            // lookup.
            var profile = context.FeatureProfiles.FirstOrDefault(x => x.Name == name);
            if(profile!=null)
            {
                profile.GlobalId = id;
                profile.ReadOnly = true;
            }
            else
                context.FeatureProfiles.Add(new FeatureProfile()
                {
                    Description = string.Empty,
                    DisplayName = name,
                    GlobalId = id,
                    Name = name,
                    ReadOnly = true
                });
        }

        /// <summary>
        /// Selects users whose ShortName is null, "operator" or "admin", together with their
        /// current feature profile. Users whose profile is outside the mappable set get a null
        /// selection.
        /// </summary>
        public List<UserInfo> GetUsersInfo()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var list = context.Users.Where(x =>
                        x.ShortName == null || x.ShortName == "operator" || x.ShortName == "admin")
                    .Select(x => new UserInfo
                    {
                        Name = x.Name,
                        UserId = x.UserId,
                        Login = x.Login,
                        SelectedFeatureProfileInfo = new FeatureProfileInfo()
                        {
                            FeatureProfileId = x.FeatureProfile.FeatureProfileId,
                            Name = x.FeatureProfile.Name,
                            FeatureProfileGuidId = x.FeatureProfile.GlobalId
                        }
                    }).ToList();
                // Check if user is having a featureprofile of the special set (mappable to bss feature profiles)
                var ids = context.FeatureProfiles.Where(x => x.GlobalId.HasValue && _swonGuids.Contains(x.GlobalId.Value))
                    .Select(x => x.FeatureProfileId).ToList();
                // A null selection makes PutUsersFeatureProfileId skip that user when the list is
                // written back.
                list.Where(x => !ids.Contains(x.SelectedFeatureProfileInfo.FeatureProfileId)).ToList()
                    .ForEach(x => x.SelectedFeatureProfileInfo = null);
                return list;
            }
        }

        /// <summary>
        /// Sums the internal-number counts of conference users. The int? cast makes the sum over no
        /// rows come back as null, which becomes 0, instead of failing.
        /// </summary>
        public int GetNumberConferenceRooms()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                return context.Users.Where(x => x.ConferenceUser == true).Select(x => (int?)x.InternalNumbers.Count).Sum() ?? 0;
            }
        }

        public int GetNumberFaxChannels()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // Counts every fax channel row.
                return context.FaxChannels.Count();
            }
        }

        public int GetNumberVoiceChannels()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // Sums MaxCalls over enabled ports only; with no enabled ports the null sum
                // becomes 0.
                int? value = context.Ports.Where(x => x.Enabled).Select(x => x.MaxCalls).Sum();
                return value.GetValueOrDefault();
            }
        }

        public int GetGroupsWithVoiceTranscription()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // Counts groups with VoiceTranscriptionEnabled set.
                return context.Groups.Count(x => x.VoiceTranscriptionEnabled);
            }
        }

        public int GetDialoXMinutes()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                return context.Groups.Count(x => x.VoiceTranscriptionEnabled);
            }
        }

        public List<string> GetUsersInfoWithoutLoginName()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                // Returns names of users whose Login is null; an empty list when there are none.
                return context.Users.Where(x => x.Login == null).Select(x => x.Name).ToList();
            }
        }

        /// <summary>
        /// Returns the profile stored under featureProfileId, or null when the dictionary has no
        /// such key.
        /// </summary>
        private static FeatureProfileInfo GetUserProfileInfo(int featureProfileId,
            Dictionary<int, FeatureProfileInfo> profiles)
        {
            if (!profiles.TryGetValue(featureProfileId, out var profile))
            {
                return null;
            }

            return profile;
        }

        /// <summary>
        /// Writes each non-null selected profile id to the matching user and commits all changes
        /// with one SaveChanges. Entries with no selection or an unknown UserId are skipped, and
        /// each user is looked up with a separate query.
        /// </summary>
        public void PutUsersFeatureProfileId(List<UserInfo> userList)
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                foreach (var userInfo in userList)
                {
                    if (userInfo.SelectedFeatureProfileInfo != null)
                    {
                        var user = context.Users.FirstOrDefault(x => x.UserId == userInfo.UserId);
                        if (user != null)
                            user.FeatureProfileId = userInfo.SelectedFeatureProfileInfo.FeatureProfileId;
                    }
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Reads the Server/Licensing ActivationPassword item. It takes ValueString when ValueType
        /// is 1 and ValueText otherwise, returns null when the item or value is missing or empty,
        /// and otherwise returns the value after Unprotect.
        /// </summary>
        private string GetActivationPassword()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var globalConfigItem = context.GlobalConfigItems.FirstOrDefault(x =>
                    x.Section == "Server" && x.SubSection == "Licensing" && x.KeyName == "ActivationPassword");
                if (globalConfigItem == null)
                    return null;
                var protectedString = globalConfigItem.ValueType == 1
                    ? globalConfigItem.ValueString
                    : globalConfigItem.ValueText;
                if (string.IsNullOrEmpty(protectedString))
                    return null;
                return protectedString.Unprotect();
            }
        }

        /// <summary>
        /// Ensures the ServerType item exists with ValueInt 2. A new item and an existing one both
        /// end at 2 before saving.
        /// </summary>
        public void SetServerType()
        {
            using (var context = new CpeCoreContext(ConnectionString))
            {
                var globalConfigItem = context.GlobalConfigItems.FirstOrDefault(x =>
                    x.Section == "Server" && x.SubSection == "Licensing" && x.KeyName == "ServerType");
                if (globalConfigItem == null)
                    globalConfigItem = context.GlobalConfigItems.Add(new GlobalConfigItem() {KeyName = "ServerType", Section = "Server", SubSection = "Licensing", ValueType = 0, ValueInt = 2});
                globalConfigItem.ValueInt = 2;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Takes the first LicenseData value of type 1, runs it through Unprotect, deserialises it
        /// as JSON into an ActivationDocument and gets the certificate using the activation
        /// password. A missing value or any exception yields a null document and a null
        /// certificate.
        /// </summary>
        public ActivationDocument GetActivationDocument(out System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate)
        {
            try
            {
                // The password is read through its own context before this one opens. It may be
                // null, and it is passed to GetCertificate as it is.
                var pass = GetActivationPassword();
                using (var context = new CpeCoreContext(ConnectionString))
                {
                    var protectedString = context.LicenseDatas.Where(x=>x.LicenseDataType == 1).Select(x => x.LicenseDataValue).FirstOrDefault();
                    if (string.IsNullOrEmpty(protectedString))
                    {
                        clientCertificate = null;
                        return null;
                    }

                    var licenseString = protectedString.Unprotect();
                    var result = JsonConvert.DeserializeObject<ActivationDocument>(licenseString);
                    clientCertificate = result.GetCertificate(pass);

                    return result;
                }
            }
            catch (System.Exception)
            {
                clientCertificate = null;
                return null;
            }
        }

        /// <summary>
        /// Values are stored as ints in Files.FileDataLocation; Database = 1 matches the literal 1
        /// used in the DeleteFilesNotInDatabase SQL.
        /// </summary>
        public enum FileDataLocation
        {
            Database = 1,
            FileSystem = 2,
            S3ObjectStorage = 3,
        }

        /// <summary>
        /// Values are compared with and written to GlobalConfigs.LogCdrMode as ints.
        /// </summary>
        public enum LogCdrMode
        {
            LogCDRModeOff = 0,
            LogCDRModeTextfile = 1,
            LogCDRModeDatabase = 2,
            LogCDRModeInternal = 3
        }
    }
}
