/*
 * Shared WCF helpers: a role constant and a lookup of the receive timeout of the service handling
 * the operation that is running now, with a hosting default when the host has no endpoints.
 */
using System;
using System.ServiceModel;
using IpPbxCDSSharedServiceLib.Services;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.WebServices.WCFUtils
{
  internal class SCommon
  {
    /// <summary>Role needed to delete configuration data such as users (the administrators who may write users).</summary>
    internal static readonly SWConfigDataLib.Datamanager.BuildInRoles RequiredRole_DataAdmin = SWConfigDataLib.Datamanager.BuildInRoles.SystemAdministrator;

    internal static TimeSpan GetServerRequestTimeOut(STraceInfo traceSwitch)
    {
      TimeSpan timeSpan;
      ServiceHost host = OperationContext.Current.Host as ServiceHost;
      // Only the first endpoint's binding is read, so a host with several endpoints reports the
      // timeout of the one listed first. Outside a WCF operation OperationContext.Current is null
      // and this throws.
      if (host.Description.Endpoints.Count > 0)
        timeSpan = host.Description.Endpoints[0].Binding.ReceiveTimeout;
      else
        timeSpan = WCFHosting.tTcpReceiveTimeout;
      traceSwitch.TraceVerbose(nameof (GetServerRequestTimeOut), "{0}", (object) timeSpan.TotalMilliseconds);
      return timeSpan;
    }
  }
}
