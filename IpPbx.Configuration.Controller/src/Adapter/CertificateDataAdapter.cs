/*
 * Manages the OpenVPN public-key setup stored through IpPbxContext. A single configuration row
 * holds the root and server certificate thumbprints, the public endpoint id and the setup state,
 * and each user device may point at its own certificate row. Certificates are stored as
 * password-protected PFX blobs keyed by thumbprint, and the configuration supplies their password
 * through GetPassword. The server and device PEM getters create missing material on first use,
 * reissue a certificate signed by the stored root when it is within 30 days of expiry, and then
 * drop the replaced row. The revocation getter turns pending entries into serial numbers and
 * builds a CRL signed by the root. Each public method opens its own context, and all but
 * SetExpirationDateWhereMissing rethrow failures through HandleException.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using VelbeNo.Certificate;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using X509CertGenerator = VelbeNo.Certificate.X509CertGenerator;

namespace IpPbx.Configuration.Controller.Adapter {
	using Certificate = IpPbx.Configuration.Controller.Model.Certificate;
	using Model = IpPbx.Configuration.Model;

	public class CertificateDataAdapter : Common.Controller {
		public CertificateDataAdapter() { }

		public CertificateDataAdapter( string connectionString ) : base(connectionString) {
			ConnectionString = connectionString;
		}

		/// <summary>
		/// Looks up the stored blob by exact thumbprint and returns its raw bytes. When no row
		/// matches, it returns an empty array rather than null, so callers must test Length. If
		/// several rows share the thumbprint, the first one the query yields wins.
		/// </summary>
		public byte[] GetCertificateDataByThumbprint( string certificateThumbprint ) {
			try {
				using (IpPbxContext context = CreateContext()) {
					Certificate cert = context.Certificates.Where(x => x.CertificateThumbprint == certificateThumbprint).FirstOrDefault();
					if (cert != null) return cert.CertificateData;
					return new byte[0];
				}
			} catch (Exception exception) {
				throw HandleException(exception);
			}
		}
		#region OpenVPN Server 
		/// <summary>
		/// Writes the state onto the first configuration row found. Returns false when no
		/// configuration exists, and otherwise true only when SaveChanges reports at least one
		/// written row.
		/// </summary>
		public bool SetOpenVpnServerState( Model.Info.OpenVpnServerSetupState state ) {
			try {
				using (IpPbxContext context = CreateContext()) {
					OpenVpnConfiguration openVpnConfig = context.OpenVpnConfiguration.FirstOrDefault();
					if (openVpnConfig == null) return false;

					openVpnConfig.OpenVpnServerSetupState = state;
					return context.SaveChanges() > 0;
				}
			} catch (Exception exception) {
				throw HandleException(exception);
			}
		}

		public bool DeleteOpenVpnServerConfiguration() {
			try {
				using (IpPbxContext context = CreateContext()) {
					OpenVpnConfiguration openVpnConfig = context.OpenVpnConfiguration.FirstOrDefault();
					// Nothing configured counts as already deleted, so the call reports success.
					if (openVpnConfig == null)
						return true;

					// Every removal below is only staged. The single SaveChanges at the end
					// commits the certificates, revocation entries, endpoint, device resets and
					// configuration removal together.
					context.Certificates.RemoveRange(context.Certificates.Where(x => x.CertificateThumbprint == openVpnConfig.ServerCertThumbprint));
					context.Certificates.RemoveRange(context.Certificates.Where(x => x.CertificateThumbprint == openVpnConfig.RootCertThumbprint));
					// Device revocation entries are cleared along with the root that signs their
					// list.
					context.RevocationList.RemoveRange(context.RevocationList.Where(x => x.CertificateType == RevocationCertType.OpenVpnDevice));
					context.EndPoints.RemoveRange(context.EndPoints.Where(x => x.EndPointId == openVpnConfig.PublicEndpointId));

					// Each device holding a certificate loses both the certificate row and its
					// reference to it, and falls back to NoConfig. A later device PEM request then
					// finds an empty thumbprint and issues a fresh certificate.
					List<Model.Entities.UserLorveniaDevice> devices = context.UserLorveniaDevices.Where(x => !string.IsNullOrEmpty(x.OpenVpnDeviceCertThumbprint)).ToList();
					devices.ForEach(d => {
						context.Certificates.RemoveRange(context.Certificates.Where(x => x.CertificateThumbprint == d.OpenVpnDeviceCertThumbprint));
						d.OpenVpnDeviceCertThumbprint = null;
						d.OpenVpnConfigState = Model.Entities.OpenVpnDeviceState.NoConfig;
					});

					context.OpenVpnConfiguration.Remove(openVpnConfig);
					return context.SaveChanges() > 0;
				}
			} catch (Exception exception) {
				throw HandleException(exception);
			}
		}

		public Model.Info.OpenVpnServerSetupState GetOpenVpnServerSetupState() {
			try {
				using (IpPbxContext context = CreateContext()) {
					// With no configuration row, FirstOrDefault yields the enum's default value
					// instead of failing.
					return context.OpenVpnConfiguration.Select(x => x.OpenVpnServerSetupState).FirstOrDefault();
				}
			} catch (Exception exception) {
				throw HandleException(exception);
			}
		}

		public Model.Entities.EndPoint GetOpenVpnServerEndPoint() {
			try {
				using (IpPbxContext context = CreateContext()) {
					// Change tracking is switched off because this context only reads.
					context.Configuration.AutoDetectChangesEnabled = false;
					// With no configuration row, endpointId becomes 0, and the lookup returns
					// whatever endpoint has id 0, if any.
					int endpointId = context.OpenVpnConfiguration.Select(x => x.PublicEndpointId).FirstOrDefault();
					return context.EndPoints.FirstOrDefault(x => x.EndPointId == endpointId);
				}
			} catch (Exception exception) {
				throw HandleException(exception);
			}
		}


		/// <summary>
		/// Collect all certificates for the server `ovpn` file.
		/// Check cert expiry (<30 days) and renews the server certificate if needed.
		/// </summary>
		/// <param name="encryptionCertificate"></param>
		/// <param name="publicEndPoint"> Could be null. In that case does not update the existing record in DB. </param>
		/// <param name="validitySpanDays"> In case the server cert needs renewal, used to create new cert. </param>
		/// <param name="statusChanged"></param>
		/// <param name="pem"></param>
		/// <param name="thumbprint"></param>
		/// <param name="endpointChanged"></param>
		/// <returns></returns>
		public bool GetOpenVpnServerCertificatePem( X509Certificate2 encryptionCertificate, Model.Entities.EndPoint publicEndPoint, int validitySpanDays, out string pem, out string thumbprint, out bool statusChanged,
													out bool endpointChanged ) {
			try {
				using (IpPbxContext context = CreateContext()) {
					statusChanged = false;
					endpointChanged = false;
					// An existing row is reused, and a whole setup (root, server certificate,
					// endpoint) is created only when none exists. Creation needs a non-null
					// publicEndPoint, so a first call without one gets null here and returns
					// false.
					OpenVpnConfiguration openVpnConfig = context.OpenVpnConfiguration.FirstOrDefault() ?? CreateOpenVpnConfiguration(context, encryptionCertificate, publicEndPoint, validitySpanDays);
					if (openVpnConfig == null) {
						pem = string.Empty;
						thumbprint = null;
						return false;
					}

					if (publicEndPoint != null) {
						// Update also the endpoint in the db (if it has changed).
						Model.Entities.EndPoint publicEndpoint = context.EndPoints.FirstOrDefault(x => x.EndPointId == openVpnConfig.PublicEndpointId);
						// publicEndpoint (lower-case p) is the tracked row and publicEndPoint is
						// the caller's value. endpointChanged is true if port, host or protocol
						// differ, compared ordinally so case matters. Right after creation both
						// names refer to the same added entity, so endpointChanged stays false.
						if (publicEndpoint != null) {
							endpointChanged = publicEndpoint.Port != publicEndPoint.Port || string.CompareOrdinal(publicEndpoint.Host, publicEndPoint.Host) != 0
											  || string.CompareOrdinal(publicEndpoint.Protocol, publicEndPoint.Protocol) != 0;
							publicEndpoint.Host = publicEndPoint.Host;
							publicEndpoint.Port = publicEndPoint.Port;
							publicEndpoint.Protocol = publicEndPoint.Protocol;
							// The copy is saved even when nothing differs, in which case
							// SaveChanges has nothing to write.
							context.SaveChanges();
						}
					}


					X509Certificate2 rootCert;
					// The root PFX is needed both to sign a renewed server certificate and to go
					// into the exported chain, so without it nothing is returned.
					if (!GetOpenVpnRootCertificate(encryptionCertificate, context, openVpnConfig, out rootCert)) {
						pem = string.Empty;
						thumbprint = null;
						return false;
					}

					// Check the server cert expiration
					Certificate serverCert = context.Certificates.FirstOrDefault(x => x.CertificateThumbprint == openVpnConfig.ServerCertThumbprint);
					// Filling in a missing date here guarantees that ExpirationDate.Value below is
					// set whenever serverCert is non-null.
					if ((serverCert != null) && !serverCert.ExpirationDate.HasValue) {
						// Client certificates created in older versions do not have expiration date, so extract the date from the cert.
						X509Certificate2 certificate2 = new X509Certificate2(serverCert.CertificateData, openVpnConfig.GetPassword(encryptionCertificate),
							X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
						serverCert.ExpirationDate = certificate2.NotAfter;
						context.SaveChanges();
					}

					string removeThumpprint = null;
					// Example: a certificate expiring 20 days from today gives a date 10 days in
					// the past after subtracting 30, which is not later than today, so it is
					// renewed. One expiring 31 days out gives tomorrow and is kept.
					if ((serverCert != null) && serverCert.ExpirationDate.Value.Subtract(TimeSpan.FromDays(30)) <= DateTime.Today) {
						// Renew the server cert, if it expires in less than 30 days.
						CreateVpnServerCertificate(context, openVpnConfig, rootCert, openVpnConfig.GetPassword(encryptionCertificate), validitySpanDays);
						// The old thumbprint is remembered so that its row is removed at the end,
						// after the PEM has been built.
						removeThumpprint = serverCert.CertificateThumbprint;
					}

					// A missing server certificate row ends here with false. serverCert is still
					// the entity read before any renewal.
					if (serverCert?.ExpirationDate == null) {
						pem = string.Empty;
						thumbprint = null;
						return false;
					}

					// Re-read through the configuration's current thumbprint, which after a
					// renewal points at the newly issued certificate.
					serverCert = context.Certificates.FirstOrDefault(x => x.CertificateThumbprint == openVpnConfig.ServerCertThumbprint);
					if (serverCert == null) {
						pem = string.Empty;
						thumbprint = null;
						return false;
					}

					X509Certificate2 serverNew = new X509Certificate2(serverCert.CertificateData, openVpnConfig.GetPassword(encryptionCertificate), X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

					// The private key is cleared only on the in-memory root object before it is
					// handed to the export; the stored PFX keeps its key.
					rootCert.PrivateKey = null;
					// pem holds the root from the chain list plus the server certificate.
					// thumbprint is the server certificate's, whether new or unchanged.
					pem = X509CertGenerator.ExportPem(new List<X509Certificate2> { rootCert }, serverNew);
					thumbprint = serverNew.Thumbprint;

					// statusChanged tells the caller that the state moved to ConfReady during this
					// call.
					if (openVpnConfig.OpenVpnServerSetupState != Model.Info.OpenVpnServerSetupState.ConfReady) {
						openVpnConfig.OpenVpnServerSetupState = Model.Info.OpenVpnServerSetupState.ConfReady;
						statusChanged = true;
					}

					if (string.IsNullOrEmpty(removeThumpprint))
						return true;

					context.Certificates.RemoveRange(context.Certificates.Where(x => x.CertificateThumbprint == removeThumpprint));
					context.SaveChanges();
					return true;
				}
			} catch (Exception exception) {
				throw HandleException(exception);
			}
		}

		/// <summary>
		/// Loads the root named by the configuration from its PFX, unlocked with the configuration
		/// password. Returns false with a null certificate when no row has that thumbprint.
		/// </summary>
		private static bool GetOpenVpnRootCertificate( X509Certificate2 encryptionCertificate, IpPbxContext context, OpenVpnConfiguration openVpnConfig, out X509Certificate2 rootCert ) {
			Certificate rootCertData = context.Certificates.FirstOrDefault(x => x.CertificateThumbprint == openVpnConfig.RootCertThumbprint);
			if (rootCertData == null) {
				rootCert = null;
				return false;
			}

			rootCert = new X509Certificate2(rootCertData.CertificateData, openVpnConfig.GetPassword(encryptionCertificate),
				X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
			return true;
		}


		/// <summary>
		/// Collect all certificates for the client `ovpn` file.
		/// Check cert expiry (<30 days) and renews the device certificate if needed.
		/// Device's CN is set to the hardware ID.
		/// </summary>
		/// <param name="encryptionCertificate"></param>
		/// <param name="validitySpanDays"> In case the device cert needs renewal, used to create new cert. </param>
		/// <param name="device"></param>
		/// <param name="chainPem"></param>
		/// <param name="certPem"></param>
		/// <param name="keyPem"></param>
		/// <param name="thumbprint"></param>
		/// <param name="serial"></param>
		/// <returns></returns>
		public bool GetOpenVpnDeviceCertificatePem( X509Certificate2 encryptionCertificate, int validitySpanDays, Model.Entities.UserLorveniaDevice device,
													out string chainPem, out string certPem, out string keyPem, out string thumbprint, out string serial ) {
			try {
				using (IpPbxContext context = CreateContext()) {
					// All outputs start empty, so every false return leaves them as empty strings.
					serial = string.Empty;
					chainPem = string.Empty;
					certPem = string.Empty;
					keyPem = string.Empty;
					thumbprint = string.Empty;
					OpenVpnConfiguration openVpnConfig = context.OpenVpnConfiguration.FirstOrDefault();
					if (openVpnConfig == null)
						return false;

					X509Certificate2 rootCert;
					if (!GetOpenVpnRootCertificate(encryptionCertificate, context, openVpnConfig, out rootCert))
						return false;

					X509Certificate2 cert;
					// A device without a certificate reference has one issued and saved now;
					// otherwise the stored one is loaded.
					if (string.IsNullOrEmpty(device.OpenVpnDeviceCertThumbprint))
						cert = CreateVpnDeviceCertificate(context, device, rootCert, openVpnConfig.GetPassword(encryptionCertificate), validitySpanDays);
					else {
						cert = GetVpnDeviceCertificate(context, device, openVpnConfig.GetPassword(encryptionCertificate));
					}

					// A reference whose row is gone yields null and a false result, and no
					// replacement is issued in that case.
					if (cert == null)
						return false;

					// The serial is read before the renewal check, so after a renewal it holds the
					// serial of the certificate that was replaced.
					serial = cert.GetSerialNumberString();

					string removeThumbprint = null;
					// Example: a certificate ending 29 days from today falls before today plus 30
					// and is reissued; one ending 31 days out is kept.
					if (cert.NotAfter < DateTime.Today.AddDays(30)) {
						removeThumbprint = cert.Thumbprint;
						cert = CreateVpnDeviceCertificate(context, device, rootCert, openVpnConfig.GetPassword(encryptionCertificate), validitySpanDays);
					}

					if (cert == null) {
						return false;
					}

					rootCert.PrivateKey = null;
					thumbprint = cert.Thumbprint;
					// certPem holds only the device certificate, chainPem only the root, and
					// keyPem the device's private key.
					certPem = X509CertGenerator.ExportPem(new List<X509Certificate2>(), cert);
					chainPem = X509CertGenerator.ExportPem(new List<X509Certificate2>(), rootCert, false);
					keyPem = X509CertGenerator.ExportKeyPem(cert);

					if (string.IsNullOrEmpty(removeThumbprint))
						return true;

					// The replaced certificate's row is removed last, after all PEM text has been
					// built from the new one.
					context.Certificates.RemoveRange(context.Certificates.Where(x => x.CertificateThumbprint == removeThumbprint));
					context.SaveChanges();
					return true;
				}
			} catch (Exception ex) {
				throw HandleException(ex);
			}
		}
		#endregion OpenVPN
		#region Revocation list


		/// <summary>
		/// Returns all certificates which should be revoked and deletes certificates which are listed by serial number.
		/// </summary>
		/// <param name="count"></param>
		/// <returns></returns>
		public string GetRevocationListPem( X509Certificate2 encryptionCertificate, out int count ) {
			try {
				count = 0;
				List<byte[]> serials = new List<byte[]>();
				using (IpPbxContext context = CreateContext()) {
					OpenVpnConfiguration openVpnConfig = context.OpenVpnConfiguration.FirstOrDefault();
					if (openVpnConfig == null)
						return string.Empty;

					// This password unlocks the device PFX blobs whose serial still has to be
					// read.
					string oldPassword = openVpnConfig.GetPassword(null);

					List<RevocationListEntry> revocationList = context.RevocationList.Where(x => x.CertificateType == RevocationCertType.OpenVpnDevice).ToList();
					bool dirty = false;
					foreach (RevocationListEntry revocationEntry in revocationList) {
						// Entries that already carry a serial are used as they are. Entries with
						// only a thumbprint are converted once here.
						if (revocationEntry.Serial == null) {
							// Setup revocation list entry to serial number.
							Certificate certData = context.Certificates.FirstOrDefault(x => x.CertificateThumbprint == revocationEntry.Thumbprint);
							if (certData == null) {
								// Not serialized but also not found -> missing device?
								continue;
							}

							X509Certificate2 cert = new X509Certificate2(certData.CertificateData, oldPassword, X509KeyStorageFlags.Exportable);
							// GetSerialNumber returns the serial least significant byte first, so
							// reversing stores it big-endian; for example, bytes 0x34 0x12 become
							// 0x12 0x34. The certificate row is then deleted, and the serial is
							// all that remains of that device certificate.
							revocationEntry.Serial = cert.GetSerialNumber().Reverse().ToArray();
							context.Certificates.Remove(certData);
							dirty = true;
						}


						// Entries skipped above never reach this list, so count covers only the
						// entries that have a serial.
						serials.Add(revocationEntry.Serial);
					}

					// Serial conversions are committed before the root is loaded, so they persist
					// even if the root is missing and an empty string is returned.
					if (dirty) context.SaveChanges();

					X509Certificate2 rootCert;
					if (!GetOpenVpnRootCertificate(encryptionCertificate, context, openVpnConfig, out rootCert)) {
						return string.Empty;
					}

					// Create the file for revoked certificates.
					string revocationListPem = X509CertGenerator.ExportCrlPem(rootCert, serials);
					// Producing a list marks the server as ConfReady, and that change is saved
					// here.
					openVpnConfig.OpenVpnServerSetupState = Model.Info.OpenVpnServerSetupState.ConfReady;
					context.SaveChanges();

					count = serials.Count;
					return revocationListPem;
				}
			} catch (Exception ex) {
				throw HandleException(ex);
			}
		}

		/// <summary>
		/// Create the root and the server certificates.
		/// </summary>
		private static OpenVpnConfiguration CreateOpenVpnConfiguration( IpPbxContext context, X509Certificate2 encryptionCertificate, Model.Entities.EndPoint publicEndPoint, int validitySpanDays ) {
			// Without an endpoint no setup can be created, and the caller receives null.
			if (publicEndPoint == null)
				return null;
			// A random 30-character password without special characters protects every PFX blob of
			// this setup. The configuration keeps it via SetPassword with the encryption
			// certificate.
			string password = SWConfigDataSharedLib.Security.SRandomPassword.GenerateWithoutSpecialCharacters(30);
			OpenVpnConfiguration config = new OpenVpnConfiguration();
			config.SetPassword(encryptionCertificate, password);

			// The root and server certificates are created first. The server step's SaveChanges
			// stores both certificate rows while the configuration itself is not yet added to the
			// context.
			CreateVpnRootCertificate(context, config, password, validitySpanDays);

			Model.Entities.EndPoint endPoint = context.EndPoints.Add(publicEndPoint);
			// The endpoint is saved before its EndPointId is read, so the configuration links to
			// the stored key. The configuration is then added and saved.
			context.SaveChanges();

			config.PublicEndpointId = endPoint.EndPointId;
			context.OpenVpnConfiguration.Add(config);
			context.SaveChanges();

			return config;
		}

		/// <summary>
		/// Creates the root with a localized common name and organization, and stores it as a
		/// password-protected PFX under its thumbprint. It then records that thumbprint on the
		/// configuration and issues the server certificate signed by the root.
		/// </summary>
		private static void CreateVpnRootCertificate( IpPbxContext context, OpenVpnConfiguration config, string password, int validitySpanDays ) {
			X509CertGenerator generator = new X509CertGenerator();
			generator.SetDistinguishedNames(SWConfigDataSharedLib.Globalization.SResourceManager.Localize(SWConfigDataSharedLib.Globalization.SStringResources.Certificate_Common_1), string.Empty,
				string.Empty, string.Empty, SWConfigDataSharedLib.Globalization.SResourceManager.Localize(SWConfigDataSharedLib.Globalization.SStringResources.Certificate_Organization),
				string.Empty);
			X509Certificate2 rootCertificate = generator.CreateRootCert(X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

			string rootCertThumbprint = rootCertificate.Thumbprint;

			Certificate rootCertData = new Certificate { CertificateThumbprint = rootCertificate.Thumbprint, CertificateData = rootCertificate.Export(X509ContentType.Pfx, password), ExpirationDate = rootCertificate.NotAfter};

			context.Certificates.Add(rootCertData);

			config.RootCertThumbprint = rootCertThumbprint;

			CreateVpnServerCertificate(context, config, rootCertificate, password, validitySpanDays);
		}

		/// <summary>
		/// Used both for first setup and for renewal. DateTime.Now.Ticks in the common name gives
		/// each issued server certificate a distinct subject.
		/// </summary>
		private static void CreateVpnServerCertificate( IpPbxContext context, OpenVpnConfiguration config, X509Certificate2 vpnRootCertificate, string password, int validitySpanDays ) {
			X509CertGenerator generator = new X509CertGenerator();
			generator.SetDistinguishedNames($"{SWConfigDataSharedLib.Globalization.SResourceManager.Localize(SWConfigDataSharedLib.Globalization.SStringResources.Certificate_Server_1)}_{DateTime.Now.Ticks}", string.Empty,
				string.Empty, string.Empty, SWConfigDataSharedLib.Globalization.SResourceManager.Localize(SWConfigDataSharedLib.Globalization.SStringResources.Certificate_Organization),
				string.Empty);
			generator.ValiditySpan = TimeSpan.FromDays(validitySpanDays);
			// The true argument sets this apart from the device path, which passes false to the
			// same generator call.
			X509Certificate2 serverCertificate = generator.CreateOpenVpnCert(vpnRootCertificate, true, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

			string serverCertThumbprint = serverCertificate.Thumbprint;
			Certificate certificate = new Certificate { CertificateThumbprint = serverCertThumbprint, CertificateData = serverCertificate.Export(X509ContentType.Pfx, password), ExpirationDate = serverCertificate.NotAfter};

			// Remove all the old certs on the same relative parameters as config.
			if (!string.IsNullOrEmpty(config.ServerCertThumbprint))
				context.Certificates.RemoveRange(context.Certificates.Where(x => x.CertificateThumbprint == config.ServerCertThumbprint));
			// Adding the new row, removing the old one and repointing ServerCertThumbprint all go
			// into the same SaveChanges. On first setup there is no old row to remove.
			context.Certificates.Add(certificate);

			config.ServerCertThumbprint = serverCertThumbprint;
			context.SaveChanges();
		}

		/// <summary>
		/// Issues a device certificate signed by the root, valid for validitySpanDays. Its common
		/// name joins a localized prefix, the device HardwareId and the current ticks, so each
		/// reissue for one device gets a distinct name.
		/// </summary>
		private static X509Certificate2 CreateVpnDeviceCertificate( IpPbxContext context, Model.Entities.UserLorveniaDevice device, X509Certificate2 vpnRootCertificate, string password, int validitySpanDays ) {
			string commonName = $"{SWConfigDataSharedLib.Globalization.SResourceManager.Localize(SWConfigDataSharedLib.Globalization.SStringResources.Certificate_User_1)}_{device.HardwareId}_{DateTime.Now.Ticks}";

			X509CertGenerator generator = new X509CertGenerator();
			generator.SetDistinguishedNames(commonName, string.Empty,
				string.Empty, string.Empty, SWConfigDataSharedLib.Globalization.SResourceManager.Localize(SWConfigDataSharedLib.Globalization.SStringResources.Certificate_Organization),
				string.Empty);
			generator.ValiditySpan = TimeSpan.FromDays(validitySpanDays);
			X509Certificate2 deviceCertificate = generator.CreateOpenVpnCert(vpnRootCertificate, false, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

			string deviceCertThumbprint = deviceCertificate.Thumbprint;
			Certificate certificate = new Certificate { CertificateThumbprint = deviceCertThumbprint, CertificateData = deviceCertificate.Export(X509ContentType.Pfx, password), ExpirationDate = deviceCertificate.NotAfter };

			// Remove all the old certs on the same relative parameters as config.
			if (!string.IsNullOrEmpty(device.OpenVpnDeviceCertThumbprint))
				context.Certificates.RemoveRange(context.Certificates.Where(x => x.CertificateThumbprint == device.OpenVpnDeviceCertThumbprint));

			// The device is repointed to the new thumbprint before saving, and the old row was
			// staged for removal above.
			device.OpenVpnDeviceCertThumbprint = deviceCertThumbprint;
			context.Certificates.Add(certificate);
			context.SaveChanges();

			return deviceCertificate;
		}

		/// <summary>
		/// Loads the device's current PFX with the configuration password, or returns null when its
		/// row is gone.
		/// </summary>
		private static X509Certificate2 GetVpnDeviceCertificate( IpPbxContext context, Model.Entities.UserLorveniaDevice device, string password ) {
			Certificate certData = context.Certificates.FirstOrDefault(x => x.CertificateThumbprint == device.OpenVpnDeviceCertThumbprint);
			if (certData == null)
				return null;
			return new X509Certificate2(certData.CertificateData, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
		}
		#endregion revocation list

		/// <summary>
		/// Returns all devices which have been configured for OpenVPN but expire in the next 30 days.
		/// Client must then start the renewal process by generating a new OVPN config file.
		/// </summary>
		/// <returns></returns>
		public List<string> GetRenewalDevices() {
			try {
				using (IpPbxContext context = CreateContext()) {
					// The limit is midnight 30 days ahead. Certificates without an ExpirationDate
					// never match, so undated ones stay out until SetExpirationDateWhereMissing
					// fills them in.
					DateTime expirationLimit = DateTime.Today.AddDays(30);
					// Only devices in ConfigSent qualify. The join runs in the database, and only
					// each device's HardwareId is kept after the results are materialized.
					return
						(from cert in context.Certificates
										   join device in context.UserLorveniaDevices on cert.CertificateThumbprint equals device.OpenVpnDeviceCertThumbprint
										   where device.OpenVpnConfigState == Model.Entities.OpenVpnDeviceState.ConfigSent 
											&& cert.ExpirationDate.HasValue && cert.ExpirationDate < expirationLimit
										   select new { Cert = cert, Device = device })
							.ToList().Select(x => x.Device.HardwareId).ToList();
				}
			} catch (Exception exception) {
				throw HandleException(exception);
			}
		}

		/// <summary>
		/// Backfills ExpirationDate from the PFX NotAfter for the root, the server and every device
		/// certificate that lacks it. Returns false when there is no configuration or nothing to
		/// fill.
		/// </summary>
		public bool SetExpirationDateWhereMissing(out string error) {
			try {
				error = string.Empty;
				using (IpPbxContext context = CreateContext()) {
					OpenVpnConfiguration openVpnConfig = context.OpenVpnConfiguration.FirstOrDefault();
					if (openVpnConfig == null) return false;

					List<Certificate> certsToCheck = context.Certificates.Where(
						x => (x.CertificateThumbprint == openVpnConfig.RootCertThumbprint || x.CertificateThumbprint == openVpnConfig.ServerCertThumbprint) && !x.ExpirationDate.HasValue).ToList();
					certsToCheck.AddRange(context.Certificates.Where(x => !x.ExpirationDate.HasValue && context.UserLorveniaDevices
																												.Where(d => d.OpenVpnDeviceCertThumbprint != null)
																												.Select(d => d.OpenVpnDeviceCertThumbprint)
																												.Contains(x.CertificateThumbprint)
						).ToList());
					if (certsToCheck.Count == 0) return false;

					string psswd = openVpnConfig.GetPassword(null);
					certsToCheck.ForEach(c => {
						// Client certificates created in older versions do not have expiration date, so extract the date from the cert.
						X509Certificate2 certificate2 = new X509Certificate2(c.CertificateData, psswd, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
						c.ExpirationDate = certificate2.NotAfter;
					});

					context.SaveChanges();
					return true;
				}
			} catch (Exception exc) {
				// Unlike the other public methods, this one reports failures through error and a
				// false result instead of rethrowing them.
				error = exc.GetType().Name + ": " + exc.Message + " Stack: " + exc.StackTrace;
				return false;
			}
		}

		/// <summary>
		/// Used to restore all device on cloud reference when this new (external PBX) becomes this device's home reference.
		/// </summary>
		/// <returns></returns>
		public List<string> GetAllOpenVpnDevices() {
			try {
				using (IpPbxContext context = CreateContext()) {
					// Lists the HardwareId of every device whose state is ConfigSent, without
					// looking at certificate dates.
					return context.UserLorveniaDevices.Where(x => x.OpenVpnConfigState == Model.Entities.OpenVpnDeviceState.ConfigSent).ToList().Select(x => x.HardwareId).ToList();
				}
			} catch (Exception exception) {
				throw HandleException(exception);
			}
		}
	}
}
