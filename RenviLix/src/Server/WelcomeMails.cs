/*
 * Builds and sends a welcome email to each requested user by filling an HTML template with
 * account, login, phone, number and server connection details. SendWelcomeMail loads the shared
 * inputs once: remote access configuration, template, user and admin data sets, client mode,
 * product version, server FQDN and tenant domain. For each id it then validates the rows, picks a
 * password link, renders the body through GetWelcomeMailBody and passes it to MailManager.
 * GetWelcomeMailBody gathers all placeholder values in a dictionary, derives encoded URLs and two
 * app configuration strings, renders those strings as QR images and replaces the placeholders in
 * the template. The template's title element supplies the subject, and SendWelcomeMailAllUsers
 * runs the same path for every user id behind a non-blocking lock.
 */
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Parameters;
using IpPbxSrvRCW;
using SWConfigDataLib.Config;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.FileDataLocations;
using RenviLix.Security;
using RenviLix.Server.SystemPhones;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using ZXing;
using ZXing.Common;

namespace RenviLix.Server
{
    /// <summary>
    /// All members are static, so the class holds no per-call state; each call builds its own
    /// adapters, data sets and token dictionary.
    /// </summary>
    internal class WelcomeMails
    {
        /// <summary>
        /// Shared trace source for every method here; the method names passed to it are labels only
        /// and do not always match the calling method.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.ConfigDataWebServiceModule, typeof(WelcomeMails));

        /// <summary>
        /// Guards only SendWelcomeMailAllUsers; direct calls to SendWelcomeMail do not take this
        /// lock and can run alongside a bulk run.
        /// </summary>
        private static System.Threading.ReaderWriterLockSlim _lockSendAll = new System.Threading.ReaderWriterLockSlim();

        /// <summary>
        /// Sends to every user id the user adapter returns and never throws: any failure in loading
        /// or sending is caught and only traced.
        /// </summary>
        public static void SendWelcomeMailAllUsers()
        {
            // A zero timeout makes the call return at once, so a second caller arriving while a
            // bulk run is in progress is skipped and traced instead of queued behind it.
            if (_lockSendAll.TryEnterWriteLock(TimeSpan.Zero))
            {
                try
                {
                    // Get UserIds for all user        
                    SendWelcomeMail(new UserDataAdapter().GetAllUserIds().ToArray());
                    ClassTrace.Trace("SendWelcomeMailAllUsers", "Send welcome mail to all users done");

                }
                catch (Exception ex)
                {
                    ClassTrace.Trace("SendWelcomeMailAllUsers", "Send welcome mail to all users failed");
                }
                finally
                {
                    // Released in finally so a failed run does not leave the lock held, which
                    // would make every later bulk call take the skipped branch.
                    _lockSendAll.ExitWriteLock();
                }
            }
            else
            {
                ClassTrace.Trace("SendWelcomeMailAllUsers", "to all users skipped");
            }
        }

