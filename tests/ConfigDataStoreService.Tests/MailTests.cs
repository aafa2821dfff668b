using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using IpPbx.Configuration.Model.Entities;
using RenviLix.Transport.Users;
using RenviLix.WebServices.Interfaces;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using Xunit;

namespace ConfigDataStoreService.Tests
{
    /// <summary>
    /// The administrator's calls (admin/admin) on the SOAP facades of a running service: a user with an e-mail address and
    /// its name, the mail server settings, welcome mails, a test mail and a mail in the name of the PBX. README's mail and
    /// Entra ID examples run them against the service on 9094.
    /// </summary>
    public static class Administrator
    {
        public static int CreateUser(int tcpPort, string name, string mailAddress)
        {
            TUserEnum.TUserEntry user = Admin.NewUser(name);
            user.m_TUserEmailAddressesEnum.UserEmailAddressesEntries = new[] { new TUserEmailAddressesEnum.TUserEmailAddressesEntry { m_EntryID_Is_Null = true, m_UserID_Is_Null = true, m_Address = mailAddress } };
            return Admin.CreateUsers(tcpPort, Admin.Token(tcpPort), user)[0];
        }

        public static string UserName(int tcpPort, int userId) =>
            Facade(tcpPort, "CUserEnumImpl", (IUserEnum users) => users.getEnumUserIDFilterEx(userId, false).UsersEntries.Single().m_Name);

        /// <summary>The PBX's mail settings as the administrator enters them: its sender address, mails over an SMTP server.</summary>
        public static void ConfigureMailServer(int tcpPort, string senderAddress) => Facade(tcpPort, "CAdminFacadeImpl", (IAdminFacade admin) =>
            admin.PutMailServerConfiguration(new IpPbx.Configuration.Model.Info.MailServerConfiguration { MailMode = MailMode.SmtpServer, SenderAddress = senderAddress, SmtpServer = "localhost", SmtpPort = 25 }));

        public static void SendWelcomeMail(int tcpPort, params int[] userIds) =>
            Facade(tcpPort, "CAdminFacadeImpl", (IAdminFacade admin) => { admin.SendWelcomeMail(userIds); return 0; });

        /// <summary>A test mail to the sender, with the SMTP server settings as the administrator enters them.</summary>
        public static void SendTestMail(int tcpPort, string senderAndRecipient) =>
            Facade(tcpPort, "CAdminFacadeImpl", (IAdminFacade admin) => admin.SendTestEMail("localhost", senderAndRecipient, "", "", 25, false, false, MailMode.SmtpServer));

        public static void SendMail(int tcpPort, string recipient, string subject, string body) =>
            Facade(tcpPort, "CAdminFacadeImpl", (IAdminFacade admin) => { admin.SendIpPbxMail(recipient, subject, body, false); return 0; });

        /// <summary>A call with the administrator's access token and the admin client's version in the headers, as the admin client sends them.</summary>
        internal static TResult Facade<T, TResult>(int tcpPort, string service, Func<T, TResult> call) => Admin.Facade(tcpPort, service, Admin.Token(tcpPort), (T channel) =>
        {
            OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("ClientVersion", "", RenviLix.WSConfig.GetSupportedClientVersionsStrings(RenviLix.WSConfig.ClientType.AdminClient).Last()));
            return call(channel);
        });
    }

    public partial class ConfigDataStoreTests
    {
        /// <summary>
        /// The administrator sends welcome mails to two users and a test mail: the store hands them to its mail service (the
        /// stand-in, at the global config item MailServerPort), which delivers them with the users' names and addresses; a
        /// mail with no recipient is refused before it leaves the store.
        /// </summary>
        [Fact]
        public void WelcomeMailsAndATestMailReachTheMailServiceAndAnEmptyRecipientIsRefused()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cds-mails-" + Guid.NewGuid().ToString("N"));
            using (var mailService = new MailService.MailService(0, m_Service.MailCertificate, folder))
            {
                new DMGlobalConfig().WriteGlobalConfigItem("CDS", "MailServer", "MailServerPort", mailService.Port);
                Administrator.ConfigureMailServer(m_Service.TcpPort, "pbx.mail@example.com");
                int alice = Administrator.CreateUser(m_Service.TcpPort, "Alice Mail", "alice.mail@example.com");
                int bob = Administrator.CreateUser(m_Service.TcpPort, "Bob Mail", "bob.mail@example.com");

                Administrator.SendWelcomeMail(m_Service.TcpPort, alice, bob);
                Administrator.SendTestMail(m_Service.TcpPort, "admin.mail@example.com");
                var refused = Assert.Throws<FaultException<TException>>(() => Administrator.SendMail(m_Service.TcpPort, " ", "Subject", "Body"));
                Assert.Contains("Recipient address is missing", refused.Detail.Message);

                var mails = Directory.GetFiles(folder, "*.eml").Select(File.ReadAllText).ToList();
                Assert.Equal(3, mails.Count);
                Assert.Contains(mails, mail => mail.Contains("To: alice.mail@example.com") && Body(mail).Contains("Alice Mail"));
                Assert.Contains(mails, mail => mail.Contains("To: bob.mail@example.com") && Body(mail).Contains("Bob Mail"));
                Assert.Contains(mails, mail => mail.Contains("To: admin.mail@example.com"));
            }
            Directory.Delete(folder, true);
        }

        /// <summary>The text of a delivered mail's body (base64 in the file).</summary>
        private static string Body(string mail) =>
            System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(mail.Split(new[] { "\r\n\r\n" }, StringSplitOptions.None)[1].Trim()));
    }
}
