/*
 * Sends mail by posting JSON to a separate mail service over HTTPS, using a bearer token issued
 * for a service user. GetHttpClient hands out one shared HttpClient, renewing the token shortly
 * before it expires and rebuilding the client when the token or the configured mail host and port
 * change. SendIpPbxMail looks up the configured sender and hands over to SendMail, which builds
 * the message with an optional base64 attachment from ConvertStreamToBase64. SendTestMail instead
 * sends candidate settings from PrepareTempMailSettings with a fixed test message. Every send
 * blocks on the HTTP result and throws on a non-success reply.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Graph;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Fxo;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Reporting;
using Quote = SWConfigDataLib.Datamanager.Quote;
using IpPbx.Configuration.Controller;
using IpPbx.LORVENIA.Provisioning.Controller.Model;
using System.IO;
using RenviLix.Security;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataWSUtilLib;
using IpPbx.Configuration.Controller.Exceptions;
using IpPbx.Configuration.Controller.Model.Rest;
using System.IO.Compression;
using IpPbx.Configuration.Controller.Model.AD;
using IpPbx.Web.Controller;
using SWConfigDataSharedLib.Exceptions;
using System.IdentityModel.Tokens.Jwt;

namespace RenviLix.Server
{
    public class MailManager
    {
        internal static STraceInfo ClassTrace = new STraceInfo(TraceModules.Mail, typeof(MailManager));

        /// <summary>
        /// Built on first use and reused for every later token request.
        /// </summary>
        private static SRefreshTokenPrincipal _serviceUserPrincipal = null;
        private static HttpClient _httpClient = null;
        /// <summary>
        /// Token read by the expiry check; like the client and the cached host and port, it is
        /// guarded by _httpClientLock.
        /// </summary>
        private static string _accessToken = null;
        private static object _httpClientLock = new object();
        private static string _mailFqdn = null;
        private static int _mailPort = 0;

        /// <summary>
        /// Looks up the service user by shortname and identity only on the first call, then reuses
        /// the cached principal and only requests a fresh token. It has no lock of its own and is
        /// called from GetHttpClient while _httpClientLock is held.
        /// </summary>
        private static string GetServiceUserAccessToken()
        {
            if (_serviceUserPrincipal != null)
                return SWSSecurityManager.GetSecurityToken(_serviceUserPrincipal, AccessTokenType.Default);

            var userDataAdapter = new UserDataAdapter();
            int userId = userDataAdapter.GetUserIdByShortname("gensrv");
            var userIdentity = userDataAdapter.GetUserIdentity(userId);
            _serviceUserPrincipal = new SRefreshTokenPrincipal(userIdentity.Login, userIdentity.Login, 0, userId);
            return SWSSecurityManager.GetSecurityToken(_serviceUserPrincipal, AccessTokenType.Default);
        }

        private static HttpClient GetHttpClient()
        {
            lock (_httpClientLock)
            {
                //renew token
                if (_accessToken == null)
                {
                    _accessToken = GetServiceUserAccessToken();
                }
                else
                {
                    // The token is only parsed to read its expiry, not validated. Example: ValidTo
                    // 10:03 UTC at 10:00 UTC is before 10:05, so the token is replaced and the
                    // client is dropped to be rebuilt with a new header.
                    var jwtToken = new JwtSecurityTokenHandler().ReadJwtToken(_accessToken);
                    if (jwtToken.ValidTo < DateTime.UtcNow.AddMinutes(5))
                    {
                        _accessToken = GetServiceUserAccessToken();
                        _httpClient = null;
                    }
                }

                // only create a new object if our setting have changed
                var fqdnAndPort = new MailDataAdapter().GetMailFqdnAndPort();
                // Host and port are read from the configuration on every call, so a changed
                // setting takes effect on the next send.
                var mailFqdn = fqdnAndPort.Item1;
                var mailPort = fqdnAndPort.Item2;

                if (_httpClient != null && _mailFqdn == mailFqdn && _mailPort == mailPort)
                    return _httpClient;   

                _mailFqdn = mailFqdn;
                _mailPort = mailPort;
                //Server Certificate not trusted, accepted for the mail service connection only
                _httpClient = new HttpClient(new WebRequestHandler
                {
                    ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => { return true; }
                });
                // The authorization header carries a freshly requested token, separate from the
                // one kept in _accessToken for the expiry check.
                var token = GetServiceUserAccessToken();
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token);
                // The trailing slash lets relative paths such as "api/v1/mail" append to host and
                // port.
                _httpClient.BaseAddress = new Uri($"https://{_mailFqdn}:{_mailPort}/");
                return _httpClient;
            }
        }

        /// <summary>
        /// Builds the string dictionary sent to the test mail endpoint; mailMode is always included
        /// as its integer value.
        /// </summary>
        private static Dictionary<string, string> PrepareTempMailSettings(string host, int port, string username, string password, string senderAndRecipient, bool useSsl, bool bUseSmtpAuthentication, MailMode mailMode)
        {
            Dictionary<string, string> mailSettings = new Dictionary<string, string>();

            mailSettings["mailMode"] = ((int)mailMode).ToString();

            // Federation mode ignores the host, port, username, password and SSL arguments and
            // takes credentials and identifiers from the stored Office 365 mail access federation
            // endpoint; only the sender address comes from the caller.
            if (mailMode == MailMode.UseFederationModern1)
            {
                FederationEndpoint mipConfig = new FederationDataAdapter().GetFederationEndpoint(FederationEndpointType.MicrosoftOffice365MailAccess, out Credentials credentials, out _);
                if (mipConfig == null)
                    throw new Exception("No Microsoft Identity Platform configuration found");

                string authCertificateData = "";
                // Without certificate data the entry is sent as an empty string rather than left
                // out.
                if (credentials.AuthenticationCertificateData != null)
                {
                    authCertificateData = Convert.ToBase64String(credentials.AuthenticationCertificateData);
                }

                mailSettings["Username"] = credentials.UserName;
                mailSettings["Password"] = credentials.GetPassword(EncryptionCertificateProvider.GetDefault(), false);
                mailSettings["CredentialType"] = ((int)credentials.CredentialType).ToString();
                mailSettings["CertificateData"] = authCertificateData;
                mailSettings["DomainId"] = mipConfig.DomainId;
                mailSettings["ApplicationId"] = mipConfig.ApplicationId;
                mailSettings["SenderAddress"] = senderAndRecipient;
            }
            else
            {
                // A password made only of '*' characters is treated as the placeholder the GUI
                // shows for a stored password: "****" counts as hidden, "ab**" does not. password
                // must not be null, since ToCharArray is called on it.
                bool hidden = true;
                var passwordChars = password.ToCharArray();
                for (var i = 0; i < passwordChars.Length; i++)
                {
                    if (passwordChars[i] != '*')
                    {
                        hidden = false;
                        break;
                    }
                }

                // An empty or blank password leaves hidden true but is excluded here and sent as
                // given. When no SMTP credentials are stored, the replacement password becomes
                // null.
                if (!string.IsNullOrWhiteSpace(password) && hidden == true)
                {
                    ClassTrace.TraceInfo("SendTestMail", "Hidden password detected");
                    // gui returned hidden password
                    password = new PlatformDataAdatper().GetMailServer().SmtpCredentials?.GetPassword(EncryptionCertificateProvider.GetDefault(), false);
                }

                mailSettings["Host"] = host;
                mailSettings["Port"] = port.ToString();
                mailSettings["UseSsl"] = useSsl.ToString();
                mailSettings["Username"] = username;
                mailSettings["Password"] = password;
                mailSettings["SenderAddress"] = senderAndRecipient;
                mailSettings["UseSmtpAuthentication"] = bUseSmtpAuthentication.ToString();
            }

            return mailSettings;
        }

        /// <summary>
        /// Rejects MailOff before building settings. Any failure, including a non-success reply, is
        /// logged and rethrown unchanged, so errors from the blocking Result calls arrive wrapped
        /// in AggregateException.
        /// </summary>
        public static void SendTestMail(string host, int port, string senderAndRecipient, string username, string password, bool useSsl, bool useSmtpAuthentication, IpPbx.Configuration.Model.Entities.MailMode mailMode)
        {
            ClassTrace.TraceInfo("SendTestMail", "()");

            try
            {
                if (mailMode == IpPbx.Configuration.Model.Entities.MailMode.MailOff)
                    throw new ArgumentException("Mail mode is set to 'Off'");

                var mailSettings = PrepareTempMailSettings(host, port, username, password, senderAndRecipient, useSsl, useSmtpAuthentication, mailMode);

                var mail = new EmailMessage();
                // One address serves as both sender and recipient, so the test message returns to
                // the configured sender; subject and body reuse the localised voicemail strings.
                mail.Message.ToRecipients.Add(new EmailMessage.Recipient(senderAndRecipient));
                mail.Message.From = new EmailMessage.From(senderAndRecipient);
                mail.Message.Subject = SResourceManager.Localize(SStringResources.VoicemailSubject);
                mail.Message.Body = new EmailMessage.Body()
                {
                    Content = SResourceManager.Localize(SStringResources.VoicemailBody),
                    ContentType = EmailMessage.EmailContentType.Text
                };

                // The anonymous object serialises to a JSON body with properties "mailSettings"
                // and "mail".
                var content = new StringContent(JsonConvert.SerializeObject(new { mailSettings, mail }), Encoding.UTF8, "application/json");
                var response = GetHttpClient().PostAsync("api/v1/testmail", content).Result;

                if (!response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsStringAsync().Result;
                    throw new Exception("The mail service returned an error: " + result);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("SendTestMail", "Failed with: {0}", ex.Message);
                ClassTrace.TraceExceptionVerbose(ex, true);
                throw;
            }
        }

        /// <summary>
        /// Checks recipient and subject, reads the sender from the platform mail server's voicemail
        /// sender address, and hands over to SendMail. Unlike SendMail, isBodyHtml defaults to true
        /// here.
        /// </summary>
        public static void SendIpPbxMail(string recipient, string subject, string body, bool isBodyHtml = true, Stream attachmentData = null, string attachmentName = "")
        {
            ClassTrace.TraceVerbose("SendMail", "Trying to send mail by using the ippbx smtp configuration...");
            try
            {
                if (string.IsNullOrWhiteSpace(recipient))
                    throw new ArgumentException("Recipient address is missing");

                if (string.IsNullOrWhiteSpace(subject))
                    throw new ArgumentException("Subject is missing");

                ClassTrace.TraceVerbose("SendMail", $"Recipient: {recipient} / Subject: '{subject}' / BodyMsgProvided: {!string.IsNullOrWhiteSpace(body)} / BodyHtml: {isBodyHtml} / Attachment: {!string.IsNullOrWhiteSpace(attachmentName) && attachmentData != null}");

                string sender = new PlatformDataAdatper().GetMailServer().VoiceMailSenderAddress;

                if (string.IsNullOrWhiteSpace(sender))
                    throw new Exception("The smtp configuration is invalid. No mail sender address found.");

                ClassTrace.TraceVerbose("SendMail", $"Mail config loaded successfully");

                SendMail(sender, recipient, subject, body, isBodyHtml, attachmentData, attachmentName);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("SendMail", "Failed with: {0}", ex.Message);
                ClassTrace.TraceExceptionVerbose(ex, true);
                throw;
            }
        }

        /// <summary>
        /// Repeats the recipient and subject checks, adds the sender check, then builds the message
        /// and posts it to the mail endpoint.
        /// </summary>
        private static void SendMail(string sender, string recipient, string subject, string body = "", bool isBodyHtml = false, Stream attachmentData = null, string attachmentName = "")
        {
            ClassTrace.TraceVerbose("SendMail", "()");

            try
            {
                if (string.IsNullOrWhiteSpace(sender))
                    throw new ArgumentException("Sender address is missing");

                if (string.IsNullOrWhiteSpace(recipient))
                    throw new ArgumentException("Recipient address is missing");

                if (string.IsNullOrWhiteSpace(subject))
                    throw new ArgumentException("Subject is missing");

                // A mismatched attachment pair is only logged and the mail is still sent without
                // it; an attachment is added only when both name and data are given.
                if (attachmentData != null && string.IsNullOrWhiteSpace(attachmentName))
                {
                    ClassTrace.TraceError("SendMail", "Attachment data has been provided but no name -> Ignoring attachment");
                }
                if (!string.IsNullOrWhiteSpace(attachmentName) && attachmentData == null)
                {
                    ClassTrace.TraceError("SendMail", "Attachment name has been provided but no file data -> Ignoring attachment");
                }

                ClassTrace.TraceVerbose("SendMail", $"Host: BodyHtml: {isBodyHtml} / " +
                    $"Sender: '{sender}' / Recipient: '{recipient}' " +
                    $"/ Subject: '{subject}' / MessageProvided: '{!string.IsNullOrWhiteSpace(body)}' " +
                    $"/ Attachment: {!string.IsNullOrWhiteSpace(attachmentName) && attachmentData != null}");

                var mail = new EmailMessage();
                mail.Message.ToRecipients.Add(new EmailMessage.Recipient(recipient));
                mail.Message.Subject = subject;
                mail.Message.Body = new EmailMessage.Body()
                {
                    Content = body,
                    ContentType = isBodyHtml ? EmailMessage.EmailContentType.Html : EmailMessage.EmailContentType.Text
                };
                mail.Message.From = new EmailMessage.From(sender);
                if (!string.IsNullOrWhiteSpace(attachmentName) && attachmentData != null)
                {
                    mail.Message.Attachments.Add(new EmailMessage.Attachment
                    {
                        ODataType = "#microsoft.graph.fileAttachment",
                        Name = attachmentName,
                        ContentBytes = ConvertStreamToBase64(attachmentData)
                    });
                }

                ClassTrace.TraceVerbose("SendMail", "Mail message object created");

                // The default text/plain content type of StringContent is replaced by
                // application/json.
                var content = new StringContent(JsonConvert.SerializeObject(mail), Encoding.UTF8);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var response = GetHttpClient().PostAsync("api/v1/mail", content).Result;

                if (!response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsStringAsync().Result;
                    throw new Exception("The mail service returned an error: " + result);
                }
                else
                {
                    ClassTrace.TraceInfo("SendMail", "The mail was sent successfully to the mail service");
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("SendMail", "Failed with: {0}", ex.Message);
                ClassTrace.TraceException(ex, true);    // avoid duplicate tracing of inner exception

                // Any exception with an inner exception, such as the AggregateException from a
                // blocking Result, is replaced by that inner one; the others are rethrown as they
                // are.
                if (ex.InnerException != null)
                {
                    ClassTrace.TraceError("SendMail", "Inner exception: {0}", ex.InnerException.Message);
                    ClassTrace.TraceException(ex.InnerException, true);

                    // unwrap the aggregate excpetion
                    throw ex.InnerException;
                }
                throw;
            }
        }


        /// <summary>
        /// Encodes the whole stream from its start, whatever its current position, and restores the
        /// original position afterwards even when reading fails. The stream must support seeking
        /// and report its length.
        /// </summary>
        public static string ConvertStreamToBase64(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // remember position to reset position on exit
            long position = stream.Position;

            try
            {
                // we want to read at least all readable bytes, rewind if necessary
                stream.Position = 0;

                // Reads in a loop because Read may return fewer bytes than asked. Example: Length
                // 10, Read returns 6 then 4, so bytesRead goes 6, 10 and readSize 4, 0, ending the
                // loop.
                byte[] bytes = new byte[stream.Length];
                int bytesRead = 0;
                int nextreadCount = 0;
                int readSize = (int)stream.Length;

                while (readSize > 0)
                {
                    nextreadCount = stream.Read(bytes, bytesRead, readSize);
                    // A zero read before Length bytes means the stream is shorter than it reports;
                    // IOException is thrown instead of encoding a partly filled buffer.
                    if (nextreadCount == 0) // end of stream reached
                    {
                        ClassTrace.TraceError(nameof(ConvertStreamToBase64),
                            "Failed to read complete stream. Expected {0} bytes but only read {1} bytes.", stream.Length, bytesRead);
                        throw new IOException($"Failed to read complete stream. Expected {stream.Length} bytes but only read {bytesRead} bytes.");
                    }

                    bytesRead += nextreadCount;
                    readSize -= nextreadCount;
                }

                ClassTrace.TraceVerbose(nameof(ConvertStreamToBase64), "Successfully read {0} bytes from stream", bytesRead);
                return Convert.ToBase64String(bytes);
            }
            finally
            {
                stream.Position = position;
            }
        }
    }
}