        /// <summary>
        /// Sends WelcomeMail to a list of users.
        /// </summary>
        /// <param name="userIds">Array of users which shall be informed.</param>
        public static void SendWelcomeMail(int[] userIds)
        {
            // userIds must not be null, because Length is read here before anything else; an empty
            // array loads all shared data and then sends nothing.
            ClassTrace.TraceInfo("SendWelcomeMail", "UserId Count: {0}", userIds.Length);

            // This may return null when the configuration cannot be read. Null selects the plain
            // template here, and GetWelcomeMailBody treats it as remote access disabled.
            RemoteConnectorConfig remoteAccessConfig = GetRemoteAccessConfig();

            // Get template
            GenericFileOperationAdapter fileOperationAdapter = new GenericFileOperationAdapter();
            string templateData;
            // The remote connector template is used only when the configuration was read, is
            // enabled and has an authentication endpoint id; any one of these missing falls back
            // to the plain template.
            if (remoteAccessConfig == null ||
                !remoteAccessConfig.Enabled ||
                !remoteAccessConfig.AuthenticationEndpointId.HasValue)
            {
                templateData = fileOperationAdapter.GetTemplateFileData("WelcomeMailTemplate.html");
            }
            else
            {
                templateData = fileOperationAdapter.GetTemplateFileData("WelcomeMailWithRemoteConnectorTemplate.html");
            }

            // Check if we can get the subject
            if (!ContainsWelcomeMailSubject(templateData))
            {
                throw new SArgumentException("No mail subject found.");
            }

            // Getting user ...
            DMUserView dmUserView = new DMUserView();
            // The user view and admin view are filled once for all users and searched per id
            // below, rather than queried again for each user.
            DataSetUserView ds = new DataSetUserView();
            dmUserView.fillDataSet(ds);
            // An empty table aborts the call with an exception, so callers see a failure rather
            // than a run that silently skips every id.
            if (ds.Users.Rows.Count == 0)
            {
                throw new SArgumentException("No user could be found (DMUserView).");
            }
            ClassTrace.TraceInfo("SendWelcomeMail", "{0} User objects loaded (DMUserView)", ds.Users.Rows.Count);

            DMAdmin dmAdmin = new DMAdmin();
            DataSetAdmin dsAdmin = new DataSetAdmin();
            LoginDataAdapter laAdapter = new LoginDataAdapter();
            dmAdmin.fillDataSetWithUserView1(ref dsAdmin);
            if (dsAdmin.UserAdminView1.Rows.Count == 0)
            {
                throw new SArgumentException("No user could be found (DMAdmin).");
            }
            ClassTrace.TraceInfo("SendWelcomeMail", "{0} User objects loaded (DMAdmin)", dsAdmin.UserAdminView1.Rows.Count);

            LorveniaDataAdapter lorveniaDataAdapter = new LorveniaDataAdapter();
            string remoteConnectorClientMode = GetRemoteConnectorClientMode();
            // A nonzero error code from the server aborts the call here, even when a product
            // information object came back with it.
            var productInfo = GetProductInfoFromServer();
            int errorCode = productInfo.errorCode;
            if (errorCode != 0)
            {
                throw new SArgumentException("Could not determine product version.");
            }
            TIpPbxProductInformation3 productInfo2 = productInfo.info;
            // Fetched once outside the loop; an empty FQDN is replaced by the active PBX address
            // inside GetWelcomeMailBody.
            string serverFqdn = Provisioning.GetServerFqdn();
            string tenantDomain = ReadTenantDomain();
            // Ids are handled in array order and each one is looked up independently; a duplicate
            // id gets a second mail, and an exception while building or sending one mail
            // propagates and stops the remaining ids.
            foreach (int userId in userIds)
            {
                // FindByUserID returns null when the id is absent from the data set;
                // IsWelcomeMailUserEntryValid turns that case into a skip with a warning.
                DataSetUserView.UsersRow drUserView = ds.Users.FindByUserID(userId);
                DataSetAdmin.UserAdminView1Row drAdmin = dsAdmin.UserAdminView1.FindByUserID(userId);
                var userLorveniaDevices = lorveniaDataAdapter.GetUserPhoneDevices(0, userId);
                // Ordering by Id keeps the device list in the mail body stable between runs.
                var sortedUserLorveniaDevices = userLorveniaDevices.OrderBy(x => x.Id);
                // The LORVENIA devices are fetched before validation, so they are also fetched for
                // users who are skipped.
                if (IsWelcomeMailUserEntryValid(drUserView, drAdmin, userId))
                {
                    string passwordResetUrl;
                    // The null-conditional operator means a user without a credentials record is
                    // treated the same as one with an empty hash and gets a password reset
                    // request.
                    if (String.IsNullOrEmpty(laAdapter.GetUserCredentials(userId)?.IpPbxPasswordHash))
                    {
                        // user has no password in DB -> password can only be set via password reset
                        UserPasswordResetRequestCreate requestCreateRequest = new()
                        {
                            // the only parameter that is relevant for password reset request generation
                            UserEmailAddress = drAdmin.UserEmailAddress
                        };

                        // user still has no hashed password in db, so create password reset and print the url
                        passwordResetUrl = SLoginManager.CreatePasswordResetRequestUriInternal(userId, requestCreateRequest);
                    }
                    else
                    {
                        // user has password in db, so velvodex control center url must be added to the mail 
                        passwordResetUrl = SLoginManager.GetVelvodexControlCenterUrlForCreatingPasswordReset();
                    }

                    // All shared inputs loaded above are passed in together with this user's rows,
                    // devices and password link, so the body builder does no lookups of its own
                    // beyond server and portal settings.
                    string userMailBody = GetWelcomeMailBody(drUserView, drAdmin, sortedUserLorveniaDevices, remoteAccessConfig, productInfo2, templateData, tenantDomain, remoteConnectorClientMode, serverFqdn, passwordResetUrl);
                    // The subject is extracted again for every user from the same template text,
                    // so it is identical for each mail; the earlier ContainsWelcomeMailSubject
                    // check keeps this call from throwing.
                    string userMailSubject = GetWelcomeMailSubject(templateData);
                    ClassTrace.TraceInfo("SendWelcomeMail", "Mail subject loaded from template 2: '{0}'", userMailSubject);

                    ClassTrace.Trace("SendWelcomeMail", $"User: {drUserView.Name} ...");

                    // The final argument is passed as true for every mail; the body is the filled
                    // HTML template.
                    MailManager.SendIpPbxMail(drAdmin.UserEmailAddress, userMailSubject, userMailBody, true);

                    ClassTrace.Trace("SendWelcomeMail", "Mail sent to user '{0}' ({1} / {2})", drUserView.Name, userId, drAdmin.UserEmailAddress);
                }
            }
        }

