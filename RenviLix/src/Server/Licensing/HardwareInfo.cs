/*
 * Describes the host for licensing with the Windows product name and build from the registry and
 * the Manufacturer and Model properties of the WMI Win32_ComputerSystem instances. Unless Get is
 * called with bMex set, it also adds the host of the remote connector authentication endpoint when
 * that connector is enabled. Get builds this list once and keeps it in a static cache until Reset
 * clears it. Trace writes the cached list in a background task, so callers do not wait for the WMI
 * and registry queries.
 */
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;

namespace RenviLix.Server.Licensing
{
  public class HardwareInfo
  {
    public List<SystemProperty> Properties { get; set; } = new List<SystemProperty>();


    /// <summary>
    /// Only WMI properties whose names appear here are copied into Properties.
    /// </summary>
    private static List<string> infoKeys = new List<string>()
    {
      "Manufacturer", // OEM of the system
      "Model"                 // OEM model of the system
    };

    private static HardwareInfo _info;

    /// <summary>
    /// Each instance of the class adds its own entries, so several instances give repeated keys; a
    /// null property value is kept as a null Value.
    /// </summary>
    private void LoadManagementClass(string path)
    {
      var mgmtClass = new ManagementClass(path);

      foreach (ManagementBaseObject info in mgmtClass.GetInstances())
      {
        foreach (var data in info.Properties)
        {
          if (infoKeys.Contains(data.Name))
          {
            Properties.Add(new SystemProperty
            {
              Key = data.Name,
              Value = (data.Value != null) ? data.Value.ToString() : null
            });
          }
        }
      }
    }

    public static void Reset()
    {
      _info = null;
    }

    public static void Trace(STraceInfo trace, string methodName)
    {
      Task.Run(() => TraceInternal(trace, methodName));
    }

    private static void TraceInternal(STraceInfo trace, string methodName)
    {
      trace.Trace("ConfigDataStore()", "HardwareInfo:");
      trace.WriteBlock(TraceLevel.Error, Get().ToString());
      trace.Trace("ConfigDataStore()", "HardwareInfo loaded");
    }

    private static string GetWindowsVersion()
    {
      string path = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion";
      string ver = null;
      int build = 0;
      string name;

      try
      {
        // A missing value comes back as null and its ToString throws, which the catch turns into a
        // null result.
        ver = Microsoft.Win32.Registry.GetValue(path, "CurrentBuild", null).ToString();
        name = Microsoft.Win32.Registry.GetValue(path, "ProductName", null).ToString();
      }
      catch 
      { 
        return null;
      }

      build = int.Parse(ver);
      // For example a CurrentBuild of "19045" gives "<ProductName> Build: 19045".
      return String.Format("{0} Build: {1}", name, build);
    }

    public static HardwareInfo Get(bool bMex=false)
    {
      if (_info == null)
      {
        HardwareInfo info = new HardwareInfo();

        info.Properties.Add(new SystemProperty { Key = "OSVersion", Value = GetWindowsVersion() });
        info.LoadManagementClass(@"Win32_ComputerSystem");

        // if not intern getting instance then connect to activation
        if (!bMex)
        {
          RemoteConnectorConfig rcConfig = new RemoteConnectorDataAdapter().GetRemoteConnectorConfig();
          if (rcConfig.Enabled)
          {
            info.Properties.Add(new SystemProperty { Key = "RCAuthEndpoint", Value = rcConfig.AuthenticationEndpoint.Host });
          }
        }
        // Published only after all properties are added; until Reset, later calls return this same
        // instance whatever bMex they pass.
        _info = info;
      }

      return _info;
    }

    public override string ToString()
    {
      var z = new StringBuilder();

      foreach (var p in Properties)
      {
        // A null Value prints as nothing after the colon.
        z.AppendLine(p.Key + ": " + p.Value);
      }

      return z.ToString();
    }
  }
}
