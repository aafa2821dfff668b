/*
 * Starts and stops an in-process configuration data store host for tests, wiring database
 * connection strings, HTTP URL reservations, a self-signed SSL certificate, admin user setup and
 * WCF/REST service hosting on the local machine. Static Start and Stop drive a single lazily
 * created TestAdapter instance: Start applies shared WCFHosting settings, then calls _Start once,
 * which runs setup in a fixed order before opening endpoints. Stop reverses this by stopping the
 * hosts and background managers and then clearing the connection strings. The port properties read
 * the singleton, so they are only usable after Start has run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using VelbeNo.Certificate;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Model.Entities;
using IpPbxCDSSharedServiceLib.Services;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Extensions;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Security;
using RenviLix.Security.WCF;
using RenviLix.Server;
using RenviLix.WebServices;

namespace ConfigDataStoreService
{
    public enum TransportProtocol
    {
        HTTP,
        TCP,
        Both
    }
    
	public class TestAdapter
    {

        #region Service methods
        /// <summary>
        /// Holds the running WCF host; _Start stops and replaces any previous instance, and _Stop
        /// stops it without clearing the field.
        /// </summary>
        public WCFHosting _wcfHosting = null;

        public static void Start (System.Security.Cryptography.X509Certificates.X509Certificate2 serviceCertificate, SDBConnection connection, int tcpPort, int httpPort, int httpPublicPort, int httpLorveniaPort)
        {
			// The instance is created once and reused across Start/Stop cycles, so its port fields
			// keep the last started values.
			if (_singleton == null)
            {
				_singleton = CreateTestDataAdapter();
			}

			// These static WCFHosting settings are reassigned on every call, even when already
			// running, before the early return below.
			EncryptionCertificateProvider.SetDefaultCertificate (serviceCertificate);
			WCFHosting.ServiceCertificate = serviceCertificate;
			WCFHosting.UserNameValidator = new SWCFUserNameValidator ();
			WCFHosting.JasonWebTokenValidator = new JasonWebTokenValidator();
			WCFHosting.ServiceAuthenticationManager = new WebServiceAuthenticationManager ();
			WCFHosting.LorveniaAddressWithPinAuthenticationManager = new LorveniaProvisioningAuthenticationManager();
			WCFHosting.LorveniaCertificateAuthenticationManager = new LorveniaProvisioningCertificateAuthenticationManager();
			WCFHosting.LorveniaInternalWithUserPinAuthenticationManager = new LorveniaDeviceAuthenticationManager();
			WCFHosting.NamedPipesAuthenticationManager = new NamedPipesAuthenticationManager();
			WCFHosting.LorveniaDeviceCertificateValidator = new LorveniaDeviceCertificateValidator ();
			WCFHosting.tTcpAdminReceiveTimeout = TimeSpan.FromMinutes (30);
			WCFHosting.tTcpReceiveTimeout = TimeSpan.FromMinutes (30);

			// A second Start while running only refreshes the settings above and does not restart
			// hosting or change the stored ports.
			if (_isRunning)
				return;

			_singleton._Start (connection, tcpPort, httpPort, httpPublicPort, httpLorveniaPort);

			// Ports are stored after _Start returns, so if _Start throws, the previous values (or
			// the field defaults) remain and _isRunning stays false.
			_singleton._tcpPort = tcpPort;
			_singleton._httpPort = httpPort;
			_singleton._httpPublicPort = httpPublicPort;
			_singleton._httpLorveniaPort = httpLorveniaPort;

			_isRunning = true;
        }
		
		public static void Stop()
		{
			// Requires an earlier Start, since _singleton is only assigned there; calling Stop
			// first dereferences null.
			_singleton._Stop ();
			_isRunning = false;
		}

		private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new SWConfigDataSharedLib.Tracing.STraceInfo (SWConfigDataSharedLib.Tracing.TraceModules.CDS_SERVICE, typeof(TestAdapter));
		private static TestAdapter _singleton = null;
		private static bool _isRunning = false;
		/// <summary>
		/// Field defaults only apply until Start overwrites them with the caller's ports.
		/// </summary>
		private int _tcpPort = 9094;
        private int _httpPort = 9100;
        private int _httpPublicPort = 9100;
        private int _httpLorveniaPort = 9100;

		/// <summary>
		/// Builds the singleton, and when construction fails on a configuration error, traces it,
		/// deletes the configuration file that failed to load and tries once more.
		/// </summary>
		private static TestAdapter CreateTestDataAdapter()
		{
			try
			{
				return new TestAdapter ();
			}
			catch (TypeInitializationException ex)
			{
				ClassTrace.TraceException (ex);

				// A configuration error raised while a type is initialized arrives wrapped, so the
				// inner exception is checked for the file name to delete.
				ConfigurationErrorsException cex = ex.InnerException as ConfigurationErrorsException;
                if (cex != null)
				{
					ClassTrace.Trace ("DeleteConfigFile", cex.Filename ?? "");
					File.Delete (cex.Filename);
				}

				// The retry sits outside the try, so a second failure propagates to Start.
				return new TestAdapter ();
			}
			catch (ConfigurationErrorsException ex)
			{
				ClassTrace.TraceException (ex);
				ClassTrace.Trace ("DeleteConfigFile", ex.Filename ?? "");
				File.Delete (ex.Filename);
				return new TestAdapter ();
			}
			catch (Exception ex)
			{
				ClassTrace.TraceException (ex);
				// Other failures are only traced before the single retry.
				return new TestAdapter ();
			}
		}
		public static bool IsRunning
		{
			get { return _isRunning; }
		}
		/// <summary>
		/// This and the following port properties read the singleton and throw before the first
		/// Start.
		/// </summary>
		public static int TcpPort
		{
			get { return _singleton._tcpPort; }
		}
		public static int HttpPort
		{
			get { return _singleton._httpPort; }
		}
		public static int HttpPublicPort
		{
			get { return _singleton._httpPublicPort; }
		}
		public static int HtppLorveniaPort
        {
			get { return _singleton._httpLorveniaPort; }
		}

		/// <summary>
		/// Runs the whole startup sequence; connection strings are set first because every later
		/// step reads the database, and the hosts start only after URLs, certificates and admin
		/// data are in place.
		/// </summary>
		private void _Start (SDBConnection connection, int tcpPort, int httpPort, int httpPublicPort, int httpLorveniaPort)
		{
			ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, errors) => { return true; };

			// Restarting in the same instance first stops the old host so its ports are free for
			// the new one.
			if (_wcfHosting != null)
            {
				_wcfHosting.Stop ();
				_wcfHosting = null;
            }

            RenviLix.Server.LdapPhonebookSync.LdapGlobalPhonebookCache.Disabled = true;

			ClassTrace.Trace ("Start", "DBconnection: " + connection.ConnectionString(true));
			// The same connection string is pushed into three separate holders so each library
			// reads the same database.
			ConnectionManager.SetConnectionString (connection.ConnectionString(true));
			IpPbx.Web.Controller.Common.ConnectionManager.SetConnectionString (connection.ConnectionString(true));
			SWConfigDataLib.Config.DBConfig.setDBConnectionString(connection.ConnectionString(true));
			
            LoadSettingsSync.GetWSLibSettings();

			// test code for user credential migration
			new LoginDataAdapter().MigrateUserCredentials("velvodex.net", out var sipCredentials);
			// Each migrated SIP credential is written through a single UserDataAdapter.
			var userDa = new UserDataAdapter();
			sipCredentials.ForEach(x => userDa.PutSipCredentials(x));

			// URL reservations and certificate bindings must exist before the HTTP endpoints below
			// are opened.
			AddUrlAndSslCertificate (httpPort, httpPublicPort, httpLorveniaPort);

			var localCurrentUser = new GenericIdentity (WindowsIdentity.GetCurrent ().Name);

			// Makes the Windows account running this process an admin with the
			// "IpPbxAdministrator" profile; a failure there is rethrown and aborts the start.
			AddAdminWindowsUser (connection.ConnectionString(false), localCurrentUser.Name, false, "IpPbxAdministrator");

			CheckStaticConfiguration(connection.ConnectionString(false));

			SWConfigDataSharedLib.Config.SPerformanceCounterManager.Setup (SWConfigDataSharedLib.Config.SPerformanceCounterManager.PerformanceCounterCategory.Global);
			SWConfigDataSharedLib.Config.SPerformanceCounterManager.Setup (SWConfigDataSharedLib.Config.SPerformanceCounterManager.PerformanceCounterCategory.Local);

			// Collects every endpoint definition; the initial capacity of 20 is only a size hint.
			var bindConfigs = new List<IpPbxCDSSharedServiceLib.Services.WCFHosting.ServiceBindConfig>(20);
			ConfigDataStore.AddWcfWindowsLoginServices(bindConfigs, false);

			var setupServiceConfig = new IpPbxCDSSharedServiceLib.Services.WCFHosting.ServiceBindConfig(typeof(CSetupFacadeImpl), typeof(RenviLix.WebServices.Interfaces.ISetupFacade), false, true, false, WCFHosting.tTcpReceiveTimeout);
			setupServiceConfig.AuthentificationType = IpPbxCDSSharedServiceLib.Services.WCFHosting.AuthentificationType.Default;
			bindConfigs.Add(setupServiceConfig);

			var loginServiceConfig = new IpPbxCDSSharedServiceLib.Services.WCFHosting.ServiceBindConfig(typeof(CLoginImpl), typeof(RenviLix.WebServices.Interfaces.ILogin), false, true, false, WCFHosting.tTcpReceiveTimeout);
			loginServiceConfig.AuthentificationType = IpPbxCDSSharedServiceLib.Services.WCFHosting.AuthentificationType.Default;
			bindConfigs.Add(loginServiceConfig);

			// Same implementation and contract as the login service above, but exposed with
			// named-pipe authentication.
			var legacyLogin = new IpPbxCDSSharedServiceLib.Services.WCFHosting.ServiceBindConfig(typeof(CLoginImpl), typeof(RenviLix.WebServices.Interfaces.ILogin), false, true, false, WCFHosting.tTcpReceiveTimeout);
			legacyLogin.AuthentificationType = IpPbxCDSSharedServiceLib.Services.WCFHosting.AuthentificationType.NamedPipes;
			bindConfigs.Add(legacyLogin);

			var pmServiceConfig = new IpPbxCDSSharedServiceLib.Services.WCFHosting.ServiceBindConfig(typeof(RenviLix.PresMgr.WCFPresenceManagerFacadeImpl), typeof(IpPbxCDSSharedServiceLib.CDS.IWCFPresenceManagerFacade), true, false, false, WCFHosting.tTcpReceiveTimeout);
			bindConfigs.Add(pmServiceConfig);

			ConfigDataStore.AddWCFServices(bindConfigs, false);
			ConfigDataStore.AddRestServices(bindConfigs, false, httpPort, httpPublicPort, httpLorveniaPort);
            

			// Every endpoint, including those added by ConfigDataStore, is bound to the loopback
			// address.
			foreach (var bindConfig in bindConfigs)
				bindConfig.MachineName = "127.0.0.1";

            // Hosting uses the given TCP port and a fixed port 8084.
            _wcfHosting = new IpPbxCDSSharedServiceLib.Services.WCFHosting(bindConfigs.ToArray(), "ConfigDatastore", tcpPort, 8084);
            _wcfHosting.Start(false);

			// A failing push notification endpoint is traced but does not stop the remaining
			// managers from starting.
			try
			{
				RenviLix.WebSockets.PushNotificationEndpoint.Start();
			}
			catch (Exception ex)
            {
				ClassTrace.TraceError("Starting PushNotificationEndpoint failed!");
				ClassTrace.TraceException(ex);
            }

            RenviLix.ChangeManagement.ChangeManager.Start();
			RenviLix.Server.FileUploadManager.Start ();
			RenviLix.Server.UserFileQuotas.Get ().LoadAll ();
			RenviLix.Async.CallEntryManager.Start ();
			RenviLix.Server.SystemPhones.Provisioning.OnServiceStart();
			RenviLix.Server.UserSync.FederatedIdentityImporter.Reset("IntegrationTest", true, false);
		}
        /// <summary>
        /// Stops hosting and background managers, then clears the connection strings so nothing
        /// started later reuses the old database.
        /// </summary>
        private void _Stop()
        {
			_wcfHosting?.Stop();
			RenviLix.Server.FileUploadManager.Stop();
			RenviLix.Async.CallEntryManager.Stop();
			RenviLix.Server.SystemPhones.OpnVpnProvisioning.Stop();
			RenviLix.ChangeManagement.ChangeManager.Stop(); 
			RenviLix.WebSockets.PushNotificationEndpoint.Stop();

			ConnectionManager.SetConnectionString("");
			IpPbx.Web.Controller.Common.ConnectionManager.SetConnectionString ("");
			SWConfigDataLib.Config.DBConfig.setDBConnectionString("");
		}

		/// <summary>
		/// Deletes the URL reservation only when it is registered, so absent entries are skipped
		/// rather than treated as errors.
		/// </summary>
		private static void CleanUp (string baseUrl, int port, bool ssl)
		{
			string resultMessage;
			if (SWConfigDataSharedLib.Config.HttpConfig.IsUrlRegistered (ssl, baseUrl, port, out resultMessage))
				SWConfigDataSharedLib.Config.HttpConfig.UrlDeleteRegisteration (ssl, baseUrl, port, out resultMessage);
		}

		/// <summary>
		/// Inserts the machine's DNS host name at index 0 of the caller's list, so that name is
		/// checked and written first.
		/// </summary>
		private static void CompleteFqdnCollection(List<string> fqdnCollection)
		{
			string name = String.Empty;
			try
			{
				name = Dns.GetHostEntry(System.Environment.MachineName).HostName;
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("AddUrlAndSslCertificate", "Cannot get FQDN of this machine: {0}", ex.Message);
				name = SResourceManager.Localize(SStringResources.No_License);
			}
			fqdnCollection.Insert(0, name);
		}


		/// <summary>
		/// Three independent try blocks run in turn: failed cleanup still lets registration run,
		/// and failed registration still lets the certificate step run.
		/// </summary>
		private static void AddUrlAndSslCertificate(int port, int publicPort, int lorveniaPort)
		{
			// Without a stored remote connector configuration an empty one is used, so the name
			// list may hold only the local host name.
			var remConf = (new RemoteConnectorDataAdapter()).GetRemoteConnectorConfig(false);
			if (remConf == null)
            {
				remConf = new RemoteConnectorConfig();
			}
			var fqdnCollection = remConf.GetFqdnList();

			CompleteFqdnCollection(fqdnCollection);

			var localCurrentUser = new NTAccount (WindowsIdentity.GetCurrent ().Name);

			const string baseUrl = "ippbx";

			////Cleanup
			try
			{
				// Reservations are removed for fixed ports 9100 and 9101, the given ports, and
				// both names "ippbx" and "cirrus"; the lorvenia port is cleared with and without
				// SSL.
				CleanUp (baseUrl, 9100, true);
				CleanUp (baseUrl, 9101, true);
				CleanUp (baseUrl, port, true);
				CleanUp (baseUrl, publicPort, true);
				CleanUp (baseUrl, lorveniaPort, false);
				CleanUp (baseUrl, lorveniaPort, true);

				CleanUp ("cirrus", 9100, true);
				CleanUp ("cirrus", 9101, true);
				CleanUp ("cirrus", port, true);
				CleanUp ("cirrus", publicPort, true);
				CleanUp ("cirrus", lorveniaPort, false);
				CleanUp ("cirrus", lorveniaPort, true);
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError ("AddUrlAndSslCertificate", "CleanUp Failes");
				ClassTrace.TraceException (ex);
			}

			//Register all ports in urlacl
			try
			{
				// Only "ippbx" is registered again; the lorvenia port is registered without SSL
				// and gets no certificate below.
				AddUrlAcl (port, localCurrentUser, baseUrl, true);
				AddUrlAcl (publicPort, localCurrentUser, baseUrl, true);
				AddUrlAcl (lorveniaPort, localCurrentUser, baseUrl, false);
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError ("AddUrlAndSslCertificate", "add urlacl {0} failed", port);
				ClassTrace.TraceException (ex);
			}

            //Register certificates
			try
			{
				Guid dummy;
				string info;
				// Reads the certificate already bound to the main HTTP port; the returned Guid is
				// not used.
				var sslCertificate = SWConfigDataSharedLib.Config.HttpConfig.GetSslCertificate(port, out dummy, out info);

				sslCertificate = CheckExistingCertificate(fqdnCollection, sslCertificate);

				// A kept certificate ends the method, so the public port binding is left as it is.
				if (sslCertificate != null)
				{
					ClassTrace.Trace("AddUrlAndSslCertificate", "Cert {0} is already bound to {1}. Valid until {2}. {3}", sslCertificate.Subject, port, sslCertificate.NotAfter, info);
					return;
				}

				string resultMessage;
				// Removes the old binding before a new certificate is created and bound.
				SWConfigDataSharedLib.Config.HttpConfig.DeleteSslCertificate (port, out resultMessage);

                string lanIpAddress = null;
                // Picks the first IPv4 address of this host that is not loopback; with none,
                // lanIpAddress stays null.
                var firstLanIpAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) && !(IPAddress.IsLoopback(ip)));
                if (firstLanIpAddress != null)
                {
                    lanIpAddress = firstLanIpAddress.ToString();
                }
				if (String.IsNullOrEmpty(lanIpAddress))
                {
					SResourceManager.Localize(SStringResources.No_License);
                }
				
				var x509CertGen = new X509CertGenerator
				{
					ValiditySpan = TimeSpan.FromDays(825) // https://blog.mozilla.org/security/2020/07/09/reducing-tls-certificate-lifespans-to-398-days
				};
				x509CertGen.SetDistinguishedNames(lanIpAddress, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, fqdnCollection);
				// The key is stored in the machine key set and persisted so the HTTP binding can
				// use it after this process ends.
				sslCertificate = x509CertGen.CreateSelfSignedCert(X509KeyStorageFlags.MachineKeySet
							   | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

				ClassTrace.Trace("AddUrlAndSslCertificate", "New certificate created {0}", sslCertificate.Subject);

                // The certificate must be in the local machine personal store before its
                // thumbprint can be bound to a port.
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
                store.Add(sslCertificate);
				store.Close();

				ClassTrace.Trace("AddUrlAndSslCertificate", "New certificate added to store {0}", sslCertificate.Subject);

				// The same certificate is bound to both SSL ports.
				SetCertificate(port, sslCertificate);
				SetCertificate(publicPort, sslCertificate);
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError ("AddUrlAndSslCertificate", "add ssl cert {0} failed", port);
				ClassTrace.TraceException (ex);
			}
		}

		/// <summary>
		/// Returns the certificate to keep it, or null to have a new one created. A null input also
		/// returns null. Checks: expiry at least 12 months from today, expiry no more than 825 days
		/// away, and every name in fqdnCollection among the subject alternative names.
		/// </summary>
		private static X509Certificate2 CheckExistingCertificate(List<string> fqdnCollection, X509Certificate2 cert)
		{
			bool certOk = true;

			// checks if certificate is still valid for at least 365 days
			if (cert != null)
			{
				// Example: a certificate expiring 200 days from today fails here, and if it is
				// self-signed it is replaced.
				if (cert.NotAfter < DateTime.Today.AddMonths(12))
				{
					certOk = false;
					ClassTrace.TraceWarning("AddUrlAndSslCertificate", "certificate " + cert.Subject + " is valid for less than 365 days");
				}
			}

			// checks if certificate is valid for a period of up to 825 days (27 months)
			// https://blog.mozilla.org/security/2020/07/09/reducing-tls-certificate-lifespans-to-398-days
			if (cert != null)
			{
				if (cert.NotAfter > DateTime.Today.AddDays(825))
				{
					certOk = false;
					ClassTrace.TraceWarning("AddUrlAndSslCertificate", "certificate " + cert.Subject + " is valid for more than 825 days");
				}
			}

			// checks if the certificate list contains the fqdn
			if (cert != null)
			{
				var subjectAlternativeNames = cert.ParseSubjectAlternativeName();
				ClassTrace.Trace("AddUrlAndSslCertificate", "subject alternative names: " + String.Join(",", subjectAlternativeNames));

				// Every listed name must be present; one missing name fails the whole check.
				foreach (var fqdn in fqdnCollection)
				{
					if (!subjectAlternativeNames.Contains(fqdn))
					{
						certOk = false;
						ClassTrace.TraceWarning("AddUrlAndSslCertificate", "certificate " + cert.Subject + " does not contain subject alternative name " + fqdn);
					}
				}
			}

			if (certOk)
            {
				return cert;
            }
			// Reached only with a non-null certificate, because certOk can only turn false inside
			// the null checks above.
			if (cert.IsSelfSigned())
            {
                ClassTrace.Trace("AddUrlAndSslCertificate", $"Existing certificate {cert.SubjectName} will be replaced.");				
               return null;
            }
			ClassTrace.Trace("AddUrlAndSslCertificate", $"Existing certificate {cert.SubjectName} does ot fulfill all requirements");
			// A certificate that is not self-signed is kept even when it fails the checks; only
			// self-signed ones are regenerated.
			return cert;
		}

		private static void SetCertificate(int port, X509Certificate2 sslCertificate)
		{
			string resultMessage;
			// Each binding gets a new random application Guid.
			if (!SWConfigDataSharedLib.Config.HttpConfig.SetSslCertificate (port, Guid.NewGuid (), sslCertificate.Thumbprint, out resultMessage))
			{
				ClassTrace.TraceError ("AddUrlAndSslCertificate", "add ssl cert for {0} failed:", port);
				ClassTrace.WriteBlock (System.Diagnostics.TraceLevel.Error, resultMessage);
			}
			else
			{
				ClassTrace.Trace ("AddUrlAndSslCertificate", "Cert {0} newly bound to {1}. Valid until {2}", sslCertificate.Subject, port, sslCertificate.NotAfter);
				ClassTrace.WriteBlock (System.Diagnostics.TraceLevel.Error, resultMessage);
			}
		}

		/// <summary>
		/// Reserves the URL with the given name and port for the given account; failures are
		/// traced, not thrown.
		/// </summary>
		private static void AddUrlAcl(int port, NTAccount account, string name, bool ssl)
		{
			string resultMessage;
		    if (!SWConfigDataSharedLib.Config.HttpConfig.UrlRegister (ssl, name, port, out resultMessage, account))
		    {
		        ClassTrace.TraceError ("AddUrlAndSslCertificate", "add urlacl for {0} failed:", port);
				ClassTrace.WriteBlock (System.Diagnostics.TraceLevel.Error, resultMessage);
		    }
		    else
		    {
				ClassTrace.Trace("AddUrlAndSslCertificate", "add urlacl for {0}:", port);
				ClassTrace.WriteBlock (System.Diagnostics.TraceLevel.Error, resultMessage);
			}
		}

		/// <summary>
		/// Removes obsolete user features, verifies the feature list and makes sure a local web
		/// access password of at least 8 characters is stored.
		/// </summary>
		public void CheckStaticConfiguration(string connectionString)
        {
            ClassTrace.TraceVerbose ("CheckStaticConfigurationCDS", "FeatureList");            
			var fpAd = new FeatureProfileDataAdapter(connectionString);
			fpAd.RemoveFeaturesFromListAndProfiles(SWConfigDataSharedLib.Config.FeatureListBase.ObsoleteUserFeatureIDs);
			
			new DMFeatureProfiles().CheckFeatureListConfiguration(new SDBConnection(connectionString));

            var dmGC = new DMGlobalConfig();
            var crypt = new SCrypt();

            // The password is stored DES-encrypted as a blob in the global configuration.
            byte[] blob = (byte[])dmGC.ReadGlobalConfigItem("LORVENIA", "System", "LocalWebAccessPassword");

            var generateNewPassword = false;
            
            if (blob != null)
            {
                var localWebAccessPassword = crypt.DecryptDES(blob);
                ClassTrace.TraceInfo("CheckStaticConfigurationCDS", "password for local web access exists");
                // Example: a stored password "1234" has length 4, so it is replaced with a new
                // one.
                generateNewPassword = localWebAccessPassword.Length < 8;
            }
            else
            {
                generateNewPassword = true;
            }

            if (generateNewPassword)
            {
                //generate a new password and save accordingly
                var localWebAccessPassword = SRandomPassword.RandomNumericString(8);
                ClassTrace.TraceInfo("CheckStaticConfigurationCDS", "password for local web access generated");
                // Writes the new 8-digit numeric password back encrypted, overwriting any shorter
                // one.
                dmGC.WriteGlobalConfigItem("LORVENIA", "System", "LocalWebAccessPassword", crypt.EncryptDES(localWebAccessPassword));
            }
        }
        
        /// <summary>
        /// Ensures the Windows account is linked to an admin profile of the given name, creating
        /// the profile when needed; failures are traced and rethrown.
        /// </summary>
        public void AddAdminWindowsUser(string connectionString, string adminWindowsUserName, bool nameIsSid, string adminProfileName)
        {
            try
            {
                // Single quotes are doubled so the name can sit inside the quoted DataTable filter
                // below.
                adminProfileName = adminProfileName.Replace("'", "''");
                adminWindowsUserName = adminWindowsUserName.Replace("'", "''");
                //1st find configured Admin group
                var dmSec = new DMSecurity(connectionString);
                var ds = new DataSetSecurity();
                dmSec.fillDataSetWithAdminProfiles(ref ds, adminWindowsUserName);
                var arr = ds.AdminProfiles.Select("Name='" + adminProfileName + "'");
                DataSetSecurity.AdminProfilesRow admProf = null;
                // Only an exact single match is reused; no match or several matches both create a
                // new profile.
                if (arr.Length == 1)
                    admProf = (DataSetSecurity.AdminProfilesRow)arr[0];
                else
                    admProf = dmSec.SetProfile(ref ds, AdminProfileClass.CDS_AdminProfile, adminProfileName, "", false, true, "", 6, new List<string>());

                // An existing user row is moved to the profile; otherwise a new row stores the
                // name either as SID or as account name, as nameIsSid says.
                if (ds.AdminUsers.Rows.Count > 0)
                {
                    ((DataSetSecurity.AdminUsersRow)ds.AdminUsers.Rows[0]).AdminProfileID = admProf.AdminProfileID;
                }
                else
                {
                    if (nameIsSid)
                        ds.AdminUsers.AddAdminUsersRow(null, adminWindowsUserName, admProf);
                    else
                        ds.AdminUsers.AddAdminUsersRow(adminWindowsUserName, null, admProf);
                }
                // Writes the profile and user changes back to the database in one call.
                dmSec.updateAdminRows (ds);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Adding AdminWindowsUserFailed");
                Trace.WriteLine(ex.Message);
                throw;
            }
        }
        
        /// <summary>
        /// Exposes the license manager reset to callers of this adapter.
        /// </summary>
        public static void ResetLicenseManager()
		{
		    RenviLix.Server.LicenseManager.Reset();
		}

		#endregion Service methods
    }	

}