        /// <summary>
        /// Returns true if the <paramref name="userEntry"/> is valid in the way that all points for generating a welcome mail are given 
        /// </summary>
        /// <param name="userEntry">user data in DataSet format</param>
        /// <param name="userViewEntry">user data in DataSet format</param> 
        /// <param name="userId">id of the user</param>
        /// <returns></returns>
        private static bool IsWelcomeMailUserEntryValid(DataSetUserView.UsersRow userEntry, DataSetAdmin.UserAdminView1Row userViewEntry, int userId)
        {
            // Either row being null means the id is missing from one of the two data sets, so the
            // user cannot be addressed and is skipped.
            if (userEntry == null || userViewEntry == null)
            {
                ClassTrace.TraceWarning("SendWelcomeMail", "Mail could not be send to user with id {0}. UserId is unknown.", userId);
                SEventLog.Log(SEventLog.IpPbxService.ConfigDataService, EventLogEntryType.Warning,
                    SWConfigDataSharedLib.Globalization.EventCategoryConfigDataStore.MessageIDs.AdministrationSystemFailure,
                    String.Format("WelcomeMail could not be send to user with id {0}. UserId is unknown.", userId));
                return false;
            }

            // Matches the short name "admin" without regard to case, so "Admin" and "ADMIN" are
            // skipped as well; a null or blank short name never matches.
            if (!userEntry.IsShortNameNull() && !String.IsNullOrWhiteSpace(userEntry.ShortName) &&
                userEntry.ShortName.Equals("admin", StringComparison.InvariantCultureIgnoreCase))
            {
                // system user
                ClassTrace.TraceWarning("SendWelcomeMail", "User '{0}' ({1}) skipped because this seems to be a system user.", userEntry.Name, userId);
                return false;
            }

            // Locked users are skipped before the email check, so a locked user without an address
            // is reported as locked.
            if (userEntry.Locked)
            {
                ClassTrace.TraceWarning("SendWelcomeMail", "Mail could not be send to user '{0}' ({1}) because the User is locked.", userEntry.Name, userId);
                SEventLog.Log(SEventLog.IpPbxService.ConfigDataService, EventLogEntryType.Warning,
                    SWConfigDataSharedLib.Globalization.EventCategoryConfigDataStore.MessageIDs.AdministrationSystemFailure,
                    String.Format("WelcomeMail could not be send to user '{0}' ({1}) because the User is locked.", userEntry.Name, userId));
                return false;
            }

            // A null column and a blank or whitespace-only address are both rejected, so
            // SendIpPbxMail is only called with a non-blank recipient.
            if (userViewEntry.IsUserEmailAddressNull() || String.IsNullOrWhiteSpace(userViewEntry.UserEmailAddress))
            {
                ClassTrace.TraceWarning("SendWelcomeMail", "Mail could not be send to user '{0}' ({1}). User has no email address.", userEntry.Name, userId);
                SEventLog.Log(SEventLog.IpPbxService.ConfigDataService, EventLogEntryType.Warning,
                    SWConfigDataSharedLib.Globalization.EventCategoryConfigDataStore.MessageIDs.AdministrationSystemFailure,
                    String.Format("WelcomeMail could not be send to user '{0}' ({1}). User has no email address.", userEntry.Name, userId));
                return false;
            }          
            return true;
        }

        /// <summary>
        /// Returns eTenant domain for user principal names.
        /// </summary>
        /// <returns></returns>
        private static string ReadTenantDomain()
        {
            // Reads the global configuration row and returns its tenant domain, which
            // ConstructUserPrincipalName appends after the login name.
            DMGlobalConfig dmGlobalConfig = new DMGlobalConfig();
            DataSetGlobalConfig dsGlobalConfig = new DataSetGlobalConfig();
            dmGlobalConfig.fillDataSet(ref dsGlobalConfig);
            // Only the first row of the global configuration table is read; if the table is empty
            // the row indexer throws before the data sets are disposed.
            string tenantDomain = dsGlobalConfig.GlobalConfig[0].TenantDomain;

            dsGlobalConfig.Dispose();
            dmGlobalConfig.Dispose();

            return tenantDomain;
        }

