/*
 * Exercises the shared library's building blocks, one per test: converting an exception to a fault
 * that survives a SOAP 1.1 round trip, DES encryption and encrypted connection strings, HTTP
 * Digest validation against the server's own challenge, and trace output filtered by a module's
 * switch. Each test builds its own inputs. Only the trace test touches global state, the static
 * Trace.Listeners collection, and it restores that collection in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using System.Xml;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Security.HTTPDigest;
using SWConfigDataSharedLib.Tracing;
using Xunit;

namespace SWConfigDataSharedLib.Tests
{
    public class SharedLibTests
    {
        [Fact]
        public void FaultFromCreateTExceptionKeepsItsDataThroughSoap()
        {
            var error = new SSecurityAccessException(42, true, SSecurityAccessException.AccessErr.ErrPasswordExpired,
                SMessageResources.MsgPasswordExpiredError, "alice");
            // CreateTException copies the exception's type name, message id, error code, user id
            // and parameters into the data-contract detail; the assertions below read these back
            // after the round trip.
            var fault = new FaultException<TException>(SSoapException.CreateTException(error), error.Message);

            // Serialize the fault as WCF sends it and read it back as a client does.
            Message sent = Message.CreateMessage(MessageVersion.Soap11, fault.CreateMessageFault(), "urn:fault");
            string xml = sent.ToString();
            // The detail must be serialized in the data-contract namespace of
            // SWConfigDataSharedLib.Exceptions, because a client deserializes
            // GetDetail<TException> against that namespace.
            Assert.Contains("http://schemas.datacontract.org/2004/07/SWConfigDataSharedLib.Exceptions", xml);
            // Reading the message back from its text rebuilds it as a client receives it;
            // int.MaxValue lifts the header size limit so the fault is never cut short.
            Message received = Message.CreateMessage(XmlReader.Create(new StringReader(xml)), int.MaxValue, MessageVersion.Soap11);
            TException detail = MessageFault.CreateFault(received, int.MaxValue).GetDetail<TException>();

            Assert.Equal(nameof(SSecurityAccessException), detail.ExceptionType);
            Assert.Equal(nameof(SMessageResources.MsgPasswordExpiredError), detail.MessageID);
            Assert.Equal((int)SSecurityAccessException.AccessErr.ErrPasswordExpired, detail.ErrorCode);
            Assert.Equal(42, detail.UserID);
            Assert.Equal(new[] { "alice" }, detail.Parameters);
        }

        [Fact]
        public void CreateTExceptionOfPlainExceptionCarriesMessageOnly()
        {
            // The AggregateException is unwrapped: type and message come from the inner exception,
            // so the detail reads InvalidOperationException and "boom". A plain exception yields
            // an empty MessageID rather than null.
            TException detail = SSoapException.CreateTException(new AggregateException(new InvalidOperationException("boom")));
            Assert.Equal(nameof(InvalidOperationException), detail.ExceptionType);
            Assert.Equal("boom", detail.Message);
            Assert.Equal(string.Empty, detail.MessageID);
        }

        [Fact]
        public void SCryptDecryptsWhatItEncryptedOnlyWithTheSameKey()
        {
            // The text holds a non-ASCII character, so the round trip also checks that the
            // encoding keeps it; a separate SCrypt instance decrypts, so no per-instance state is
            // needed.
            byte[] cipher = new SCrypt().EncryptDES("s3cret-Pässword");
            Assert.Equal("s3cret-Pässword", new SCrypt().DecryptDES(cipher));

            string crypted = new SDBConnection("Data Source=db\\SQLEXPRESS;Initial Catalog=Config;User ID=sa;Password=x").ToCryptedString("key A");
            SDBConnection connection = SDBConnection.FromCryptedString("key A", crypted);
            Assert.Equal("db\\SQLEXPRESS", connection.DBInstance);
            Assert.Equal("Config", connection.DBName);
            // Decrypting with a different key must fail; the test accepts an exception of any
            // type.
            Assert.ThrowsAny<Exception>(() => SDBConnection.FromCryptedString("key B", crypted));
        }

        [Fact]
        public void DigestHeaderValidatesRightResponseAndRejectsWrongOne()
        {
            string challenge = new DigestHeaderInternal("LORVENIAProvisioning", DigestQop.Auth).GetUnauthorizedHeader();
            // The nonce is taken from the challenge the server issued, so the validator can
            // recognise it as its own.
            string nonce = Regex.Match(challenge, "nonce=\"([^\"]+)\"").Groups[1].Value;

            string Answer(string password, string usedNonce)
            {
                // Digest with qop auth: HA1 hashes user, realm and password, HA2 hashes method and
                // URI, and the response hashes HA1, nonce, nc, cnonce, qop and HA2 joined by
                // colons.
                string ha1 = Md5("201:LORVENIAProvisioning:" + password);
                string ha2 = Md5("GET:/prov/cfg.xml");
                string response = Md5(ha1 + ":" + usedNonce + ":00000001:abc:auth:" + ha2);
                return "Digest username=\"201\", realm=\"LORVENIAProvisioning\", nonce=\"" + usedNonce + "\", uri=\"/prov/cfg.xml\", " +
                       "qop=auth, nc=00000001, cnonce=\"abc\", response=\"" + response + "\"";
            }

            // The method given here is the same GET that Answer hashes into HA2.
            var right = new DigestHeaderInternal("GET", Answer("1234", nonce));
            Assert.True(DigestValidator.Validate(right, "1234"));
            Assert.False(DigestValidator.Validate(new DigestHeaderInternal("GET", Answer("9999", nonce)), "1234"));
            // A nonce the server did not issue is refused even with the right PIN.
            string forged = Convert.ToBase64String(new byte[40]);
            Assert.False(DigestValidator.Validate(new DigestHeaderInternal("GET", Answer("1234", forged)), "1234"));
        }

        private static string Md5(string text)
        {
            // Produces lowercase hex without dashes, the form Digest responses use.
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void TraceWritesOnlyLevelsTheModuleSwitchAllows()
        {
            var trace = new STraceInfo(TraceModules.WSSECURITY, typeof(SharedLibTests));
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            // Trace.Listeners is process-wide, so the listener is removed in finally even if a
            // trace call throws.
            Trace.Listeners.Add(listener);
            try
            {
                // With the switch at Warning, TraceInfo is dropped and TraceError is written.
                trace.TraceSwitch.Level = TraceLevel.Warning;
                trace.TraceInfo("Check", "not written {0}", 1);
                trace.TraceError("Check", "failed with {0}", "x");
                // Flush moves the listener's buffered text into the StringWriter before it is
                // read.
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            string text = writer.ToString();
            Assert.DoesNotContain("not written", text);
            // The line holds the level, the module, the short class name from the type given to
            // STraceInfo and the method name, followed by the formatted message.
            Assert.Matches(@"ERROR WSSECURITY SharedLibTests\.Check: failed with x", text);
        }
    }
}
