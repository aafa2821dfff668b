/*
 * Checks helpers of the model library: converting device ids between MAC address, IPEI, hardware
 * id and SIP user id, listing a contact's phone numbers, encrypting only the secret properties of
 * a configuration object, and refusing an unsigned license document.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.Configuration.Model.Helpers;
using IpPbx.Configuration.Model.Info;
using VelbeNo.Certificate;
using Xunit;

namespace IpPbx.Configuration.Controller.Tests
{
    public class ModelLibraryTests
    {
        [Fact]
        public void DeviceIdsConvertBetweenMacIpeiHardwareIdAndSipUserId()
        {
            // A hardware id is MAC followed by the twelve hex digits in upper case without
            // separators; an address with only three bytes gives null.
            Assert.Equal("MAC0004132ABBCC", MacAddressAttribute.FromMacAddressToHardwareId("00-04-13-2a-bb-cc"));
            Assert.Null(MacAddressAttribute.FromMacAddressToHardwareId("00-04-13"));

            // The MAC is read from a SIP user id that starts with mac in any case and comes back
            // colon-separated in upper case; a user id without it returns false.
            Assert.True(MacAddressAttribute.TryGetMacAddressFromSipUserId("sip:mac0004132abbcc@pbx.example", out var mac));
            Assert.Equal("00:04:13:2A:BB:CC", mac);
            Assert.False(MacAddressAttribute.TryGetMacAddressFromSipUserId("alice@pbx.example", out _));

            // An IPEI loses its colons and is upper-cased, with format Colon; a string that
            // doesn't fit comes back unchanged with format Invalid.
            Assert.Equal("0328D3C918", IpeiAttribute.NormalizeIpei("03:28:d3:c9:18", out var format));
            Assert.Equal(DeviceAddressFormat.Colon, format);
            Assert.Equal("12345", IpeiAttribute.NormalizeIpei("12345", out format));
            Assert.Equal(DeviceAddressFormat.Invalid, format);

            // Separators inside a hardware id are accepted; an IPEI hardware id is not a MAC, and
            // the digits after its IPEI prefix come back upper-cased.
            Assert.True(MacAddressAttribute.TryGetMacAddressFromHardwareId("MAC00-04-13-2a-bb-cc", out mac));
            Assert.Equal("00:04:13:2A:BB:CC", mac);
            Assert.False(MacAddressAttribute.TryGetMacAddressFromHardwareId("IPEI0328D3C918", out _));
            Assert.True(IpeiAttribute.TryGetIpeiFromHardwareId("IPEI0328d3c918", out var ipei));
            Assert.Equal("0328D3C918", ipei);

            // Twelve hex digits without separators become the colon form with format Plain; a
            // three-byte address is returned as is and marked Invalid.
            Assert.Equal("00:04:13:2A:BB:CC", MacAddressAttribute.NormalizeMac("0004132abbcc", out format));
            Assert.Equal(DeviceAddressFormat.Plain, format);
            Assert.Equal("00:04:13", MacAddressAttribute.NormalizeMac("00:04:13", out format));
            Assert.Equal(DeviceAddressFormat.Invalid, format);
        }

        [Fact]
        public void ContactNumbersKeepTheirTypeAndSkipBlanks()
        {
            // The blank home number and the null mobile number are skipped, leaving only the
            // business number.
            var contact = new LoadedContact { HomePhones = new[] { " " }, BusinessPhones = new[] { "+49 (30) 123-45" }, MobilePhone = null };
            var number = Assert.Single(contact.GetContactNumbers());
            Assert.Equal("Business", number.NumberType);
            Assert.Equal("+49 (30) 123-45", number.OrigNumber);
            // The search number keeps only the plus and the digits: "+49 (30) 123-45" becomes
            // "+493012345".
            Assert.Equal("+493012345", number.SearchNumber);
            // A removed contact counts as having no numbers.
            Assert.False(new LoadedContact { Id = "removed", IsRemoved = true }.HasNumbers);
        }

        [Fact]
        public void OnlySecretsAreEncryptedForTheCertificateAndPropertiesCanBeDropped()
        {
            // A self-signed root certificate with an exportable key is made for the test, so its
            // private key can decrypt the result.
            var generator = new X509CertGenerator { KeySize = 1024 };
            generator.SetDistinguishedNames("provisioning", "DE", null, null, "Example", null);
            var certificate = generator.CreateRootCert(X509KeyStorageFlags.Exportable);
            using (var rsa = certificate.GetRSAPrivateKey())
            {
                var configuration = new { PX_UcSecret = "s3cret", PX_UcIdentity = "tenant", PX_CustomerPublicIpAddress = "192.0.2.1" };

                // The property is dropped before encryption, so it is absent from the result.
                var result = JsonEncryptionHelper.EncryptSecretsInObject(JsonEncryptionHelper.RemoveProperty(configuration, "PX_CustomerPublicIpAddress"), certificate);

                // Properties that are not secrets stay readable as they were.
                Assert.Equal("tenant", (string)result["PX_UcIdentity"]);
                Assert.Null(result["PX_CustomerPublicIpAddress"]);
                // The secret comes back as Base64 of RSA ciphertext with OAEP SHA-1 padding, which
                // only the certificate's private key opens.
                var decrypted = rsa.Decrypt(Convert.FromBase64String((string)result["PX_UcSecret"]), RSAEncryptionPadding.OaepSHA1);
                Assert.Equal("s3cret", Encoding.UTF8.GetString(decrypted));
            }
        }

        [Fact]
        public void UnsignedLicenseDocumentsAreRefused()
        {
            var xml = "<LicenseDocument><TenantEnabled>true</TenantEnabled><LicensedUntil>2999-01-01T00:00:00</LicensedUntil></LicenseDocument>";
            // A document without a signature is refused with a CryptographicException, whatever
            // its contents grant.
            Assert.Throws<CryptographicException>(() => LicenseDocument.DeserializeFromXml(xml, out X509Certificate2 _));
        }
    }
}
