// Stand-in for the mail service that the data store hands its mails to (MailManager), which this repository does not
// hold: HTTPS on 127.0.0.1 with the certificate it is given (make-mail-cert.sh). It takes POST api/v1/mail (the mail as JSON) and POST api/v1/testmail ({ mailSettings, mail }) with a
// bearer token, and delivers each mail with its sender, recipients, subject, body, headers and attachments: as an .eml
// file in the mail folder, or to the SMTP server when one is set. A mail without sender or recipient is refused (400).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MailService
{
    public class MailService : IDisposable
    {
        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly string mailFolder;
        private readonly string smtpServer;
        private readonly int smtpPort;

        public MailService(int port, X509Certificate2 certificate, string mailFolder, string smtpServer = null, int smtpPort = 25)
        {
            this.certificate = certificate;
            this.mailFolder = Path.GetFullPath(mailFolder);
            this.smtpServer = smtpServer;
            this.smtpPort = smtpPort;
            Directory.CreateDirectory(this.mailFolder);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public int Port { get; }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(certificate);
                    string[] requestLine = ReadLine(ssl).Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string line; (line = ReadLine(ssl)).Length > 0;)
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0)
                            headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    if (headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        Write(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
                    headers.TryGetValue("Content-Length", out string lengthText);
                    // A body without Content-Length is read as empty, including a chunked one,
                    // which an HTTP/1.1 server decodes; parsing the empty text then fails and the
                    // request gets 400.
                    int.TryParse(lengthText, out int length);
                    var body = new byte[length];
                    for (int read = 0, count; read < length; read += count)
                        if ((count = ssl.Read(body, read, length - read)) == 0)
                            throw new IOException("The request ended early");

                    headers.TryGetValue("Authorization", out string authorization);
                    object reply = Answer(requestLine[0], requestLine.Length > 1 ? requestLine[1] : "", authorization, Encoding.UTF8.GetString(body), out int status);
                    byte[] content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                    // One request per connection, closed after the answer, whereas HTTP/1.1 keeps
                    // connections open by default.
                    Write(ssl, $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
                    ssl.Write(content, 0, content.Length);
                    ssl.Flush();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Mail stand-in: " + e.Message);
                }
            }
        }

        private object Answer(string method, string path, string authorization, string body, out int status)
        {
            bool testMail = path == "/api/v1/testmail";
            if (method != "POST" || (path != "/api/v1/mail" && !testMail))
            {
                status = 404;
                return new { error = method + " " + path + " is not served" };
            }
            if (authorization == null || !authorization.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase))
            {
                status = 401;
                return new { error = "A bearer token is required" };
            }
            try
            {
                JObject request = JObject.Parse(body);
                using (MailMessage message = ToMailMessage((JObject)(testMail ? request["mail"] : request)?["message"]))
                {
                    Deliver(message);
                    Console.WriteLine($"{(testMail ? "Test mail" : "Mail")} from {message.From} to {message.To}: {message.Subject}");
                }
                status = 200;
                return new { status = "sent" };
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is JsonException)
            {
                status = 400;
                return new { error = e.Message };
            }
            catch (SmtpException e)
            {
                status = 502;
                return new { error = e.Message };
            }
        }

        /// <summary>The mail of the request (the data store's EmailMessage.Message, Graph's field names).</summary>
        private static MailMessage ToMailMessage(JObject json)
        {
            string from = (string)json?.SelectToken("from.emailAddress.address");
            if (string.IsNullOrWhiteSpace(from))
                throw new ArgumentException("The mail has no sender address");
            var message = new MailMessage { From = new MailAddress(from), SubjectEncoding = Encoding.UTF8, BodyEncoding = new UTF8Encoding(false) };
            foreach (JToken recipient in json["toRecipients"] ?? new JArray())
                message.To.Add(new MailAddress((string)recipient.SelectToken("emailAddress.address")));
            if (message.To.Count == 0)
                throw new ArgumentException("The mail has no recipient");
            message.Subject = (string)json["subject"] ?? "";
            message.Body = (string)json.SelectToken("body.content") ?? "";
            message.IsBodyHtml = "Html".Equals((string)json.SelectToken("body.contentType"), StringComparison.OrdinalIgnoreCase);
            foreach (JToken header in json["internetMessageHeaders"] ?? new JArray())
                message.Headers.Add((string)header["name"], (string)header["value"]);
            foreach (JToken attachment in json["attachments"] ?? new JArray())
                message.Attachments.Add(new Attachment(new MemoryStream(Convert.FromBase64String((string)attachment["contentBytes"] ?? "")),
                    (string)attachment["name"], (string)attachment["contentType"] ?? "application/octet-stream"));
            return message;
        }

        private void Deliver(MailMessage message)
        {
            using (var smtp = string.IsNullOrEmpty(smtpServer)
                ? new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = mailFolder }
                : new SmtpClient(smtpServer, smtpPort))
                smtp.Send(message);
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b; (b = stream.ReadByte()) != '\n';)
            {
                if (b < 0)
                    throw new IOException("The request ended early");
                if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
