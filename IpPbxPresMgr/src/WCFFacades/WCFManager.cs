/*
 * Lazily created singleton that hosts the presence manager's WCF services. The private constructor
 * registers three service bindings with one WCFHosting: the subscriber facade, the facade above,
 * and a presence sync facade that is also kept in its own field. Start creates the instance if
 * needed and starts hosting; Stop requires an existing instance. SetActivStatus opens or closes
 * only the sync facade. All three static entry points serialize on ms_oSync.
 */
using System.Collections.Generic;
using SWConfigDataSharedLib.Exceptions;
using IpPbxCDSSharedServiceLib.Services;
using IpPbxCDSSharedServiceLib.PresMgr;
using IpPbxPresMgr.WCFFacades.interfaces;
using IpPbxPresMgr.WCFPresenceSyncFacade;

namespace IpPbxPresMgr.WCFFacades
{
    class WCFManager
    {
		#region Private
		private WCFHosting m_WCFHosting;
		/// <summary>
		/// Held separately so SetActivStatus can open and close the sync facade without touching
		/// the other two services.
		/// </summary>
		private WCFHosting.ServiceBindConfig m_cServiceSnycFacade;

		private static object ms_oSync = new object();
		private static WCFManager ms_Manager = null;

		private WCFManager()
		{
			List<WCFHosting.ServiceBindConfig> cConfig = new List<WCFHosting.ServiceBindConfig>(2);
			cConfig.Add(
				new WCFHosting.ServiceBindConfig(
					typeof(WCFSubscriberFacadeImpl), 
					typeof(ISubscriberFacade), 
					true, 
					true, 
					false,
					WCFHosting.tTcpReceiveTimeout
					)
				);

			cConfig.Add(
				new WCFHosting.ServiceBindConfig(
					typeof(WCFCDSFacadeImpl), 
					typeof(IWCFCDSFacade), 
					true, 
					false, 
					false,
					WCFHosting.tTcpReceiveTimeout
					)
				);

			m_cServiceSnycFacade = new WCFHosting.ServiceBindConfig(
				typeof(WCFPresenceSyncFacadeImpl), 
				typeof(IWCFPresenceSyncFacade), 
				false, 
				true, 
				false,
				WCFHosting.tTcpReceiveTimeout
				);

			cConfig.Add(m_cServiceSnycFacade);

			m_WCFHosting = new WCFHosting(
				cConfig.ToArray(), 
				"IpPbxSrv", 
				9093, 
				8093
				);

		}
		#endregion//Private

		public static void Start()
		{
			Start(false);
		}

		public static void Start( bool bTryMex )
		{
			lock (ms_oSync)
			{
				if (ms_Manager == null)
				{
					ms_Manager = new WCFManager();
				}
				ms_Manager.m_WCFHosting.Start( bTryMex );
			}
		}

		public static void Stop()
		{
			lock (ms_oSync)
			{
				if (ms_Manager == null)
				{
					// Stop before any Start or SetActivStatus call fails here, since there is no
					// instance to stop.
					throw new SSystemException("Stop incoked without prior start");
				}
				
				ms_Manager.m_WCFHosting.Stop();
			}
		}

		public static void SetActivStatus(bool bValue)
		{
			lock (ms_oSync)
			{
				if (ms_Manager == null)
				{
					// SetActivStatus can create the manager itself, so it may run before Start.
					ms_Manager = new WCFManager();
				}
				if (bValue)
				{
					// Starts the sync facade only when it is not already open and stops it only
					// when it is open, so repeating the same value does nothing.
					if (ms_Manager.m_cServiceSnycFacade.IsOpened == false)
					{
						ms_Manager.m_cServiceSnycFacade.Start();
					}
				}
				else
				{
					if (ms_Manager.m_cServiceSnycFacade.IsOpened)
					{
						ms_Manager.m_cServiceSnycFacade.Stop(true);
					}
				}
			}
		}

    }
}
