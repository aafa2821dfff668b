/*
 * Turns a phone's VPN setup on or off and records the outcome on the stored device. ProcessAction
 * loads the device by hardware id. When neither Enable nor Renewal is set, it hands off to
 * RemovePhoneFilesByDevice. Otherwise it obtains certificates, builds a vendor-specific
 * provisioning file from a stored vpn.cfg template read by GetFileData, and uploads it through
 * PbxRegisterApi. The two RPS helpers unregister the phone's MAC before a first-time enable and
 * register it again after removal. The upload path after any upload attempt, and the removal path
 * after a successful delete, notify change management for the device's user.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.RedirectProvisioningService;
using IpPbx.LORVENIA.Provisioning.Model;
using Newtonsoft.Json;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.Security;
using RenviLix.Server.PowerCloud;
using RenviLix.Server.PowerCloud.Model;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

namespace RenviLix.Server.SystemPhones
{
	/// <summary>
	/// Class EnableOpenVpnAction
	/// </summary>
	public class EnableOpenVpnAction : DeviceAction
	{
		/// <summary>
		/// Gets or sets the hardware identifier.
		/// </summary>
		/// <value>
		/// The hardware identifier.
		/// </value>
		private string _hardwareId { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [renewal].
		/// </summary>
		/// <value>
		///   <c>true</c> if [renewal]; otherwise, <c>false</c>.
		/// </value>
		public bool Renewal { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [enable].
		/// </summary>
		/// <value>
		///   <c>true</c> if [enable]; otherwise, <c>false</c>.
		/// </value>
		public bool Enable { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="EnableOpenVpnAction"/> class.
		/// </summary>
		/// <param name="hardwareId">The hardware identifier.</param>
		public EnableOpenVpnAction(string hardwareId)
		{
			// Used only to look the device up when ProcessAction runs; what the action does is
			// chosen by Enable and Renewal, which are settable properties rather than constructor
			// arguments.
			_hardwareId = hardwareId;
		}

		/// <summary>
		/// Processes the action.
		/// </summary>
		/// <param name="trace">The trace.</param>
		public override void ProcessAction(SWConfigDataSharedLib.Tracing.STraceInfo trace)
		{
			// Both adapters are created per call. The device lookup sits outside the try, so a
			// failure there leaves the method instead of being traced and stored as CONFIGERROR.
			var certificateDa = new CertificateDataAdapter();
			var lorveniaDa = new LorveniaDataAdapter();
			var device = lorveniaDa.GetUserLorveniaDevice(_hardwareId);

			try
			{
				// Computed before the not-found check, so if it throws, device may still be null
				// when the catch blocks run.
				var validitySpanDays = GetValiditySpanDays();

				if (device == null)
				{
					trace.TraceError("EnableOpenVpnAction", $"Cannot find device: {_hardwareId}");
					return;
				}
				if (!Provisioning.AnyVendors())
				{
					trace.TraceError("EnableOpenVpnAction", $"No Vendors available");
					return;
				}

				trace.Trace(
					"EnableOpenVpnAction",
					$"Device: {_hardwareId} Enable: {Enable} current State: {device.OpenVpnConfigState} Renewal: {Renewal}"
					);

				// Removal happens only when both flags are false. Enable=false with Renewal=true
				// skips this branch and still regenerates certificates and files.
				if (!Enable && !Renewal)
				{
					RemovePhoneFilesByDevice(trace, device, lorveniaDa);
					return;
				}

				// Yields the CA chain, client certificate and private key used in the device
				// config below; thumbprint and serial number are only traced.
				certificateDa.GetOpenVpnDeviceCertificatePem(
						EncryptionCertificateProvider.GetDefault(),
						validitySpanDays,
						device,
						out var caPem,
						out var clientPem,
						out var privateKey,
						out var thumbPrint,
						out var serialNumber);

				// Writes the device back as soon as the certificate step returns, before the
				// vendor lookup or upload can fail.
				lorveniaDa.PutPhoneDevice(device);

				var endpoint = certificateDa.GetOpenVpnServerEndPoint();
				IProvisioningFileBuilder vendorImpl;

				// Without a phone id the vendor builder is resolved from the MAC address,
				// otherwise from the phone id; the extra out values are discarded either way.
				if (string.IsNullOrEmpty(device.PhoneID))
				{
					vendorImpl = Provisioning.GetVendorImpl(device.MacAddress, out bool unknownDevice);
				}
                else
				{
					vendorImpl = Provisioning.GetVendorImpl(
						device.PhoneID,
						out _,
						out var notUsed);
				}
				// A device that no vendor builder matches cannot be provisioned, so the error
				// state is persisted before returning.
				if (vendorImpl == null)
				{
					device.OpenVpnConfigState = OpenVpnDeviceState.CONFIGERROR;
					lorveniaDa.PutPhoneDevice(device);
					trace.TraceError("EnableOpenVpnAction", $"No vendor package found for {device.PhoneID}");
					return;
				}

				// The template comes from the stored file category via GetFileData; if no such
				// file exists the stream is empty, and the vendor builder receives an empty
				// reader.
				using (var stream = new MemoryStream(GetFileData(@"vpn.cfg", PreDefinedFileCategory.CONFUND_LORVENIA_EXAMPLEFILE)))
				using (var reader = new StreamReader(stream))
				{
					var cfg = vendorImpl.GetOpenVpnDeviceProvisioning(
						reader,
						new OpenVpnDeviceConfig
						{
							PrivateKey = privateKey,
							Protocol = endpoint.Protocol,
							PublicHost = endpoint.Host,
							Certificate = clientPem,
							MacAddress = device.MacAddress,
							CertificateChain = caPem,
							PhoneId = device.PhoneID,
							PublicPort = endpoint.Port,
							VelvodexRps = LicenseManager.VelvodexRpsAddress,
							ProvisioningUrl = Provisioning.GetProvisioningUrl(null)
						});

					// Only a first-time enable removes the MAC's RPS registration; a renewal
					// leaves RPS untouched. GetAwaiter().GetResult() rethrows the helper's
					// FaultException unwrapped, so the general catch handles it. A false result is
					// only traced and does not stop the upload.
					if (!Renewal)
					{
						var rpsResult = YealinkRpsUnRegister(trace, device).GetAwaiter().GetResult();
						trace.Trace("EnableOpenVpnAction", $"YL RPS Registration removed: {rpsResult}");
					}

					// Each early return inside this block persists CONFIGERROR first, so a missing
					// connection or instance id shows on the device.
					using (var registerPbxApi = new PbxRegisterApi(true))
					{
						if (!registerPbxApi.Connected)
						{
							device.OpenVpnConfigState = OpenVpnDeviceState.CONFIGERROR;
							lorveniaDa.PutPhoneDevice(device);
							trace.TraceError("EnableOpenVpnAction", "No connection to FenveDor");
							return;
						}
						var instanceId = LicenseManager.InstanceId;
						if (string.IsNullOrEmpty(instanceId))
						{
							device.OpenVpnConfigState = OpenVpnDeviceState.CONFIGERROR;
							lorveniaDa.PutPhoneDevice(device);
							trace.TraceError("EnableOpenVpnAction", "No Instance Id");
							return;
						}

						// .Result blocks on the upload and wraps any failure in an
						// AggregateException, which the first catch handles. The vendor builder's
						// type name is passed as the vendor identifier.
						var result = registerPbxApi.UploadPhoneFiles(instanceId, vendorImpl.GetType().Name, device, cfg).Result;
						// Success needs a non-null result, both the CDS and S3 flags on every file
						// result, and a successful RPS operation. An empty FileResults passes All,
						// so then only the RPS flag decides.
						if (result != null && result.FileResults.All(x => x.Value.CdsSucceeded && x.Value.S3Succeeded) &&
							result.RpsOperationSucceded)
						{
							device.OpenVpnConfigState = OpenVpnDeviceState.GENERATED;
							lorveniaDa.PutPhoneDevice(device);
						}
						else
						{
							device.OpenVpnConfigState = OpenVpnDeviceState.CONFIGERROR;
							lorveniaDa.PutPhoneDevice(device);
						}

						trace.Trace("EnableOpenVpnAction",
							$"{device.HardwareId} New OpenVpnDeviceState {device.OpenVpnConfigState}, vpn cert: thumbprint {thumbPrint}, serial: {serialNumber}");

						// Benachrichtige Endgerätekonfiguration über Änderung.
						var info = Provisioning.GetLorveniaProvisioningNotifyInfo(device.UserID, device.MacAddress);
						// Notification runs whether the state became GENERATED or CONFIGERROR.
						ChangeManager.NotifyUserSystemPhoneChanged(device.UserID, info);

						// The full upload result is dumped as indented JSON at warning level on
						// failure, and on success only when the trace switch is at Verbose.
						if (result != null)
						{
							if (device.OpenVpnConfigState == OpenVpnDeviceState.CONFIGERROR)
							{
								trace.WriteBlock(TraceLevel.Warning, JsonConvert.SerializeObject(result, Formatting.Indented));
							}
							else if (trace.TraceSwitch.Level == TraceLevel.Verbose)
							{
								trace.WriteBlock(TraceLevel.Verbose, JsonConvert.SerializeObject(result, Formatting.Indented));
							}
						}
					}
				}
			}
			catch (AggregateException e)
			{
				// Flatten unrolls nested AggregateExceptions for the summary line; the loop then
				// logs each direct inner exception with its stack.
				trace.TraceError("EnableOpenVpnAction", $"Failed with: AggregateException {e.Flatten().Message}");
				foreach (var inner in e.InnerExceptions)
				{
					trace.TraceError("EnableOpenVpnAction", "InnerException : {0} {1}", inner.GetType().Name, inner.Message);
					trace.TraceException(inner, true);
				}
				// device can be null here if GetValiditySpanDays threw for a device that was not
				// found; otherwise the failure is recorded on the device.
				if (device != null)
				{
					device.OpenVpnConfigState = OpenVpnDeviceState.CONFIGERROR;
					lorveniaDa.PutPhoneDevice(device);
				}
			}
			catch (Exception e)
			{
				trace.TraceError("EnableOpenVpnAction", $"Failed with:{e.GetType().Name}: {e.Message}");
				if (device != null)
				{
					device.OpenVpnConfigState = OpenVpnDeviceState.CONFIGERROR;
					lorveniaDa.PutPhoneDevice(device);
				}
			}
		}

		/// <summary>
		/// Removes the phone files.
		/// </summary>
		/// <param name="trace">The trace.</param>
		/// <param name="device">The device.</param>
		/// <param name="lorveniaDa">The LORVENIA da.</param>
		private static void RemovePhoneFilesByDevice(SWConfigDataSharedLib.Tracing.STraceInfo trace,
			UserLorveniaDevice device, LorveniaDataAdapter lorveniaDa)
		{
			// Deletes the device's uploaded files, marks the device REMOVED and registers its MAC
			// at RPS again. A missing connection returns without changing the stored state,
			// whereas a missing instance id or a failed delete stores CONFIGERROR.
			using (var registerPbxApi = new PbxRegisterApi(true))
			{
				if (!registerPbxApi.Connected)
				{
					trace.TraceError("EnableOpenVpnAction", "No connection to FenveDor");
					return;
				}

				if (string.IsNullOrEmpty(LicenseManager.InstanceId))
				{
					device.OpenVpnConfigState = OpenVpnDeviceState.CONFIGERROR;
					lorveniaDa.PutPhoneDevice(device);
					trace.TraceError("EnableOpenVpnAction", "No Instance Id");
					return;
				}

				// Blocks on the delete; an exception here leaves this method wrapped in
				// AggregateException and reaches ProcessAction's catch blocks.
				var result = registerPbxApi.DeletePhoneFiles(device).Result;
				if (!result)
				{
					device.OpenVpnConfigState = OpenVpnDeviceState.CONFIGERROR;
					lorveniaDa.PutPhoneDevice(device);
					trace.TraceError("EnableOpenVpnAction", "Could not delete phone files from FenveDor");
					return;
				}

				// REMOVED is stored before the RPS registration, so a registration failure is only
				// traced and does not change the state.
				device.OpenVpnConfigState = OpenVpnDeviceState.REMOVED;
				lorveniaDa.PutPhoneDevice(device);

				// The register helper catches its own exceptions and returns false, so this call
				// only yields a flag.
				var rpsResult = YealinkRpsRegister(trace, device).Result;
				if (!rpsResult)
				{
					trace.TraceError("EnableOpenVpnAction", "Could not register device at YeaLink RPS");
				}

				// Benachrichtige Endgerätekonfiguration über Änderung.
				var info = Provisioning.GetLorveniaProvisioningNotifyInfo(device.UserID, device.MacAddress);
				// Reached only after a successful delete; the earlier returns skip the
				// notification.
				ChangeManager.NotifyUserSystemPhoneChanged(device.UserID, info);
			}
		}

		/// <summary>
		/// Gets the file data.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="fileCategory">The file category.</param>
		/// <returns>System.Byte[].</returns>
		private static byte[] GetFileData(string name, PreDefinedFileCategory fileCategory)
		{
			// Looks up files matching the name in the given category with no record limit and
			// uncommitted reads, then uses only the first row.
			var dmf = new DMFiles();
			var dsf = new DataSetFiles();
			// This empty array is the result when no file matches.
			var fileData = new byte[0];
			dmf.fillDataSetWithFileList(
				ref dsf,
				name,
				int.MaxValue, //maxRecordCount
				fileCategory.ToString(),
				0, //relatedUserId
				0, //relationType
				false, //onlyFilesWithoutDependency
				string.Empty,
				System.Data.IsolationLevel.ReadUncommitted);

			if (0 == dsf.FileList.Count)
				return fileData;

			// The location adapter for the first file's id supplies the raw bytes; fileDataInfo is
			// not used further.
			var fileDataLocation =
			FileDataLocations.FileDataLocationFactory.Get().GetFileDataLocationAdapter(dsf.FileList[0].FileID, out IpPbx.Configuration.Controller.Model.FileDataInfo fileDataInfo);
			fileData = fileDataLocation.GetFileData();
			// Stored data may be compressed; the row's FileSize is passed along to the
			// decompression.
			if (dsf.FileList[0].Compressed)
			{
				return SWConfigDataSharedLib.Helpers.FileHelper.DecompressData(fileData, dsf.FileList[0].FileSize);
			}
			else
			{
				return fileData;
			}
		}

		/// <summary>
		/// Calls the YealinkRps unregister via Fenvedor-> PowerCloud API
		/// </summary>
		/// <param name="trace">The trace.</param>
		/// <param name="device">The device.</param>
		/// <returns>System.Boolean.</returns>
		private static async Task<bool> YealinkRpsUnRegister(SWConfigDataSharedLib.Tracing.STraceInfo trace, UserLorveniaDevice device)
		{
			// Asks RPS whether the MAC is registered and unregisters it only if so. A
			// not-registered report counts as success. An AggregateException yields false, while
			// any other exception is traced and rethrown as a FaultException carrying a
			// TException.
			try
			{
				var dmg = new DMGlobalConfig();
				// The RPS client id comes from global configuration, falling back to the default
				// passed here. The provisioning URL is the same one placed in the device config.
				var clientId = dmg.ReadGlobalConfigItem("LORVENIA", "System", "RpsClientId", Guid.Empty, false).ToString();
				var provUrl = Provisioning.GetProvisioningUrl(null);

				// A single-device request with an empty type id; the register helper builds the
				// same shape.
				var registrationInfo = new DevicesRegistrationInfo(clientId, provUrl, new[] {
						new Device() {MacAddress = device.MacAddress,
								VendorId = "Yealink",
								TypeId = "" }
						});

				using (var registerPbxApi = new PbxRegisterApi(true))
				{
					if (!registerPbxApi.Connected)
					{
						// Thrown inside the try, so it reaches the general catch and leaves as a
						// FaultException.
						throw new SWConfigDataSharedLib.Exceptions.SSystemException("RPS Service is not available");
					}
					var result = await registerPbxApi.RpsGetDeviceRegistrationStatus("Yealink", "none", device.MacAddress);

					// Only an explicit false short-circuits; any other value goes on to the
					// unregister call.
					if (result.DeviceRegistered == false)
					{
						trace.Trace("EnableOpenVpnAction", "YealinkRpsUnRegister: Device is not registered.");
						trace.Trace("EnableOpenVpnAction", "YealinkRpsUnRegister: {0}", result.ToString());
						return true;
					}

					var delResult = await registerPbxApi.RpsUnregister(registrationInfo);
					trace.Trace("EnableOpenVpnAction", string.Format("YealinkRpsUnRegister: {0}", delResult.IsSuccessful == true));
					trace.Trace("EnableOpenVpnAction", "YealinkRpsUnRegister: {0}", delResult.ToString());

					// Only IsSuccessful equal to true counts as success.
					return delResult.IsSuccessful == true;
				}
			}
			catch (AggregateException exc)
			{
				var flatExc = exc.Flatten();
				foreach (var inner in exc.InnerExceptions)
				{
					trace.TraceError("EnableOpenVpnAction", "Failure on sending yealink rps unregister: {0} {1}", inner.GetType().Name, inner.Message);
				}
				trace.TraceException(flatExc, true);
				return false;
			}
			catch (Exception e)
			{
				trace.TraceError("EnableOpenVpnAction", "Failure on sending yealink rps unregister");
				trace.TraceException(e, true);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Calls the YealinkRps register via Fenvedor-> PowerCloud API
		/// </summary>
		/// <param name="trace">The trace.</param>
		/// <param name="device">The device.</param>
		/// <returns>System.Boolean.</returns>
		private static async Task<bool> YealinkRpsRegister(SWConfigDataSharedLib.Tracing.STraceInfo trace, UserLorveniaDevice device)
		{
			// Waits until RPS no longer reports the MAC as registered, then registers it with the
			// configured client id and provisioning URL. Unlike the unregister helper, every
			// exception ends in a false return.
			try
			{
				var dmg = new DMGlobalConfig();
				var clientId = dmg.ReadGlobalConfigItem("LORVENIA", "System", "RpsClientId", Guid.Empty, false).ToString();
				var provUrl = Provisioning.GetProvisioningUrl(null);
				var registrationInfo = new DevicesRegistrationInfo(clientId, provUrl, new[] {
						new Device() {MacAddress = device.MacAddress,
								VendorId = "Yealink",
								TypeId = "" }
						});

				using (var registerPbxApi = new PbxRegisterApi(true))
				{
					if (!registerPbxApi.Connected)
					{
						throw new SWConfigDataSharedLib.Exceptions.SSystemException("RPS Service is not available");
					}
					var result = await registerPbxApi.RpsGetDeviceRegistrationStatus("Yealink", "none", device.MacAddress);
					trace.Trace("EnableOpenVpnAction", "RpsGetDeviceRegistrationStatus: {0}", result.ToString());

					// Polls every 5 seconds while a status query succeeds and shows the device
					// registered; a failed query or a not-registered report ends the wait.
					// Example: registered, registered, then not registered gives two waits, about
					// 10 seconds, before RpsRegister.
					while (result.DeviceRegistered == true && result.IsSuccessful == true)
					{
						trace.Trace("EnableOpenVpnAction", "Wait");
						await Task.Delay(TimeSpan.FromSeconds(5));
						result = await registerPbxApi.RpsGetDeviceRegistrationStatus("Yealink", "none", device.MacAddress);
						trace.Trace("EnableOpenVpnAction", "RpsGetDeviceRegistrationStatus: {0}", result.ToString());

					}

					// Blocks with .Result inside the async method, so a failure arrives as
					// AggregateException and the first catch turns it into false.
					var resultRegister = registerPbxApi.RpsRegister(registrationInfo).Result;
					trace.Trace("EnableOpenVpnAction", string.Format("YealinkRpsRegister: {0}", resultRegister.IsSuccessful == true));
					trace.Trace("EnableOpenVpnAction", "YealinkRpsRegister: {0}", resultRegister.ToString());
					return resultRegister.IsSuccessful == true;
				}
			}
			catch (AggregateException exc)
			{
				var flatExc = exc.Flatten();
				foreach (var inner in exc.InnerExceptions)
				{
					trace.TraceError("EnableOpenVpnAction", "Failure on sending yealink rps register: {0} {1}", inner.GetType().Name, inner.Message);
				}
				trace.TraceException(flatExc, true);
				return false;
			}
			catch (Exception e)
			{
				trace.TraceError("EnableOpenVpnAction", "Failure on sending yealink rps register");
				trace.TraceException(e, true);
				return false;
			}
		}
	}

}
