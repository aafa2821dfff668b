/*
 * Implements the login id, presence, number mapping and mobile number operations of the server
 * facade as WCF operations. Nearly every method has the same shape: it records the call for
 * diagnostics, asserts the caller's role, does the work through data managers or static managers,
 * and on any exception traces it and rethrows it as a FaultException carrying a TException. The
 * presence writes first read the whole stored record and then write all its fields back, replacing
 * only the requested ones. They then queue the same values for the presence manager and raise a
 * change notification, so the database, the presence manager and subscribers see the same state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using System.Diagnostics;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Transport;
using SWConfigDataLib.Datamanager;
using RenviLix.Server;
using SWConfigDataSharedLib.Tracing;
using RenviLix.AuthenticationWebServices;
using RenviLix.Server.PresMgrManager;
using RenviLix.ChangeManagement;
using SWConfigDataLib.File;
using RenviLix.Static;
using RenviLix.Security;
using RenviLix.Server.SyncManager;
using RenviLix.WebServices.WCFUtils;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Model.Info;
using System.Text;
using RenviLix.ChangeManagement.Detection;
using IpPbx.Configuration.Controller.ToasterProcessor;
using SWConfigDataSharedLib.Config;

namespace RenviLix.WebServices
{
	/// <summary>
	/// Implementation of the IIppbxServerFacade
	/// </summary>
	public partial class CIppbxServerFacadeImpl : WebServices.Interfaces.IIppbxServerFacade
	{
		#region Call Member functions

        #region SRCW

		#region SRCW Enterprise
		/// <summary>
		/// Returns the number that undeliverable calls of a location go to. The result is an empty
		/// string when the location does not exist or has neither number set.
		/// </summary>
		public string GetLocationUndeliverableCallsNumberByID(int LocationID)
		{
			const string callname = "GetLocationUndeliverableCallsNumberByID";

			ClassTrace.Function = callname;
			ClassTrace.TraceInfo("invoked");

			try
			{
				var result = string.Empty;

				SDiagnostics.OnCallReceived(ClassTrace, callname, SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				// Zero selects the default location, read from the global configuration with 1
				// passed as the lookup's default value.
				if (LocationID == 0)
				{
					var dmLocation = new DMGlobalConfig();
					LocationID = (int)dmLocation.ReadGlobalConfigItem("CDS", "GlobalConfig", "DefaultLocation", 1, false);
				}

				var dmLocations = new DMLocation();
				var dataSetLocations = new DataSetLocations();

				// A negative id skips the lookup, which leaves the data set empty, so the method
				// returns an empty string.
				if (LocationID > 0)
				{
					dmLocations.fillDataSetByID(ref dataSetLocations, LocationID, DMLocation.SubtableNames.none);
				}

				// ensure location exists
				if (dataSetLocations.Locations.Count > 0)
				{
					// Failures while resolving the number are only traced. The method then returns
					// whatever result holds, which is normally the empty string.
					try
					{
						// internal has precedence
						if (!dataSetLocations.Locations[0].IsInternalNumberIDForUndeliverableCallsNull())
						{
							result = new DMInternalNumbers().GetInternalNumberByID(dataSetLocations.Locations[0].InternalNumberIDForUndeliverableCalls);
						}
						else if (!dataSetLocations.Locations[0].IsExternalNumberIDForUndeliverableCallsNull())
						{
							// external number id for backwards compatibility
							result = new DMSyncManager().GetExternalNumberByID(dataSetLocations.Locations[0].ExternalNumberIDForUndeliverableCalls);
						}
					}
					catch (Exception ex)
					{
						ClassTrace.TraceError(callname, "Exception thrown: {0}", ex.Message);
						ClassTrace.TraceException(ex, true);
					}
				}

				return result;
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError(callname, "Failed with {0}", ex.Message);
				// Every exception, including a failed role check, reaches the client as a
				// FaultException whose detail is built from the original exception.
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}
		#endregion

        #endregion

        #region ISS

        public RecordingCodecType[] GetRecordingCodecs()
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetRecordingCodecs", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				// This operation requires PHONEMANAGER rather than the general access roles most
				// operations here use.
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.PHONEMANAGER);

				return RecordingCodecManager.GetRecordingCodecList().ToArray();
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("GetRecordingCodecs", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public int GetUserIDAndInvalidateLoginID(Guid LoginID, LoginIdType type)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetUserIDAndInvalidateLoginID", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				return LoginIDManager.GetUserIDAndInvalidateLoginID(LoginID, type);
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("GetUserIDAndInvalidateLoginID", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public int GetTrunkIDByLoginID(Guid LoginID)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetTrunkIDByLoginID", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				return LoginIDManager.GetPortID(LoginID);
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("GetTrunkIDByLoginID", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public Guid ResetPortLoginID(int PortID)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "ResetPortLoginID", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				return LoginIDManager.ReplacePortLoginID(PortID);
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("ResetPortLoginID", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public byte[] ResetDynamicUserPSK(int UserID)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "ResetDynamicUserPSK", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				return LoginIDManager.ReplaceUserPSK(UserID);
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("ResetDynamicUserPSK", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public byte[] ResetDynamicPortPSK(int PortID)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "ResetDynamicPortPSK", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				// The new key is produced before the port change is announced under the property
				// name PortPSK. Listeners are therefore told only after the replacement, and if
				// the replacement throws, no notification is sent.
				var PortPSK = LoginIDManager.ReplacePortPSK(PortID);

				ChangeManager.NotifyPortChanged(PortID, "PortPSK");

				return PortPSK;
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("ResetDynamicPortPSK", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public string GetFastDialDestination(string mobileId)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetFastDialDestination", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				// Fast dial lookups require the admin role list rather than the general access
				// roles.
				SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
				
				var destinationNumber = FastDialDestinationNumbers.GetDestinationNumber(mobileId);

				// On a miss with tracing at Verbose, FastDialDestinationNumbers writes its verbose
				// output to this trace for diagnosis. The empty or null result is still returned
				// unchanged.
				if (string.IsNullOrEmpty(destinationNumber) && ClassTrace.TraceSwitch.Level == TraceLevel.Verbose)
				{
					FastDialDestinationNumbers.Verbose(ClassTrace);
				}

				return destinationNumber;
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("GetFastDialDestination", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public void FullSync(bool Public, bool Internal)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "FullSync", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				// The sync manager is initialized before the broadcast is queued. The broadcast is
				// added as an action rather than run in this method.
				SyncManager.InitStatic();
				SyncManager.AddAction(new SyncManager.BroadcastSyncMessageAction(true));
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("FullSync", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}
		#endregion

		#region IILinkd
		/// <summary>
		/// Builds ten site contexts, each holding a copy of every user's presence context. Users
		/// come from the first table filled by the user view: column 0 is the user id, column 1 the
		/// name and column 2 the single number. A DBNull in any of these columns fails the cast and
		/// becomes a fault.
		/// </summary>
		public TSiteContext[] GetAllPresenceContexts()
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetAllPresenceContexts", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				var ds = new DataSet();

				new SWConfigDataLib.Datamanager.DMUserView().fillDataSetWithUserInternals(ds);

				var user = new List<TPresenceContext>(ds.Tables[0].Rows.Count);

				foreach (DataRow row in ds.Tables[0].Rows)
				{
					TPresenceContext context = new TPresenceContext();

					context.UserID = (int)row[0];
					context.Name = (string)row[1];
					context.Numbers = new string[] { (string)row[2] };

					user.Add(context);
				}

				// The site count is fixed at ten. Each site gets a realm built from its index,
				// such as 3.sites.example, and a SiteID that is generated anew on every call.
				TSiteContext[] sites = new TSiteContext[10];

				for (int i = 0; i < 10; i++)
				{
					sites[i] = new TSiteContext();
					sites[i].SipRealm = string.Format("{0}.sites.example", i);
					sites[i].SiteID = Guid.NewGuid();
					sites[i].contextList = new TPresenceContext[user.Count];

					for (int u = 0; u < user.Count; u++)
					{
						// The prefix is the site index as two digits, so site 3 passes "03" and
						// site 0 passes "00".
						sites[i].contextList[u] = user[u].CloneWithPrefix(i.ToString("D2"));
					}
				}

				return sites;
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("GetAllPresenceContexts", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}
		#endregion

		#region IIIAutoSetup

		public string GetFreeStatusText(int iUserID)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetFreeStatusText", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.PHONEMANAGER);

				bool IsAway;
				bool DoNotDisturb;
				string FreeStatusText;
				DateTime FreeStatusDate;
				string AutoFreeStatusText;
				DateTime AutoFreeStatusDate;
				bool bCallPickupEnabled;
				bool bParkedCallIndicationEnabled;
				// Only the manual text, the automatic text and the automatic expiry are used; the
				// other out values are read and discarded.
				new DMPhoneClient().GetPresenceData(iUserID, out IsAway, out DoNotDisturb, out FreeStatusText, out FreeStatusDate, out AutoFreeStatusText, out AutoFreeStatusDate, out bCallPickupEnabled, out bParkedCallIndicationEnabled);

				// the automatic free status text takes precedence while it has not expired
				if (AutoFreeStatusDate > DateTime.UtcNow)
				{
					// For example, an automatic expiry an hour from now returns the automatic
					// text, and once that time has passed the manual text is returned. The
					// comparison uses UtcNow, so the stored date is treated as UTC.
					FreeStatusText = AutoFreeStatusText;
				}

				return FreeStatusText;
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("GetFreeStatusText", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public void SetFreeStatusText(int iUserID, string strText)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "SetFreeStatusText", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.PHONEMANAGER);

				var dmPhoneClient = new DMPhoneClient();
				bool IsAway;
				bool DoNotDisturb;
				string FreeStatusText;
				DateTime FreeStatusDate;
				string AutoFreeStatusText;
				DateTime AutoFreeStatusDate;
				bool bCallPickupEnabled;
				bool bParkedCallIndicationEnabled;
				// The current presence is read first so that every field except the manual text is
				// written back unchanged; FreeStatusDate keeps its stored value.
				dmPhoneClient.GetPresenceData(iUserID, out IsAway, out DoNotDisturb, out FreeStatusText, out FreeStatusDate, out AutoFreeStatusText, out AutoFreeStatusDate, out bCallPickupEnabled, out bParkedCallIndicationEnabled);
				dmPhoneClient.SetPresenceData(iUserID, IsAway, DoNotDisturb, strText, FreeStatusDate, AutoFreeStatusText, AutoFreeStatusDate, bCallPickupEnabled, bParkedCallIndicationEnabled);

				// The presence manager is queued the same full set of values after the database
				// write, so both hold the same state.
				PresMgrAPIManager.AddAction(new PresMgrAPIManager.SetPersistentRichPresenceInformationAction(iUserID, IsAway, DoNotDisturb, strText, FreeStatusDate, AutoFreeStatusText, AutoFreeStatusDate, bCallPickupEnabled, bParkedCallIndicationEnabled));

				// The third argument is the inverse of the stored away flag, so a user who is away
				// is announced with false.
				ChangeManager.NotifyChanged(SubscriptionType.UserPresenceData, iUserID, !IsAway, false);
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("SetFreeStatusText", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public void SetRichPresenceInfo(int iUserID, bool bIsAway, bool bDoNotDisturb, DateTime dExpirationDate)
		{
			// This call is recorded before the try block, so an exception from the diagnostics
			// call is not converted into a fault.
			SDiagnostics.OnCallReceived(ClassTrace, "SetRichPresenceInfo", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

			try
			{
				ClassTrace.TraceInfo("SetRichPresenceInfo", "({0},{1},{2})", iUserID, bIsAway, bDoNotDisturb);

				// A user id of 0 means the calling user. If no current user can be resolved
				// either, the call fails before any data is touched.
				if (iUserID == 0)
				{
					iUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
				}
				if (iUserID == 0)
				{
					throw new SSystemException("Missing valid user context");
				}

				// Acting on oneself needs USERAGENT, and acting on any other user needs
				// PHONEMANAGER.
				if (iUserID == SWSSecurityManager.GetCurrentIpPbxUserID())
				{
					SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.USERAGENT);
				}
				else
				{
					SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.PHONEMANAGER);
				}

				var dmPhoneClient = new DMPhoneClient();
				bool IsAway;
				bool DoNotDisturb;
				string FreeStatusText;
				DateTime FreeStatusDate;
				string AutoFreeStatusText;
				DateTime AutoFreeStatusDate;
				bool bCallPickupEnabled;
				bool bParkedCallIndicationEnabled;
				dmPhoneClient.GetPresenceData(iUserID, out IsAway, out DoNotDisturb, out FreeStatusText, out FreeStatusDate, out AutoFreeStatusText, out AutoFreeStatusDate, out bCallPickupEnabled, out bParkedCallIndicationEnabled);
				// The away and do-not-disturb flags are replaced and dExpirationDate goes into the
				// slot read back as FreeStatusDate. The stored texts and the automatic expiry are
				// kept. GetRichPresenceInfo reads that slot as the expiry of the flags.
				dmPhoneClient.SetPresenceData(iUserID, bIsAway, bDoNotDisturb, FreeStatusText, dExpirationDate, AutoFreeStatusText, AutoFreeStatusDate, bCallPickupEnabled, bParkedCallIndicationEnabled);

				PresMgrAPIManager.AddAction(new PresMgrAPIManager.SetPersistentRichPresenceInformationAction(iUserID, bIsAway, bDoNotDisturb, FreeStatusText, dExpirationDate, AutoFreeStatusText, AutoFreeStatusDate, bCallPickupEnabled, bParkedCallIndicationEnabled));

				// The change is announced with the inverse of the new away flag, matching
				// SetFreeStatusText.
				ChangeManager.NotifyChanged(SubscriptionType.UserPresenceData, iUserID, !bIsAway, false);
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("SetRichPresenceInfo", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public void GetRichPresenceInfo(int iUserID, out bool bIsAway, out bool bDoNotDisturb)
		{
			SDiagnostics.OnCallReceived(ClassTrace, "GetRichPresenceInfo", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

			try
			{
				ClassTrace.TraceInfo("GetRichPresenceInfo", "({0})", iUserID);

				if (iUserID == 0)
				{
					iUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
				}
				if (iUserID == 0)
				{
					throw new SSystemException("Missing valid user context");
				}

				// Uses the same own-user or other-user role rule as SetRichPresenceInfo.
				if (iUserID == SWSSecurityManager.GetCurrentIpPbxUserID())
				{
					SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.USERAGENT);
				}
				else
				{
					SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.PHONEMANAGER);
				}

				string strFreeStatusText;
				DateTime expirationDate;
				string strAutoFreeStatusText;
				DateTime dAutoFstExpirationDate;
				bool bCallPickupEnabled;
				bool bParkedCallIndicationEnabled;

				// The out flags are filled straight from the stored record here, before the expiry
				// check below may override them.
				new DMPhoneClient().GetPresenceData(iUserID, out bIsAway, out bDoNotDisturb, out strFreeStatusText, out expirationDate, out strAutoFreeStatusText, out dAutoFstExpirationDate, out bCallPickupEnabled, out bParkedCallIndicationEnabled);

				// DateTime.MaxValue means no expiry. For example, an expiry an hour ago yields
				// false and false, while MaxValue keeps the stored flags. Nothing is written back;
				// only the returned values change.
				if (expirationDate < DateTime.UtcNow && !expirationDate.Equals(DateTime.MaxValue))
				{
					// expired
					bIsAway = false;
					bDoNotDisturb = false;
				}
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("GetRichPresenceInfo", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}
		#endregion

		#region IIIAppOpenSync
		/// <summary>
		/// Returns one mapping per public number row and, through the out parameter, one per
		/// internal number row, both from a single data set fill. Only the public count is traced.
		/// </summary>
		public TUserNumberMapping[] GetAllUserNumberMappings(out TUserInternalNumberMapping[] internalUserMappings)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetAllUserNumberMappings", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				// check context
				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				// Fetch Data
				DMIppbxServer DMIppbxServer = new DMIppbxServer();
				DataSetIppbxServer ds = new DataSetIppbxServer();

				DMIppbxServer.FillDataSetWithUserPublicNumbers(ds);

				// first extract the external numbers

				TUserNumberMapping[] userMappings = new TUserNumberMapping[ds.UserPublicNumbers.Count];

				for (int i = 0; i < ds.UserPublicNumbers.Count; i++)
				{
					userMappings[i] = new TUserNumberMapping(ds.UserPublicNumbers[i]);
				}

				// now extract the internal numbers
				internalUserMappings = new TUserInternalNumberMapping[ds.UserInternalNumbers.Count];

				for (int i = 0; i < ds.UserInternalNumbers.Count; i++)
				{
					internalUserMappings[i] = new TUserInternalNumberMapping(ds.UserInternalNumbers[i]);
				}

				ClassTrace.TraceInfo("GetAllUserNumberMappings", "Returning {0} public mappings", userMappings.Length);

				return userMappings;
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("GetAllUserNumberMappings", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public bool IsCallAllowed(int iCallingPartyID, int iCallingPartyType, string sNumber, string sPublicAccessPrefix)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "IsCallAllowed", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				// check context
				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				// Fetch Data
				DMIppbxServer DMIppbxServer = new DMIppbxServer();

				// Casting the int to CallingPartyType accepts any value, including ones with no
				// named member. The decision itself is made by the data manager.
				return DMIppbxServer.IsCallAllowed(iCallingPartyID, (CallingPartyType)iCallingPartyType, sNumber, sPublicAccessPrefix);
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("IsCallAllowed", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public GetAllowedInternalNumberListReturnModel[] GetAllAllowedInternalNumbers(bool includeGroups)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetAllAllowedInternalNumbers", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				// check context
				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				// The adapter returns a list; its count is traced before it is turned into the
				// returned array.
				var model = new PlatformDataAdatper().GetAllowedInternalNumberList(includeGroups);

				ClassTrace.TraceInfo("GetAllAllowedInternalNumbers", "Returning {0} internals", model.Count);

				return model.ToArray();
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("GetAllAllowedInternalNumbers", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}
		#endregion

		#region CDS-5530 Mobile Access Numbers
		public string[] GetUserMINs(int UserID)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetUserMINs", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				// check context

				if (UserID == 0)
					throw new SSystemException("Missing valid user context");

				// A user id of 0 is rejected before the role check, so such a call fails without
				// consulting the security manager.
				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				DMPhoneClient DMPhoneClient = new DMPhoneClient();
				DataSetPhoneClient ds = new DataSetPhoneClient();

				DMPhoneClient.fillDataSetWithMINs(ds, UserID);

				List<string> mins = new List<string>();

				// Each MIN row of the user becomes one string in row order, so a user without MINs
				// gets an empty array.
				foreach (DataSetPhoneClient.MobileIdentificationNumbersRow row in ds.MobileIdentificationNumbers.Rows)
				{
					mins.Add(row.MIN);
				}

				return mins.ToArray();
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("GetUserMINs", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public void SetUserMINs(int UserID, string[] MINs)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "SetUserMINs", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				// check context

				if (UserID == 0)
				{
					throw new SSystemException("Missing valid user context");
				}

				// The requested MINs are joined only for the trace; for example, "1" and "2" give
				// "1, 2".
				var s = new StringBuilder();

				foreach (var MIN in MINs)
				{
					if (s.Length > 0)
						s.Append(", ");

					s.Append(MIN);
				}

				ClassTrace.TraceInfo("SetUserMINs", "(UserID: {0}, MINs: {1})", UserID, s.ToString());

				// The role is checked after the input is traced, so the requested MINs are logged
				// even for rejected calls.
				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				var toDelete = new Dictionary<string, DataSetPhoneClient.MobileIdentificationNumbersRow>();
				var alreadyPresent = new Dictionary<string, int>();

				var dmPhoneClient = new DMPhoneClient();
				var existingUserMins = new DataSetPhoneClient();
				var existingMins = new DataSetPhoneClient();

				// fetch all existing mins
				dmPhoneClient.fillDataSetWithMINs(existingMins, 0);
				// fetch all user mins
				dmPhoneClient.fillDataSetWithMINs(existingUserMins, UserID);

				// The detector is built from the user's rows before any edit, so it holds the
				// state that is compared after saving.
				var detector = new MobileIdentificationNumberChangeDetection(existingUserMins);

				foreach (DataSetPhoneClient.MobileIdentificationNumbersRow userMin in existingMins.MobileIdentificationNumbers.Rows)
				{
					// Maps every MIN in the system to its owner. Dictionary.Add throws on a MIN
					// that appears twice in the data.
					alreadyPresent.Add(userMin.MIN, userMin.UserID);
				}

				// first add all user mins to toDelete
				// then add new mins and remove existing
				foreach (DataSetPhoneClient.MobileIdentificationNumbersRow userMin in existingUserMins.MobileIdentificationNumbers.Rows)
				{
					if (!toDelete.ContainsKey(userMin.MIN))
						toDelete.Add(userMin.MIN, userMin);
				}

				var toBeRemoved = new List<string>();

				// first stage: identify and distinguish new and old mins
				foreach (string MIN in MINs)
				{
					// A requested MIN the user already has is kept: it is marked so that it will
					// not be deleted, and it is not added again.
					if (toDelete.ContainsKey(MIN))
					{
						// found in list of mins to delete
						toBeRemoved.Add(MIN);
					}
					else
					{
						// A new MIN owned by another user aborts the whole call before anything is
						// saved. A MIN owned by nobody is added as a new row for this user.
						if (alreadyPresent.ContainsKey(MIN) && alreadyPresent[MIN] != UserID)
							throw new SConfigDataException(SMessageResources.MIN_Already_Assigned, new object[] { MIN });

						existingUserMins.MobileIdentificationNumbers.AddMobileIdentificationNumbersRow(UserID, MIN);
						ClassTrace.TraceVerbose("SetUserMINs", "(UserID: {0}) adding: {1}", UserID, MIN);
					}
				}

				// The marked MINs leave the delete set. For example, with stored A and B and
				// requested B and C, B is kept, C is added and A is deleted.
				foreach (string MIN in toBeRemoved.ToArray())
				{
					toDelete.Remove(MIN);
				}

				foreach (DataSetPhoneClient.MobileIdentificationNumbersRow row in toDelete.Values)
				{
					ClassTrace.TraceVerbose("SetUserMINs", "(UserID: {0}) removing: {1}", UserID, row.MIN);
					detector.AddRemovedEntry(row);
					// The detector records each row before Delete, because the fields of a deleted
					// DataRow can no longer be read through its current version. Deleted rows stay
					// in the table as deletions for the update below.
					row.Delete();
				}

				dmPhoneClient.updateDataSetWithMINs(existingUserMins);
				// Changes are detected only after the update succeeds, comparing the saved rows
				// with the state captured when the detector was built.
				detector.DetectChanges(existingUserMins);
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("SetUserMINs", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}

		public string[] GetUserParallelCalls(int UserID)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetUserParallelCalls", SPerformanceCounterManager.CounterName.CounterLoad10Min, false);

				// check context

				if (UserID == 0)
					throw new SSystemException("Missing valid user context");

				// Parallel calls require PHONEMANAGER rather than the general access roles used
				// for MINs.
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.PHONEMANAGER);

				DMPhoneClient DMPhoneClient = new DMPhoneClient();
				DataSetPhoneClient ds = new DataSetPhoneClient();

				DMPhoneClient.fillDataSetWithUserParallelCalls(ds, UserID);

				List<string> items = new List<string>();

				foreach (DataSetPhoneClient.ParallelCallsRow row in ds.ParallelCalls.Rows)
				{
					// Only the Number column of each row is returned, in row order; a user without
					// parallel calls gets an empty array.
					items.Add(row.Number);
				}

				return items.ToArray();
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("GetUserParallelCalls", "Failed with {0}", ex.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
		}
		#endregion

		#endregion
	}
}