        /// <summary>
        /// returns concatenated producte version "MM.nn"
        /// </summary>
        /// <param name="major">major part</param>
        /// <param name="minor">minor part</param>
        /// <returns></returns>
        private static string ConstructFullVersionString(string major, string minor)
        {
            // The minor part is parsed as an integer and padded to two digits, so major "12" with
            // minor "5" gives "12.05"; a non-numeric minor part throws a FormatException.
            int iMinorVersion = Convert.ToInt32(minor);
            string minorPart = iMinorVersion.ToString("00");
            StringBuilder sb = new StringBuilder(10);
            sb.Append(major);
            sb.Append('.');
            sb.Append(minorPart);
            return sb.ToString();
        }

        /// <summary>
        /// returns user acount name like username@domain.ext"
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domainName"></param>
        /// <returns></returns>
        private static string ConstructUserPrincipalName(string username, string domainName)
        {
            // A null or empty domain yields the bare login name; otherwise login "u1" with domain
            // "d1" becomes "u1@d1".
            if (string.IsNullOrEmpty(domainName))
            {
                return username;
            }
            StringBuilder sb = new StringBuilder(50);
            sb.Append(username);
            sb.Append('@');
            sb.Append(domainName);
            return sb.ToString();
        }

        private static bool ContainsWelcomeMailSubject(string mailTemplateData)
        {
            ClassTrace.TraceVerbose("GetWelcomeMailSubject", "Searching for mail subject");

            // Same pattern as in GetWelcomeMailSubject: case-sensitive, needs at least one
            // character between the tags, and because the dot does not match a newline the title
            // text must stay on one line.
            const string titlePattern = @"<title>\s*(.+?)\s*</title>";
            Match matchSubject = Regex.Match(mailTemplateData, titlePattern);
            return matchSubject.Success;
        }

        private static string GetWelcomeMailSubject(string mailTemplateData)
        {
            ClassTrace.TraceVerbose("GetWelcomeMailSubject", "Getting mail subject");

            const string titlePattern = @"<title>\s*(.+?)\s*</title>";
            Match matchSubject = Regex.Match(mailTemplateData, titlePattern);
            // Throws SArgumentException when no title is found; SendWelcomeMail checks this
            // beforehand through ContainsWelcomeMailSubject.
            if (!matchSubject.Success)
            {
                throw new SArgumentException("Html template does not contain the required title tag.");
            }

            // Group 1 holds the title text without the surrounding whitespace, because the outer
            // whitespace runs sit outside the capture and the lazy group stops before them.
            return matchSubject.Groups[1].Value;
        }

