/*
 * Implements a WCF duplex service through which clients register callback channels to receive
 * change notifications. A client subscribes and gets back a Guid, which it later uses to
 * unsubscribe. Each subscribe call logs the request and checks the caller's role for sensitive
 * subscription types. It then takes the callback channel from the current OperationContext and
 * hands it to ChangeManager, which keeps it for later pushes. Any exception is traced and rethrown
 * as FaultException<TException>. Ping feeds a performance counter and the health monitor, and
 * SubscribeForServerControl stores a single callback in a static on CAdminFacadeImpl.
 */
namespace RenviLix.WebServices
{
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Config;
    using SWConfigDataSharedLib.Exceptions;
    using SWConfigDataSharedLib.Tracing;
    using RenviLix.Announcements.Old;
    using RenviLix.ChangeManagement;
    using RenviLix.ChangeManagement.Interfaces;
    using RenviLix.Security;
    using RenviLix.Server.Monitoring;
    using RenviLix.Server.TrunkRecordings;
    using RenviLix.WebServices.WCFUtils;
    using System;
    using System.Diagnostics;
    using System.ServiceModel;
    using System.Threading.Tasks;

	/// <summary>
	/// One service object handles every call, and calls may run concurrently, so the static fields
	/// below are shared by all clients; exception details are included in the faults sent back.
	/// </summary>
	[ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public class CCallbackFacadeImpl : ICallbackFacade
	{
		private static STraceInfo ClassTrace = new STraceInfo(TraceModules.Subsystem, typeof(CCallbackFacadeImpl));
		private static PerformanceCounter _callbackPingPerSecond;
		private static bool _initDone;

		/// <summary>
		/// Creates the ping counter lazily on the first Ping and sets its raw value to zero; after
		/// that, _initDone makes every later call return at once.
		/// </summary>
		static void EnsurePerfCounter()
		{
			if (_initDone)
				return;

			_callbackPingPerSecond = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.TotalPingCount, false);
			_callbackPingPerSecond.RawValue = 0;

			_initDone = true;
		}

		#region ICallbackFacade Member


        public void Ping()
		{
			EnsurePerfCounter();
			// The null-conditional skips the increment if the counter manager returned null.
			_callbackPingPerSecond?.Increment();
			SystemHealth.OnServerPing();
		}

        public Guid Subscribe(Guid subscriberID, SubscriptionType type ,int id)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace,"Subscribe");
				ClassTrace.TraceInfo("Subscribe","({0},{1})",type,id);
				
				// Only these five types require the secure configuration read role; every other
				// type subscribes with no role check here.
				switch (type)
				{
					case SubscriptionType.GlobalConfig:
					case SubscriptionType.UserStaticConfig:
					case SubscriptionType.RemoteInquiry:
					case SubscriptionType.UserMeuClientConfig:
                    case SubscriptionType.UserChanged:
						ClassTrace.TraceInfo("Subscribe","Checking for secure value read access");
						SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SecureConfigurationValueReadAccess);
						break;
				}

				// The callback channel belongs to the duplex session of this call; ChangeManager
				// keeps it to push notifications to this client later.
				ICDSFacadeCallback callback = OperationContext.Current.GetCallbackChannel<ICDSFacadeCallback>();
				
				var subscription = ChangeManager.AddSubscription(subscriberID, type, callback, id);

				// A quota subscriber is sent the current quota info right away, on a background
				// task so the Guid returns without waiting; exceptions in that task never reach
				// the catch below.
				if (type == SubscriptionType.TenantQuotaInfo)
				{
					// Notify new subscription
					Task.Run(() => ChangeManager.NotifyTenantQuotaInfoChanged(TrunkRecordings.Get().GetTenantFileQuotaInfo()));
				}
				
				return subscription;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("Subscribe","Failed with {0}",e.Message);
				// Clients always see one fault contract, built from the original exception by
				// CreateTException.
				throw new FaultException<TException>(SSoapException.CreateTException(e)); 
			}
		}

		public Guid UserSubscribe(int userID, Guid subscriberID, SubscriptionType type, int id)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace,"UserSubscribe");
				ClassTrace.TraceInfo("UserSubscribe","({0},{1},{2})",userID,type,id);

				// A userID of 0 means the calling user; for example, caller 42 passing 0 is
				// treated as 42.
				if (userID == 0)
					userID = SWSSecurityManager.GetCurrentIpPbxUserID();

				if (type== SubscriptionType.PhoneBook)
				{
					ClassTrace.TraceInfo("UserSubscribe","Checking for phonebook access");
					// Subscribing to one's own phonebook needs SecurePhonebookAccess; another
					// user's phonebook, or a caller whose ID resolves to 0, needs the admin
					// phonebook role.
					if (userID == SWSSecurityManager.GetCurrentIpPbxUserID() && userID != 0)
						SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SecurePhonebookAccess);
					else
						SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SecureAdminPhonebookAccess);
				}

				ICDSFacadeCallback callback = OperationContext.Current.GetCallbackChannel<ICDSFacadeCallback>();
				
                return ChangeManager.AddSubscription(userID, subscriberID, type, callback, id);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("UserSubscribe","Failed with {0}",e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e)); 
			}
		}

		public void SubscribeForServerControl(bool value)
		{
			ClassTrace.TraceVerbose("SubscribeForServerControl", "()");

			try
			{
				// A caller without the server access role gets a silent return instead of a fault,
				// and the stored callback is left unchanged.
				if (!SWSSecurityManager.GetCurrentPrincipal().IsInRole(BuildInRoles.SecureLorveniaServerAccess.ToString()))
					return;

				SDiagnostics.OnCallReceived(ClassTrace,"SubscribeForServerControl");
				if(value)
				{
					ICDSFacadeCallback callback = OperationContext.Current.GetCallbackChannel<ICDSFacadeCallback>();
					if (callback != null)
					{
						// There is a single static slot, so a new subscription replaces any
						// earlier callback, and passing false clears it whoever set it.
						CAdminFacadeImpl.ServerControlCallback = callback;
						ClassTrace.Trace("SubscribeForServerControl", "Subscribed");
					}
					else
					{
						ClassTrace.TraceError("Failed with no callback");
					}
				}
				else
				{
					CAdminFacadeImpl.ServerControlCallback = null;
					ClassTrace.Trace("SubscribeForServerControl", "Unsubscribed");
				}
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SubscribeForServerControl","Failed with {0}",e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e)); 
			}

		}

		public void UnSubscribe(SubscriptionType Type, Guid gID) 
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace,"UnSubscribe");
				ClassTrace.TraceInfo("UnSubscribe","({0},{1})",Type,gID);

				// Removes the subscription of this type with this Guid; UnSubscribeAll below
				// removes everything for one subscriber. Neither method checks roles.
				ChangeManager.RemoveSubscription(Type, gID);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("UnSubscribe","Failed with {0}",e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e)); 
			}
		}

		public void UnSubscribeAll(Guid SubscriberID)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace,"UnSubscribeAll");
				ClassTrace.TraceInfo("UnSubscribeAll","({0})", SubscriberID);

				ChangeManager.RemoveSubscription(SubscriberID);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("UnSubscribeAll", "Failed with {0}",e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e)); 
			}
		}
		#endregion
	}
}
