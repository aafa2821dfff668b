/*
 * Reads, writes and deletes per-service, per-host key/value settings through an Entity Framework
 * global settings context. Each key can have two rows told apart by the Default flag: a default
 * row and a value row. Values live in ValueDword or ValueString, and string values can be
 * encrypted with an X509 certificate, so rows are encrypted before saving and decrypted when
 * handed back. Each write method opens its own context, applies its edits, and walks the change
 * tracker to pass each added, modified or deleted row to the caller's onChange callback before
 * SaveChanges. Failures are rethrown through HandleException, except in
 * GetRemoteConnectorClientMode, which logs them and falls back to "auto".
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Entities.ClientManagement;
using IpPbx.Configuration.Model.Entities.Firewall;
using IpPbx.Configuration.Model.Exceptions;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Adapter
{
    /// <summary>
    /// Adapter over the ServiceSettings table. CreateGlobalSettingsContext and HandleException are
    /// inherited from Common.Controller, and every method here opens and disposes its own context,
    /// so no entity stays tracked between calls.
    /// </summary>
    public class ServiceConfigDataAdapter : Common.Controller
    {
        #region ctor

        /// <summary>
        ///     ctor
        /// </summary>
        public ServiceConfigDataAdapter()
        {
        }

        /// <summary>
        ///     ctor
        /// </summary>
        /// <param name="connectionString"></param>
        public ServiceConfigDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        #endregion

        #region methods

        /// <summary>
        ///     Gets the service configuration
        /// </summary>
        /// <param name="service"></param>
        /// <param name="hostname"></param>
        /// <param name="key"></param>
        /// <param name="cert"></param>
        /// <returns></returns>
        public List<ServiceSetting> GetServiceConfiguration(string service, string hostname, string key,
            X509Certificate2 cert)
        {
            try
            {
                // The context is disposed before the list is returned, so the returned entities
                // are no longer tracked, and changes the caller makes to them are never saved.
                using (var ctx = CreateGlobalSettingsContext())
                {
                    // Service and host must match exactly. Default is not filtered, so both the
                    // default row and the value row of each key come back.
                    var query = ctx.ServiceSettings.Where(x => x.Service == service && x.HostName == hostname);
                    // A null or empty key means every key of that service and host. Otherwise the
                    // query is narrowed to that single key, which gives at most its default and
                    // value rows.
                    if (!string.IsNullOrEmpty(key))
                        query = query.Where(x => x.Key == key);

                    // The query runs here, inside the using block, while the context is still
                    // open.
                    var l = query.ToList();
                    // With no certificate, rows are returned without any Decrypt call.
                    // GetRemoteConnectorClientMode relies on this path.
                    if (cert != null)
                        l.ForEach(x => x.Decrypt(cert));
                    return l;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns only value rows (Default is false), across all services and hosts, with each row
        /// decrypted using the given certificate.
        /// </summary>
        public List<ServiceSetting> GetServiceConfigurations(X509Certificate2 cert)
        {
            try
            {
                using (var ctx = CreateGlobalSettingsContext())
                {
                    List<ServiceSetting> l = ctx.ServiceSettings.Where(x => x.Default == false).ToList();
                    l.ForEach(x => x.Decrypt(cert));
                    return l;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Updates the value row of one key and returns it decrypted, or returns null when no value
        /// row exists. No row is ever created here. With resetToDefault, the default row's value is
        /// first copied into the incoming setting, so the value row receives the default.
        /// </summary>
        public ServiceSetting PutServiceSetting(ServiceSetting setting, bool resetToDefault, X509Certificate2 cert,
            Action<ChangeInfo, ServiceSetting> onChange)
        {
            try
            {
                using (var ctx = CreateGlobalSettingsContext())
                {
                    if (resetToDefault)
                    {
                        // Looks up the default row with the same service, host and key. If there
                        // is none, the reset is silently skipped and the incoming values are used
                        // as given.
                        var def = ctx.ServiceSettings.FirstOrDefault(x => x.Service == setting.Service
                                                                          && x.HostName == setting.HostName
                                                                          && x.Key == setting.Key && x.Default);
                        if (def != null)
                        {
                            // Detaching the default row first means whatever Decrypt changes on it
                            // is neither tracked as Modified, reported through onChange, nor
                            // written by SaveChanges.
                            ctx.Entry(def).State = System.Data.Entity.EntityState.Detached;
                            def.Decrypt(cert);
                            // Both fields are copied whatever the type. The switch below takes
                            // only the one that matches the stored row's type.
                            setting.ValueString = def.ValueString;
                            setting.ValueDword = def.ValueDword;
                        }
                    }

                    var existing = ctx.ServiceSettings.FirstOrDefault(x => x.Service == setting.Service
                                                                           && x.HostName == setting.HostName &&
                                                                           x.Key == setting.Key && !x.Default);

                    if (existing == null)
                        return null;


                    // The row is handled in plain form from here and encrypted again just before
                    // SaveChanges.
                    existing.Decrypt(cert);
                    // The stored ValueType decides which field is overwritten, and the incoming
                    // setting's ValueType is ignored. For example, a Dword row takes only
                    // setting.ValueDword. A type outside these three cases leaves the value
                    // unchanged.
                    switch (existing.ValueType)
                    {
                        case ServiceSettingValueType.Dword:
                            existing.ValueDword = setting.ValueDword;
                            break;
                        case ServiceSettingValueType.String:
                        case ServiceSettingValueType.EncryptedString:
                            existing.ValueString = setting.ValueString;
                            break;
                    }

                    // Reporting happens before Encrypt, so NewValue is read from the plain entity.
                    // Encrypted strings are still shown as "*****", and a Dword of 5 is reported
                    // as "5".
                    foreach (var change in ctx.ChangeTracker.Entries<ServiceSetting>().Where(x => x.State ==
                            System.Data.Entity.EntityState.Modified))
                        onChange.Invoke(
                            new ChangeInfo
                            {
                                Type = KindOfChange.Change,
                                ItemName = "Service Configuration",
                                ItemAttributeName = change.Entity.Default ? $"Default: {change.Entity.Key}" : change.Entity.Key,
                                ParentName = $"{change.Entity.HostName}:{change.Entity.Service}",
                                NewValue = change.Entity.ValueType == ServiceSettingValueType.EncryptedString
                                    ? "*****"
                                    : change.Entity.ValueDword != null ? $"{change.Entity.ValueDword.Value}" :
                                    change.Entity.ValueString
                            }, change.Entity);
                    // Encrypting after the report and before SaveChanges keeps plain text out of
                    // the database.
                    existing.Encrypt(cert);

                    ctx.SaveChanges();
                    // Decrypting after the save hands plain values back to the caller. Because the
                    // context is disposed right after, this change is never persisted.
                    existing.Decrypt(cert);
                    return existing;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Makes sure a Dword value row and a Dword default row exist for the key. A missing value
        /// row is created with value.Value. An existing value row keeps its stored value and gets
        /// only the new access level. The default row is created or brought in line with
        /// value.DefaultValue and value.AccessLevel. The method returns the value row's stored
        /// number.
        /// </summary>
        public int PutNumericConfiguration(string serviceName, string hostName, string key,
            Web.Model.Entities.NumericServiceConfigurationValue value, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var ctx = CreateGlobalSettingsContext())
                {
                    // Both lookups also require ValueType Dword. A row of another type under the
                    // same key is not matched, and a new Dword row is added next to it. DbSet.Add
                    // returns the entity it adds, so act is set on both branches of the ??
                    // operator.
                    var act = ctx.ServiceSettings.FirstOrDefault(x =>
                                  x.Service == serviceName &&
                                  x.HostName == hostName &&
                                  x.Key == key &&
                                  x.Default == false &&
                                  x.ValueType == ServiceSettingValueType.Dword) ??
                              ctx.ServiceSettings.Add(new ServiceSetting
                              {
                                  ValueDword = value.Value,
                                  ValueType = ServiceSettingValueType.Dword,
                                  HostName = hostName,
                                  Key = key,
                                  Service = serviceName,
                                  Default = false,
                                  Level = value.AccessLevel
                              });

                    // Applied to existing and new value rows alike, so the value row always ends
                    // up with the requested access level.
                    act.Level = value.AccessLevel;

                    var def = ctx.ServiceSettings.FirstOrDefault(x =>
                        x.Service == serviceName &&
                        x.HostName == hostName &&
                        x.Key == key &&
                        x.Default &&
                        x.ValueType == ServiceSettingValueType.Dword);

                    // A missing default row is created with DefaultValue. An existing one is
                    // rewritten only when its value or level differs from the request.
                    if (def == null)
                    {
                        ctx.ServiceSettings.Add(new ServiceSetting
                        {
                            ValueDword = value.DefaultValue,
                            ValueType = ServiceSettingValueType.Dword,
                            HostName = hostName,
                            Key = key,
                            Service = serviceName,
                            Default = true,
                            Level = value.AccessLevel
                        });
                    }
                    else if (def.ValueDword != value.DefaultValue ||
                             def.Level != value.AccessLevel ||
                             def.ValueType != ServiceSettingValueType.Dword)
                    {
                        def.ValueDword = value.DefaultValue;
                        def.ValueType = ServiceSettingValueType.Dword;
                        def.Level = value.AccessLevel;
                    }

                    // Added and modified rows are reported the same way, both as
                    // KindOfChange.Change. These rows are numeric, so NewValue is the number as
                    // text and no masking is applied.
                    foreach (var change in ctx.ChangeTracker.Entries<ServiceSetting>())
                    {
                        if (change.State == System.Data.Entity.EntityState.Modified)
                            onChange.Invoke(
                                new ChangeInfo
                                {
                                    Type = KindOfChange.Change,
                                    ItemName = "Service Configuration",
                                    ItemAttributeName = change.Entity.Default ? $"Default: {change.Entity.Key}" : change.Entity.Key,
                                    ParentName = $"{change.Entity.HostName}:{change.Entity.Service}",
                                    NewValue = change.Entity.ValueDword != null ? $"{change.Entity.ValueDword.Value}" :
                                        change.Entity.ValueString
                                });
                        if (change.State == System.Data.Entity.EntityState.Added)
                            onChange.Invoke(new ChangeInfo
                            {
                                Type = KindOfChange.Change,
                                ItemName = "Service Configuration",
                                ItemAttributeName = change.Entity.Default ? $"Default: {change.Entity.Key}" : change.Entity.Key,
                                ParentName = $"{change.Entity.HostName}:{change.Entity.Service}",
                                NewValue = change.Entity.ValueDword != null ? $"{change.Entity.ValueDword.Value}" :
                                    change.Entity.ValueString
                            });
                    }

                    ctx.SaveChanges();
                    // Returns the stored value, not the requested one. For example, if the value
                    // row already holds 10 and value.Value is 20, the row keeps 10 and 10 is
                    // returned. Only a newly created row returns value.Value.
                    return act.ValueDword.Value;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        ///     Updates a string service configuration value and its default
        /// </summary>
        /// <param name="serviceName"></param>
        /// <param name="hostName"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="cert"></param>
        /// <param name="onChange"></param>
        public string PutStringConfiguration(string serviceName, string hostName, string key,
            Web.Model.Entities.StringServiceConfigurationValue value, X509Certificate2 cert,
            Action<ChangeInfo> onChange)
        {
            try
            {
                using (var ctx = CreateGlobalSettingsContext())
                {
                    // The Encrypt flag picks the row type, and both lookups below match on that
                    // type. Switching the flag for an existing key therefore creates new rows of
                    // the other type next to the old ones.
                    var type = value.Encrypt
                        ? ServiceSettingValueType.EncryptedString
                        : ServiceSettingValueType.String;

                    var act = ctx.ServiceSettings.FirstOrDefault(x =>
                        x.Service == serviceName &&
                        x.HostName == hostName &&
                        x.Key == key &&
                        x.Default == false &&
                        x.ValueType == type);
                    // A missing value row starts with InitialValue and is encrypted before it is
                    // added. An existing value row keeps its stored string.
                    if (act == null)
                    {
                        act = new ServiceSetting
                        {
                            ValueString = value.InitialValue,
                            ValueType = type,
                            HostName = hostName,
                            Key = key,
                            Service = serviceName,
                            Default = false,
                            Level = value.AccessLevel
                        };
                        act.Encrypt(cert);
                        ctx.ServiceSettings.Add(act);
                    }

                    // Applied to new and existing value rows, so the value row always takes the
                    // requested access level.
                    act.Level = value.AccessLevel;

                    var def = ctx.ServiceSettings.FirstOrDefault(x =>
                        x.Service == serviceName &&
                        x.HostName == hostName &&
                        x.Key == key &&
                        x.Default &&
                        x.ValueType == type);

                    // A missing default row is created from DefaultValue and encrypted before it
                    // is added.
                    if (def == null)
                    {
                        var seriveSetting = new ServiceSetting
                        {
                            ValueString = value.DefaultValue,
                            ValueType = type,
                            HostName = hostName,
                            Key = key,
                            Service = serviceName,
                            Default = true,
                            Level = value.AccessLevel
                        };
                        seriveSetting.Encrypt(cert);
                        ctx.ServiceSettings.Add(seriveSetting);
                    }
                    else if (String.Compare(def.ValueString, value.DefaultValue, StringComparison.Ordinal) != 0 ||
                             def.ValueType != type || def.Level != value.AccessLevel)
                    {
                        // The plain default is written and then encrypted, so the row never
                        // reaches SaveChanges holding plain text for an encrypted type.
                        def.ValueString = value.DefaultValue;
                        def.ValueType = type;
                        def.Level = value.AccessLevel;
                        def.Encrypt(cert);
                    }

                    // Both added and modified rows report "*****" for encrypted strings. Otherwise
                    // they report the number, or else the string.
                    foreach (var change in ctx.ChangeTracker.Entries<ServiceSetting>())
                    {
                        if (change.State == System.Data.Entity.EntityState.Modified)
                            onChange.Invoke(
                                new ChangeInfo
                                {
                                    Type = KindOfChange.Change,
                                    ItemName = "Service Configuration",
                                    ItemAttributeName = change.Entity.Default ? $"Default: {change.Entity.Key}" : change.Entity.Key,
                                    ParentName = $"{change.Entity.HostName}:{change.Entity.Service}",
                                    NewValue = change.Entity.ValueType == ServiceSettingValueType.EncryptedString ?
                                        "*****" : change.Entity.ValueDword != null ? $"{change.Entity.ValueDword.Value}" : change.Entity.ValueString
                                });
                        if (change.State == System.Data.Entity.EntityState.Added)
                            onChange.Invoke(
                                new ChangeInfo
                                {
                                    Type = KindOfChange.Change,
                                    ItemName = "Service Configuration",
                                    ItemAttributeName = change.Entity.Default ? $"Default: {change.Entity.Key}" : change.Entity.Key,
                                    ParentName = $"{change.Entity.HostName}:{change.Entity.Service}",
                                    NewValue = change.Entity.ValueType == ServiceSettingValueType.EncryptedString
                                        ? "*****"
                                        : change.Entity.ValueDword != null ? $"{change.Entity.ValueDword.Value}" : change.Entity.ValueString
                                });
                    }

                    ctx.SaveChanges();
                    // The value row is decrypted after saving so the caller gets plain text. This
                    // is InitialValue for a new row, or the stored value for an existing one.
                    act.Decrypt(cert);
                    return act.ValueString;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }


        /// <summary>
        /// Removes both the default and the value row of one key. If nothing matches, nothing is
        /// reported and SaveChanges has nothing to write.
        /// </summary>
        public void DeleteConfiguration(string serviceName, string hostName, string key, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var ctx = CreateGlobalSettingsContext())
                {
                    // RemoveRange loads the matching rows and marks them Deleted. That is why the
                    // change tracker loop below can find them before anything is saved.
                    ctx.ServiceSettings.RemoveRange(
                        ctx.ServiceSettings.Where(
                                x => x.Service == serviceName && x.HostName == hostName && x.Key == key)
                    );

                    foreach (var change in ctx.ChangeTracker.Entries<ServiceSetting>())
                    {
                        // Deleted rows are reported with OldValue, the number as text or else the
                        // stored string, and leave NewValue unset.
                        if (change.State == System.Data.Entity.EntityState.Deleted)
                            onChange.Invoke(
                                new ChangeInfo
                                {
                                    Type = KindOfChange.Change,
                                    ItemName = "Service Configuration",
                                    ItemAttributeName = change.Entity.Default ? $"Default: {change.Entity.Key}" : change.Entity.Key,
                                    ParentName = $"{change.Entity.HostName}:{change.Entity.Service}",
                                    OldValue = change.Entity.ValueDword != null ? $"{change.Entity.ValueDword.Value}" :
                                        change.Entity.ValueString
                                });
                    }

                    ctx.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Removes every row of the service across all hosts and keys, both defaults and values.
        /// Each removed row is reported through onChange before the single SaveChanges.
        /// </summary>
        public void DeleteServiceConfiguration(string serviceName, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var ctx = CreateGlobalSettingsContext())
                {
                    ctx.ServiceSettings.RemoveRange(
                        ctx.ServiceSettings.Where(
                            x => x.Service == serviceName)
                    );

                    foreach (var change in ctx.ChangeTracker.Entries<ServiceSetting>())
                    {
                        if (change.State == System.Data.Entity.EntityState.Deleted)
                            onChange.Invoke(
                                new ChangeInfo
                                {
                                    Type = KindOfChange.Change,
                                    ItemName = "Service Configuration",
                                    ItemAttributeName = change.Entity.Default ? $"Default: {change.Entity.Key}" : change.Entity.Key,
                                    ParentName = $"{change.Entity.HostName}:{change.Entity.Service}",
                                    OldValue = change.Entity.ValueDword != null ? $"{change.Entity.ValueDword.Value}" :
                                        change.Entity.ValueString
                                });
                    }

                    ctx.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Merges a batch of settings. Rows are matched on service, host, key and the same Default
        /// flag. New rows are added, existing default rows are overwritten completely, and existing
        /// value rows keep their value. Without a certificate, no Encrypt call is made.
        /// </summary>
        public void PutServiceConfiguration(List<ServiceSetting> settings, X509Certificate2 cert,
            Action<ChangeInfo> onChange)
        {
            try
            {
                using (var ctx = CreateGlobalSettingsContext())
                {
                    foreach (var serviceSetting in settings)
                    {
                        // The lookup queries the database, so rows added earlier in this same loop
                        // are not found. Two entries with the same service, host, key and Default
                        // flag that are both absent are therefore both added.
                        var existing = ctx.ServiceSettings.FirstOrDefault(x =>
                            x.Service == serviceSetting.Service &&
                            x.HostName == serviceSetting.HostName &&
                            x.Key == serviceSetting.Key &&
                            x.Default == serviceSetting.Default
                        );

                        if (existing == null)
                        {
                            // The caller's own instance is encrypted in place and added, so the
                            // caller's object is changed and becomes tracked by this context.
                            if (cert != null)
                                serviceSetting.Encrypt(cert);
                            ctx.ServiceSettings.Add(serviceSetting);
                        }
                        else if (existing.Default)
                        {
                            // Default rows take type, both values and level from the incoming
                            // setting, and are then encrypted when a certificate is given.
                            existing.ValueType = serviceSetting.ValueType;
                            existing.ValueDword = serviceSetting.ValueDword;
                            existing.ValueString = serviceSetting.ValueString;
                            existing.Level = serviceSetting.Level;
                            if (cert != null)
                                existing.Encrypt(cert);
                        }
                        else
                        {
                            // Existing value rows keep their value and type, and only the access
                            // level changes, so a batch never overwrites configured values. A value
                            // that is already encrypted is left as stored.
                            existing.Level = serviceSetting.Level;
                            if (cert != null && existing.ValueStringEncrypted == null)
                                existing.Encrypt(cert);
                        }
                    }

                    // Added rows report their value as the number or the string. Modified rows
                    // show "*****" for encrypted strings.
                    foreach (var change in ctx.ChangeTracker.Entries<ServiceSetting>())
                    {
                        if (change.State == System.Data.Entity.EntityState.Added)
                            onChange.Invoke(
                                new ChangeInfo()
                                {
                                    Type = KindOfChange.Change,
                                    ItemName = "Service Configuration",
                                    ItemAttributeName = change.Entity.Default ? $"Default: {change.Entity.Key}" : change.Entity.Key,
                                    ParentName = $"{change.Entity.HostName}:{change.Entity.Service}",
                                    NewValue = change.Entity.ValueDword != null ? $"{change.Entity.ValueDword.Value}" :
                                        change.Entity.ValueString
                                });
                        if (change.State == System.Data.Entity.EntityState.Modified)
                            onChange.Invoke(
                                new ChangeInfo
                                {
                                    Type = KindOfChange.Change,
                                    ItemName = "Service Configuration",
                                    ItemAttributeName = change.Entity.Default ? $"Default: {change.Entity.Key}" : change.Entity.Key,
                                    ParentName = $"{change.Entity.HostName}:{change.Entity.Service}",
                                    NewValue = change.Entity.ValueType == ServiceSettingValueType.EncryptedString
                                        ? "*****"
                                        : change.Entity.ValueDword != null ? $"{change.Entity.ValueDword.Value}" :
                                        change.Entity.ValueString
                                });
                    }

                    // The whole batch is written in one SaveChanges call, which Entity Framework
                    // runs as a single transaction.
                    ctx.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #endregion

        /// <summary>
        /// Turns the value row of WelcomeMail/localhost/RemoteConnecterMode into a mode name: 0
        /// gives "auto", 1 gives "always", and any other number gives "empty". If the row or its
        /// number is missing, the rows are written with 0 and "auto" is returned. Any exception is
        /// logged and also yields "auto", so this method does not throw.
        /// </summary>
        public string GetRemoteConnectorClientMode(SWConfigDataSharedLib.Tracing.STraceInfo logger)
        {
            try
            {
                // Passing a null certificate skips decryption. Only the value row, with Default
                // false, is used to pick the mode.
                var serviceSetting =
                    GetServiceConfiguration("WelcomeMail", "localhost", "RemoteConnecterMode", null)
                    .FirstOrDefault(x => x.Default == false);

                if (serviceSetting != null && serviceSetting.ValueDword != null)
                    switch (serviceSetting.ValueDword.Value)
                    {
                        case 0:
                            return "auto";
                        case 1:
                            return "always";
                        default:
                            return "empty";
                    }
                else
                {
                    // The default row and the value row both start at 0 at Installation level, so
                    // a fresh setup reads as "auto".
                    var l = new List<ServiceSetting>
                    {
                        new ServiceSetting
                        {
                            Default = true,
                            Service = "WelcomeMail",
                            HostName = "localhost",
                            Key = "RemoteConnecterMode",
                            Level = SettingAccessLevel.Installation,
                            ValueType = ServiceSettingValueType.Dword,
                            ObscureInUI = false,
                            ValueDword = 0
                        },
                        new ServiceSetting
                        {
                            Default = false,
                            Service = "WelcomeMail",
                            HostName = "localhost",
                            Key = "RemoteConnecterMode",
                            Level = SettingAccessLevel.Installation,
                            ValueType = ServiceSettingValueType.Dword,
                            ObscureInUI = false,
                            ValueDword = 0
                        }
                    };

                    // Change reports are discarded by the empty callback. An existing default row
                    // is overwritten with these values, and an existing value row only gets its
                    // level set.
                    PutServiceConfiguration(l, null, (info => { }));
                    return "auto";
                }
            }
            catch (Exception e)
            {
                // Errors from reading or from the write above end up here, are logged, and the
                // mode falls back to "auto".
                logger.TraceError("GetRemoteConnectorClientMode", "Failed");
                logger.TraceException(e, true);
                return "auto";
            }
        }
    }
}