        /// <summary>
        /// Builds a placeholder-to-value map, then runs one string replacement per entry over the
        /// template; placeholders that the template does not contain are ignored, and placeholders
        /// that no entry covers stay in the mail as literal text.
        /// </summary>
        private static string GetWelcomeMailBody(DataSetUserView.UsersRow userEntry, DataSetAdmin.UserAdminView1Row userViewEntry, IEnumerable<UserLorveniaDevice> userLorveniaDevices, RemoteConnectorConfig remoteAccessConfig, TIpPbxProductInformation3 productVersion, string templateData, string tenantDomain, string remoteConnectorClientMode, string serverFqdn, string passwordResetLink)
        {
            ClassTrace.TraceVerbose("GetWelcomeMailBody", "Preparing body for '{0}' ({1})", userEntry.Name, userEntry.UserID);
            const string EnabledResult = "&#10004;";    // ✔
            const string DisabledResult = "&#88;"; // X
            try
            {
                // Dictionary.Add throws on a repeated key, so every placeholder must be added
                // exactly once along each path; both server-type branches below add the same three
                // keys.
                Dictionary<string, string> tokens = new Dictionary<string, string>();

                string productMajor = productVersion.m_sVersionMajor;
                string productMinor = productVersion.m_sVersionMinor;
                string productFullVersion = ConstructFullVersionString(productMajor, productMinor);
                tokens.Add("{ProductVersion}", productFullVersion);
                tokens.Add("{UserId}", userEntry.UserID.ToString());

                tokens.Add("{Username}", userEntry.Name);
                // Null database columns are turned into empty strings so the replacement never
                // inserts the text of a missing value.
                tokens.Add("{EmailAddress}", !userViewEntry.IsUserEmailAddressNull() ? userViewEntry.UserEmailAddress : string.Empty);
                tokens.Add("{UsernamePasswordLoginEnabled}", userEntry.IpPbxLoginAllowed ? EnabledResult : DisabledResult);
                tokens.Add("{WindowsLoginEnabled}", userEntry.WindowsLoginAllowed ? EnabledResult : DisabledResult);
                // Without a login the principal name is empty, which also makes UpnEncoded and the
                // username parameter of both app configuration strings empty.
                tokens.Add("{Upn}", !userViewEntry.IsLoginNull() ? ConstructUserPrincipalName(userViewEntry.Login, tenantDomain) : "");
                tokens.Add("{PasswordResetLink}", passwordResetLink);

                tokens.Add("{Location}", userViewEntry.Location);
                tokens.Add("{LocationId}", userEntry.LocationID.ToString());

                tokens.Add("{PhoneAutoLoginEnabled}", userEntry.AutoLogin ? EnabledResult : DisabledResult);
                tokens.Add("{PhonePIN}", !userEntry.IsLanPhonePinNull() ? userEntry.LanPhonePin : string.Empty);
                // Each device becomes "MAC / PIN" and devices are separated by HTML line breaks; a
                // user without devices gets an empty string.
                string joinedDevices = string.Join("<br/>", userLorveniaDevices.Select(device => device.MacAddress + " / " + device.Pin));
                tokens.Add("{PhoneLorvenia}", joinedDevices);

                tokens.Add("{SIPLoginEnabled}", userEntry.SIPLoginAllowed ? EnabledResult : DisabledResult);
                // A null system phone flag is shown as disabled, the same as an explicit false.
                tokens.Add("{SIPSystemPhoneEnabled}", !userEntry.IsUseAsSystemPhoneNull() ? userEntry.UseAsSystemPhone ? EnabledResult : DisabledResult : DisabledResult);

                DataSetUserView.MobileIdentificationNumbersRow[] miNumberRows = userEntry.GetMobileIdentificationNumbersRows();
                string joinedMiNumber = string.Join("<br/>", miNumberRows.Select(r => r.MIN));
                tokens.Add("{MobileIds}", joinedMiNumber);

                tokens.Add("{MobilePhoneNumber}", !userEntry.IsNumberMobilePhoneNull() ? userEntry.NumberMobilePhone : string.Empty);
                tokens.Add("{MobileExtensionEnabled}", userEntry.MobileExtensionEnabled ? EnabledResult : DisabledResult);

                // The number lists are stored as semicolon-separated strings; swapping the
                // separator for line breaks lists one number per line in the HTML.
                var splittedInternalNumbers = userViewEntry.InternalNumbers.Replace(";", "<br/>");
                var splittedInternalFaxNumbers = userViewEntry.InternalFaxNumbers.Replace(";", "<br/>");
                tokens.Add("{InternalNumbers}", splittedInternalNumbers);
                tokens.Add("{InternalFaxNumbers}", splittedInternalFaxNumbers);

                var splittedPublicNumbers = userViewEntry.PublicNumbers.Replace(";", "<br/>");
                var splittedPublicFaxNumbers = userViewEntry.PublicFaxNumbers.Replace(";", "<br/>");
                tokens.Add("{PublicNumbers}", splittedPublicNumbers);
                tokens.Add("{PublicFaxNumbers}", splittedPublicFaxNumbers);

                // A null configuration counts as disabled, so every remote connector host and port
                // token below becomes an empty string.
                bool remoteAccessEnabled = remoteAccessConfig != null && remoteAccessConfig.Enabled;
                tokens.Add("{RemoteAccessEnabled}", remoteAccessEnabled ? EnabledResult : DisabledResult);
                // Each host token is filled only when remote access is enabled and the endpoint
                // exists with a non-empty host; each port token only requires the endpoint to
                // exist.
                tokens.Add("{AuthenticationServer}", remoteAccessEnabled && !string.IsNullOrEmpty(remoteAccessConfig.AuthenticationEndpoint?.Host) ? remoteAccessConfig.AuthenticationEndpoint?.Host : string.Empty);
                tokens.Add("{AuthenticationServerPort}", remoteAccessEnabled && remoteAccessConfig.AuthenticationEndpoint != null ? remoteAccessConfig.AuthenticationEndpoint.Port.ToString() : string.Empty);
                tokens.Add("{AuthenticationFallbackServer}", remoteAccessEnabled && !string.IsNullOrEmpty(remoteAccessConfig.AuthenticationFallbackEndpoint?.Host) ? remoteAccessConfig.AuthenticationFallbackEndpoint?.Host : string.Empty);
                tokens.Add("{AuthenticationFallbackServerPort}", remoteAccessEnabled && remoteAccessConfig.AuthenticationFallbackEndpoint != null ? remoteAccessConfig.AuthenticationFallbackEndpoint.Port.ToString() : string.Empty);
                tokens.Add("{RemoteConnectorServer}", remoteAccessEnabled && !string.IsNullOrEmpty(remoteAccessConfig.ConnectorEndpoint?.Host) ? remoteAccessConfig.ConnectorEndpoint?.Host : string.Empty);
                tokens.Add("{RemoteConnectorServerPort}", remoteAccessEnabled && remoteAccessConfig.ConnectorEndpoint != null ? remoteAccessConfig.ConnectorEndpoint.Port.ToString() : string.Empty);
                tokens.Add("{RemoteConnectorFallbackServer}", remoteAccessEnabled && !string.IsNullOrEmpty(remoteAccessConfig.ConnectorFallbackEndpoint?.Host) ? remoteAccessConfig.ConnectorFallbackEndpoint?.Host : string.Empty);
                tokens.Add("{RemoteConnectorFallbackServerPort}", remoteAccessEnabled && remoteAccessConfig.ConnectorFallbackEndpoint != null ? remoteAccessConfig.ConnectorFallbackEndpoint.Port.ToString() : string.Empty);

                StandbyServerType state = StandbyServerType.None;
                bool fWithDatabase = false;
                string strActivePBXIpAddress = string.Empty;
                string strOtherPBXIpAddress = string.Empty;
                // Fills the standby state and the active and other PBX addresses through out
                // parameters; the active address serves as server address when no FQDN is
                // configured, and the other one as fallback address.
                IFBManager.GetConfigEx(out state, out fWithDatabase, out strActivePBXIpAddress, out strOtherPBXIpAddress);

                string sServerIpFqdn;
                if (string.IsNullOrWhiteSpace(serverFqdn))
                {
                    sServerIpFqdn = strActivePBXIpAddress;
                }
                else
                {
                    sServerIpFqdn = serverFqdn;
                }

                tokens.Add("{OemType}", SResourceManager.Localize(SStringResources.OemName));
                tokens.Add("{ServerType}", "cpe");
                // On CTS servers the local IP from the configuration is used, or the licence
                // manager's own address when none is set, and the fallback tokens are left empty;
                // other servers use the FQDN or active address and report a fallback when any
                // standby type is configured.
                if (LicenseManager.ServerType != ServerType.CTS)
                {
                    tokens.Add("{ServerAddress}", sServerIpFqdn);
                    tokens.Add("{FallbackServerAddress}", strOtherPBXIpAddress);
                    tokens.Add("{FallbackServerConfigured}", state != StandbyServerType.None ? EnabledResult : DisabledResult);
                }
                else
                {
                    IPAddress localIpAddress = DBConfig.GetLocalIpAddress();
                    tokens.Add("{ServerAddress}", localIpAddress != null ? localIpAddress.ToString() : LicenseManager.GetOwnIpAddress().ToString());
                    tokens.Add("{FallbackServerAddress}", string.Empty);
                    tokens.Add("{FallbackServerConfigured}", string.Empty);
                }

                // this should be the same for both, onpremise and CTS scenario
                string ucPortalUrl = GetUcPortalUrl(sServerIpFqdn);
                // GetUcPortalUrl gets the FQDN or active address even on CTS servers, where the
                // server address token differs.
                tokens.Add("{UcPortal}", ucPortalUrl);

                // HttpUtility.UrlEncode writes a space as "+", so the extra replacement turns "a
                // b" into "a%20b"; the UPN and server URLs keep the "+" form.
                tokens.Add("{UsernameEncoded}", System.Web.HttpUtility.UrlEncode(tokens["{Username}"]).Replace("+", "%20"));
                tokens.Add("{UpnEncoded}", System.Web.HttpUtility.UrlEncode(tokens["{Upn}"]));

                // These copies read back the ServerAddress and FallbackServerAddress entries,
                // which is why both server-type branches must have added them first.
                tokens.Add("{InternalServerUrl}", tokens["{ServerAddress}"]);
                tokens.Add("{InternalServerUrlEncoded}", System.Web.HttpUtility.UrlEncode(tokens["{ServerAddress}"]));
                tokens.Add("{InternalFallbackServerUrl}", tokens["{FallbackServerAddress}"]);
                tokens.Add("{InternalFallbackServerUrlEncoded}", System.Web.HttpUtility.UrlEncode(tokens["{FallbackServerAddress}"]));

                var externalServerUrl = "";
                var externalFallbackServerUrl = "";
                // With remote access enabled the external URLs are "host:port", for example host
                // "h1" and port "8021" give "h1:8021"; when an endpoint is missing the result is
                // just ":" with nothing around it.
                if (remoteAccessEnabled)
                {
                    externalServerUrl = $"{tokens["{AuthenticationServer}"]}:{tokens["{AuthenticationServerPort}"]}";
                    externalFallbackServerUrl = $"{tokens["{AuthenticationFallbackServer}"]}:{tokens["{AuthenticationFallbackServerPort}"]}";
                }
                tokens.Add("{ExternalServerUrl}", externalServerUrl);
                tokens.Add("{ExternalServerUrlEncoded}", System.Web.HttpUtility.UrlEncode(externalServerUrl));
                tokens.Add("{ExternalFallbackServerUrl}", externalFallbackServerUrl);
                tokens.Add("{ExternalFallbackServerUrlEncoded}", System.Web.HttpUtility.UrlEncode(externalFallbackServerUrl));


                // Both configuration strings carry the same query values and differ only in scheme
                // and prefix; they are added as plain text tokens and rendered as QR images below.
                var qrAndroid = $"https://mobile.velvodex.com/import/?username={tokens["{UpnEncoded}"]}&internalurl={tokens["{InternalServerUrlEncoded}"]}&externalurl={tokens["{ExternalServerUrlEncoded}"]}&servertype={tokens["{ServerType}"]}&oem={tokens["{OemType}"]}&connectionmode=auto&connectiontype=business&remoteconnectormode={remoteConnectorClientMode}";
                var qrApple = $"velvodex://import?username={tokens["{UpnEncoded}"]}&internalurl={tokens["{InternalServerUrlEncoded}"]}&externalurl={tokens["{ExternalServerUrlEncoded}"]}&servertype={tokens["{ServerType}"]}&oem={tokens["{OemType}"]}&connectionmode=auto&connectiontype=business&remoteconnectormode={remoteConnectorClientMode}";
                tokens.Add("{ConfigAndroid}", qrAndroid);
                tokens.Add("{ConfigApple}", qrApple);
                tokens.Add("{QRAndroid}", GetQRCodeAsBase64(qrAndroid));
                tokens.Add("{QRApple}", GetQRCodeAsBase64(qrApple));

                // process all tokens
                foreach (var kvp in tokens)
                {
                    // Values inserted by earlier replacements are scanned again by later ones; the
                    // closing brace keeps "{Username}" from matching inside "{UsernameEncoded}".
                    templateData = templateData.Replace(kvp.Key, kvp.Value);
                }
                return templateData;
            }
            catch (Exception exc)
            {
                // The exception is traced and rethrown unchanged, so SendWelcomeMail stops at this
                // user.
                ClassTrace.TraceException(exc, true);
                throw;
            }
        }

