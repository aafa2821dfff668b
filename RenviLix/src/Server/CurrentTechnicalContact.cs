/*
 * Holds the technical contact in one static instance, derived from a stored configuration that
 * selects reseller information, a fixed contact or a user as the source. The configuration is read
 * lazily from the global configuration store as JSON on the first Get call; if it cannot be
 * deserialized, a default configuration is written back. ApplyConfiguration rebuilds the cached
 * contact whenever the configuration or its source changes. The On… handlers do this only when a
 * configuration is already loaded and points at the changed source, and they trace their errors
 * instead of throwing them.
 */
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Model.Entities;
using Newtonsoft.Json;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using System;

namespace RenviLix.Server
{
    public class CurrentTechnicalContact
    {
        private static readonly CurrentTechnicalContact _instance = new CurrentTechnicalContact();
        private static readonly STraceInfo _classTrace = new STraceInfo(TraceModules.METADATA, typeof(CurrentTechnicalContact));

        /// <summary>
        /// Null until loaded or set; EnsureConfiguration uses null as the marker for not loaded
        /// yet.
        /// </summary>
        TechnicalContactConfiguration _configuration;
        /// <summary>
        /// Derived from _configuration by ApplyConfiguration and returned as is by
        /// GetTechnicalContact.
        /// </summary>
        TechnicalContact _contact;

        /// <summary>
        /// Always fetches the reseller info first and attaches it to whichever contact is chosen,
        /// with missing fields as empty strings. A null configuration or the ResellerInfo type
        /// copies the reseller's name and e-mail. UserStaticContact uses the configured
        /// DirectContact object itself. VelvodexWareUser reads that user's contact; without a
        /// UserId it falls through, like any other type, to an empty contact.
        /// </summary>
        private void ApplyConfiguration()
        {
            TenantPbxInstanceResellerInfo info = new LicenseDataAdapter().GetResellerInfoDocument();
            ResellerContact resellerContact = new ResellerContact()
            {
                EMail = info?.EMail ?? "",
                Name = info?.ContactName ?? "",
                CompanyName = info?.CompanyName ?? ""
            };

            if (_configuration == null || _configuration.Type == TechnicalContactSourceType.ResellerInfo)
            {
                _contact = new TechnicalContact()
                {
                    EMail = resellerContact?.EMail ?? "",
                    Name = resellerContact?.Name ?? ""
                };
                _contact.ResellerContact = resellerContact;
                return;
            }

            if (_configuration.Type == TechnicalContactSourceType.UserStaticContact)
            {
                // The contact is the same object held in the configuration, so setting
                // ResellerContact also changes the configuration instance.
                _contact = _configuration.DirectContact;
                _contact.ResellerContact = resellerContact;
                return;
            }

            if (_configuration.Type == TechnicalContactSourceType.VelvodexWareUser)
            {
                if (_configuration.UserId.HasValue)
                {
                    var userDataAdapter = new UserDataAdapter();
                    _contact = userDataAdapter.GetTechnicalContact(_configuration.UserId.Value);
                    _contact.ResellerContact = resellerContact;
                    return;

                }
            }

            // Unknown configuration - use default contact
            _contact = new TechnicalContact()
            {
                Name = "",
                EMail = "",
                ResellerContact = resellerContact
            };
        }

        private static void EnsureConfiguration()
        {
            if (_instance._configuration == null)
            {
                LoadConfiguration();
            }
        }

        private static void LoadConfiguration()
        {
            var globalConfigManager = new DMGlobalConfig();

            // If this returns null, JsonConvert.DeserializeObject throws ArgumentNullException, so
            // that case also ends in the catch and gets the default configuration.
            string stringValue = (string)globalConfigManager.ReadGlobalConfigItem("CDS", "GlobalConfig", "TechnicalContactConfig", null);
            TechnicalContactConfiguration configuration = null;
            try
            {
                configuration = JsonConvert.DeserializeObject<TechnicalContactConfiguration>(stringValue);
            }
            catch 
            {
                // The default configuration is stored at once, so the next load reads valid JSON
                // instead of failing again.
                configuration = new TechnicalContactConfiguration();
                globalConfigManager.WriteGlobalConfigItem("CDS", "GlobalConfig", "TechnicalContactConfig", JsonConvert.SerializeObject(configuration));
            }

            _instance._configuration = configuration;
            _instance.ApplyConfiguration();

        }

