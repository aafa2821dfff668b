/*
 * Sends personalised welcome mails built from an HTML template to PBX users, either to every known
 * user or to a given list of user ids. The list overload loads the template and checks that its
 * title holds a subject, then loads the user, admin-view, remote-access, product-version and
 * tenant-domain data once and reuses it for all ids. For each id, IsWelcomeMailUserEntryValid
 * filters out users that should not get a mail. GetWelcomeMailBody fills a placeholder dictionary,
 * including mobile-app import links and their QR codes, and substitutes it into the template. The
 * mail is then sent through MailManager. The all-users overload adds a static non-blocking lock so
 * only one full run happens at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbxSrvRCW;
using SWConfigDataLib.Configuration;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Win32;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using SWConfigDataLib.Config;
using Config = SWConfigDataSharedLib.Config.Config;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using StandbyServerType = SWConfigDataLib.Datamanager.StandbyServerType;

namespace RenviLix.Server.PowerCloud;

/// <summary>
/// All members are static; the only shared state is the trace object and the lock that serialises
/// full runs.
/// </summary>
internal class WelcomeMails
{
    private static readonly STraceInfo ClassTrace = new(TraceModules.TMCdsWebServices, typeof(WelcomeMails));
    /// <summary>
    /// Taken only by the parameterless overload, so calls with an explicit id list are never
    /// blocked by it or by each other.
    /// </summary>
    private static readonly ReaderWriterLockSlim _lockSendAll = new();

    public static void SendWelcomeMail()
    {
        // A zero timeout makes a second concurrent full run give up at once and only trace
        // "skipped" instead of queueing behind the running one.
        if (_lockSendAll.TryEnterWriteLock(TimeSpan.Zero))
        {
            try
            {
                var cDataAdapter = new UserDataAdapter();
                // Every id the adapter returns is passed on, and filtering of unsuitable users
                // happens later, per id, in the list overload.
                var userIds = cDataAdapter.GetAllUserIds().ToArray();
                SendWelcomeMail(userIds);
                ClassTrace.Trace(nameof(SendWelcomeMail), "to all users donw");
            }
            catch (Exception)
            {
                // The fault thrown by the list overload is caught and only traced here, so callers
                // of the parameterless overload never see a failure.
                ClassTrace.Trace(nameof(SendWelcomeMail), "to all users failed");
            }
            finally
            {
                _lockSendAll.ExitWriteLock();
            }
        }
        else
        {
            ClassTrace.Trace(nameof(SendWelcomeMail), "to all users skipped");
        }
    }

    /// <summary>
    /// Any exception, including one raised for a single user inside the loop, ends the whole run,
    /// so users after the failing one get no mail.
    /// </summary>
    public static void SendWelcomeMail(int[] userIds)
    {
        ClassTrace.TraceInfo(nameof(SendWelcomeMail), "UserId Count: {0}", userIds.Length);

        try
        {
            const string templateFilename = "WelcomeMailTemplate.html";
            // The template text is loaded once and used both as the subject source and as the body
            // base for every user.
            var templateData = new DMFiles().GetTemplateFileData(templateFilename);

            // Checking the title before any database work means a template without a subject fails
            // fast, before any user is loaded or mailed.
            if (!ContainsWelcomeMailSubject(templateData))
            {
                throw new SArgumentException("No mail subject found.");
            }

            var dbUserView = new DMUserView();
            var ds = new DataSetUserView();
            // An empty user table is treated as an error rather than as a run that sends nothing.
            dbUserView.fillDataSet(ds);
            if (ds.Users.Rows.Count == 0)
            {
                throw new SArgumentException("No user could be found (DMUserView).");
            }
            ClassTrace.TraceInfo(nameof(SendWelcomeMail), "{0} User objects loaded (DMUserView)", ds.Users.Rows.Count);

            // Load more information about users
            var dbAdmin = new DMAdmin();
            var dsAdmin = new DataSetAdmin();
            // The literal arguments are passed through as they stand; the resulting admin view
            // supplies e-mail address, login, location and number lists.
            dbAdmin.fillDataSetWithUserView1(ref dsAdmin, 0, 0, 0, false);
            if (dsAdmin.UserAdminView1.Rows.Count == 0)
            {
                throw new SArgumentException("No user could be found (DMAdmin).");
            }
            ClassTrace.TraceInfo(nameof(SendWelcomeMail), "{0} User objects loaded (DMAdmin)", dsAdmin.UserAdminView1.Rows.Count);

            var cDataAdapter = new LorveniaDataAdapter();
            // May be null when loading fails; the body builder then treats remote access as
            // disabled.
            var remoteAccessConfig = GetRemoteAccessConfig();
            var (retVal, productInfo) = GetProductInfoFromServer();
            // A non-zero server return code aborts the run even when product information was
            // filled in.
            if (retVal != 0)
            {
                throw new SArgumentException("Could not determine product version.");
            }

            // Read mail domain
            var tenantDomain = ReadTenantDomain();
            
            // Send welcome mails
            foreach (var userId in userIds)
            {
                // Load user data
                var userEntry = ds.Users.FindByUserID(userId);
                // FindByUserID returns null for ids missing from either table, and the validity
                // check below relies on that to skip unknown ids.
                var userViewEntry = dsAdmin.UserAdminView1.FindByUserID(userId);
                // Ordering by Id keeps the device list in the mail in a stable order across runs.
                var userLorveniaDevices = cDataAdapter.GetUserPhoneDevices(0, userId).OrderBy(x => x.Id);

                if (!IsWelcomeMailUserEntryValid(userEntry, userViewEntry, userId))
                {
                    continue;
                }
                
                // Get mail body, subject and send mail
                var body = GetWelcomeMailBody(userEntry, userViewEntry, userLorveniaDevices, remoteAccessConfig, productInfo, templateData, tenantDomain);
                // The subject comes from the same template every time, so it is identical for all
                // users of one run.
                var subject = GetWelcomeMailSubject(templateData);
                ClassTrace.TraceInfo(nameof(SendWelcomeMail), "Mail subject loaded from template 2: '{0}'", subject);

                ClassTrace.Trace(nameof(SendWelcomeMail), "User: " + userEntry.Name + " ...");
                // Mail goes to the address from the admin view, which the validity check has
                // already confirmed is non-blank.
                MailManager.SendIpPbxMail(userViewEntry.UserEmailAddress, subject, body, true, null, "");

                ClassTrace.Trace(nameof(SendWelcomeMail), "Mail sent to user '{0}' ({1} / {2})", userEntry.Name, userId, userViewEntry.UserEmailAddress);
            }
        }
        catch (Exception ex)
        {
            ClassTrace.TraceError(nameof(SendWelcomeMail), "Failed with: {0}", ex.Message);
            SEventLog.Log(SEventLog.IpPbxService.CDService, EventLogEntryType.Warning, EventCategoryConfigDataStore.MessageIDs.CFG_DATASTORE_MAILSETTINGS_NOT_PREMITIVE_SETTINGS_AVAILABLE, $"WelcomeMail(s) could not be send. Exception: {ex.Message}");
            // The error is logged and then rethrown as a SOAP fault wrapping a TException built
            // from the original exception.
            throw new FaultException<TException>(SSoapException.CreateTException(ex));
        }
    }

    /// <summary>
    /// Function checks the loaded user data entries for potential problems like: is lock, no name, ...
    /// </summary>
    /// <param name="userEntry"></param>
    /// <param name="userViewEntry"></param>
    /// <param name="userId"></param>
    /// <returns></returns>
    private static bool IsWelcomeMailUserEntryValid(DataSetUserView.UsersRow userEntry,
        DataSetAdmin.UserAdminView1Row userViewEntry, int userId)
    {
        // Check if user could be loaded
        if (userEntry == null || userViewEntry == null)
        {
            // Both rows are required; a user present in only one of the two data sets is skipped
            // with a warning and an event-log entry.
            ClassTrace.TraceWarning(nameof(SendWelcomeMail), "Mail could not be send to user with id {0}. UserId is unknown.", userId);
            SEventLog.Log(SEventLog.IpPbxService.CDService, EventLogEntryType.Warning, EventCategoryConfigDataStore.MessageIDs.CFG_DATASTORE_MAILSETTINGS_NOT_PREMITIVE_SETTINGS_AVAILABLE, $"WelcomeMail could not be send to user with id {userId}. UserId is unknown.");
            return false;
        }

        // Check for short name
        if (!userEntry.IsShortNameNull() && !String.IsNullOrWhiteSpace(userEntry.ShortName) &&
            !userEntry.ShortName.Equals("admin", StringComparison.InvariantCultureIgnoreCase))
        {
            // Reached when the short name is set, not blank and not "admin" (compared ignoring
            // case); such users are skipped with a trace but no event-log entry.
            ClassTrace.TraceWarning(nameof(SendWelcomeMail), "User '{0}' ({1}) skipped because this seems to be a system user.", userEntry.Name, userId);
            return false;
        }

        // Check if user is locked
        if (userEntry.Locked)
        {
            // Locked users are skipped and recorded in the event log, like unknown users.
            ClassTrace.TraceWarning(nameof(SendWelcomeMail), "Mail could not be send to user '{0}' ({1}) because the User is locked.", userEntry.Name, userId);
            SEventLog.Log(SEventLog.IpPbxService.CDService, EventLogEntryType.Warning, EventCategoryConfigDataStore.MessageIDs.CFG_DATASTORE_MAILSETTINGS_NOT_PREMITIVE_SETTINGS_AVAILABLE, $"WelcomeMail could not be send to user '{userEntry.Name}' ({userId}) because the User is locked.");
            return false;
        }

        // Check for email address
        if (userViewEntry.IsUserEmailAddressNull() ||
            String.IsNullOrWhiteSpace(userViewEntry.UserEmailAddress))
        {
            // A null or whitespace-only address counts as missing, because the mail could not be
            // delivered.
            ClassTrace.TraceWarning(nameof(SendWelcomeMail), "Mail could not be send to user '{0}' ({1}). User has no email address.", userEntry.Name, userId);
            SEventLog.Log(SEventLog.IpPbxService.CDService, EventLogEntryType.Warning, EventCategoryConfigDataStore.MessageIDs.CFG_DATASTORE_MAILSETTINGS_NOT_PREMITIVE_SETTINGS_AVAILABLE, $"WelcomeMail could not be send to user '{userEntry.Name}' ({userId}). User has no email address.");
            return false;
        }

        // Only users that passed every check above get a mail.
        return true;
    }

    /// <summary>
    /// Function to read the tenant domain name.
    /// </summary>
    /// <returns></returns>
    private static string ReadTenantDomain()
    {
        var cfgDataPool = new DMGlobalConfig();
        var dsGlobaCfg = new DataSetGlobalConfig();
        cfgDataPool.fillDataSet(ref dsGlobaCfg);
        // Reads the first row of the global configuration, so at least one row must exist; the
        // value may be empty, and the UPN placeholder then becomes empty too.
        var tenantDomain = dsGlobaCfg.GlobalConfig[0].TenantDomain;
        dsGlobaCfg.Dispose();
        cfgDataPool.Dispose();

        return tenantDomain;
    }

    /// <summary>
    /// Helper to check if a mail subject could be found in given template.
    /// </summary>
    /// <param name="mailTemplateData"></param>
    /// <returns></returns>
    private static bool ContainsWelcomeMailSubject(string mailTemplateData)
    {
        ClassTrace.TraceVerbose(nameof(GetWelcomeMailSubject), "Searching for mail subject");

        // Uses the same pattern as GetWelcomeMailSubject, so this pre-check and the later
        // extraction agree on which templates are valid.
        var match = Regex.Match(mailTemplateData, @"<title>\s*(.+?)\s*</title>");
        return match.Success;
    }

    /// <summary>
    /// Helper to extract the Mail subject from template data
    /// By rule, the mail subject is defined within the title element
    /// <title>Your Welcome Mail</title>
    /// </summary>
    /// <param name="mailTemplateData"></param>
    /// <returns></returns>
    private static string GetWelcomeMailSubject(string mailTemplateData)
    {
        ClassTrace.TraceVerbose(nameof(GetWelcomeMailSubject), "Getting mail subject");

        // The lazy group with surrounding \s* trims whitespace, so "<title>  Welcome  </title>"
        // yields "Welcome"; only the first title counts, and because "." excludes newlines the
        // title must stay on one line.
        var match = Regex.Match(mailTemplateData, @"<title>\s*(.+?)\s*</title>");
        if (!match.Success)
        {
            throw new SArgumentException("Html template does not contain the required title tag.");
        }

        // Group 1 is the trimmed text between the tags.
        return match.Groups[1].Value;
    }

    /// <summary>
    /// Every placeholder is added to one dictionary and then replaced as plain text in the
    /// template; Dictionary.Add throws on a repeated key, so each placeholder name may be added
    /// only once.
    /// </summary>
    private static string GetWelcomeMailBody(DataSetUserView.UsersRow userEntry,
        DataSetAdmin.UserAdminView1Row userViewEntry, IEnumerable<UserLorveniaDevice> userLorveniaDevices,
        RemoteConnectorConfig remoteAccessConfig, TIpPbxProductInformation3 productVersion, string templateData,
        string tenantDomain)
    {
        ClassTrace.TraceVerbose(nameof(GetWelcomeMailBody), "Preparing body for '{0}' ({1})", userEntry.Name, userEntry.UserID);

        // Yes/No strings
        var booleanTrueString = "&#10004;";
        // These two HTML entity strings are used for every yes/no placeholder, and the false
        // marker also covers null flags.
        var booleanFalseString = "&#88;";

        try
        {
            var crypt = new SCrypt();

            // Build replacement dictionary
            var dict = new Dictionary<string, string>();

            // Product version for UCC
            var productVersionMajor = productVersion.m_sVersionMajor;
            var productVersionMinor = productVersion.m_sVersionMinor;
            var productVersionString = ConstructFullVersionString(productVersionMajor, productVersionMinor);
            // The version placeholder is built as major plus a two-digit minor, see
            // ConstructFullVersionString.
            dict.Add("{ProductVersion}", productVersionString);

            // Id, Name
            dict.Add("{UserId}", userEntry.UserID.ToString());
            var userName = userEntry.Name;
            // The stored password goes through crypt.DecryptDES; a null column gives an empty
            // password, which also flows into the URL-encoded placeholder.
            var userPassword = !userEntry.IsIpPbxPasswordNull() ? crypt.DecryptDES(userEntry.IpPbxPassword) : string.Empty;
            dict.Add("{Username}", HttpUtility.HtmlEncode(userName));
            dict.Add("{UserPassword}", HttpUtility.HtmlEncode(userPassword));
            dict.Add("{EmailAddress}", !userViewEntry.IsUserEmailAddressNull() ? HttpUtility.HtmlEncode(userViewEntry.UserEmailAddress) : string.Empty);

            // Special login allow
            dict.Add("{UsernamePasswordLoginEnabled}", userEntry.IpPbxLoginAllowed ? booleanTrueString : booleanFalseString);
            dict.Add("{WindowsLoginEnabled}", userEntry.WindowsLoginAllowed ? booleanTrueString : booleanFalseString);
            // An empty tenant domain makes ConstructUserPrincipalName return empty, so the UPN is
            // either "login@domain" or blank.
            dict.Add("{Upn}", !userViewEntry.IsLoginNull() ? HttpUtility.HtmlEncode(ConstructUserPrincipalName(userViewEntry.Login, tenantDomain)) : "");

            // Location
            dict.Add("{Location}", HttpUtility.HtmlEncode(userViewEntry.Location));
            dict.Add("{LocationId}", userEntry.LocationID.ToString());

            // Phone UI settings
            dict.Add("{PhoneAutoLoginEnabled}", userEntry.AutoLogin ? booleanTrueString : booleanFalseString);
            dict.Add("{PhonePIN}", !userEntry.IsLanPhonePinNull() ? HttpUtility.HtmlEncode(userEntry.LanPhonePin) : string.Empty);
            // Each device becomes "MAC / PIN", HTML-encoded, with one device per line; a user
            // without devices gets an empty string.
            var lorveniaDevicesString =
                string.Join("<br/>", userLorveniaDevices.Select(device => HttpUtility.HtmlEncode(device.MacAddress + " / " + device.Pin)));
            dict.Add("{PhoneLorvenia}", lorveniaDevicesString);

            // SIP device setting
            dict.Add("{SIPLoginEnabled}", userEntry.SIPLoginAllowed ? booleanTrueString : booleanFalseString);
            // A null system-phone flag counts as false, so the placeholder is only the true marker
            // when the column is set and true.
            dict.Add("{SIPSystemPhoneEnabled}", !userEntry.IsUseAsSystemPhoneNull() ? userEntry.UseAsSystemPhone ? booleanTrueString : booleanFalseString : booleanFalseString);

            // Mobile
            var minArray = userEntry.GetMobileIdentificationNumbersRows();
            // Mobile identification numbers are encoded one per line in the order of the child
            // rows.
            var mobileMIDs = string.Join("<br/>", minArray.Select(r => HttpUtility.HtmlEncode(r.MIN)));
            dict.Add("{MobileIds}", mobileMIDs);
            dict.Add("{MobilePhoneNumber}", !userEntry.IsNumberMobilePhoneNull() ? HttpUtility.HtmlEncode(userEntry.NumberMobilePhone) : string.Empty);
            dict.Add("{MobileExtensionEnabled}", userEntry.MobileExtensionEnabled ? booleanTrueString : booleanFalseString);

            // Numbers with replacement of separator chars
            var internalNumbers = JoinHtmlLines(userViewEntry.InternalNumbers);
            var internalFaxNumbers = JoinHtmlLines(userViewEntry.InternalFaxNumbers);
            dict.Add("{InternalNumbers}", internalNumbers);
            dict.Add("{InternalFaxNumbers}", internalFaxNumbers);
            var publicNumbers = JoinHtmlLines(userViewEntry.PublicNumbers);
            var publicFaxNumbers = JoinHtmlLines(userViewEntry.PublicFaxNumbers);
            dict.Add("{PublicNumbers}", publicNumbers);
            dict.Add("{PublicFaxNumbers}", publicFaxNumbers);

            // Remote access section
            var remoteAccessEnabled = remoteAccessConfig?.Enabled ?? false;
            dict.Add("{RemoteAccessEnabled}", remoteAccessEnabled ? booleanTrueString : booleanFalseString);
            // A host or port placeholder is empty when remote access is off or when that endpoint
            // is missing, so templates must tolerate blanks.
            dict.Add("{AuthenticationServer}", remoteAccessEnabled && !string.IsNullOrEmpty(remoteAccessConfig.AuthenticationEndpoint?.Host) ?
                remoteAccessConfig.AuthenticationEndpoint?.Host : string.Empty);
            dict.Add("{AuthenticationServerPort}", remoteAccessEnabled && remoteAccessConfig.AuthenticationEndpoint != null ? remoteAccessConfig.AuthenticationEndpoint.Port.ToString() : string.Empty);
            dict.Add("{AuthenticationFallbackServer}", remoteAccessEnabled && !string.IsNullOrEmpty(remoteAccessConfig.AuthenticationFallbackEndpoint?.Host) ? remoteAccessConfig.AuthenticationFallbackEndpoint?.Host : 
                string.Empty);
            dict.Add("{AuthenticationFallbackServerPort}", remoteAccessEnabled && remoteAccessConfig.AuthenticationFallbackEndpoint != null ? remoteAccessConfig.AuthenticationFallbackEndpoint.Port.ToString() : string.Empty);
            dict.Add("{RemoteConnectorServer}", remoteAccessEnabled && !string.IsNullOrEmpty(remoteAccessConfig.ConnectorEndpoint?.Host) ? remoteAccessConfig.ConnectorEndpoint?.Host :
                string.Empty);
            dict.Add("{RemoteConnectorServerPort}", remoteAccessEnabled && remoteAccessConfig.ConnectorEndpoint != null ? remoteAccessConfig.ConnectorEndpoint.Port.ToString() : string.Empty);
            dict.Add("{RemoteConnectorFallbackServer}", remoteAccessEnabled && !string.IsNullOrEmpty(remoteAccessConfig.ConnectorFallbackEndpoint?.Host) ? remoteAccessConfig.ConnectorFallbackEndpoint?.Host : 
                string.Empty);
            dict.Add("{RemoteConnectorFallbackServerPort}", remoteAccessEnabled && remoteAccessConfig.ConnectorFallbackEndpoint != null ? remoteAccessConfig.ConnectorFallbackEndpoint.Port.ToString() : string.Empty);

            // Additional properties
            StandbyServerType sbType = StandbyServerType.StandbyNone;
            bool circuitRedEnabled = false;
            string configuredIp = "";
            string configuredFallbackIp = "";
            // Standby type and the configured main and fallback addresses come from this call; on
            // cloud servers only configuredIp is still used, as input to GetUcPortalUrl.
            IFBManager.GetConfigEx(out sbType, out circuitRedEnabled, out configuredIp, out configuredFallbackIp);
            dict.Add("{OemType}", SResourceManager.Localize(SStringResources.WelcomeMailOemLabel));
            // The server type sent to the mobile app is the fixed value "cpe" for both cloud and
            // non-cloud servers.
            dict.Add("{ServerType}", "cpe");
            if (LicenseManager.ServerType != ServerType.Cloud)
            {
                dict.Add("{ServerAddress}", configuredIp);
                dict.Add("{FallbackServerAddress}", configuredFallbackIp);
                dict.Add("{FallbackServerConfigured}", sbType != StandbyServerType.StandbyNone ? booleanTrueString : booleanFalseString);
            }
            else
            {
                var localIpAddress = DBConfig.GetLocalIpAddress();
                // In the cloud branch the local address is preferred, and the licence manager's
                // own address is used when it is null; fallback fields stay empty.
                dict.Add("{ServerAddress}", localIpAddress != null ? localIpAddress.ToString() : LicenseManager.GetOwnIpAddress().ToString());
                dict.Add("{FallbackServerAddress}", string.Empty);
                dict.Add("{FallbackServerConfigured}", string.Empty);
            }
            // The UC portal URL is resolved from configuration first, see GetUcPortalUrl.
            var ucPortalUrl = GetUcPortalUrl(configuredIp);
            dict.Add("{UcPortal}", ucPortalUrl);

            // Additional properties - URL encoded
            dict.Add("{UsernameEncoded}", HttpUtility.UrlEncode(userName).Replace("+", "%20"));
            dict.Add("{UserPasswordEncoded}", HttpUtility.UrlEncode(userPassword)); // Note: Passwords never contain space
            // Internal URL placeholders reuse the server-address values chosen above, so they must
            // be added after the cloud/non-cloud branch.
            dict.Add("{InternalServerUrl}", dict["{ServerAddress}"]);
            dict.Add("{InternalServerUrlEncoded}", HttpUtility.UrlEncode(dict["{ServerAddress}"]));
            dict.Add("{InternalFallbackServerUrl}", dict["{FallbackServerAddress}"]);
            dict.Add("{InternalFallbackServerUrlEncoded}", HttpUtility.UrlEncode(dict["{FallbackServerAddress}"]));
            var externalServerUrl = string.Empty;
            var externalFallbackServerUrl = string.Empty;

            if (remoteAccessEnabled)
            {
                // Built as "host:port" only when remote access is on; with remote access on but no
                // endpoint this yields ":" alone, and with remote access off the URL stays empty.
                externalServerUrl = string.Format("{0}:{1}", dict["{AuthenticationServer}"], dict["{AuthenticationServerPort}"]);
                externalFallbackServerUrl = string.Format("{0}:{1}", dict["{AuthenticationFallbackServer}"], dict["{AuthenticationFallbackServerPort}"]);
            }
            dict.Add("{ExternalServerUrl}", externalServerUrl);
            dict.Add("{ExternalServerUrlEncoded}", HttpUtility.UrlEncode(externalServerUrl));
            dict.Add("{ExternalFallbackServerUrl}", externalFallbackServerUrl);
            dict.Add("{ExternalFallbackServerUrlEncoded}", HttpUtility.UrlEncode(externalFallbackServerUrl));

            // Automatic configuration for Mobile App
            var configAndroid = string.Format("https://mobile.velvodex.com/import/?username={0}" +
                                              "&internalurl={1}" +
                                              "&externalurl={2}" +
                                              "&servertype={3}" +
                                              "&oem={4}" +
                                              "&connectionmode=auto" +
                                              "&connectiontype=business" +
                                              "&remoteconnectormode=auto",
                        dict["{UsernameEncoded}"],
                        dict["{InternalServerUrlEncoded}"],
                        dict["{ExternalServerUrlEncoded}"],
                        dict["{ServerType}"],
                        dict["{OemType}"]);
            // The Apple link carries the same query as the Android link and differs only in its
            // scheme and path, so both apps import the same settings; the query values are the
            // already URL-encoded placeholders.
            var configApple = string.Format("velvodex://import?username={0}" +
                                            "&internalurl={1}" +
                                            "&externalurl={2}" +
                                            "&servertype={3}" +
                                            "&oem={4}" +
                                            "&connectionmode=auto" +
                                            "&connectiontype=business" +
                                            "&remoteconnectormode=auto",
                        dict["{UsernameEncoded}"],
                        dict["{InternalServerUrlEncoded}"],
                        dict["{ExternalServerUrlEncoded}"],
                        dict["{ServerType}"],
                        dict["{OemType}"]);
            dict.Add("{ConfigAndroid}", configAndroid);
            dict.Add("{ConfigApple}", configApple);

            // Base64 encoded QR code of automatic configuration
            dict.Add("{QRAndroid}", GetQRCodeAsBase64(configAndroid));
            // Each QR code encodes the matching import link as a base64 PNG string without a
            // data-URI prefix.
            dict.Add("{QRApple}", GetQRCodeAsBase64(configApple));

            // Apply values
            foreach (var pair in dict)
            {
                // Replacement runs in dictionary order over the whole text, and every occurrence
                // of a key is replaced; placeholders not in the dictionary stay in the mail
                // unchanged.
                templateData = templateData.Replace(pair.Key, pair.Value);
            }

            return templateData;
        }
        catch (Exception ex)
        {
            ClassTrace.TraceException(ex, true);
            // The exception is traced with its details and rethrown unchanged, so the caller's
            // catch ends the run.
            throw;
        }
    }

    #region Helpers

    private static string JoinHtmlLines(string values)
    {
        // Splits on ';' and HTML-encodes each part, so "100;101" becomes "100<br/>101"; an empty
        // string gives an empty result.
        return string.Join("<br/>", values.Split(';').Select(v => HttpUtility.HtmlEncode(v)));
    }

    /// <summary>
    /// Renders the text as a 250x250 QR code with no margin, copies the raw pixels into a bitmap,
    /// and returns the PNG bytes as base64.
    /// </summary>
    private static string GetQRCodeAsBase64(string content)
    {
        var textForQRCode = content;

        // Render QR code as pixel data
        var width = 250;
        var height = 250;
        var margin = 0;
        var qrcodeOptions = new QrCodeEncodingOptions
        {
            Height = height,
            Width = width,
            Margin = margin
        };
        var barcodeWriter = new BarcodeWriterPixelData()
        {
            Format = BarcodeFormat.QR_CODE,
            Options = qrcodeOptions
        };
        // The writer returns raw 32-bit pixel bytes together with the actual width and height,
        // which the bitmap below uses instead of the requested size.
        var qrcodePixelData = barcodeWriter.Write(textForQRCode);

        // creating bitmap from pixel data
        using (var qrCodeBitmap = new Bitmap(qrcodePixelData.Width, qrcodePixelData.Height, PixelFormat.Format32bppRgb))
        {
            using (var memoryStream = new MemoryStream())
            {
                // Save pixel data to Bitmap
                var bitmapData = qrCodeBitmap.LockBits(new Rectangle(0, 0, qrcodePixelData.Width, qrcodePixelData.Height),
                    ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                try
                {
                    // The whole pixel buffer is copied in one call, which relies on the locked
                    // rows being exactly width times 4 bytes, as with this 32-bit format.
                    Marshal.Copy(qrcodePixelData.Pixels, 0, bitmapData.Scan0, qrcodePixelData.Pixels.Length);
                }
                finally
                {
                    // UnlockBits sits in finally so the bitmap is released even when the copy
                    // fails, and it must run before Save.
                    qrCodeBitmap.UnlockBits(bitmapData);
                }

                // Save the barcode to memory stream and then convert the stream to base64 string.
                qrCodeBitmap.Save(memoryStream, ImageFormat.Png);
                // Encoding happens inside the using blocks, before the stream and bitmap are
                // disposed.
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }
    }

    /// <summary>
    /// Prefers the configured portal URI; only when that is empty does it build a local address
    /// from the registry IP or, failing that, the given server address.
    /// </summary>
    private static string GetUcPortalUrl(string masterServer)
    {
        // The default used when nothing is configured is a fixed portal address for cloud servers
        // and empty on-premise, so on-premise falls through to the built address.
        var defaultUrl = LicenseManager.ServerType == ServerType.Cloud ? "https://portal.fenvedor.com/ControlCenter" : ""; // empty for on-premise
        var ucPortalUrl = (string)new DMGlobalConfig().ReadGlobalConfigItem("CDS", "GlobalConfig", "UCPortalUri", defaultUrl, true);
        if (!string.IsNullOrEmpty(ucPortalUrl))
        {
            return ucPortalUrl;
        }

        var clientWebServerIp = IpAddressHelper.GetLocalIpAddressFromRegistry();
        var serverIp = !string.IsNullOrEmpty(clientWebServerIp) ? clientWebServerIp : masterServer;
        // The built URL uses https with the fixed port and path; if both IP sources are empty the
        // host part is empty too.
        return "https://" + serverIp + ":9443/swyxcontrolcenter";
    }

    /// <summary>
    /// Loading errors never reach the caller: they are traced and event-logged, and null is
    /// returned so mails still go out without remote-access details.
    /// </summary>
    private static RemoteConnectorConfig GetRemoteAccessConfig()
    {
        try
        {
            var remoteConnectorDataAdapter = new RemoteConnectorDataAdapter();
            return remoteConnectorDataAdapter.GetRemoteConnectorConfig(true);
        }
        catch (Exception ex)
        {
            ClassTrace.TraceException(ex, true);
            // Log to service log file
            SEventLog.Log(SEventLog.IpPbxService.CDService, EventLogEntryType.Warning,
                EventCategoryConfigDataStore.MessageIDs.CFG_DATASTORE_MAILSETTINGS_NOT_PREMITIVE_SETTINGS_AVAILABLE,
                $"Remote access configuration could not be loaded. Information could not be added to Welcome Mails. Error: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// The minor part is padded to two digits: major "13" with minor "5" gives "13.05", while minor
    /// "12" stays "12" and "123" stays "123".
    /// </summary>
    private static string ConstructFullVersionString(string major, string minor)
    {
        // Convert.ToInt32 throws FormatException for a non-numeric minor, and that exception
        // aborts the mail run.
        var i = Convert.ToInt32(minor);
        var minorFormatted = i.ToString("00");
        var sb = new StringBuilder(10);
        sb.Append(major);
        sb.Append('.');
        sb.Append(minorFormatted);
        return sb.ToString();
    }

    /// <summary>
    /// Joins login and domain with '@'; when the domain is null or empty the result is empty
    /// instead of a bare "login@".
    /// </summary>
    private static string ConstructUserPrincipalName(string username, string domainName)
    {
        if (String.IsNullOrEmpty(domainName))
        {
            return String.Empty;
        }

        var sb = new StringBuilder(50);
        sb.Append(username);
        sb.Append('@');
        sb.Append(domainName);
        return sb.ToString();
    }

    /// <summary>
    /// Returns the server's return code together with the product information; the caller decides
    /// what a non-zero code means.
    /// </summary>
    private static (int retVal, TIpPbxProductInformation3 productInfo) GetProductInfoFromServer()
    {
        try
        {
            ClassTrace.TraceInfo(nameof(GetProductInfoFromServer), "(...)");

            // Load ip pbx product information from used ip pbx server
            var client = new SClPbx(Config.IpPbxServerAddress);
            TIpPbxProductInformation3 productInfo = null;
            // The method fills productInfo through the ref parameter; the return code is passed
            // back unchanged.
            var retVal = client.GetProductInformation(ref productInfo);

            // The client is disposed as soon as the call returns, before the result is checked.
            client.Dispose();

            // A null object or an empty major version is turned into an exception, so the caller
            // never gets unusable version data.
            if (productInfo == null)
            {
                throw new SSystemException("No ProductInformation object created.");
            }

            // Check if all members has correct value.
            if (productInfo.m_sVersionMajor.Length == 0)
            {
                throw new SSystemException("ProductInformation empty.");
            }

            ClassTrace.TraceInfo("GetProductInfo", "done");
            return (retVal, productInfo);
        }
        catch (COMException com)
        {
            // COM failures are traced as warnings and other failures as errors; both are rethrown
            // unchanged.
            ClassTrace.TraceWarning("GetProductInfo", "Failed with {0}", com.Message);
            throw;
        }
        catch (Exception ex)
        {
            ClassTrace.TraceError("GetProductInfo", "Failed with {0}", ex.Message);
            throw;
        }
    }
    #endregion
}