        /// <summary>
        /// Renders QR Code for given content.
        /// </summary>
        /// <param name="content">content to be displayed with QR Code.</param>
        /// <returns>Base64 encoded rendered image. Render area width and height is RenderWidth, RenderHeight.</returns>
        private static string GetQRCodeAsBase64(string content)
        {
            var pixelData = content;
            // Width and height are requested from the encoder; the bitmap below takes its size
            // from the returned pixel data, not from these values.
            int renderWidth = 250;
            int renderHeight = 250;
            int renderMargin = 0;
            // BarcodeWriterPixelData returns raw 32-bit pixels instead of an image object, so the
            // bytes are copied into a GDI bitmap by hand.
            BarcodeWriterPixelData bcw = new BarcodeWriterPixelData();
            bcw.Format = BarcodeFormat.QR_CODE;
            bcw.Options = new ZXing.QrCode.QrCodeEncodingOptions()
            {
                Height = renderHeight,
                Width = renderWidth,
                Margin = renderMargin,
            };
            var resultQrCode = bcw.Write(pixelData);

            using (var bitmap = new Bitmap(resultQrCode.Width, resultQrCode.Height, PixelFormat.Format32bppRgb))
            {
                using (var ms = new MemoryStream())
                {
                    // LockBits exposes the bitmap memory at Scan0 for the raw copy; the pixel
                    // format here must match the four bytes per pixel that the encoder produced.
                    var bitmapData = bitmap.LockBits(
                        new Rectangle(0, 0, resultQrCode.Width, resultQrCode.Height),
                        ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                    try
                    {
                        // we assume that the row stride of the bitmap is aligned to 4 byte multiplied by the width of the image   
                        Marshal.Copy(resultQrCode.Pixels, 0, bitmapData.Scan0, resultQrCode.Pixels.Length);
                    }
                    finally
                    {
                        // Unlocking in finally leaves the bitmap usable, so it can still be
                        // disposed when the copy throws.
                        bitmap.UnlockBits(bitmapData);
                    }

                    // Encoded as PNG and returned as a Base64 string that goes straight into the
                    // QRAndroid and QRApple tokens.
                    bitmap.Save(ms, ImageFormat.Png);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        private static string GetUcPortalUrl(string host)
        {
            // A configured control center base URL wins; only when it is null or empty is an https
            // address built from the given host on port 9443.
            var controlCenterConfiguration = SLoginManager.GetControlCenterConfiguration();
            string controlCenterUrl = controlCenterConfiguration.BaseUrl;
            if (String.IsNullOrEmpty(controlCenterUrl))
            {
                return $"https://{host}:9443/swyxcontrolcenter";
            }
            else
            {
                return controlCenterUrl;
            }
        }

        private static RemoteConnectorConfig GetRemoteAccessConfig()
        {
            // Any failure while reading the configuration is traced, logged as an event log
            // warning and turned into null, so welcome mails still go out without remote access
            // details.
            try
            {
                var adapter = new IpPbx.Configuration.Controller.Adapter.RemoteConnectorDataAdapter();
                return adapter.GetRemoteConnectorConfig(true);
            }
            // Configuration could not be read
            catch (Exception ex)
            {
                ClassTrace.TraceException(ex, true);
                SEventLog.Log(SEventLog.IpPbxService.ConfigDataService, EventLogEntryType.Warning,
                    SWConfigDataSharedLib.Globalization.EventCategoryConfigDataStore.MessageIDs.AdministrationSystemFailure,
                    string.Format("Remote access configuration could not be loaded. Information could not be added to Welcome Mails. Error: {0}", ex.Message));
            }

            return null;
        }

        /// <summary>
        /// Returns the internet connectivity mode,
        /// depending on server configuration.
        /// </summary>
        /// <returns></returns>
        public static string GetRemoteConnectorClientMode()
        {
            // Asked once per SendWelcomeMail call; the returned mode string goes unencoded into
            // both app configuration strings.
            var adapter = new IpPbx.Configuration.Controller.Adapter.ServiceConfigDataAdapter();
            return adapter.GetRemoteConnectorClientMode(ClassTrace);
        }

        /// <summary>
        /// Returns a tuple of error code and the product version from server.
        /// </summary>
        /// <returns></returns>
        private static (int errorCode, TIpPbxProductInformation3 info) GetProductInfoFromServer()
        {
            try
            {
                ClassTrace.TraceInfo("GetProductInfoFromServer", "(...)");
                // Connects to the configured IpPbx server address to query version data; the
                // returned tuple keeps the server's error code separate from exceptions.
                SClPbx pbxObject = new SClPbx(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress);
                TIpPbxProductInformation3 productInfo = null;
                // The return value is the server's error code, and the information object arrives
                // through the ref parameter.
                int errorCode = pbxObject.GetProductInformation(ref productInfo);
                pbxObject.Dispose();
                // A missing object or an empty major version is turned into SSystemException; it
                // is caught by the general handler below, traced as an error and rethrown.
                if (productInfo == null)
                {
                    throw new SSystemException("No ProductInformation object created.");
                }
                if (productInfo.m_sVersionMajor.Length == 0)
                {
                    throw new SSystemException("ProductInformation empty.");
                }
                ClassTrace.TraceInfo("GetProductInfo", "done");
                return (errorCode, productInfo);
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                // COM failures are traced as warnings and rethrown, so SendWelcomeMail fails
                // before any mail is sent.
                ClassTrace.TraceWarning("GetProductInfo", "Failed with {0}", comex.Message);
                throw;
            }
            // not expected exceptions
            catch (Exception exc)
            {
                // Everything else, including the two exceptions thrown above, is traced as an
                // error and rethrown unchanged.
                ClassTrace.TraceError("GetProductInfo", "Failed with {0}", exc.Message);
                throw;
            }
        }
    }
}
