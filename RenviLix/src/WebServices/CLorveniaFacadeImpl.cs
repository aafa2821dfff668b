/*
 * Exposes a WCF service whose single shared instance answers concurrent calls. It covers
 * provisioning URLs, the local web access password, desk phone and DECT device records, key
 * modules, firmware and vendor packages, redirect provisioning service registration and an OpenVPN
 * server. Most operations follow one pattern: report the call to SDiagnostics, assert the caller's
 * role, work through a data adapter or the global config store, announce the change through
 * ChangeManager and, where devices are affected, call Provisioning.NotifyDevice. Any exception is
 * traced and rethrown as FaultException<TException>. Devices without an owner belong to a pool
 * user found by the short name lorveniaPool: callers pass 0 for that user, and returned device
 * infos show the pool user's ID as 0. Several device operations end with ApplyAutomaticShortName,
 * so the affected user's short name and feature profile are recomputed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

using IpPbxCDSSharedServiceLib.Services.WCFUtils;

using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.Configuration.Model.RedirectProvisioningService;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Web.Model;
using IpPbx.LORVENIA.Provisioning.Model;

using SWConfigDataLib.Datamanager;

using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;

using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement.Info;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Server.Devices;
using RenviLix.Server.LdapPhonebookSync;
using RenviLix.Server.Licensing;
using RenviLix.Server.PowerCloud;
using RenviLix.Server.SystemPhones;
using RenviLix.Server.SystemPhones.Actions;
using RenviLix.WebServices.WCFUtils;

namespace RenviLix.WebServices
{
	/// <summary>
	/// One instance serves every call, and calls may run at the same time, so the static and public
	/// fields below are shared by all concurrent requests. The object-graph limit is int.MaxValue
	/// so that large device or firmware lists can serialize. Exception details are included in
	/// faults sent to clients.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 2147483647, IncludeExceptionDetailInFaults = true)]
	public class CLorveniaFacadeImpl : Interfaces.ILorveniaFacade
	{
		/// <summary>
		/// Trace source shared by every operation in this class. The method name logged with each
		/// entry is mostly taken by reflection on the current method.
		/// </summary>
		private static STraceInfo ClassTrace = new STraceInfo(TraceModules.LORVENIAModule, typeof(CLorveniaFacadeImpl));

		/// <summary>
		/// Cached ID of the pool user. A value of 0 means it has not been looked up yet, and
		/// LorveniaPoolUserId fills it on first read. A lookup that yields 0 leaves the cache
		/// empty, so the lookup is repeated on the next read.
		/// </summary>
		private static int _lorveniaPoolUser = 0;

		/// <summary>
		/// Passed as-is to the role assertion by GetDectSystems and GetDectSystem.
		/// </summary>
		public BuildInRoles[] accessRoles = { BuildInRoles.ApplicationManager };
		/// <summary>
		/// Passed as-is to the role assertion by the writing operations AddFirmwareDcfs,
		/// CreateDectSystem, PutDectSystem and DeleteDectSystem.
		/// </summary>
		public BuildInRoles[] writeRoles = { BuildInRoles.ApplicationSystemSettingAdmin, BuildInRoles.ApplicationAdmin, BuildInRoles.ApplicationDeviceAdmin };

		/// <summary>
		/// Empty operation that only shows the service answers. It makes no diagnostics call, trace
		/// or role check.
		/// </summary>
		public void Ping()
		{ }

		/// <summary>
		/// Returns the supported client versions
		/// </summary>
		/// <returns>Array of supported client versions</returns>
		public string[] GetSupportedClientVersions()
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()");
			try
			{
				// Version strings for the admin client type come straight from WSConfig. No role
				// is asserted before they are returned.
				return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.AdminClient);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}
	
		/// <summary>
		/// Returns the actual userID of the currently logged in user
		/// </summary>
		/// <returns>actual userID</returns>
		public int GetCurrentUserID()
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()");
	
			try
			{
				// Only a caller holding the IpPbxUser role gets an ID. Otherwise the assertion
				// throws, and the catch turns it into a fault.
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxUser);
				return SWSSecurityManager.GetCurrentIpPbxUserID();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}
		
		/// <summary>
		/// Returns the actual userID and username of the currently logged in user
		/// </summary>
		/// <returns>actual userID</returns>
		public int GetCurrentUserName(out string UserName)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()");

			try
			{
				// Same role rule as GetCurrentUserID. The user name is assigned only on the
				// success path; every failure ends in a thrown fault.
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxUser);
				int actID = SWSSecurityManager.GetCurrentIpPbxUserID();
				UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
				return actID;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public void CheckVersion()
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, "()");

			try
			{
				// The caller's client version, read from the current server context, must be a key
				// among the versions supported for the server client type. Otherwise an
				// SConfigDataException carrying a supported-versions string and the caller's
				// version is raised and becomes a fault.
				if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.ServerClient).ContainsKey(IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion))
				{
					throw new SConfigDataException(SMessageResources.IDS_ServerClient_WrongVersion,
						WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient),
						IpPbxCDSSharedServiceLib.Services.WCFUtils.SServerContext.Current.ClientVersion);
				}
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Turns the role assertion into a yes/no answer. An SSecurityAccessException means false,
		/// while any other error is still reported as a fault.
		/// </summary>
		public bool HasRole(BuildInRoles role)
		{
			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

				SWSSecurityManager.AssertCallingPrincipalRole(role);
				return true;
			}
			catch (SSecurityAccessException)
			{
				return false;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public string[] GetPossibleIpPbxUserNames()
		{
			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

				// Returns the IpPbx user names the security manager finds for the current caller.
				// No role is asserted first.
				return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Returns the Server Request Time Out Timespan.
		/// </summary>
		public TimeSpan GetServerRequestTimeOut()
		{
			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

				// The timeout is read by SCommon using this class's trace source, so trace output
				// from that lookup falls under this module.
				return SCommon.GetServerRequestTimeOut(ClassTrace);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Returns the provisioning url.
		/// </summary>
		/// <returns>The provisioning url.</returns>
		public string GetProvisioningUrl()
		{
			// This operation traces at verbose level and delegates to Provisioning without
			// reporting the call to SDiagnostics.
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "()", string.Empty);

			try
			{
				return Provisioning.GetProvisioningUrl();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Sets the provisioning url.
		/// </summary>
		/// <param name="provisioningUrl">The provisioning url. Must not be null or empty.</param>
		public void SetProvisioningUrl(string provisioningUrl)
		{
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, $"() {provisioningUrl}", string.Empty);

			try
			{
				// Blank input is rejected before parsing. A relative or malformed string then
				// fails in the Uri constructor and is reported as a fault like any validation
				// error.
				if (string.IsNullOrWhiteSpace(provisioningUrl)) throw new ValidationException("Provisioning Url must not be null or empty.");

				var uri = new Uri(provisioningUrl);
				// Both reference URLs are built from the host the caller supplied, one in plain
				// form and one in mTLS form. Because of this, only the scheme, port and path of
				// the input are compared, never the host.
				var provisioningBaseUri = new Uri(Provisioning.CreateProvisioningUrl(uri.Host, false));
				var provisioning4mTlsUri = new Uri(Provisioning.CreateProvisioningUrl(uri.Host, true));

				// Scheme, port and path are each matched on their own against either reference
				// form. The input fails only when a part matches neither form.
				if (!uri.Scheme.Equals(provisioningBaseUri.Scheme, StringComparison.InvariantCultureIgnoreCase)
					&& !uri.Scheme.Equals(provisioning4mTlsUri.Scheme, StringComparison.InvariantCultureIgnoreCase))
				{
					throw new ValidationException($"Provisioning Url scheme does not match. Scheme '{provisioningBaseUri.Scheme}' or '{provisioning4mTlsUri.Scheme}' must be used.");
				}

				if (uri.Port != provisioningBaseUri.Port
					&& uri.Port != provisioning4mTlsUri.Port)
				{
					throw new ValidationException(
						$"Provisioning Url port does not match. Port '{provisioningBaseUri.Port}' or  '{provisioning4mTlsUri.Port}' must be used.");
				}

				if (!uri.AbsolutePath.Equals(provisioningBaseUri.AbsolutePath, StringComparison.InvariantCultureIgnoreCase)
					&& !uri.AbsolutePath.Equals(provisioning4mTlsUri.AbsolutePath, StringComparison.InvariantCultureIgnoreCase))
				{
					throw new ValidationException($"Provisioning Url suffix does not match. Suffix '{provisioningBaseUri.AbsolutePath}' or '{provisioning4mTlsUri.AbsolutePath}' must be used.");
				}

				Provisioning.ResetProvisioningUrlCache();

				ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name,
					$"() write base URL: {provisioningUrl} and mTls URL: {provisioning4mTlsUri}", string.Empty);

				var datamanager = new DMGlobalConfig();
				// The caller's string is stored as given for the base URL. The mTLS URL stored
				// beside it is the one derived from the host, not taken from the input.
				datamanager.WriteGlobalConfigItem("LORVENIA", "Provisioning", "ProvisioningUri", provisioningUrl);
				datamanager.WriteGlobalConfigItem("LORVENIA", "Provisioning", "ProvisioningUri4mTls", provisioning4mTlsUri.ToString());

				// Listeners receive both URLs with the same values that were just written to the
				// config store.
				ChangeManager.NotifyProvisioningSettingsChanged(new ProvisioningSettings
				{
					ProvisioningUrl = provisioningUrl,
					ProvisioningUrl4mTls = provisioning4mTlsUri.ToString()
				}, DataModification.Modified);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				// Unlike most operations, this fault also carries the exception message as its
				// reason text, so validation messages reach the client directly.
				throw new FaultException<TException>(SSoapException.CreateTException(e), e.Message);
			}
		}

		/// <summary>
		/// Sets the provisioning url by auto detection.
		/// </summary>
		public void SetProvisioningUrlByAutoDetection()
		{
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "()", string.Empty);

			try
			{
				// Both URLs are detected afresh after the URL cache is cleared, plain first and
				// mTLS second. They are then written and announced as in SetProvisioningUrl, but
				// without any validation.
				Provisioning.ResetProvisioningUrlCache();

				var provisioningUrl = Provisioning.GetAutoDetectedProvisioningUrl(false);
				var provisioningUrl4mTls = Provisioning.GetAutoDetectedProvisioningUrl(true);

				var datamanager = new DMGlobalConfig();
				datamanager.WriteGlobalConfigItem("LORVENIA", "Provisioning", "ProvisioningUri", provisioningUrl);
				datamanager.WriteGlobalConfigItem("LORVENIA", "Provisioning", "ProvisioningUri4mTls", provisioningUrl4mTls);

				ChangeManager.NotifyProvisioningSettingsChanged(new ProvisioningSettings
				{
					ProvisioningUrl = provisioningUrl,
					ProvisioningUrl4mTls = provisioningUrl4mTls
				}, DataModification.Modified);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Returns the server address  or fqdn (located in the LORVENIA user interface)
		/// </summary>
		/// <returns>server address or fqdn(located in the LORVENIA user interface)</returns>
		public string GetServerAddress()
		{
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "()", string.Empty);
			string serverFqdn;
			string knownActiveServerAdress;
			try
			{
				serverFqdn = Provisioning.GetServerFqdn();
				StandbyServerType dummyStandbyServerType;
				bool dummyIsActive;
				string serverIpAdress;

				IFBManager.GetConfigEx(out dummyStandbyServerType, out dummyIsActive, out serverIpAdress, out knownActiveServerAdress);

				// The FQDN configured for provisioning takes precedence. Only when it is empty or
				// whitespace does the server IP address reported by IFBManager become the result.
				knownActiveServerAdress = string.IsNullOrWhiteSpace(serverFqdn) ? serverIpAdress : serverFqdn;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}

			return knownActiveServerAdress;
		}

		/// <summary>
		/// Gets the LORVENIA local web access password
		/// </summary>
		/// <returns>LORVENIA local web access password</returns>
		public string GetLORVENIALocalWebAccessPassword()
		{
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSystemSettingAccess, BuildInRoles.TenantAdmin);

				DMGlobalConfig datamanager = new DMGlobalConfig();
				object locWebAccessPasswordSetting = datamanager.ReadGlobalConfigItem("LORVENIA", "System", "LocalWebAccessPassword", null);
				// The setting holds DES-encrypted bytes. If it is missing or of any other type, an
				// error is traced and an empty string is returned instead of a fault.
				if (!(locWebAccessPasswordSetting is byte[]))
				{
					ClassTrace.TraceError("GetLocalWebAccessPassword", "LocalWebAccessPassword not set! (should be set at installation time)");
					return String.Empty;
				}

				byte[] encryptedPwd = (byte[])locWebAccessPasswordSetting;

				// Only the length of the encrypted value is traced, never its content.
				ClassTrace.TraceInfo("GetLocalWebAccessPassword", "encryptedPwd size: {0}",encryptedPwd.Count());

				return new SCrypt().DecryptDES(encryptedPwd);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Resets the LORVENIA local web access password (and starts FW generation).
		/// </summary>
		public void ResetLORVENIALocalWebAccessPassword()
		{
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(
					BuildInRoles.ApplicationSystemSettingAdmin,
					BuildInRoles.ApplicationAdmin,
					BuildInRoles.ApplicationDeviceAdmin,
					BuildInRoles.ApplicationSystemSettingManager);

				DMGlobalConfig datamanager = new DMGlobalConfig();
				SCrypt crypt = new SCrypt();

				// The new password is eight random digits. It is never traced in clear and is
				// stored DES-encrypted under the key that GetLORVENIALocalWebAccessPassword
				// decrypts.
				string password = SRandomPassword.RandomNumericString(8);
				ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name,
					 "password for local web access generated");

				datamanager.WriteGlobalConfigItem("LORVENIA", "System", "LocalWebAccessPassword", crypt.EncryptDES(password));

				// All provisioned phones are notified after the new password is stored. This calls
				// the public operation, which asserts the same four roles again, and its false
				// result when no phone is provisioned is ignored.
				NotifyAllLorveniaPhones();

				// The change is also announced against the global firmware entry with ID 1, naming
				// only the LocalWebAccessPassword property.
				var changeInfo = new TGlobalFirmware { EntryID = 1 };
				var properties = new List<string> { "LocalWebAccessPassword" };
				ChangeManager.NotifyGlobalFirmwareFTPConfigChanged(changeInfo, properties);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Sets the auto detect URL flag.
		/// </summary>
		/// <param name="autoDetect">if set to <c>true</c> [to auto detect].</param>
		public void SetAutoDetectUrlFlag(bool autoDetect)
		{
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "()", string.Empty);

			try
			{
				Provisioning.ResetProvisioningUrlCache();

				var datamanager = new DMGlobalConfig();
				// Stored as 1 or 0. GetAutoDetectUrlFlag converts it back and treats a missing
				// entry as 1, which means true.
				datamanager.WriteGlobalConfigItem("LORVENIA", "Provisioning", "AutoDetectUrl", Convert.ToInt32(autoDetect));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Gets the auto detect URL flag.
		/// </summary>
		public bool GetAutoDetectUrlFlag()
		{
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "()", string.Empty);

			try
			{
				var datamanager = new DMGlobalConfig();
				return Convert.ToBoolean(datamanager.ReadGlobalConfigItem("LORVENIA", "Provisioning", "AutoDetectUrl", 1));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		#region Lorvenia Device Mgmt WS methods

		/// <summary>
		/// Lazily resolved ID of the user whose short name is lorveniaPool. Device owners equal to
		/// this ID are shown to clients as 0, and most device operations replace an incoming 0 with
		/// it.
		/// </summary>
		private static int LorveniaPoolUserId
		{
			get
			{
				if (_lorveniaPoolUser == 0)
				{
					var dataAdapter = new UserDataAdapter();
					_lorveniaPoolUser = dataAdapter.GetUserIdByShortname("lorveniaPool");
				}

				return _lorveniaPoolUser;
			}
		}

		public int GetLorveniaPoolUserId()
		{
			var method = MethodBase.GetCurrentMethod().Name;

			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);
				// The application manager and IpPbx user roles are passed to the assertion before
				// the cached ID is returned.
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationManager, BuildInRoles.IpPbxUser);
				return LorveniaPoolUserId;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public LorveniaDeviceInfo PutLorveniaDeviceAction(int? userId, string hardwareId, LorveniaDeviceAction action)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);
				var lorveniaAdapter = new LorveniaDataAdapter();
				
				// Without an explicit user, the owner is looked up by hardware ID, and an owner of
				// 0 stands for the pool user. Example: a caller passing 0 for a pooled device has
				// the pool user's ID used for the update, and the returned info shows owner 0
				// again.
				if (!userId.HasValue)
				{
					userId = lorveniaAdapter.GetDeviceUserId(hardwareId);
				}

				if (userId.Value == 0)
				{
					userId = LorveniaPoolUserId;
				}

				ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, $"(userId: '{userId.Value}', hardwareId: {hardwareId}, action: {action})");

				// The action is stored first. The device info is then read again, so both the
				// notification and the result reflect the stored state.
				lorveniaAdapter.UpdateLorveniaDeviceAction(userId.Value, hardwareId, action);

				var lDeviceInfo = lorveniaAdapter.GetLorveniaDeviceInfo(userId.Value, hardwareId);
				ChangeManager.NotifyLorveniaDeviceConfigurationChanged(lDeviceInfo.UserId, lDeviceInfo, DataModification.Modified);

				SLoginManager.RemovePrincipalFromCache(lDeviceInfo.MacAddress);

				// The owner is mapped back to 0 only after the notification. Listeners therefore
				// see the real pool user ID, while the client sees 0.
				if (lDeviceInfo.UserId == LorveniaPoolUserId)
				{
					lDeviceInfo.UserId = 0;
				}

				return lDeviceInfo;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public LorveniaDeviceInfo CreateUserPhone(int userId, string macAddress, string pin)
		{
			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);
				var lorveniaAdapter = new LorveniaDataAdapter();

				// The MAC is parsed from hex and the normalized value is what gets stored. An
				// unparseable MAC raises SArgumentException before anything is written.
				if (!IpPbx.Configuration.Controller.Model.MacAddress.TryParseFromHexString(macAddress, out var normalizedMac))
				{
					throw new SArgumentException($"MacAddress '{macAddress}' is invalid");
				}

				if (userId == 0)
				{
					userId = LorveniaPoolUserId;
				}

				// Devices created through this operation are of type SystemPhone, with the
				// caller's PIN stored as given.
				var deviceInfo = lorveniaAdapter.AddUserPhoneDevice(new UserLorveniaDevice
				{
					DeviceType = LorveniaDeviceType.SystemPhone,
					UserID = userId,
					MacAddress = normalizedMac,
					Pin = pin
				});
				// The notification uses the real owner ID; only the returned copy is remapped.
				ChangeManager.NotifyLorveniaDeviceConfigurationChanged(userId, deviceInfo, DataModification.Created);

				// A pool-owned phone skips ApplyAutomaticShortName, while a phone given to a real
				// user triggers it for that user.
				if (deviceInfo.UserId == LorveniaPoolUserId)
				{
					deviceInfo.UserId = 0;
				}
				else
				{
					ApplyAutomaticShortName(userId);
				}

				return deviceInfo;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("CreatePhone", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public LorveniaFirmwareReplacementInfo GetFirmwareInfoAndReplace(string phoneTypeId, string originalfilename, Guid tempFileId, bool replace)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetFirmwareReplacementInfo");

			ClassTrace.TraceVerbose("GetFirmwareReplacementInfo", "()");

			return null;
		}

		public ICollection<LorveniaDeviceInfo> GetDeviceInfos(int? userId, LorveniaDeviceInfoFilter? filter = null, string filterValue = "")
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			try
			{
				// An explicit 0 means the pool user. A null user ID is passed to the adapter
				// unchanged.
				if (userId.HasValue && userId.Value == 0)
				{
					userId = LorveniaPoolUserId;
				}

				// Callers asking for their own devices need no role. Listing another user's
				// devices, the pool's devices, or devices with no user given is checked against
				// the super user and application user roles.
				if (!userId.HasValue || (userId.Value != SWSSecurityManager.GetCurrentIpPbxUserID()))
				{
					SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser, BuildInRoles.ApplicationUser);
				}

				var lorveniaAdapter = new LorveniaDataAdapter();
				// Only system phones are requested, and the pool user ID is passed to the adapter
				// alongside the requested user.
				var list = lorveniaAdapter.GetLorveniaDeviceInfos(LorveniaDeviceType.SystemPhone, LorveniaPoolUserId, userId, filter, filterValue)
					.ToList();
				// Each result whose owner is the pool user is shown with owner 0. ApplyVendorInfo
				// then refines its OpenVPN support flag.
				list.ForEach(x => x.UserId = x.UserId == LorveniaPoolUserId ? 0 : x.UserId);
				list.ForEach(ApplyVendorInfo);
				return list;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool DeleteLorveniaDeviceByMacAddress(string macAddress)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "()");

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				var lorveniaAdapter = new LorveniaDataAdapter();

				// This runs before DeleteLorveniaDevice, so the record given to the queued RPS
				// removal is read while the device still exists.
				OpnVpnProvisioning.EnqueueAction(new RemoveDeviceFromVelvodexRps(lorveniaAdapter.GetUserLorveniaDevice(macAddress)));
				var deleteLorveniaDeviceResult = lorveniaAdapter.DeleteLorveniaDevice(macAddress);
				ClassTrace.TraceVerbose($"MacAddress={macAddress} Result={deleteLorveniaDeviceResult.SuccessDelete}");

				// Side effects follow only what the delete actually removed. A removed device gets
				// its cached principal dropped and a Deleted notification; removed SIP credentials
				// get their own Deleted notification.
				if (deleteLorveniaDeviceResult.RemovedUserLorveniaDevice != null)
				{
					SLoginManager.RemovePrincipalFromCache(deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.MacAddress);

					var changeInfo = new LorveniaDeviceInfo()
					{
						UserId = deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.UserID,
						MacAddress = deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.MacAddress
					};
					ChangeManager.NotifyLorveniaDeviceConfigurationChanged(deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.UserID, changeInfo, DataModification.Deleted);
				}

				if (deleteLorveniaDeviceResult.RemovedSipCredentials != null)
				{
					ChangeManager.NotifyUserSipCredentialsChanged(deleteLorveniaDeviceResult.RemovedSipCredentials.EntryID, deleteLorveniaDeviceResult.RemovedSipCredentials,
						DataModification.Deleted);
				}

				// The SIP session is looked up by the removed device's MAC. With no removed device
				// or no session, the server is not asked to log anything off.
				var sipUserSessionId = deleteLorveniaDeviceResult.RemovedUserLorveniaDevice == null ? null : DeviceListManager.GetSipUserSessionIdByMacAddress(deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.MacAddress);

				//Notify server to remove binding and subscriptions for device with callid:
				if (CAdminFacadeImpl.ServerControlCallback != null && !string.IsNullOrEmpty(sipUserSessionId))
				{
					try
					{
						ClassTrace.TraceVerbose("Notify server to remove binding and subscriptions for device with callid " + sipUserSessionId);

						CAdminFacadeImpl.ServerControlCallback.OnLogoffDevice(
							deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.UserID,
							sipUserSessionId);
					}
					catch (Exception ex)
					{
						ClassTrace.TraceWarning("DeleteLorveniaDeviceByMacAddress", "Notify server to remove binding and subscriptions for device with callid " + sipUserSessionId + " failed!");
						ClassTrace.TraceWarning("DeleteLorveniaDeviceByMacAddress", "Exception: " + ex.GetType().Name + ": " + ex.Message);
						// A failed callback is traced as a warning and the shared callback is
						// cleared, so later deletions skip it while it stays null. The delete
						// itself still reports its result.
						CAdminFacadeImpl.ServerControlCallback = null;
					}
				}

				// After a successful delete, ApplyAutomaticShortName recomputes the former owner's
				// short name and feature profile.
				if ( deleteLorveniaDeviceResult.SuccessDelete)
				{
					ApplyAutomaticShortName(deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.UserID);
				}

				return deleteLorveniaDeviceResult.SuccessDelete;
			}
			catch (UserDbException e)
			{
				// A MAC that is not in the database returns false instead of a fault. Other
				// database errors still become faults.
				if (e.ErrorCode == UserDbException.Err.MacAddressNotFound)
				{
					ClassTrace.TraceWarning(MethodBase.GetCurrentMethod().Name, $"(macAddress='{macAddress}') result: false (device not found)");
					return false;
				}

				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public LorveniaDeviceInfo UpdateLorveniaDevice(string hardwareId, UpdateLorveniaDeviceParameters parameters)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, $"(hardwareId: {hardwareId})");

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);
				LorveniaDataAdapter lorveniaAdapter = new LorveniaDataAdapter();

				// The record from before the update is kept so a DECT system change can be
				// detected. If either record is missing, null is returned and no notification is
				// sent.
				var currentDevice = lorveniaAdapter.GetUserLorveniaDevice(hardwareId);
				var device = lorveniaAdapter.UpdateLorveniaDevice(hardwareId, parameters);
				if (device == null || currentDevice == null)
				{
					return null;
				}

				var deviceInfo = lorveniaAdapter.GetLorveniaDeviceInfo(device.Id);


				ChangeManager.NotifyLorveniaDeviceConfigurationChanged(device.UserID, deviceInfo, DataModification.Modified);

				// The updated device is notified. When its DECT system changed, the device as it
				// was before is notified too, and the old system's notify info is reset if it had
				// a system.
				Provisioning.NotifyDevice(device);

				if (device.DectSystemId != currentDevice.DectSystemId)
				{
					Provisioning.NotifyDevice(currentDevice);

					if (currentDevice.DectSystemId != null)
						DeviceListManager.ResetLorveniaDectSystemNotifyInfo(currentDevice.DectSystemId.Value);
				}


				if (deviceInfo.UserId == LorveniaPoolUserId)
				{
					deviceInfo.UserId = 0;
				}

				return deviceInfo;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public void MoveLorveniaDeviceToUser(int fromUserId, string hardwareId, int toUserId)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "MoveDeviceToUser");

			ClassTrace.TraceVerbose("MoveDeviceToUser", $"(fromUserId: '{fromUserId}', hardwareId: {hardwareId}, toUserId: {toUserId} )");

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				// On either side, 0 means the pool user. Here the pool ID is fetched fresh by
				// short name instead of through the cached property.
				var moveToPoolUser = toUserId == 0;
				var moveFromPoolUser = fromUserId == 0;

				if (string.IsNullOrEmpty(hardwareId))
				{
					throw new SArgumentException("The hardwareId must be set");
				}

				if (moveToPoolUser || moveFromPoolUser)
				{
					var poolUserId = new UserDataAdapter().GetUserIdByShortname("lorveniaPool");

					if (moveToPoolUser) toUserId = poolUserId;

					if (moveFromPoolUser) fromUserId = poolUserId;
				}

				var lorveniaAdapter = new LorveniaDataAdapter();

				// Provisioning.CanMoveDeviceToUser must accept the current device record for the
				// target user. Otherwise the invalid desk phone message is raised and nothing
				// moves.
				if (!Provisioning.CanMoveDeviceToUser(lorveniaAdapter.GetUserLorveniaDevice(hardwareId), toUserId))
				{
					throw new SArgumentException(SMessageResources.IDS_INVALID_DESK_PHONE);
				}

				Provisioning.MoveDevice(lorveniaAdapter, hardwareId, fromUserId, toUserId);

				// if moved to user, quickly assign shortname and featureprofile
				ApplyAutomaticShortName(fromUserId);
				// Both users are refreshed, the one who lost the device and the one who gained it.
				// This also runs when either side is the pool user.
				ApplyAutomaticShortName(toUserId);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("MoveDeviceToUser", "Failed with {0}", e.Message);
				ClassTrace.TraceExceptionStackTraceOnVerbose(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		private void ApplyAutomaticShortName(int userId)
		{
			var userDataAdapter = new UserDataAdapter();

			// Stops here when the adapter reports that no automatic short name was applied.
			// Otherwise the default feature profile from global config is applied, together with
			// the empty and deactivated profile IDs and the license broker's answer on whether
			// this user may have that profile.
			if (!userDataAdapter.ApplyAutomaticShortName(userId, out bool userisAlreadyDeleted))
			{
				return;
			}

			var datamanager = new DMGlobalConfig();
			// The default is 1 when unset. The unboxing cast requires the stored value to be an
			// int; any other type throws InvalidCastException, which the calling operation turns
			// into a fault.
			var defaultFeatureProfile = (int)datamanager.ReadGlobalConfigItem("CDS", "GlobalConfig", "DefaultFeatureProfile", 1);
			userDataAdapter.ApplyFeatureProfile(userId, defaultFeatureProfile,
				FeatureProfileImport.EmptyPofileId, FeatureProfileImport.DeactivatedPofileId,
				CloudLicenseBroker.Get().CanAssignUserOnFeatureProfile(userId, defaultFeatureProfile));
		}

		/// <summary>
		/// Sets the Standard Network Time Protocol (SNTP) server
		/// </summary>
		/// <param name="sntpServer">the Standard Network Time Protocol (SNTP) server</param>
		public void SetSntpServer(string sntpServer)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSystemSettingAdmin);
				DMGlobalConfig datamanager = new DMGlobalConfig();
				// The SNTP server string is stored as given, without validation. GetSntpServer
				// reads it back with an empty default.
				datamanager.WriteGlobalConfigItem("LORVENIA", "System", "SNTP", sntpServer);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public string GetFirmwareUri()
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				var datamanager = new DMGlobalConfig();
				// A missing entry yields an empty string. Reading needs no role, while
				// SetFirmwareUri needs system-setting admin.
				string uri = datamanager.ReadGlobalConfigItem("LORVENIA", "System", "FirmwareUri", string.Empty).ToString();
				ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "() : '{0}' ", uri);
				return uri;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public void SetFirmwareUri(string uri)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSystemSettingAdmin);
				var datamanager = new DMGlobalConfig();
				// The URI is stored without validation.
				datamanager.WriteGlobalConfigItem("LORVENIA", "System", "FirmwareUri", uri);
				ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "() : '{0}' ", uri);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool CanUseRps()
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				var datamanager = new DMGlobalConfig();
				// The licensed server type defaults to 0 when unset. RPS is allowed only for the
				// Standard and Community types.
				var serverType = (ServerType)datamanager.ReadGlobalConfigItem("Server", "Licensing", "ServerType", 0);

				ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, $"CanUseRps: {serverType == ServerType.Standard || serverType == ServerType.Community} ServerType: {serverType}");

				return serverType == ServerType.Standard || serverType == ServerType.Community;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(nameof(WCFUtils.SDiagnostics.OnCallReceived), "Failure on checking rps usage");
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public DeviceRegistrationResponse RpsRegister(DevicesRegistrationInfo devicesRegistrationInfo)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				// A new RPS client is created per call and disposed at the end of the using block.
				// A client that is not connected fails at once with SSystemException.
				using (var rpsClient = new PbxRegisterApi(true))
				{
					if (!rpsClient.Connected) throw new SSystemException("RPS Service is not available");
					// Result blocks the service thread until the asynchronous request completes. A
					// failure inside the task surfaces as an AggregateException, which is handled
					// below.
					var response = rpsClient.RpsRegister(devicesRegistrationInfo).Result;
					ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name,
						$"({string.Join(",", devicesRegistrationInfo.GetMacAddresses())}) IsSuccessful: {response.IsSuccessful}, Detail: {response.Details}, DeviceWasRegistered: {response.DeviceWasRegistered}");
					return response;
				}
			}
			catch (AggregateException ae)
			{
				// Flatten merges nested aggregate exceptions into one level, so all inner errors
				// are traced together. The flattened aggregate is what goes into the fault.
				var ex = ae.Flatten();
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failure on sending rps register");
				ClassTrace.TraceException(ex);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failure on sending rps register");
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public DeviceRegistrationResponse RpsUpdateRegistration(DevicesRegistrationInfo devicesRegistrationInfo)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				using (var rpsClient = new PbxRegisterApi(true))
				{
					if (!rpsClient.Connected)
						throw new SSystemException("RPS Service is not available");
					// Same flow as RpsRegister: a connection check, a blocking wait on the task,
					// and a trace of the outcome with all MAC addresses in the request.
					var response = rpsClient.RpsUpdateRegistration(devicesRegistrationInfo).Result;
					ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name,
						$"({string.Join(",", devicesRegistrationInfo.GetMacAddresses())}) IsSuccessful: {response.IsSuccessful}, Detail: {response.Details}, DeviceWasRegistered: {response.DeviceWasRegistered}");
					return response;
				}
			}
			catch (AggregateException ae)
			{
				var ex = ae.Flatten();
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failure on sending rps RpsUpdateRegistration");
				ClassTrace.TraceException(ex);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failure on sending rps RpsUpdateRegistration");
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public DeviceRegistrationResponse RpsUnregister(DevicesRegistrationInfo devicesRegistrationInfo)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				using (var rpsClient = new PbxRegisterApi(true))
				{
					if (!rpsClient.Connected)
						throw new SSystemException("RPS Service is not available");
					// Same flow as RpsRegister; only the RPS operation differs.
					var response = rpsClient.RpsUnregister(devicesRegistrationInfo).Result;
					ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name,
						$"({string.Join(",", devicesRegistrationInfo.GetMacAddresses())}) IsSuccessful: {response.IsSuccessful}, Detail: {response.Details}, DeviceWasRegistered: {response.DeviceWasRegistered}");
					return response;
				}
			}
			catch (AggregateException ae)
			{
				var ex = ae.Flatten();
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failure on sending rps unregister");
				ClassTrace.TraceException(ex);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failure on sending rps unregister");
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public DeviceStatusResponse RpsGetDeviceRegistrationStatus(string vendorId, string deviceTypeId, string macAddress)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				using (var rpsClient = new PbxRegisterApi(true))
				{
					if (!rpsClient.Connected)
						throw new SSystemException("RPS Service is not available");
					// This lookup is for one device by vendor, device type and MAC. The trace also
					// shows the URL the device is registered to.
					var response = rpsClient.RpsGetDeviceRegistrationStatus(vendorId, deviceTypeId, macAddress).Result;
					ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name,
						$"({macAddress}) IsSuccessful: {response.IsSuccessful}, Detail: {response.Details}, DeviceWasRegistered: {response.DeviceRegistered}, Url: {response.RegisteredUrl}");
					return response;
				}
			}
			catch (AggregateException ae)
			{
				var ex = ae.Flatten();
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failure on sending rps RpsGetDeviceRegistrationStatus");
				ClassTrace.TraceException(ex);
				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("RpsUpdateRegistration", "Failure on sending rps RpsGetDeviceRegistrationStatus");
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool ImportVendorPackageFile(Guid fileId)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationManager);

				// When the package handler returns no content for the file, false is returned
				// without a fault.
				var content = PackageHandler.GetContent(fileId);

				if (content == null)
				{
					return false;
				}

				var dao = new PlatformDataAdatper();
				// Any existing record with the same package ID and version stops the import,
				// whatever its state.
				if (dao.GetVendorPackage(content.PackageId,content.Version) != null)
				{
					throw new SArgumentException("Active package with same version already exisits.");
				}

				// Imports start inactive; ActivateVendorPackage switches them on later.
				var package = new VendorPackage
				{
					PackageId = content.PackageId,
					State = VendorPackageState.Inactive,
					FileID = fileId,
					VendorName = content.VendorName,
					Version = content.Version
				};

				dao.PutVendorPackage(package);

				var datamanager = new DMFiles();
				var fileDataset = new DataSetFiles();
				// The uploaded file's row is relabelled as a package file: its category and
				// description are set, its owner user is cleared and its file data is left
				// untouched. This happens only when exactly one row matches the ID.
				datamanager.fillDataSetWithFile(ref fileDataset, fileId);
				if (fileDataset.Files.Count == 1)
				{
					fileDataset.Files[0].Category = PreDefinedFileCategory.Lorvenia.ToString();
					fileDataset.Files[0].Description = "Imported Builder Package";
					fileDataset.Files[0].SetUserIDNull();
					datamanager.updateDataSetWithoutFileData(fileDataset);
				}

				return true;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failure on adding a vendor package");
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public ICollection<VendorPackage> GetInstalledVendorPackages()
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationManager);
				var dao = new PlatformDataAdatper();
				return dao.GetVendorPackages();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("ImportVendorPackageFile", "Failure on list vendor packages");
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool ActivateVendorPackage(string packageId, string version, bool enabled)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationManager);
				var dao = new PlatformDataAdatper();

				var vendorPackage = dao.GetVendorPackage(packageId,version);

				if (vendorPackage == null)
				{
					throw new SArgumentException("Package not found");
				}

				// A removed package cannot be switched in either direction.
				if (vendorPackage.State == VendorPackageState.Removed)
				{
					throw new SArgumentException("Package removed");
				}
				
				// The package handler runs before the new state is saved. If activation or
				// deactivation throws, the stored state stays as it was.
				if (enabled)
				{
					vendorPackage.State = VendorPackageState.Active;
					PackageHandler.Activate("ActivateVendorPackage", vendorPackage.FileID, true);
				}
				else
				{
					vendorPackage.State = VendorPackageState.Inactive;
					PackageHandler.Deactivate(vendorPackage.FileID, true);
				}

				dao.PutVendorPackage(vendorPackage);

				return true;
			}
			catch (ReflectionTypeLoadException ex)
			{
				// A type-load failure carries one loader exception per failed type. Each one is
				// traced separately, because the outer message does not name them.
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, $"Failure on activating a vendor package: {ex.Message}");

				foreach (var exception in ex.LoaderExceptions)
				{
					ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "LoaderException: " +  exception.Message);
					ClassTrace.TraceException(exception);
				}

				throw new FaultException<TException>(SSoapException.CreateTException(ex));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failure on activating a vendor package");
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}		
		}

		public bool DeleteVendorPackage(string packageId, string version)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationManager);
				var dao = new PlatformDataAdatper();

				var vendorPackage = dao.GetVendorPackage(packageId,version);

				if (vendorPackage == null)
				{
					throw new SArgumentException("Package not found");
				}

				// Only packages that are not active can be deleted. The package record is deleted
				// first and its file row second, the latter only when exactly one row is found.
				if (vendorPackage.State == VendorPackageState.Active)
				{
					throw new SArgumentException("Package is active");
				}

				dao.DeleteVendorPackage(vendorPackage);

				var datamanager = new DMFiles();
				var fileDataset = new DataSetFiles();
				datamanager.fillDataSetWithFile(ref fileDataset, vendorPackage.FileID);
				if (fileDataset.Files.Count == 1)
				{
					fileDataset.Files[0].Delete();
					datamanager.updateDataSetWithoutFileData(fileDataset);
				}

				return true;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("ActivateVendorPackage", "Failure on activating a vendor package");
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public List<VendorDeviceInfo> GetAllGenericVendorDeviceInfos()
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "()");

			try
			{
				// The Provisioning sequence is materialized into a list before it is returned.
				return Provisioning.GetAllGenericVendorDeviceInfos().ToList();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public IDictionary<DeviceKeyFunction, string> GetLocalizedKeyFunctions(IEnumerable<DeviceKeyFunction> deviceKeyFunctions)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, string.Empty);

			try
			{
				var localized = new Dictionary<DeviceKeyFunction, string>();
				// Each function is mapped to its string resource and localized. A function listed
				// twice in the input makes Dictionary.Add throw, which becomes a fault.
				foreach (var deviceKeyFunction in deviceKeyFunctions)
				{
					var resId = Provisioning.KeyFunctionToStringResource(deviceKeyFunction);
					localized.Add(deviceKeyFunction, SResourceManager.Localize(resId));
				}

				return localized;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public void UpdateLorveniaDeviceByUserId(int userId, string hardwareId, LorveniaKeyModule keyModule, int configuredKeyModules)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "UpdateLorveniaDeviceByUser");
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, $"(userIdId: '{userId}', hardwareId: {hardwareId})");

			try
			{
				// Updating someone else's device needs the super user role; updating one's own
				// needs none. The update result supplies the user and MAC used to reread the
				// announced info, and then the device is notified.
				if (userId != SWSSecurityManager.GetCurrentIpPbxUserID()) SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				if (string.IsNullOrEmpty(hardwareId))
				{
					throw new SArgumentException("The hardware id must be set");
				}

				var lorveniaAdapter = new LorveniaDataAdapter();
				var updatedDevice = lorveniaAdapter.UpdateLorveniaDevice(userId, hardwareId, keyModule, configuredKeyModules);
				ChangeManager.NotifyLorveniaDeviceConfigurationChanged(updatedDevice.UserID, lorveniaAdapter.GetLorveniaDeviceInfo(updatedDevice.UserID, updatedDevice.MacAddress), DataModification.Modified);
				Provisioning.NotifyDevice(updatedDevice);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public void RemoveKeyModule(int userId, string hardwareId, int keyModuleToRemove)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, $"(userId: '{userId}', hardwareId: {hardwareId}, KeyModule: {keyModuleToRemove})");

			try
			{
				if (userId != SWSSecurityManager.GetCurrentIpPbxUserID()) SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				var lorveniaAdapter = new LorveniaDataAdapter();
				var lorveniaDevice = lorveniaAdapter.GetUserLorveniaDevice(userId, hardwareId);
				var lorveniaDeviceInfo = lorveniaAdapter.GetLorveniaDeviceInfo(userId, hardwareId);

				// A device with no key module type, type None, or zero configured modules has
				// nothing to remove.
				if (lorveniaDevice.KeyModule == null || lorveniaDevice.KeyModule == LorveniaKeyModule.None || lorveniaDevice.ConfiguredKeyModules == 0)
				{
					throw new SBaseException(
						$"Could not delete key module for user with id {userId} and desk phone with hardware address {hardwareId}. There are no configured key modules.");
				}

				// Valid module numbers run from 1 to the configured count, since module numbering
				// starts at 1.
				var configuredKeyModules = lorveniaDevice.ConfiguredKeyModules ?? 0;
				if (keyModuleToRemove <= 0 || keyModuleToRemove > configuredKeyModules)
				{
					throw new SBaseException(
						$"Could not delete key module for user with id {userId} and desk phone with hardware address {hardwareId}. The key modules should be between 1 and {configuredKeyModules}.");
				}

				// Keys on modules after the removed one are captured before anything is deleted.
				// Example: with 3 modules and module 2 removed, the keys of module 3 are captured,
				// the adapter removal is called with the count 3, the captured keys are stored
				// again as module 2, and the device is set to 2 modules.
				var deviceButtons = lorveniaAdapter.GetLorveniaDevicePhoneKeys(lorveniaDevice.UserID, lorveniaDevice.Id);
				var buttonsToUpdate = deviceButtons.Where(x => x.KeyModule > keyModuleToRemove).ToList();

				var removedSuccessfully = lorveniaAdapter.RemoveLorveniaDevicePhoneKeys(userId, lorveniaDevice.Id, configuredKeyModules);
				if (!removedSuccessfully) throw new SBaseException($"Could not delete key module for user with id {userId} and desk phone with hardware address {hardwareId}. RemoveLorveniaDevicePhoneKeys returned false");

				buttonsToUpdate.ForEach(x => x.KeyModule = x.KeyModule - 1);
				lorveniaAdapter.PutLorveniaDevicePhoneKeys(lorveniaDevice.UserID, lorveniaDevice.Id, buttonsToUpdate);
				
				// When the last remaining module goes, the module type is reset to None; otherwise
				// the existing type stays.
				lorveniaAdapter.UpdateLorveniaDevice(lorveniaDevice.UserID, lorveniaDevice.MacAddress,
					(configuredKeyModules - 1 == 0) ? LorveniaKeyModule.None : lorveniaDevice.KeyModule.Value, configuredKeyModules - 1);

				ChangeManager.NotifyLorveniaDeviceConfigurationChanged(lorveniaDevice.UserID, lorveniaDeviceInfo, DataModification.Modified);
				Provisioning.NotifyDevice(lorveniaDevice);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public void AddKeyModule(int userId, string hardwareId, LorveniaKeyModule module)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, $"(userId: '{userId}', hardwareId: {hardwareId}, KeyModule: {module})");

			try
			{
				if (userId != SWSSecurityManager.GetCurrentIpPbxUserID()) SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				var lorveniaAdapter = new LorveniaDataAdapter();
				var lorveniaDevice = lorveniaAdapter.GetUserLorveniaDevice(hardwareId);
				// Besides the user ID argument, the device's actual owner is compared with the
				// caller, so naming oneself in the argument does not open another user's device
				// without the super user role.
				if (lorveniaDevice?.UserID != SWSSecurityManager.GetCurrentIpPbxUserID()) SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				// A device cannot exceed its maximum number of key modules. Once one module is
				// configured, every further module must be of that same type.
				if (lorveniaDevice.ConfiguredKeyModules >= lorveniaDevice.MaxNumberOfKeyModules)
				{
					throw new SBaseException($"Could not add a new key module for user with id {userId} and desk phone with hardwareId address {hardwareId}. All the supported key modules are already configured.");
				}

				if (lorveniaDevice.ConfiguredKeyModules > 0 && module != lorveniaDevice.KeyModule)
				{
					throw new SBaseException($"Could not add the {module} key module for user with id {userId} and desk phone with hardwareId address {hardwareId}. Only {lorveniaDevice.KeyModule} key modules are supported.");
				}

				// The key count comes from the vendor device info of class KeyModule whose type ID
				// is the module name in upper case. If none matches, FirstOrDefault gives 0 and no
				// keys are created.
				var moduleTypeId = module.ToString().ToUpper();

				var keysCount = Provisioning.GetAllGenericVendorDeviceInfos()
					.Where(x => x.DeviceClass == DeviceClass.KeyModule && x.DeviceTypeId == moduleTypeId)
					.Select(device => device.ProgrammableKeysCount).FirstOrDefault();
				var buttons = new List<UserLorveniaPhoneKey>();
				// One empty key is created per programmable key, numbered from 1, all on the next
				// module number. Example: with 1 module configured and 20 keys per module, keys 1
				// to 20 go to module 2 and the device is then set to 2 modules.
				for (int keyIndex = 1; keyIndex <= keysCount; keyIndex++)
				{
					buttons.Add(new UserLorveniaPhoneKey
					{
						Function = PhoneKeyFunction.None,
						KeyIndex = keyIndex,
						Label = String.Empty,
						SpeedDialIndex = null,
						KeyModule = (lorveniaDevice.ConfiguredKeyModules ?? 0) + 1,
						DeviceId = lorveniaDevice.Id
					});
				}

				if (!lorveniaAdapter.PutLorveniaDevicePhoneKeys(lorveniaDevice.UserID, lorveniaDevice.Id, buttons))
				{
					throw new SBaseException(
						$"Could not add key module for user with id {userId} and desk phone with hardwareId address {hardwareId}. PutLorveniaDevicePhoneKeys returned false");
				}

				lorveniaAdapter.UpdateLorveniaDevice(lorveniaDevice.UserID, lorveniaDevice.MacAddress, module, (lorveniaDevice.ConfiguredKeyModules ?? 0) + 1);
				
				ChangeManager.NotifyLorveniaDeviceConfigurationChanged(lorveniaDevice.UserID, lorveniaAdapter.GetLorveniaDeviceInfo(lorveniaDevice.UserID, lorveniaDevice.HardwareId), DataModification.Modified);
				Provisioning.NotifyDevice(lorveniaDevice);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public ICollection<LorveniaPhoneKeyFunctionInfo> GetPhoneKeyFunctions(string culture, string phoneId)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			try
			{
				var keyFunctions = new List<LorveniaPhoneKeyFunctionInfo>();

				// An unknown culture name makes GetCultureInfo throw CultureNotFoundException,
				// which the catch turns into a fault.
				var cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(culture);

				foreach (PhoneKeyFunction keyFunction in Enum.GetValues(typeof(PhoneKeyFunction)).Cast<PhoneKeyFunction>())
				{
					// Every key function except Default is offered, with two phone rules: MailBox
					// only for phone ID OpenStage 15, and Location for every other phone. phoneId
					// must not be null, because Equals is called on it.
					if (keyFunction != PhoneKeyFunction.Default)
					{
						if (keyFunction == PhoneKeyFunction.MailBox && !phoneId.Equals("OpenStage 15"))
						{
							continue;
						}

						if (keyFunction == PhoneKeyFunction.Location && phoneId.Equals("OpenStage 15"))
						{
							continue;
						}

						// Label and description come from resources named IDS_LABEL_ and IDS_DESC_
						// followed by the enum name, localized by SResourceManager. The culture
						// argument is stored in each entry.
						keyFunctions.Add(new LorveniaPhoneKeyFunctionInfo()
						{
							Function = keyFunction,
							Culture = culture,
							DefaultLabel = SResourceManager.Localize($"IDS_LABEL_{keyFunction}"),
							Description = SResourceManager.Localize($"IDS_DESC_{keyFunction}"),
						});
					}
				}

				return keyFunctions;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetPhoneKeys", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public ICollection<UserLorveniaPhoneKey> GetPhoneKeys(int userId, string hardwareId)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			try
			{
				// A user's own keys are readable without a role. Another user's keys are checked
				// against the application user role.
				if (userId != SWSSecurityManager.GetCurrentIpPbxUserID()) SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationUser);

				var lorveniaAdapter = new LorveniaDataAdapter();

				var device = lorveniaAdapter.GetUserLorveniaDevice(userId, hardwareId);

				if (device == null)
				{
					// An unknown device gives an empty list, not a fault.
					return new List<UserLorveniaPhoneKey>();
				}

				return lorveniaAdapter.GetLorveniaDevicePhoneKeys(userId, device.Id);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public UserLorveniaPhoneKey GetPhoneKey(int userId, string hardwareId, int keyModule, int keyIndex)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			try
			{
				if (userId != SWSSecurityManager.GetCurrentIpPbxUserID()) SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationUser);

				var lorveniaAdapter = new LorveniaDataAdapter();

				var device = lorveniaAdapter.GetUserLorveniaDevice(userId, hardwareId);

				if (device == null)
				{
					// An unknown device gives null.
					return null;
				}

				return lorveniaAdapter.GetLorveniaDevicePhoneKey(userId, device.Id, keyModule, keyIndex);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool PutPhoneKeyConfiguration(int userId, string hardwareId, IEnumerable<UserLorveniaPhoneKey> keyConfig)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "PutPhoneKey");

			try
			{
				// The role check uses the argument before 0 is replaced with the pool user's ID.
				if (userId != SWSSecurityManager.GetCurrentIpPbxUserID())
					SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				if (userId == 0)
				{
					userId = LorveniaPoolUserId;
				}

				var lorveniaAdapter = new LorveniaDataAdapter();
				var device = lorveniaAdapter.GetUserLorveniaDevice(userId, hardwareId);
				if (device == null) return false;
				// An unknown device gives false and nothing is stored. The device is notified only
				// when the adapter reports that the keys were stored.
				Provisioning.KeyConfigLabelToEnumValue(keyConfig);

				var result = lorveniaAdapter.PutLorveniaDevicePhoneKeys(userId, device.Id, keyConfig);

				if (result) Provisioning.NotifyDevice(device);

				return result;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("PutPhoneKey", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool DeletePhoneKey(int userId, string hardwareId, int moduleIndex, int keyIndex)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			try
			{
				// Here 0 is mapped to the pool user before the role check, the reverse order from
				// PutPhoneKeyConfiguration.
				if (userId == 0)
				{
					userId = LorveniaPoolUserId;
				}

				if (userId != SWSSecurityManager.GetCurrentIpPbxUserID()) SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				var lorveniaAdapter = new LorveniaDataAdapter();
				// A notification follows only when the adapter reports a deleted key. The device
				// itself is not notified here.
				if (lorveniaAdapter.DeleteLorveniaDevicePhoneKey(userId, hardwareId, moduleIndex, keyIndex))
				{
					var deviceInfo = lorveniaAdapter.GetLorveniaDeviceInfo(userId, hardwareId);
					ChangeManager.NotifyLorveniaDeviceConfigurationChanged(deviceInfo.UserId, deviceInfo, DataModification.Modified);
					return true;
				}

				return false;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public ICollection<LorveniaDevicePhoneKeyConfiguration> GetLorveniaDevicePhoneKeyConfigurationByMacAddress(string hardwareId)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceInfo(MethodBase.GetCurrentMethod().Name, $"(hardwareId: {hardwareId})");

			try
			{
				var lorveniaAdapter = new LorveniaDataAdapter();

				// The owner is taken from the device record, so the role check below is made
				// against the device's real owner. An unknown device raises an error before any
				// check.
				var device = lorveniaAdapter.GetUserLorveniaDevice(hardwareId);
				if (device == null)
				{
					throw new SBaseException($"Could not find a user id for device with hardwareId address {hardwareId}");
				}

				if (device.UserID != SWSSecurityManager.GetCurrentIpPbxUserID()) SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationUser);

				var deviceKeyConfigurations = lorveniaAdapter.GetLorveniaKeyConfiguration(device.Id);

				Provisioning.LocalizeKeyConfig(deviceKeyConfigurations);

				return deviceKeyConfigurations;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public void SetHttpsRootCertificate(byte[] certificate)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceVerbose("SetTenantRootCertificate", "()");

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSystemSettingAdmin);

				// Add the certificate to a new collection to validate before separation:
				// Note that any exception (invalid cert, no password, etc) should be ok here:
				//
				var inCollection = new X509Certificate2Collection();
				// Importing with an empty password and the Exportable flag validates the bytes.
				// Invalid data, or a PFX that needs a different password, throws here and nothing
				// is stored.
				inCollection.Import(certificate, "", X509KeyStorageFlags.Exportable);

				// Export (without password!) and store the certificate.
				//
				byte[] certBytes = inCollection.Export(X509ContentType.Pfx, "");

				DMGlobalConfig datamanager = new DMGlobalConfig();
				// The stored value is the re-exported PFX with an empty password, so it may
				// contain private keys. GetHttpsRootCertificate strips them before returning
				// anything.
				datamanager.WriteGlobalConfigItem("LORVENIA", "System", "HttpsRootCert", certBytes);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool GetHttpsRootCertificate(out string certificate)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "()");

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSystemSettingAccess, BuildInRoles.TenantAdmin);

				certificate = string.Empty;

				DMGlobalConfig datamanager = new DMGlobalConfig();
				// A missing entry reads as an empty array, and a value that is not a byte array
				// becomes null through the as-cast. Either way the method returns false with an
				// empty string.
				byte[] certBytes = datamanager.ReadGlobalConfigItem("LORVENIA", "System", "HttpsRootCert", new byte[0]) as byte[];
				if (certBytes == null || certBytes.Length == 0)
					return false;

				// Create a certificate collection for export:
				var outCollection = new X509Certificate2Collection();
				outCollection.Import(certBytes, "", X509KeyStorageFlags.Exportable);

				// Copy the certificates alone, without their private keys:
				var publicCollection = new X509Certificate2Collection();
				// Each certificate is rebuilt from its raw DER bytes, which carry only the public
				// part.
				foreach (X509Certificate2 cert in outCollection)
					publicCollection.Add(new X509Certificate2(cert.RawData));

				// The result is a password-less PFX that holds only public certificates; it is
				// then Base64-encoded for transport.
				byte[] certBytesWithoutPrivateKey = publicCollection.Export(X509ContentType.Pfx);

				// Convert to base64 string:
				certificate = Convert.ToBase64String(certBytesWithoutPrivateKey);

				return true;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		private static byte[] GetFirstBytesFromFirmwareFile(Guid id, int length)
		{
			var datamanager = new DMFiles();
			var fileDataset = new DataSetFiles();
			datamanager.fillDataSetWithFile(ref fileDataset, id);

			if (fileDataset.Files.Count == 0)
			{
				ClassTrace.TraceError("GetFirstBytesFromFirmwareFile", $"No firmware file found with id='{id}'");
				return null;
			}

			if (fileDataset.Files[0].Compressed)
			{
				ClassTrace.TraceError("GetFirstBytesFromFirmwareFile", "Compressed firmware files are not supported");
				return null;
			}

			DateTime lastMod = fileDataset.Files[0].LastModification;
			CFilesFacadeImpl filesFacadeimpl = new CFilesFacadeImpl();

			return filesFacadeimpl.GetFileChunk(id, 0, 300, lastMod);
		}

		public ICollection<FirmwareLorvenia> GetFirmwareLorveniaEntries()
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			ClassTrace.TraceVerbose("GetFirmwareLorveniaEntries");

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.TenantAdmin, BuildInRoles.ApplicationSystemSettingAccess);
				// The result combines three sources: database firmware entries, vendor package
				// device infos other than key modules, and database entries from vendors that no
				// package lists.
				var list = new LorveniaDataAdapter().GetFirmwareDcfs();
				var vendorPackageEntries = Provisioning.GetAllGenericVendorDeviceInfos()
					.Where(x => x.DeviceClass != DeviceClass.KeyModule)
					.ToList();

				// Produces one entry per vendor package device type, filled from the database
				// wherever a match exists.
				var mergedEntries = MergeFwFromDbAndVendorPackage(list, vendorPackageEntries);

				// Database entries whose vendor ID no package lists are appended after the merged
				// entries.
				var sunEntries = GetSunEntries(list, vendorPackageEntries);
				mergedEntries.AddRange(sunEntries);

				return mergedEntries;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetFirmware", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Not needed, but present for robustness, in case of entries in LORVENIA_Firmware are deleted accidentally,
		/// or LORVENIA_Firmware table is cleared in SW.CDS_DTA database.
		///
		/// No LorveniaDeviceInfo entry - read from VendorPackage instead.
		/// </summary>
		private static List<FirmwareLorvenia> MergeFwFromDbAndVendorPackage(ICollection<FirmwareLorvenia> lorveniaFirmwareFromDb, IEnumerable<VendorDeviceInfo> vendorPackageEntries)
		{
			var result = new List<FirmwareLorvenia>();

			foreach (var vendorPackageEntry in vendorPackageEntries)
			{
				// The match key is built as follows: a database entry's VendorId must equal the
				// package's VendorId, or the package's VendorName when its VendorId is empty, and
				// DeviceTypeId must also match. Example: a package with empty VendorId, VendorName
				// N1 and type T1 matches a database entry with VendorId N1 and type T1.
				var fwEntry =
					lorveniaFirmwareFromDb.FirstOrDefault(x => x.VendorId == (string.IsNullOrEmpty(vendorPackageEntry.VendorId) ? vendorPackageEntry.VendorName : vendorPackageEntry.VendorId)
						&& x.DeviceTypeId == vendorPackageEntry.DeviceTypeId);

				if (fwEntry != null)
				{
					// Database values supply version, URL, flags and last sync, while defaults,
					// DECT system type and allowed URL schemes come from the package. The vendor
					// name falls back to the package's name when the database has none.
					result.Add(new FirmwareLorvenia
					{
						VendorId = fwEntry.VendorId,
						VendorName = string.IsNullOrEmpty(fwEntry.VendorName) ? vendorPackageEntry.VendorName : fwEntry.VendorName,
						DeviceTypeId = fwEntry.DeviceTypeId,
						FwVersion = fwEntry.FwVersion,
						FwUrl = fwEntry.FwUrl,
						UpdateEnabled = fwEntry.UpdateEnabled,
						AutoSyncEnabled = fwEntry.AutoSyncEnabled,
						LastSync = fwEntry.LastSync,
						DefaultFwVersion = vendorPackageEntry.DefaultFirmwareVersion,
						DefaultFwUrl = vendorPackageEntry.DefaultFirmwareUrl,
						DectSystemType = vendorPackageEntry.DectSystemType,
						AllowedFirmwareUrlSchemes = vendorPackageEntry.AllowedFirmwareUrlSchemes
					});
				}
				else // should not happen, but be robust: Use Firmware info as read from vendor package
				{
					// An unmatched package entry gets update enabled, auto sync disabled and no
					// last sync.
					result.Add(new FirmwareLorvenia
					{
						VendorId = string.IsNullOrEmpty(vendorPackageEntry.VendorId) ? vendorPackageEntry.VendorName : vendorPackageEntry.VendorId,
						VendorName = vendorPackageEntry.VendorName,
						DeviceTypeId = vendorPackageEntry.DeviceTypeId,
						FwVersion = null,   // No FW info in DB. Use NULL instead, to indiate to both user and update process, that firmware must be imported as fast as possible!
						FwUrl = null,
						UpdateEnabled = true,
						AutoSyncEnabled = false,
						LastSync = null,
						DefaultFwVersion = vendorPackageEntry.DefaultFirmwareVersion,
						DefaultFwUrl = vendorPackageEntry.DefaultFirmwareUrl,
						DectSystemType = vendorPackageEntry.DectSystemType,
						AllowedFirmwareUrlSchemes = vendorPackageEntry.AllowedFirmwareUrlSchemes
					});
				}
			}

			return result;
		}

		private static IEnumerable<FirmwareLorvenia> GetSunEntries(IEnumerable<FirmwareLorvenia> lorveniaFirmwareFromDb, IEnumerable<VendorDeviceInfo> vendorPackageEntries)
		{
			// Vendor IDs listed by packages are taken as they are, without the vendor-name
			// fallback used in the merge. The query is lazy and is evaluated again for each
			// database entry checked.
			var fromVendorPackages = vendorPackageEntries
				.GroupBy(x => x.VendorId)
				.Select(group => group.Key);

			// These entries keep all their database values but get an empty default version and
			// URL, because no package supplies defaults for them.
			return lorveniaFirmwareFromDb
				.Where(dbEntry => !fromVendorPackages.Contains(dbEntry.VendorId))
				.Select(dbEntry => new FirmwareLorvenia
				{
					VendorId = dbEntry.VendorId,
					VendorName = dbEntry.VendorName,
					DeviceTypeId = dbEntry.DeviceTypeId,
					FwVersion = dbEntry.FwVersion,
					FwUrl = dbEntry.FwUrl,
					UpdateEnabled = dbEntry.UpdateEnabled,
					AutoSyncEnabled = dbEntry.AutoSyncEnabled,
					LastSync = dbEntry.LastSync,
					DefaultFwVersion = string.Empty,
					DefaultFwUrl = string.Empty,
					DectSystemType = dbEntry.DectSystemType,
					AllowedFirmwareUrlSchemes = dbEntry.AllowedFirmwareUrlSchemes
				})
				.ToList();
		}


		public bool AddFirmwareDcfs(IEnumerable<FirmwareLorvenia> firmwareLorvenia)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "AddFirmwareLorvenia");

			ClassTrace.TraceVerbose("AddFirmwareLorvenia", "", "");

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
				var adapter = new LorveniaDataAdapter();
				// Every entry the adapter reports as changed is announced. When none changed, no
				// device is notified and true is returned.
				var changedFirmwareInfo = adapter.AddFirmwareLorvenia(firmwareLorvenia).ToList();

				changedFirmwareInfo.ForEach(x => ChangeManager.NotifyLorveniaFirmwareChanged(x));
				if (0 == changedFirmwareInfo.Count) return true;

				var provisionedDevices = adapter.GetProvisionedLorveniaDevices();
				var masterBases = adapter.GetLorveniaDectSystemBaseDeviceInfos();

				var devicesToNotify = new List<LorveniaDeviceInfo>();
				foreach (var firmware in changedFirmwareInfo)
				{
					// Each changed firmware is matched to a vendor device info by device type and
					// vendor ID, with the vendor name standing in for an empty vendor ID. An
					// unknown pair is traced and skipped.
					var vendorDeviceInfo = Provisioning.GetAllGenericVendorDeviceInfos().FirstOrDefault(x =>
					x.DeviceTypeId == firmware.DeviceTypeId &&
					(string.IsNullOrEmpty(x.VendorId) ? x.VendorName : x.VendorId) == firmware.VendorId);
					if (vendorDeviceInfo == null)
					{
						ClassTrace.TraceWarning("AddFirmwareLorvenia", $"DeviceInfo not found for deviceTypeId '{firmware.DeviceTypeId}' and vendorId '{firmware.VendorId}'", "");
						continue;
					}

					// For system phones, every provisioned device of that phone type is notified.
					if (vendorDeviceInfo.DeviceClass == DeviceClass.SystemPhone)
					{
						devicesToNotify.AddRange(provisionedDevices.Where(device => device.PhoneID == vendorDeviceInfo.DeviceTypeId));
					}
					else if (!string.IsNullOrWhiteSpace(vendorDeviceInfo.DectSystemType))
					{
						// all masters use the same firmware, but have a different product ID
						var basesByDeviceTypeId = Provisioning.GetAllGenericVendorDeviceInfos().Where(x =>
							x.DeviceClass == DeviceClass.SystemBase &&
							x.VendorName == vendorDeviceInfo.VendorName &&
							x.DectSystemType == vendorDeviceInfo.DectSystemType);

						// A master base is added when its device type belongs to any base of the
						// same vendor and DECT system type. It is added only once, even if several
						// firmware entries lead to it.
						foreach (var masterBase in masterBases)
						{
							if (basesByDeviceTypeId.Any(x => x.DeviceTypeId == masterBase.DeviceTypeId) && !devicesToNotify.Contains(masterBase))
								devicesToNotify.Add(masterBase);
						}
					}
				}

				// Notifications are sent only after the whole list has been built.
				foreach (var device in devicesToNotify)
				{
					Provisioning.NotifyDevice(device);
				}

				return true;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("AddFirmwareLorvenia", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool DeleteFirmwareLorveniaById(int id)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, $"(firmwareId: '{id}')");

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSystemSettingAdmin);
				// Returns the adapter's result without any change notification or device
				// notification.
				return new LorveniaDataAdapter().DeleteFirmwareLorveniaById(id);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("AddFirmwareLorvenia", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public void ResetAllLorveniaCredentials()
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "");

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSystemSettingAdmin);
				// The adapter flags devices with the ChangeCredentials action. No notification is
				// sent here.
				new LorveniaDataAdapter().UpdateDevicesSetAction(LorveniaDeviceAction.ChangeCredentials, false);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool NotifyAllLorveniaPhones()
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "");

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(
					BuildInRoles.ApplicationSystemSettingAdmin,
					BuildInRoles.ApplicationAdmin,
					BuildInRoles.ApplicationDeviceAdmin,
					BuildInRoles.ApplicationSystemSettingManager);

				var devices = new LorveniaDataAdapter().GetProvisionedLorveniaDevices();
				// False means no provisioned device exists. Otherwise each device is notified in
				// turn and true is returned.
				if (devices.Count == 0) return false;

				foreach (var device in devices)
				{
					Provisioning.NotifyDevice(device);
				}

				return true;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool UpdateLorveniaFirmwareInfosFromFis()
		{
			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

				ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "");

				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSystemSettingAdmin);
				// After the system-setting admin check, this delegates to the shared Instance and
				// passes on its result.
				return Instance.UpdateLorveniaFirmwareInfos();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("NotifyAllLorveniaPhones", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public ICollection<DectSystem> GetDectSystems()
		{
			var method = MethodBase.GetCurrentMethod().Name;
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
				var adapter = new LorveniaDataAdapter();
				return adapter.GetDectSystems();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public DectSystem CreateDectSystem(DectSystem dectSystem)
		{
			var method = MethodBase.GetCurrentMethod().Name;

			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

				var changeLog = new ChangeLog();
				var adapter = new LorveniaDataAdapter();

				// The new system is recorded in the change log under its new ID and name, and the
				// log is written right after.
				var created = adapter.CreateDectSystem(dectSystem);

				changeLog.Add(new ChangeInfo()
				{
					Type = KindOfChange.DetSystemConfigurationChanged,
					ItemId = created.DectSystemId,
					ItemName = created.Name
				});

				changeLog.WriteChangeLog();

				return created;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public DectSystem GetDectSystem(int dectSystemId)
		{
			var method = MethodBase.GetCurrentMethod().Name;
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);


			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
				var adapter = new LorveniaDataAdapter();
				return adapter.GetDectSystem(dectSystemId);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public DectSystem PutDectSystem(DectSystem dectSystem)
		{
			var method = MethodBase.GetCurrentMethod().Name;

			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

				var changeLog = new ChangeLog();
				var adapter = new LorveniaDataAdapter();
				// The adapter reports each changed attribute to the callback, which fills the
				// change log. The checks below read that log to decide what to notify and which
				// caches to clear.
				var putDectSystem = adapter.PutDectSystem(dectSystem, info => changeLog.Add(info));
				var changeLogItem = changeLog.GetChanges().FirstOrDefault(x => x.AttributeName == nameof(DectSystem.MasterBaseMacAddress));

				// When the master base MAC changed from a previous value, the old master base
				// device is notified. Cached principals are then cleared for both the new and the
				// old MAC.
				if (changeLogItem?.OldValue != null)
				{
					var oldMasterBase = changeLogItem.OldValue != null ? adapter.GetLorveniaDeviceInfo(changeLogItem.OldValue?.ToString()) : null;
					Provisioning.NotifyDevice(oldMasterBase);

					// Reset AutoProvCache for new MasterBase, because UserID has changed. Otherwise sip/mini config seems wrong after 
					// removing a device via remove action (5) from master base and then trying to sync master base (which should remove only the device).
					// Need to check all cache keys starting with macaddress of new master base and delete them.
					if (!string.IsNullOrEmpty(putDectSystem.MasterBaseMacAddress))
					{
						SLoginManager.RemovePrincipalFromCache(putDectSystem.MasterBaseMacAddress);
					}

					// Same for changed MAC address:
					SLoginManager.RemovePrincipalFromCache(changeLogItem.OldValue?.ToString());
				}

				// A changed Sari notifies the first base device of the system.
				if (changeLog.GetChanges().Any(x => x.AttributeName == nameof(DectSystem.Sari)))
				{
					Provisioning.NotifyDevice(adapter.GetLorveniaDectSystemBaseDeviceInfos(putDectSystem.DectSystemId).FirstOrDefault());
				}

				// A changed Pin clears the cached principal of the current master base.
				if (changeLog.GetChanges().Any(x => x.AttributeName == nameof(DectSystem.Pin)) && !string.IsNullOrEmpty(putDectSystem.MasterBaseMacAddress))
				{
					SLoginManager.RemovePrincipalFromCache(putDectSystem.MasterBaseMacAddress);
				}

				// The change log is written only after all notifications and cache clears.
				changeLog.WriteChangeLog();

				return putDectSystem;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				ClassTrace.TraceExceptionStackTraceOnVerbose(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public DectSystem DeleteDectSystem(int dectSystemId)
		{
			var method = MethodBase.GetCurrentMethod().Name;

			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);
			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);

				var changeLog = new ChangeLog();
				var adapter = new LorveniaDataAdapter();

				var deleted = adapter.DeleteDectSystem(dectSystemId);
				// A null result means nothing was deleted; nothing is logged and null is returned.
				if (deleted != null)
				{
					changeLog.Add(new ChangeInfo()
					{
						Type = KindOfChange.DetSystemConfigurationChanged,
						ItemId = deleted.DectSystemId,
						ItemName = deleted.Name
					});
					changeLog.WriteChangeLog();
					DeviceListManager.ResetLorveniaDectSystemNotifyInfo(dectSystemId);
				}

				return deleted;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public LorveniaDeviceInfo CreateLorveniaDevice(UserLorveniaDevice lorveniaDevice)
		{
			var method = MethodBase.GetCurrentMethod().Name;
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				// Devices with no owner, and every system base, are assigned to the pool user,
				// whose ID is fetched fresh by short name.
				if (lorveniaDevice.UserID == 0 || lorveniaDevice.DeviceType == LorveniaDeviceType.SystemBase)
				{
					var dataAdapter = new UserDataAdapter();
					lorveniaDevice.UserID = dataAdapter.GetUserIdByShortname("lorveniaPool");
				}

				// DECT devices are identified by IPEI and all others by MAC, so the other
				// identifier is cleared. The normalizers also report the address format, which is
				// stored with the device.
				if (lorveniaDevice.DeviceType == LorveniaDeviceType.Dect)
				{
					lorveniaDevice.Ipei = IpeiAttribute.NormalizeIpei(lorveniaDevice.Ipei, out var addressFormat);
					lorveniaDevice.AddressFormat = addressFormat;
					lorveniaDevice.MacAddress = null;
				}
				else
				{
					lorveniaDevice.Ipei = null;
					lorveniaDevice.MacAddress = MacAddressAttribute.NormalizeMac(lorveniaDevice.MacAddress, out var addressFormat);
					lorveniaDevice.AddressFormat = addressFormat;
				}

				// The device must be allowed for its owner, including the pool user, by the same
				// check MoveLorveniaDeviceToUser uses.
				if (!Provisioning.CanMoveDeviceToUser(lorveniaDevice, lorveniaDevice.UserID))
				{
					throw new SArgumentException(SMessageResources.IDS_INVALID_DESK_PHONE);
				}

				// The adapter's CreateDectDevice is called for every device type here, and its
				// returned info drives all later steps.
				var deviceInfo = new LorveniaDataAdapter().CreateDectDevice(lorveniaDevice);

				// Only DECT and system base devices are notified right after creation. The type is
				// tested as flags, so combined values also qualify.
				if (lorveniaDevice.DeviceType.HasFlag(LorveniaDeviceType.Dect) || lorveniaDevice.DeviceType.HasFlag(LorveniaDeviceType.SystemBase))
				{
					Provisioning.NotifyDevice(deviceInfo);
				}

				// An RPS provisioning action keyed by hardware ID is queued for every new device.
				OpnVpnProvisioning.EnqueueAction(new ProvisionVelvodexRpsAction(deviceInfo.HardwareId));

				ChangeManager.NotifyLorveniaDeviceConfigurationChanged(deviceInfo.UserId, deviceInfo, DataModification.Created);


				ApplyAutomaticShortName(deviceInfo.UserId);

				return deviceInfo;
			}

			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool DeleteLorveniaDevice(string hardwareId)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, $"({hardwareId})");

			try
			{
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

				var lorveniaAdapter = new LorveniaDataAdapter();

				// As in DeleteLorveniaDeviceByMacAddress, the RPS removal is queued with the
				// record read before the delete. This variant also notifies the removed device and
				// adds its type and IPEI to the change info, but it does not recompute the owner's
				// short name.
				OpnVpnProvisioning.EnqueueAction(new RemoveDeviceFromVelvodexRps(lorveniaAdapter.GetUserLorveniaDevice(hardwareId)));
				var deleteLorveniaDeviceResult = lorveniaAdapter.DeleteLorveniaDevice(hardwareId);

				if (deleteLorveniaDeviceResult.RemovedUserLorveniaDevice != null)
				{
					var changeInfo = new LorveniaDeviceInfo
					{
						UserId = deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.UserID,
						MacAddress = deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.MacAddress,
						LorveniaDeviceType = deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.DeviceType,
						Ipei = deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.Ipei
					};
					ChangeManager.NotifyLorveniaDeviceConfigurationChanged(deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.UserID, changeInfo, DataModification.Deleted);

					Provisioning.NotifyDevice(deleteLorveniaDeviceResult.RemovedUserLorveniaDevice);
				}

				if (deleteLorveniaDeviceResult.RemovedSipCredentials != null)
				{
					ChangeManager.NotifyUserSipCredentialsChanged(deleteLorveniaDeviceResult.RemovedSipCredentials.EntryID, deleteLorveniaDeviceResult.RemovedSipCredentials,
						DataModification.Deleted);
				}

				var sipUserSessionId = deleteLorveniaDeviceResult.RemovedUserLorveniaDevice == null ? null : DeviceListManager.GetSipUserSessionIdByMacAddress(deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.MacAddress);

				//Notify server to remove binding and subscriptions for device with callid:
				if (CAdminFacadeImpl.ServerControlCallback != null && !string.IsNullOrEmpty(sipUserSessionId))
				{
					try
					{
						ClassTrace.TraceVerbose("Notify server to remove binding and subscriptions for device with callid " + sipUserSessionId);

						CAdminFacadeImpl.ServerControlCallback.OnLogoffDevice(
							deleteLorveniaDeviceResult.RemovedUserLorveniaDevice.UserID,
							sipUserSessionId);
					}
					catch (Exception ex)
					{
						ClassTrace.TraceWarning(MethodBase.GetCurrentMethod().Name, "Notify server to remove binding and subscriptions for device with callid " + sipUserSessionId + " failed!");
						ClassTrace.TraceWarning(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.GetType().Name + ": " + ex.Message);
						CAdminFacadeImpl.ServerControlCallback = null;
					}
				}

				return deleteLorveniaDeviceResult.SuccessDelete;
			}

			catch (UserDbException e)
			{
				if (e.ErrorCode == UserDbException.Err.MacAddressNotFound)
				{
					ClassTrace.TraceWarning(MethodBase.GetCurrentMethod().Name, $"(macAddress='{hardwareId}') result: false (device not found)");
					return false;
				}

				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public LorveniaDeviceInfo GetLorveniaDeviceInfo(string hardwareId)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			ClassTrace.Trace(MethodBase.GetCurrentMethod().Name, $"({hardwareId})");

			try
			{
				var deviceInfo = new LorveniaDataAdapter().GetLorveniaDeviceInfo(hardwareId);

				// The check is made against the device's owner, so the device must be read first.
				// When no device is found, null is returned.
				if (deviceInfo != null && deviceInfo.UserId != SWSSecurityManager.GetCurrentIpPbxUserID())
				{
					SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationUser);
				}

				// The pool owner is shown as 0 only after the check, which compares the real owner
				// ID.
				if (deviceInfo != null && deviceInfo.UserId == LorveniaPoolUserId)
				{
					deviceInfo.UserId = 0;
				}

				if (deviceInfo != null)
				{
					ApplyVendorInfo(deviceInfo);
				}

				return deviceInfo;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetUserLorveniaDevice", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public List<LorveniaDeviceInfo> GetLorveniaDeviceInfos(UserLorveniaDeviceQueryParameters parameters, out int totalCount)
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, $"({parameters})");

			try
			{
				// A role is needed unless the query is for the caller's own nonzero user ID. Here
				// 0 is not replaced with the pool ID before the query.
				if (!parameters.UserId.HasValue ||
					(parameters.UserId.Value != SWSSecurityManager.GetCurrentIpPbxUserID() ||
					parameters.UserId.Value == 0))
				{
					SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationUser);
				}

				var lorveniaAdapter = new LorveniaDataAdapter();
				var list = lorveniaAdapter.GetLorveniaDeviceInfos(parameters, out totalCount);

				list.ForEach(x => x.UserId = x.UserId == LorveniaPoolUserId ? 0 : x.UserId);
				list.ForEach(ApplyVendorInfo);
				return list;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		private static void ApplyVendorInfo(LorveniaDeviceInfo deviceInfo)
		{
			// Already set from Db when device is already onboarded.
			//
			// For unrecognized devices, try to find a vendor that is known to accept the unknown device and use it
			// to determine if OpenVPN support should be indicated in the UI.
			//
			// Usually at least an imported package, the velvodex vendor package or the generic vendor will support all possible devices.
			if (!deviceInfo.SupportsOpenVpn)
			{
				return;
			}

			// Only a true flag is rechecked, so this method can clear the flag but never set it.
			// Devices without a type ID are looked up by MAC and stay capable only if a vendor
			// accepts them as unknown devices. Typed devices take the flag from their vendor
			// device info, and it becomes false when no info is found.
			if (string.IsNullOrEmpty(deviceInfo.DeviceTypeId))
			{
				// Get specific vendor by address
				var vendorImpl = Provisioning.GetVendorImpl(deviceInfo.MacAddress, out var isUnknownDevice);
				deviceInfo.SupportsOpenVpn = vendorImpl != null && isUnknownDevice;
			}
			else
			{
				Provisioning.GetVendorImpl(deviceInfo.DeviceTypeId, out _, out var vendorDeviceInfo);
				// there might be devices imported as system base
				deviceInfo.SupportsOpenVpn = vendorDeviceInfo != null && vendorDeviceInfo.SupportsOpenVpn;
			}
		}

		public void UpdateLdapConfiguration()
		{
			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);

				ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "");
				SWSSecurityManager.AssertCallingPrincipalRole(
					BuildInRoles.ApplicationManager,
					BuildInRoles.ApplicationSystemSettingManager);

				// Delegates to the phonebook cache singleton after the role check.
				LdapGlobalPhonebookCache.Instance.UpdateLdapConfiguration();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("NotifyAllLorveniaPhones", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public string GetSntpServer()
		{
			WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, MethodBase.GetCurrentMethod().Name);
			try
			{
				var datamanager = new DMGlobalConfig();
				// Empty string when no SNTP server is stored.
				string sntpServer = datamanager.ReadGlobalConfigItem("LORVENIA", "System", "SNTP", string.Empty).ToString();
				ClassTrace.TraceVerbose(MethodBase.GetCurrentMethod().Name, "() : '{0}' ", sntpServer);
				return sntpServer;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(MethodBase.GetCurrentMethod().Name, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool OnOpenVpnServerSetup(string host, int port, string protocol, out string certificatePem)
		{
			var method = MethodBase.GetCurrentMethod().Name;
			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);
				ClassTrace.TraceVerbose(method, "()");

				// Setup is checked against the redirect provisioning service secretary role.
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.RedirectProvisioningServiceSecretary);

				var expirySpanDays = DeviceAction.GetValiditySpanDays();
				var success = new CertificateDataAdapter().GetOpenVpnServerCertificatePem(EncryptionCertificateProvider.GetDefault(), new EndPoint() { Host = host, Port = port, Protocol = protocol }, expirySpanDays, out certificatePem, out var openVpnCertThumbprint, out var oldEndpointDeleted, out var endpointChanged);
				ClassTrace.Trace(method, $"Result: {success}, Endpoint Changed: {endpointChanged}", string.Empty);

				// A changed endpoint queues renewal for all devices, but only when setup
				// succeeded.
				if (success && endpointChanged)
				{
					OpnVpnProvisioning.EnqueueAllDevicesForRenewal();
				}

				// The remote connector configuration is announced under ID 1 whether or not setup
				// succeeded.
				ChangeManager.NotifyRemoteConnectorConfigChanged(1, RemoteConnectorChangeDetection.GetConfig(new RemoteConnectorDataAdapter().GetRemoteConnectorConfigforTransport()));
				return success;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public bool OnOpenVpnServerUninstall(bool deleteConfiguration)
		{
			var method = MethodBase.GetCurrentMethod().Name;
			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);
				ClassTrace.Trace(method, $"()");

				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.RedirectProvisioningServiceSecretary);
				var dataAdapter = new CertificateDataAdapter();

				// The announcement comes before the state change. The flag then decides whether
				// the configuration is kept and marked unprovisioned or deleted.
				ChangeManager.NotifyRemoteConnectorConfigChanged(1, RemoteConnectorChangeDetection.GetConfig(new RemoteConnectorDataAdapter().GetRemoteConnectorConfigforTransport()));

				if (!deleteConfiguration)
				{
					return dataAdapter.SetOpenVpnServerState(OpenVpnServerSetupState.ConfigurationUnprovisioned);
				}

				return dataAdapter.DeleteOpenVpnServerConfiguration();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public OpenVpnServerUpdateInfo OnOpenVpnServerRenewal(out string revocationList, out string certificatePem)
		{
			var method = MethodBase.GetCurrentMethod().Name;

			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);
				ClassTrace.TraceVerbose(method, "()");

				var dao = new CertificateDataAdapter();
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.RedirectProvisioningServiceSecretary);

				var expirySpanDays = DeviceAction.GetValiditySpanDays();

				revocationList = string.Empty;
				// Passing no endpoint leaves the stored one in use. On failure, FalseResult is
				// returned with an empty revocation list.
				if (!dao.GetOpenVpnServerCertificatePem(EncryptionCertificateProvider.GetDefault(), null, expirySpanDays, out certificatePem, out var openVpnCertThumbprint, out var oldEndpointDeleted, out var certificateChanged))
					return OpenVpnServerUpdateInfo.FalseResult();

				// The remote connector configuration is announced only when the certificate
				// changed.
				if (certificateChanged)
				{
					ChangeManager.NotifyRemoteConnectorConfigChanged(1, RemoteConnectorChangeDetection.GetConfig(new RemoteConnectorDataAdapter().GetRemoteConnectorConfigforTransport()));
				}
				// The revocation list PEM and its entry count are read on every successful
				// renewal.
				revocationList = dao.GetRevocationListPem(EncryptionCertificateProvider.GetDefault(), out var count);

				ClassTrace.Trace(method, $"servercert: {openVpnCertThumbprint}, revocation count: {count}");
				return new OpenVpnServerUpdateInfo()
				{
					Success = true,
					RevocationListCount = count,
					ServerCertThumbprint = openVpnCertThumbprint
				};
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public OpenVpnServerSetupState GetOpenVpnServerState(out EndPoint endPoint)
		{
			var method = MethodBase.GetCurrentMethod().Name;

			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);

				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationManager);
				var dataAdapter = new CertificateDataAdapter();

				dataAdapter.GetOpenVpnServerEndPoint();
				var state = dataAdapter.GetOpenVpnServerSetupState();

				// A disabled server returns no endpoint; any other state returns the stored
				// endpoint.
				if (state == OpenVpnServerSetupState.Disabled)
				{
					endPoint = null;
					return state;
				}

				endPoint = dataAdapter.GetOpenVpnServerEndPoint();

				return state;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		public EnableRemoteOnDeviceResult EnableRemote(string hardwareId, bool value)
		{
			var method = MethodBase.GetCurrentMethod().Name;
			try
			{
				WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method);

				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);
				// Nothing happens unless the OpenVPN server is provisioned. In any other state
				// this returns ServerDisabled with Success false.
				var state = new CertificateDataAdapter().GetOpenVpnServerSetupState();

				if (state != OpenVpnServerSetupState.Provisioned)
				{
					return new EnableRemoteOnDeviceResult { Result = EnableRemoteOnDeviceResultType.ServerDisabled, Success = false };
				}

				var dataAdapter = new LorveniaDataAdapter();

				var device = dataAdapter.GetUserLorveniaDevice(hardwareId);

				if (device == null)
				{
					// An unknown hardware ID throws the not-found database error, which becomes a
					// fault here, unlike in the delete operations.
					throw new UserDbException(UserDbException.Err.MacAddressNotFound, $"Could not find device with hardwareId {hardwareId}");
				}

				// A device whose OpenVPN state is Disabled returns ApiDisabled with Success true.
				if (device.OpenVpnConfigState == OpenVpnDeviceState.Disabled)
				{
					return new EnableRemoteOnDeviceResult { Result = EnableRemoteOnDeviceResultType.ApiDisabled, Success = true };
				}

				// determine if a a device is known - is this “imported” device vendor enabled
				var vendorModel = false;
				VendorDeviceInfo imported = null;
				// Without a phone type, the vendor is found by MAC and reports whether the model
				// is known. With a phone type, the matching vendor device info is returned
				// instead.
				var vendorImpl = string.IsNullOrEmpty(device.PhoneID)
					? Provisioning.GetVendorImpl(device.MacAddress, out vendorModel)
					: Provisioning.GetVendorImpl(device.PhoneID, out _, out imported);

				if (vendorImpl == null)
				{
					throw new SArgumentException("No vendor found supporting deviceTypId: " + device.PhoneID + " and mac: " + device.MacAddress);
				}

				// An unsupported device is either neither a known model nor an imported device
				// info, or an imported info without OpenVPN support. Both cases return
				// ExpectedVendorNotFound.
				if (!vendorModel && imported == null)
				{
					ClassTrace.TraceWarning(method,
						$"Device: {device.HardwareId} from vendor {vendorImpl.GetType().Name} does not support OpenVPN");
					return new EnableRemoteOnDeviceResult { Result = EnableRemoteOnDeviceResultType.ExpectedVendorNotFound, Success = false };
				}

				if (!vendorModel && !imported.SupportsOpenVpn)
				{
					ClassTrace.TraceWarning(method,
						$"Device: {device.HardwareId} with vendor type {device.PhoneID} does not support OpenVPN");
					return new EnableRemoteOnDeviceResult { Result = EnableRemoteOnDeviceResultType.ExpectedVendorNotFound, Success = false };
				}

				if (device.OpenVpnConfigState == OpenVpnDeviceState.Disabled)
				{
					return new EnableRemoteOnDeviceResult { Result = EnableRemoteOnDeviceResultType.ApiDisabled, Success = true };
				}

				// Enabling a device that is already configured returns AlreadyEnabled. Disabling
				// one that is not configured returns ServerDisabled with Success true.
				if (value && device.OpenVpnConfigState == OpenVpnDeviceState.Configured)
				{
					return new EnableRemoteOnDeviceResult { Result = EnableRemoteOnDeviceResultType.AlreadyEnabled, Success = true };
				}

				if (!value && device.OpenVpnConfigState != OpenVpnDeviceState.Configured)
				{
					return new EnableRemoteOnDeviceResult { Result = EnableRemoteOnDeviceResultType.ServerDisabled, Success = true };
				}

				device.OpenVpnConfigState = OpenVpnDeviceState.Disabled;
				dataAdapter.PutPhoneDevice(device);
				// The change itself is queued as an EnableOpenVpnAction carrying the requested
				// value, after the device record has been saved.
				OpnVpnProvisioning.EnqueueAction(new EnableOpenVpnAction(device.HardwareId) { Enable = value });
				return new EnableRemoteOnDeviceResult { Result = EnableRemoteOnDeviceResultType.ApiDisabled, Success = true };
			}
			catch (Exception e)
			{
				ClassTrace.TraceError(method, "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}


		#endregion
	}

}