        /// <summary>
        /// Save Technical Contact configuration in DB and reevaluate technical contact.
        /// </summary>
        public static void SetConfiguration(TechnicalContactConfiguration configuration)
        {
            // Applying before writing means the new value is stored only if resolving the contact
            // did not throw.
            _instance._configuration = configuration;
            _instance.ApplyConfiguration();
            DMGlobalConfig writeGcManager = new DMGlobalConfig();
            writeGcManager.WriteGlobalConfigItem("CDS", "GlobalConfig", "TechnicalContactConfig", JsonConvert.SerializeObject(_instance._configuration));
        }

        /// <summary>
        /// Returns technical contact configuration.
        /// </summary>
        public static TechnicalContactConfiguration GetConfiguration()
        {
            // Returns the cached instance, not a copy; changes made to it affect later
            // ApplyConfiguration runs but are not stored.
            EnsureConfiguration();
            return _instance._configuration;
        }

        /// <summary>
        /// Returns technical contact.
        /// </summary>
        public static TechnicalContact GetTechnicalContact()
        {
            EnsureConfiguration();
            return _instance._contact;
        }

        /// <summary>
        /// Reacts on VelvodexWare user deletion. If Technical Contact corresponds to this user, Technical contact is reverted to default. 
        /// </summary>
        public static void OnUserDeleted(Int32 userId)
        {
            try
            {
                // If nothing is loaded yet, the handler returns, and the next Get call loads the
                // stored state instead.
                if (_instance._configuration == null)
                {
                    return;
                }
                if (_instance._configuration.Type != TechnicalContactSourceType.VelvodexWareUser)
                {
                    return;
                }
                if (!_instance._configuration.UserId.HasValue)
                {
                    return;
                }
                if (_instance._configuration.UserId.Value != userId)
                {
                    return;
                }
                // Only the source type changes; UserId stays in the configuration and is stored
                // with it.
                _instance._configuration.Type = TechnicalContactSourceType.ResellerInfo;

                _instance.ApplyConfiguration();

                // store configuration
                var globalConfigManager = new DMGlobalConfig();
                globalConfigManager.WriteGlobalConfigItem("CDS", "GlobalConfig", "TechnicalContactConfig", JsonConvert.SerializeObject(_instance._configuration));

                _classTrace.Trace("OnUserDeleted", "Technical Contact is set to default");

            }
            catch (Exception e)
            {
                _classTrace.TraceError("OnUserDeleted", "Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Updates technical contact attribute after VelvodexWare user is updated. If update affects technical contact attribute it is reapplied. 
        /// </summary>
        public static void OnUserUpdated(Int32 userId)
        {
            try
            {
                if (_instance._configuration == null)
                {
                    return;
                }
                if (_instance._configuration.Type != TechnicalContactSourceType.VelvodexWareUser)
                {
                    return;
                }
                if (!_instance._configuration.UserId.HasValue)
                {
                    return;
                }
                if (_instance._configuration.UserId.Value != userId)
                {
                    return;
                }

                // The configuration itself is unchanged, so unlike OnUserDeleted nothing is
                // written back; only the cached contact is rebuilt from the updated user.
                _instance.ApplyConfiguration();

                _classTrace.Trace("OnUserUpdated", string.Format("Technical Contact updated with user {0}", userId));

            }
            catch (Exception e)
            {
                _classTrace.TraceError("OnUserUpdated", "Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Updates technical contact after reseller info is updated. If update affects technical contact attribute it is reapplied. 
        /// </summary>
        public static void OnResellerInfoUpdated()
        {
            try
            {
                if (_instance._configuration == null)
                {
                    return;
                }
                if (_instance._configuration.Type != TechnicalContactSourceType.ResellerInfo)
                {
                    return;
                }

                // ApplyConfiguration fetches the reseller info again, which also refreshes
                // ResellerContact on the contact.
                _instance.ApplyConfiguration();

                _classTrace.Trace("OnResellerInfoUpdated", "Technical Contact updated with reseller info.");

            }
            catch (Exception e)
            {
                _classTrace.TraceError("OnResellerInfoUpdated", "Failed: " + e.Message);
            }
        }
    }
}
