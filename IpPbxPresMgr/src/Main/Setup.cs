/*
 * Writes the product and file versions of the shared service library and of this module to the
 * trace, then starts the WCF manager. Stop only forwards to WCFManager.Stop.
 */
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxPresMgr.WCFFacades;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Diagnostics;

namespace IpPbxPresMgr.Main
{
	/// <summary>
	/// Performs setup of the IpPbxPresMgr module.
	/// </summary>
	public class Setup
	{
		static private STraceInfo ClassTrace = new STraceInfo(TraceModules.IpPbxPresMgrTrace, typeof(Setup));

		public static void StartMex()
		{
			// The product version is the assembly version, and the file version is read from the
			// assembly file found through Assembly.Location. Both lines are traced before
			// WCFManager.Start runs.
			ClassTrace.Trace("***", "IpPbxCDSSharedServiceLib: PV:{0} FV:{1}\n", typeof(EntityID).Assembly.GetName().Version.ToString(), FileVersionInfo.GetVersionInfo(typeof(EntityID).Assembly.Location).FileVersion);
			ClassTrace.Trace("***", "IpPbxPresMgr: PV:{0} FV:{1}\n", typeof(WCFManager).Assembly.GetName().Version.ToString(), FileVersionInfo.GetVersionInfo(typeof(WCFManager).Assembly.Location).FileVersion);
			WCFManager.Start(true);
		}

		public static void Stop()
		{
			WCFManager.Stop();
		}
	}
}
