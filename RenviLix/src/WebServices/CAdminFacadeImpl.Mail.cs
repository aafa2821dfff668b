/*
 * Exposes the admin's mail operations and the SMTP server settings as service calls. Each method
 * counts the call and then checks the caller's roles: view roles for reads, write roles for sends
 * and changes. It then hands the work to the welcome-mail, mail-manager or platform data adapters.
 * Any failure after the count is traced with its message and rethrown as a
 * FaultException<TException>. Storing the SMTP server runs in a fixed order: store, write the
 * change log, push the settings to the mail service, notify the change, then reset the login
 * configuration. The stored server is returned to the admin without its password.
 */
using System;
using System.ServiceModel;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.WebServices.WCFUtils;
using RenviLix.WebSockets;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's mail operations: welcome mails, test mails, mails in the name of the PBX and
    /// the SMTP server the PBX sends its mails with.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        #region mails

        public void SendWelcomeMail(int[] userIds)
        {
            // The call is counted before the try, so a failure of the counting itself is neither
            // traced here nor turned into a fault.
            SDiagnostics.OnCallReceived(ClassTrace, "SendWelcomeMail");
            try
            {
                // The role check sits inside the try, so a denied caller gets the same traced
                // fault as any other failure.
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // A null list is sent on as an empty array.
                WelcomeMails.SendWelcomeMail(userIds ?? new int[0]);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SendWelcomeMail", "Failed with {0}", e.Message);
                // Only the exception's message is traced; the fault carries the exception as
                // converted by SSoapException.CreateTException.
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>Sends a mail to the sender with the given settings before they are stored; 0 when it was sent.</summary>
        public int SendTestEMail(string MailServer, string TestMailSenderAndRecipient, string Username, string Password, int iServerSmtpPort,
            bool bUseSecureConnection, bool bUseSmtpAuthentication, MailMode mailMode)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SendTestEMail");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // The port goes in as the second argument, ahead of the address. A null password
                // is passed as an empty string.
                MailManager.SendTestMail(MailServer, iServerSmtpPort, TestMailSenderAndRecipient, Username, Password ?? string.Empty,
                    bUseSecureConnection, bUseSmtpAuthentication, mailMode);
                // The result is always 0, because every failure leaves through the fault instead.
                return 0;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SendTestEMail", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void SendIpPbxMail(string recipient, string subject, string body, bool isBodyHtml)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SendIpPbxMail");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                MailManager.SendIpPbxMail(recipient, subject, body, isBodyHtml);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SendIpPbxMail", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region SMTP server

        public MailServerConfiguration GetMailServerConfiguration()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetMailServerConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // When no mail server is stored, ToMailServerConfiguration turns the null into a
                // null result.
                return ToMailServerConfiguration(new PlatformDataAdatper().GetMailServer());
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetMailServerConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public MailServerConfiguration PutMailServerConfiguration(MailServerConfiguration config)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutMailServerConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);
                // A null config throws here, before anything is stored, and reaches the caller as
                // a fault. Only the flag saying a new password was given is traced, never the
                // password.
                ClassTrace.TraceInfo("PutMailServerConfiguration", $"{config.MailMode}, {config.SmtpServer}:{config.SmtpPort} (password set: {config.NewSmtpPasswordSet})");

                // PutMailServer feeds its change infos to this log through the callback. The log
                // is written before the null check, so it is kept even when no server comes back.
                var changeLog = new ChangeLog();
                var certificate = EncryptionCertificateProvider.GetDefault();
                MailServer mailServer = new PlatformDataAdatper().PutMailServer(config, certificate, info => changeLog.Add(info));
                changeLog.WriteChangeLog();
                // A null result ends the call with an SArgumentException fault. By then the change
                // log is already written, and nothing has been pushed or notified.
                if (mailServer == null)
                {
                    throw new SArgumentException("No mail server configuration");
                }

                // The mail service takes its settings from the push notification, password included.
                PushNotificationEndpoint.NotifyMailSettingsUpdate(ToMailSettings(mailServer, certificate));
                // Subscribers learn of the change only after the mail service has its new
                // settings.
                ChangeManager.NotifyChanged(SubscriptionType.IpPbxSrvMailServer, mailServer.EntryId);
                SLoginManager.ResetControlCenterConfiguration();

                // The caller gets the stored state back, with NewSmtpPasswordSet reset to false.
                return ToMailServerConfiguration(mailServer);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutMailServerConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public bool IsMailServerConfigured()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "IsMailServerConfigured");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return new IpPbx.Configuration.Controller.LoginDataAdapter().IsMailServerConfigured();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("IsMailServerConfigured", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>The settings the mail service works with (the mail settings push and the instance service), password included.</summary>
        internal static MailSettings ToMailSettings(MailServer mailServer, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            // With no stored credentials, both the user and the password stay null. The password
            // is read with the certificate the caller passes; PutMailServerConfiguration passes
            // the same certificate it stored the server with.
            return new MailSettings
            {
                SmtpServer = mailServer.SmtpServer,
                SmtpPort = (ushort)mailServer.SmtpPort,
                UseSsl = mailServer.SmtpWithTls,
                UseSmtpAuthentication = mailServer.UseSmtpAuthentication,
                SmtpUser = mailServer.SmtpCredentials?.UserName,
                SmtpPassword = mailServer.SmtpCredentials?.GetPassword(certificate, false),
                SenderAddress = mailServer.VoiceMailSenderAddress,
                MailMode = mailServer.MailMode
            };
        }

        /// <summary>The stored server as the admin edits it; the password never leaves the server.</summary>
        private static MailServerConfiguration ToMailServerConfiguration(MailServer mailServer)
        {
            // A missing server maps to a null configuration rather than an empty one.
            if (mailServer == null)
            {
                return null;
            }

            // Only the user name is taken from the credentials. NewSmtpPasswordSet is always false
            // here, so a client that sends the object back unchanged does not flag a new password.
            return new MailServerConfiguration
            {
                MailMode = mailServer.MailMode,
                SenderAddress = mailServer.VoiceMailSenderAddress,
                SmtpPort = mailServer.SmtpPort,
                SmtpServer = mailServer.SmtpServer,
                SmtpUserName = mailServer.SmtpCredentials?.UserName,
                SmtpWithTls = mailServer.SmtpWithTls,
                UseSmtpAuthentication = mailServer.UseSmtpAuthentication,
                NewSmtpPasswordSet = false
            };
        }

        #endregion
    }
}
