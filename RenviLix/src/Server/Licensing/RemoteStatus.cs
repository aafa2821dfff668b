/*
 * Keeps process-wide cached licensing state: the activation status and activation document read
 * from local storage, the decrypted activation password, the reactivation code, and the federation
 * configuration fetched from the license server. Each lazy accessor checks its field, takes the
 * single write lock, checks again and only then loads, so concurrent first calls load once. The
 * federation configuration is read again after a jittered interval of six to seven hours, and
 * Connected reports whether the last read produced a configuration. UpdateFederationConfig sends
 * the local connected sites to the license server and caches the configuration it sent.
 */
using static SWConfigDataLib.Datamanager.DataSetSyncManager;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Model.Info;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Cloud.RegistrationApi.Model.Model.Federation;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.PowerCloud;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RenviLix.Server.Licensing
{
  public static class RemoteStatus
  {
    private static STraceInfo ClassTrace = new STraceInfo(TraceModules.TRWeb, typeof(RemoteStatus));
    /// <summary>
    /// The lock uses default settings and is not recursive, so code running under it must not call
    /// another accessor that takes it, or LockRecursionException is thrown.
    /// </summary>
    private static System.Threading.ReaderWriterLockSlim _lock = new System.Threading.ReaderWriterLockSlim();
    private static LicenseActivationStatus _activationStatus = null;
    private static FederationConfig _federationConfig = null;
    /// <summary>
    /// Time of the last read that returned a configuration; null means no usable read, which
    /// Connected reports as not connected.
    /// </summary>
    private static DateTimeOffset? _federationConfigRead = null;
    /// <summary>
    /// Earliest time at which the cached federation configuration is read again.
    /// </summary>
    private static DateTimeOffset? _federationConfigReload = null;
    private static ActivationDocument _activationDocument = null;
    private static string _activationPassword = null;
    private static string _reactivationCode = null;
    /// <summary>
    /// Jitter source for reload times, seeded from the current millisecond.
    /// </summary>
    private static readonly Random _random = new Random(DateTime.Now.Millisecond);

    /// <summary>
    /// Clears the cached values so the next accessor call reloads them; the federation read and
    /// reload times are kept, and with no cached configuration the next FederationConfig call reads
    /// again.
    /// </summary>
    internal static void Reset()
    {
      _activationStatus = null;
      _federationConfig = null;
      _activationDocument = null;
      _activationPassword = null;
      _reactivationCode = null;
    }

    internal static LicenseActivationStatus ActivationStatus()
    {
      if (_activationStatus == null)
      {
        _lock.EnterWriteLock();
        try
        {
          if (_activationStatus == null)
          {
            // ReadActivationLicenseStatus also refreshes _reactivationCode and, when a document
            // decrypts, _activationDocument as side effects.
            _activationStatus = ReadActivationLicenseStatus();
          }
        }
        finally
        {
          _lock.ExitWriteLock();
        }
      }
      return _activationStatus;
    }

    internal static string GetReactivationCode()
    {
      if (_reactivationCode == null)
      {
        _lock.EnterWriteLock();
        try
        {
          // A null result is not cached, so each call queries storage again until a code exists.
          if (_reactivationCode == null)
          {
            _reactivationCode = new LicenseDataAdapter().GetReactivationCode();
          }
        }
        finally
        {
          _lock.ExitWriteLock();
        }
      }
      return _reactivationCode;
    }

    internal static void SetReactivationCode(string reactivationCode)
    {
      // Stores a code only when none is cached; once GetReactivationCode or an earlier call has
      // cached one, later codes are ignored.
      if (_reactivationCode == null)
      {
        _lock.EnterWriteLock();
        try
        {
          new LicenseDataAdapter().SetReactivationCode(reactivationCode);
          _reactivationCode = reactivationCode;
        }
        finally
        {
          _lock.ExitWriteLock();
        }
      }
    }

    internal static ActivationDocument ActivationDocument()
    {
      if (_activationDocument == null)
      {
        _lock.EnterWriteLock();
        try
        {
          if (_activationDocument == null)
          {
            // Called for its side effect of setting _activationDocument; the returned status is
            // dropped and _activationStatus stays as it was. If no document can be read the field
            // stays null and each call reads again.
            ReadActivationLicenseStatus();
          }
        }
        finally
        {
          _lock.ExitWriteLock();
        }
      }
      return _activationDocument;
    }


    internal static bool Connected
    {
      get
      {
        // Once the reload time has passed, FederationConfig decides whether to read again and
        // updates the read time.
        if (_federationConfigReload != null && DateTimeOffset.Now > _federationConfigReload.Value)
        {
          ClassTrace.Trace("Connected", "Reload FederationConfig");
          FederationConfig();
        }

        ClassTrace.Trace("Connected", $"Last FederationConfig read: {_federationConfigRead}, Reload not before: {_federationConfigReload} ");
        // True whenever the last read produced a configuration, which includes the local
        // configuration built by GetEmptyFederationConfig.
        return _federationConfigRead != null;
      }
    }

    private static bool ReadFederationConfigFromFenveDorRequired
    {
      get
      {
        // The cache is kept only while a read happened, the reload time has not passed, a
        // configuration is cached, it is confirmed or has federation off, and it has a centralized
        // services address. The local configuration has no such address, so while only that one is
        // available each call reads again.
        if (_federationConfigRead != null)
        {
          if (_federationConfigReload == null || DateTimeOffset.Now <= _federationConfigReload.Value)
          {
            if (_federationConfig != null)
            {
              if (_federationConfig.Confirmed || !_federationConfig.FederationEnabled)
              {
                return string.IsNullOrEmpty(_federationConfig.VelvodexCentralizedServicesAddress);
              }
            }
          }
        }
        return true;
      }
    }
    private static void ApplyFederationConfig(string method, FederationConfig federationConfig)
    {
      _federationConfig = federationConfig;
      _federationConfigRead = DateTimeOffset.Now;
      // A read at 12:00 with a random 1800 seconds gives a reload not before 18:30; Next excludes
      // 3600, so the delay stays below seven hours.
      _federationConfigReload = _federationConfigRead.Value.Add(TimeSpan.FromHours(6).Add(TimeSpan.FromSeconds(_random.Next(0, 3600))));
      ClassTrace.Trace(method, $"FederationConfig read from backend now: {_federationConfigRead}, Reload not before: {_federationConfigReload}");
    }

    internal static FederationConfig FederationConfig()
    {
      if (ReadFederationConfigFromFenveDorRequired)
      {
        _lock.EnterWriteLock();
        try
        {
          // Checked again under the lock because another thread may have loaded the configuration
          // while this one waited.
          if (ReadFederationConfigFromFenveDorRequired)
          {
            var fc = ReadFederationConfig();

            if (fc != null)
            {
              ApplyFederationConfig("FederationConfig", fc);
            }
            else
            {
              // The previous configuration is kept and still returned, but Connected now reports
              // false.
              _federationConfigRead = null;
            }
          }
        }
        finally
        {
          _lock.ExitWriteLock();
        }
        ClassTrace.Trace("FederationConfig", "Federation config read from license server");

      }

      // Tracing and the return read the field outside the lock.
      ClassTrace.TraceInfo("FederationConfig", ":");
      if (_federationConfig != null)
      {
        ClassTrace.WriteBlock(TraceLevel.Info, Verbose(_federationConfig));
      }
      return _federationConfig;
    }

    internal static void UpdateFederationConfig()
    {
      // The read, merge and send all run under the write lock, so FederationConfig cannot load in
      // between.
      _lock.EnterWriteLock();
      try
      {
        var fc = ReadFederationConfig();
        if (fc != null)
        {
          // The fresh configuration's instance list is replaced by the local connected sites
          // before it is sent.
          AppendConnectedSites(fc);
          PutFederationConfig(fc);
          ClassTrace.Trace("UpdateFederationConfig", "Done");
          // The configuration that was sent is cached, not the one PutFederationConfig returns.
          ApplyFederationConfig("UpdateFederationConfig", fc);
        }
      }
      catch (AggregateException aex)
      {
        // Failures, flattened when aggregate, are traced and not rethrown, and the cached
        // configuration and times stay unchanged.
        ClassTrace.TraceError("UpdateFederationConfig", "Failed");
        ClassTrace.TraceException(aex.Flatten(), true);
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("UpdateFederationConfig", "Failed");
        ClassTrace.TraceException(ex, true);
      }
      finally
      {
        _lock.ExitWriteLock();
      }
    }

    private static string Verbose(FederationConfig config)
    {
      var s = new StringBuilder();
      s.AppendLine("TenantDomain =  '" + config.TenantDomain + "'");
      s.AppendLine($"Confirmed =  '{config.Confirmed}'");
      s.AppendLine($"FederationEnabled =  '{config.FederationEnabled}'");
      s.AppendLine($"OperatorTenant =  '{config.OperatorTenant}'");
      s.AppendLine("VelvodexRpsAddress =  '" + config.VelvodexRpsAddress + "'");
      s.AppendLine("VelvodexCentralizedServicesAddress =  '" + config.VelvodexCentralizedServicesAddress + "'");
      return s.ToString();
    }

    private static FederationConfig ReadFederationConfig()
    {
      // Without a configured base address the server is not contacted and the local configuration
      // is used.
      if (string.IsNullOrEmpty(RenviLix.Server.PowerCloud.PbxRegisterApi.BaseAddress))
      {
        return GetEmptyFederationConfig();
      }

      FederationConfig result;
      using (PbxRegisterApi api = new PbxRegisterApi(true))
      {
        // An unreachable server also yields the local configuration rather than null.
        if (!api.Connected)
        {
          ClassTrace.Trace("ReadFederationConfig", "LicenseServer is not available.");
          result = GetEmptyFederationConfig();
        }
        else
        {
          ClassTrace.Trace("ReadFederationConfig", "Read from LicenseServer.");
          string traceId;
          result = api.GetFederationConfig(out traceId);
        }
      }
      return result;
    }

    private static FederationConfig PutFederationConfig(FederationConfig config)
    {
      // Same rules as ReadFederationConfig; in those cases nothing is sent.
      if (string.IsNullOrEmpty(RenviLix.Server.PowerCloud.PbxRegisterApi.BaseAddress))
      {
        return GetEmptyFederationConfig();
      }

      FederationConfig result;
      using (PbxRegisterApi api = new PbxRegisterApi(true))
      {
        if (!api.Connected)
        {
          ClassTrace.Trace("PutFederationConfig", "LicenseServer is not available.");
          result = GetEmptyFederationConfig();
        }
        else
        {
          string traceId;
          result = api.PutFederationConfig(config, out traceId);
        }
      }
      return result;
    }

    /// <summary>
    /// Builds a configuration from local global settings alone: federation off, unconfirmed, not an
    /// operator tenant, no connected instances, and the tenant domain of the first settings row.
    /// Returns null when no settings row exists.
    /// </summary>
    private static FederationConfig GetEmptyFederationConfig()
    {
      DMGlobalConfig adapter = new DMGlobalConfig();
      DataSetGlobalConfig ds = new DataSetGlobalConfig();
      adapter.fillDataSet(ref ds);

      if (ds.GlobalConfig.Count == 0)
      {
        return null;
      }

      return new FederationConfig
      {
        FederationEnabled = false,
        TenantDomain = ds.GlobalConfig[0].TenantDomain,
        Confirmed = false,
        OperatorTenant = false,
        ConnectedInstances = new List<ConnectedInstance>()
      };
    }

    private static LicenseActivationStatus ReadActivationLicenseStatus()
    {
      // Reported when nothing better is found: not licensed, not evaluation, not activated.
      LicenseActivationStatus result = new LicenseActivationStatus
      {
        IsLicensed = false,
        IsEvaluation = false,
        IsActivated = false
      };

      LicenseDataAdapter adapter = new LicenseDataAdapter();
      // Refreshes the cached reactivation code as a side effect.
      _reactivationCode = adapter.GetReactivationCode();

      string activationPassword = GetActivationPassword(ClassTrace, false);
      if (activationPassword == null)
      {
        // no readable activation password
        if (adapter.HasActivationDocument() && !string.IsNullOrEmpty(adapter.GetReactivationCode()))
        {
          // A stored document plus a reactivation code counts as activated even though the
          // password cannot be read; IsLicensed stays false.
          result.IsActivated = true;
          ClassTrace.TraceError("ActivationStatus", "Cannot read activation password. But VelvodexWare is connected. Possible hardware change.");
          return result;
        }
        ClassTrace.TraceError("ActivationStatus", "Could not find Activation Password for Document");
        return result;
      }

      X509Certificate2 cert;
      _activationDocument = adapter.GetActivationDocument(activationPassword, out cert);
      if (_activationDocument != null)
      {
        _activationDocument.Validate();
        // Licensed for each mode except unlicensed, and evaluation only for the eval mode.
        return new LicenseActivationStatus
        {
          IsLicensed = _activationDocument.Mode != ActivationMode.unlicensed,
          IsEvaluation = _activationDocument.Mode == ActivationMode.eval,
          IsActivated = true
        };
      }

      return result;
    }

    internal static string GetActivationPassword(STraceInfo classTraceInfo, bool createIfNotExistsOrNoDecryptable)
    {
      DMGlobalConfig adapter = new DMGlobalConfig();
      return GetActivationPassword(classTraceInfo, adapter, createIfNotExistsOrNoDecryptable);
    }

    /// <summary>
    /// Returns the cached password when present; otherwise reads the protected stored value and
    /// unprotects it, caching the result.
    /// </summary>
    internal static string GetActivationPassword(STraceInfo classTraceInfo, DMGlobalConfig dmGlobalConfig, bool createIfNotExistsOrNoDecryptable)
    {
      if (!string.IsNullOrEmpty(_activationPassword))
      {
        return _activationPassword;
      }

      var v = dmGlobalConfig.ReadGlobalConfigItem(DMGlobalConfig.ServerSection, DMGlobalConfig.LicensingSubSection, "ActivationPassword", string.Empty, false);

      if (!string.IsNullOrEmpty((string)v))
      {
        try
        {
          _activationPassword = ((string)v).Unprotect();
          return _activationPassword;
        }
        catch (Exception ex)
        {
          classTraceInfo.TraceError("GetActivationPassword", "Cannot decrypt activation password: " + ex.Message);
          // With the create flag set, an undecryptable value falls through and is replaced by a
          // new password.
          if (!createIfNotExistsOrNoDecryptable)
          {
            return null;
          }
        }
      }

      if (createIfNotExistsOrNoDecryptable)
      {
        // The new password is a GUID string, stored protected and cached in memory.
        _activationPassword = Guid.NewGuid().ToString();
        dmGlobalConfig.WriteGlobalConfigItem(DMGlobalConfig.ServerSection, DMGlobalConfig.LicensingSubSection, "ActivationPassword", _activationPassword.Protect());
        classTraceInfo.TraceInfo("GetActivationPassword", "New activation password generated.");
        return _activationPassword;
      }
      else
      {
        classTraceInfo.TraceInfo("GetActivationPassword", "No activation password. No activation.");
      }

      return null;
    }

    internal static void AppendConnectedSites(FederationConfig config)
    {
      // Exceptions are traced and swallowed, which can leave the instance list partly filled.
      try
      {
        // The list is emptied or created so it ends up holding only the current local sites.
        if (config.ConnectedInstances != null)
        {
          config.ConnectedInstances.Clear();
        }
        else
        {
          config.ConnectedInstances = new List<ConnectedInstance>();
        }

        DataSetSyncManager ds = new DataSetSyncManager();

        DMSyncManager adapter = new DMSyncManager();
        adapter.fillDataSetWithConnectedSites(ds, 0, false, false, false);

        foreach (ConnectedSitesRow v in ds.ConnectedSites)
        {
          // Sites lacking an instance id or its signature are skipped, since each entry needs
          // both.
          if (!v.IsInstanceIdNull() && !v.IsInstanceIdSignatureNull())
          {
            config.ConnectedInstances.Add(new ConnectedInstance
            {
              InstanceId = v.InstanceId,
              Signature = v.InstanceIdSignature
            });
            ClassTrace.Trace("AppendConnectedSites", $"Added Site {v.MasterServer}: {v.InstanceId}");
          }
          else
          {
            ClassTrace.Trace("AppendConnectedSites", $"Skipped Site {v.MasterServer} has no valid instance id");
          }
        }
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("AppendConnectedSites", $"Failed: {ex.Message}");
      }
    }
  }
}
