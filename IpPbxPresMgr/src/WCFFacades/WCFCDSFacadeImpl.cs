/*
 * Receives WCF calls and turns each into work for the presence manager. Most per-user calls look
 * up the user's presentity context by user ID and queue an action on that context's site manager
 * with AddActionWithDelay, so they return once the work is queued rather than once it has run.
 * Broadcast and bitmap calls go to SyncMessageManager, and routing and trunk updates reinitialise
 * RoutingManager or TrunkDeviceManager directly. Apart from PresentityExits turning an
 * ArgumentException into false, failures caught in the try blocks are traced and rethrown as a
 * FaultException that carries only the original message text, not its type or stack.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;

using System.ServiceModel;

using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts;
using IpPbxCDSSharedServiceLib.PresMgr;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using IpPbxPresMgr.PresentityManagement;
using IpPbxPresMgr.PresentityManagement.ActionItems;
using IpPbxPresMgr.SyncManagement;


namespace IpPbxPresMgr.WCFFacades
{
	/// <summary>
	/// Lifting MaxItemsInObjectGraph to int.MaxValue removes the serializer's object-count limit,
	/// so large arrays such as routings, bitmaps or publication batches can be received in one
	/// call.
	/// </summary>
	[ServiceBehavior(MaxItemsInObjectGraph = int.MaxValue)]
	public class WCFCDSFacadeImpl : IWCFCDSFacade
	{
		#region Init
		/// <summary>
		/// Static trace source shared by all service instances; every method in this class logs
		/// through ClassTrace.
		/// </summary>
		private static STraceInfo ClassTrace = new STraceInfo(TraceModules.PresenceManagerCDSInterface, typeof(WCFCDSFacadeImpl));
		private static STraceInfo DeviceTrace = new STraceInfo(TraceModules.DeviceDriverPresMgrInterface, typeof(WCFCDSFacadeImpl));

		#endregion//init

		/// <summary>
		/// Queues one BroadcastSyncMessageActionWCF per receiver, so three receivers give three
		/// queued actions and an empty array queues nothing. A null msg throws at the length trace
		/// below, before the try, so it does not become a FaultException.
		/// </summary>
		public void BroadcastSyncMessage( TSyncMessageReceiver[] aReceiverList, string msg)
		{
			ClassTrace.TraceInfo("BroadcastSyncMessage", "(length:{0})", msg.Length);
			try
			{
				// If AddAction throws partway through, receivers earlier in the array stay queued;
				// nothing is rolled back.
				foreach (TSyncMessageReceiver cReceiver in aReceiverList)
				{
					SyncMessageManager.AddAction(new BroadcastSyncMessageActionWCF(cReceiver, msg));
				}
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SendSyncMessage", "Failed with {0}", e.Message);
				// The error line is always written, but the full exception dump only when verbose
				// tracing is on.
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				// Only the message crosses the WCF boundary; the caller cannot tell which
				// exception type occurred.
				throw new FaultException(e.Message);
			}
		}

		/// <summary>
		/// Runs synchronously rather than as a queued action: the array is copied into a new list
		/// and handed to RoutingManager.InitFromCDS before the call returns. A null array throws at
		/// the trace line, outside the try.
		/// </summary>
		public void UpdateRoutingConfig(TPresenceConfiguration.TRouting[] acRoutings)
		{
			ClassTrace.TraceInfo("UpdateRoutingConfig", "({0})", acRoutings.Length);
			try
			{
				RoutingManager.InitFromCDS(new List<TPresenceConfiguration.TRouting>(acRoutings));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("UpdateRoutingConfig", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}
		//--------------
		public void SendAllUserIntersiteStatusOnAllTrunks()
		{
			ClassTrace.TraceInfo("SendAllUserIntersiteStatusOnAllTrunks", "()");
			try
			{
				// Works on whatever port IDs RoutingManager returns at call time; an empty list
				// means nothing is enqueued.
				List<int> aiRouteIds = RoutingManager.GetAllRoutingPortIDs();
				PresenceManager cPresMgr = PresenceManager.GetPresentitiyManager();
				foreach (int iRouteId in aiRouteIds)
				{
					// One enqueue per route, so route IDs [3, 7] lead to two
					// EnqueueSendAllStatusInformationActions calls on the same manager instance.
					cPresMgr.EnqueueSendAllStatusInformationActions(iRouteId);
				}
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SendAllUserIntersiteStatusOnAllTrunks", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void SendUserBitmapsOnTrunks(TAvatarBitmap[] bitmaps)
		{
			ClassTrace.TraceInfo("SendUserBitmapsOnTrunks", "()");
			try
			{
				// Unlike BroadcastSyncMessage, the whole bitmap array goes into a single action
				// rather than one action per item.
				SyncMessageManager.AddAction(new SendIntersiteBitmapActionWCF(bitmaps));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SendUserBitmapsOnTrunks", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void SetRichStatus(int iUserID, bool bIsAway, bool bDoNotDisturb, string sAwayText, DateTime dAwayExpirationDate, string sAppointmentText,
			DateTime dAppointmentExpirationDate, bool bShowMeAwayByFederatedAppointment, bool bShowFederatedAppointmentAsAwayText)
		{
			ClassTrace.TraceInfo("SetRichStatus", "()");
			try
			{
				// Per-user lookup shared by most methods here: Guid.Empty plus the user ID. If the
				// lookup yields null, the dereference on the next line throws and reaches the
				// caller as a FaultException.
				PresentitiyContext cPresenceContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(Guid.Empty, iUserID);
				// All nine status values are passed unchanged to the action; the status is applied
				// when the site manager runs it, after this method has returned.
				cPresenceContext.PresentitiySiteManager.AddActionWithDelay(new SetRichStatusAction(cPresenceContext, bIsAway, bDoNotDisturb, sAwayText, dAwayExpirationDate,
					sAppointmentText, dAppointmentExpirationDate, bShowMeAwayByFederatedAppointment, bShowFederatedAppointmentAsAwayText));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetRichStatus", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void SetAppointments(int iUserID, bool processBusyInfo, List<TAppointment> newAppointments, List<int> removedAppointments)
		{
			ClassTrace.TraceInfo("SetAppointments", "()");
			try
			{
				// The two lists are handed to the action as they are, so the action sees any later
				// change a caller makes to the same list objects.
				PresentitiyContext cPresenceContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(Guid.Empty, iUserID);
				cPresenceContext.PresentitiySiteManager.AddActionWithDelay(
					new SetAppointmentsAction(cPresenceContext, processBusyInfo, newAppointments, removedAppointments));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetAppointments", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void SetDetectedAwayStatus(int iUserID, string sDeviceSessionID, bool bIsAway)
		{
			ClassTrace.TraceInfo("SetDetectedAwayStatus", "()");
			try
			{
				PresentitiyContext cPresenceContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(Guid.Empty, iUserID);
				// The away flag is tied to one device session of the user, not to the user as a
				// whole.
				cPresenceContext.PresentitiySiteManager.AddActionWithDelay(new SetDetectedAwayStatusAction(cPresenceContext, sDeviceSessionID, bIsAway));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetDetectedAwayStatus", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void RegisterMobileDevice(int userID, string deviceName, string deviceSessionID, string ipAddress, string privateIPAddress, 
			long loginTime, string version, string language, string os, string osVersion)
		{
			ClassTrace.TraceInfo("RegisterMobileDevice", "userID: {0} / deviceName: {1} / deviceSessionID:{2} ", userID, deviceName, deviceSessionID);
			try
			{
				// The context is looked up before the device object is built, so an unknown user
				// fails before any device data is prepared.
				PresentitiyContext cPresenceContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(Guid.Empty, userID);
				
				TUserDevice deviceToAdd = new TUserDevice();
				deviceToAdd.m_bIsCTIMaster = false;
				// loginTime is read as a Windows file time, in 100-nanosecond ticks since the
				// file-time epoch in UTC. A negative or out-of-range value throws
				// ArgumentOutOfRangeException, which the catch below turns into a FaultException.
				deviceToAdd.m_dLoginTime = DateTime.FromFileTimeUtc(loginTime);
				// Fields not supplied by the caller get fixed values: device type MobileClient,
				// not CTI master, empty MAC address and not via remote connector.
				deviceToAdd.m_iDeviceType = (int)LoginDeviceType.MobileClient;
				deviceToAdd.m_iUserID = userID;
				deviceToAdd.m_sIPAddress = ipAddress;
				deviceToAdd.m_sMacAddress = string.Empty;
				deviceToAdd.m_sVersion = version;
				deviceToAdd.m_sOS = os;
				deviceToAdd.m_sOSVersion = osVersion;
				deviceToAdd.m_sDeviceName = deviceName;
				deviceToAdd.m_sLanguage = language;
				deviceToAdd.m_sPrivateIPAddress = privateIPAddress;
				deviceToAdd.m_bIsViaRemoteConnector = false;

				// The device dump is built only when verbose tracing is on, which avoids
				// formatting it otherwise.
				if (ClassTrace.TraceSwitch.TraceVerbose)
					STrace.WriteBlock(ClassTrace, System.Diagnostics.TraceLevel.Info, deviceToAdd.Verbose("Mobile Device"));
				// The device is registered under deviceSessionID; UnregisterMobileDevice later
				// removes it by the same session ID.
				cPresenceContext.PresentitiySiteManager.AddActionWithDelay(new RegisterUserDeviceAction(cPresenceContext, deviceSessionID, deviceToAdd));
				deviceToAdd = null;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("RegisterMobileDevice", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void UnregisterMobileDevice(int userId, string deviceSessionId)
		{
			ClassTrace.TraceInfo("UnregisterMobileDevice", "UserID: {0} / SessionID: {1}", userId, deviceSessionId);
			try
			{
				PresentitiyContext cPresenceContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(Guid.Empty, userId);
				// Removes just the one device session; UnregisterAllMobileDevices drops every
				// mobile device of the user.
				cPresenceContext.PresentitiySiteManager.AddActionWithDelay(new UnregisterUserDeviceAction(cPresenceContext, deviceSessionId));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("UnregisterMobileDevice", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void UnregisterAllMobileDevices(int userId)
		{
			ClassTrace.TraceInfo("UnregisterAllMobileDevices", "userID: {0} ", userId);
			try
			{
				PresentitiyContext cPresenceContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(Guid.Empty, userId);
				cPresenceContext.PresentitiySiteManager.AddActionWithDelay(new UnregisterAllMobileDevicesAction(cPresenceContext));
				// This line is written as soon as the action is queued, before the site manager
				// has run it.
				ClassTrace.TraceInfo("UnregisterAllMobileDevices", "(All of the Mobile Devices of the User {0} are unregistered.)", userId);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("UnregisterAllMobileDevices", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void ReloadUserAndTrunks()
		{
			ClassTrace.TraceInfo("ReloadUserAndTrunks", "()");
			try
			{
				// Each user device pair is queued back to the sync side as
				// AddUserDeviceToCDSAction, key and value passed as they come from the local site
				// manager.
				foreach (var device in PresentitiySiteManager.LocalPresentitySiteManager.GetAllUserDevices())
				{
					SyncMessageManager.AddAction(new AddUserDeviceToCDSAction(device.Key, device.Value));
				}
				// Order is devices, then user status, then trunk states; if an earlier step
				// throws, the later ones are skipped and the caller gets a FaultException.
				PresenceManager.GetPresentitiyManager().ResendUserStatus();
				TrunkDeviceManager.ResendTrunkStates();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("ReloadUserAndTrunks", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void UpdateUserGroupSignallingConfig(TPresenceConfiguration cConfig)
		{
			ClassTrace.TraceInfo("UpdateUserGroupSignallingConfig", "()");
			try
			{
				// Runs synchronously on the presence manager instead of being queued per user.
				PresenceManager.GetPresentitiyManager().UpdateUserGroupSignalRelationConfig(cConfig);
			}
			catch (SystemException e)
			{
				// A SystemException always gets its full exception dump, whereas other exceptions
				// are dumped only under verbose tracing; the catch order matters because
				// SystemException derives from Exception.
				ClassTrace.TraceError("UpdateUserGroupSignallingConfig", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("UpdateUserGroupSignallingConfig", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void AddOrUpdateSingleUser(TPresenceConfiguration.TUser user)
		{
			ClassTrace.TraceInfo("AddOrUpdateSingleUser", "()");
			try
			{
				// Runs synchronously on the presence manager; the whole user record is passed
				// through.
				PresenceManager.GetPresentitiyManager().AddOrUpdateSingleUser(user);
			}
			catch (SystemException e)
			{
				ClassTrace.TraceError("AddOrUpdateSingleUser", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("AddOrUpdateSingleUser", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public bool PresentityExits(Int32 siteId, Int32 userId)
		{
			ClassTrace.TraceInfo("PresentityExits", "()");

			try
			{
				// Unlike the per-user methods above, the lookup uses a qualified ID built from
				// site, user and entity type User.
				EntityID presId = new QualilifiedEntityID(siteId, userId, QualilifiedEntityType.User);
				return PresenceManager.GetPresentitiyManager().GetPresentityContext(presId) != null;
			}
			catch (ArgumentException e)
			{
				ClassTrace.TraceVerbose("PresentityExits", "Not Found:", e.Message);
				return false;
			}
			catch (SystemException e)
			{

				ClassTrace.TraceError("PresentityExits", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("PresentityExits", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void UpdateSingleUserConfig(QualilifiedEntityID cEntityID, int eLoginDeviceType, 
			bool bFwdToVoiceMail, bool bFwdToNum, string sFwdNum)
		{
			ClassTrace.TraceInfo("UpdateSingleUserConfig", "({0})", cEntityID.ToString());
			try
			{
				var presenceContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(cEntityID);
				// Unlike the other per-user methods, an unknown user is silently ignored here
				// rather than failing with a FaultException.
				if (presenceContext != null)
				{
					// The int device type is cast to LoginDeviceType without a range check, and
					// the context's own Name is passed along as the user's name.
					presenceContext.PresentitiySiteManager.AddActionWithDelay(new UpdateUserConfigAction(presenceContext, presenceContext.Name, (LoginDeviceType)eLoginDeviceType,
						bFwdToVoiceMail, bFwdToNum, sFwdNum));
				}
			}
			catch (SystemException e)
			{
				ClassTrace.TraceError("UpdateSingleUserConfig", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("UpdateSingleUserConfig", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void SetNumberAvailableStatus(int iUserID, string sDeviceSessionID, TNumberStatus[] acNumbers,
			bool bResetAllOldStatusInformation, int iSecondsToLife)
		{
			ClassTrace.TraceInfo("SetNumberAvailableStatus", "({0},{1})",iUserID,sDeviceSessionID);
			try
			{
				PresentitiyContext cPresenceContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(Guid.Empty, iUserID);
				// The numbers array and the reset flag go to the action as given; when the flag is
				// true the action is told to reset old status information along with applying the
				// new numbers.
				cPresenceContext.PresentitiySiteManager.AddActionWithDelay(new SetNumberStatusAction(cPresenceContext, sDeviceSessionID, acNumbers, bResetAllOldStatusInformation));
			}
			catch (SystemException e)
			{
				ClassTrace.TraceError("SetNumberAvailableStatus", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetNumberAvailableStatus", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}


		public void SetBusyLineInfo(int iUserID, string sDeviceSessionID, bool value)
		{
			ClassTrace.TraceInfo("SetBusyLineInfo", "({0},{1},{2})",iUserID, sDeviceSessionID, value);
			try
			{
				PresentitiyContext cPresenceContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(Guid.Empty, iUserID);
				// Busy-line info is set per device session of the user.
				cPresenceContext.PresentitiySiteManager.AddActionWithDelay(new SetBusyLineInfoAction(cPresenceContext, sDeviceSessionID, value));
			}
			catch (SystemException e)
			{
				ClassTrace.TraceError("SetBusyLineInfo", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetBusyLineInfo", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void SetDeviceStateAvailable(int iUserID, string sSessionID, bool bAvailable)
		{
			ClassTrace.TraceInfo("SetDeviceStateAvailable", "(UserId:{0} SessionId:{1} Available:{2})",iUserID, sSessionID, bAvailable);
			try
			{
				PresentitiyContext cPresenceContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(Guid.Empty, iUserID);
				// Availability is set per device session, identified by sSessionID.
				cPresenceContext.PresentitiySiteManager.AddActionWithDelay(new SetDeviceStateAvailableAction(cPresenceContext, sSessionID, bAvailable));
			}
			catch (SystemException e)
			{
				ClassTrace.TraceError("SetDeviceStateAvailable", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetDeviceStateAvailable", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}



		public void UpdateTrunkConfig(TPresenceConfiguration.TTrunk[] aTrunks)
		{
			ClassTrace.TraceInfo("UpdateTrunkConfig", "()");
			try
			{
				// Like UpdateRoutingConfig, runs synchronously: the array is copied into a list
				// and passed to TrunkDeviceManager.InitFromCDS.
				TrunkDeviceManager.InitFromCDS(new List<TPresenceConfiguration.TTrunk>(aTrunks));
			}
			catch (SystemException e)
			{
				ClassTrace.TraceError("UpdateTrunkConfig", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("UpdateRoutingConfig", "Failed with {0}", e.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void AddRegLessPublication(TRegLessPublication publication)
		{
			// The publication is read for the trace before the try, so a null publication throws
			// here without becoming a FaultException.
			ClassTrace.TraceInfo("AddPublication", $"({publication.UserId},{publication.PublicationType},{publication.PeriodOfValidity})");
			try
			{
				PresentitiyContext cPresenceContext = PresenceManager.GetPresentitiyManager().GetPresentityContext(Guid.Empty, publication.UserId);

				// The end time is the current UTC time plus the period of validity; a 30-minute
				// period received at 10:00 UTC ends at 10:30 UTC.
				var endEvent = DateTime.UtcNow.Add(publication.PeriodOfValidity);
				cPresenceContext.PresentitiySiteManager.AddActionWithDelay(new RegLessPublicateAction(cPresenceContext, endEvent, publication));
			}
			catch (SystemException e)
			{
				ClassTrace.TraceError("AddPublication", $"Failed with {e.Message}");
				ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("AddPublication", $"Failed with {e.Message}");
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}

		public void AddRegLessPublications(TRegLessPublication[] publications)
		{
			ClassTrace.TraceInfo("AddRegLessPublications", "");
			try
			{
				var mgr = PresenceManager.GetPresentitiyManager();
				// A single start time is taken for the whole batch, so publications with the same
				// validity period get exactly the same end time however long the loop runs.
				var startUtc = DateTime.UtcNow;
				// Grouping by user means each user's context is looked up once: publications for
				// users 5, 5 and 9 give two lookups and three queued actions. GroupBy keeps users
				// in first-appearance order and each user's publications in array order.
				var pubGroups = publications.GroupBy(publication => publication.UserId);
				foreach (var pubGroup in pubGroups)
				{
					// If a lookup fails partway through, actions already queued for earlier users
					// stay queued.
					PresentitiyContext cPresenceContext = mgr.GetPresentityContext(Guid.Empty, pubGroup.Key);
					foreach(var pub in pubGroup)
					{
						var endEvent = startUtc.Add(pub.PeriodOfValidity);
						cPresenceContext.PresentitiySiteManager.AddActionWithDelay(new RegLessPublicateAction(cPresenceContext, endEvent, pub));
					}
				}
			}
			catch (SystemException e)
			{
				ClassTrace.TraceError("AddRegLessPublications", $"Failed with {e.Message}");
				ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("AddRegLessPublications", $"Failed with {e.Message}");
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(e, true);
				throw new FaultException(e.Message);
			}
		}


	}
}
