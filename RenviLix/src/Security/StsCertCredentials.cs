/*
 * Keeps one shared set of signing credentials and a JSON web key, built from the license server's
 * client certificate. Every getter except ValidationJsonWebKey first calls Init, which builds the
 * state only while no signing credentials exist. ApplyCertificate rebuilds the state whenever the
 * thumbprint changes and then publishes the new key as federation metadata.
 */
namespace RenviLix.Security
{
	using System;
	using System.Linq;
	using System.Security.Cryptography.X509Certificates;
	using System.Xml.Linq;
	using Microsoft.IdentityModel.Tokens;
	using RenviLix.CallFlowFileServices;
	using RenviLix.RestServices.Interfaces;
	using RenviLix.Server;
	using RenviLix.WebSockets;

	internal class StsCertCredentials
	{
		private static StsCertCredentials singleton = new StsCertCredentials();

		private SigningCredentials _signingCredentials;
		private JsonWebKey _webKey;
		private string _certificateThumbprint;

		private static void Init()
		{
			if (singleton._signingCredentials == null)
			{
				// A missing license server address gives a null certificate, so the fields are
				// cleared and stay null.
				var certificate = LicenseManager.LicenseServerAddress?.ClientCertificate;

				if (certificate != null)
				{
					ApplyCertificate(certificate);
				}
				else
				{
					// reinit
					singleton._signingCredentials = null;
					singleton._webKey = null;
					singleton._certificateThumbprint = null;
				}
			}
		}

		public static void ApplyCertificate(X509Certificate2 certificate)
		{
			// The thumbprint comparison ignores case. Passing the same certificate again changes
			// nothing and sends no notification.
			if (string.IsNullOrEmpty(singleton._certificateThumbprint)
				|| !singleton._certificateThumbprint.Equals(certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
			{
				singleton._signingCredentials = new X509SigningCredentials(certificate);

				// The key is built from the exported public certificate, so the published key
				// carries no private part.
				var xmlKey = new X509SecurityKey(
					new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate.Export(X509ContentType.Cert)));

				singleton._webKey = JsonWebKeyConverter.ConvertFromX509SecurityKey(xmlKey);
				var xmlDocument = XDocument.Parse(xmlKey.PublicKey.ToXmlString(false));
				// Exponent and Modulus are read from the public key's XML form. They stay null if
				// those elements are absent.
				singleton._webKey.E = xmlDocument.Root?.Elements().Where(x => x.Name == "Exponent").Select(x => x.Value).FirstOrDefault();
				singleton._webKey.N = xmlDocument.Root?.Elements().Where(x => x.Name == "Modulus").Select(x => x.Value).FirstOrDefault();

				singleton._certificateThumbprint = certificate.Thumbprint;

				PushNotificationEndpoint.NotifyFederationMetaData(
				new FederationMetadata()
				{
					InfoDateTime = DateTime.Now,
					ValidationKey = singleton._webKey
				});
			}
		}

		public static void Reset()
		{
			// Clearing the credentials and the thumbprint forces Init to reload and reapply the
			// certificate, also an unchanged one.
			singleton._signingCredentials = null;
			singleton._certificateThumbprint = null;
			Init();
		}

		internal static SigningCredentials GetSigningCredentials()
		{
			Init();
			return singleton._signingCredentials;
		}

		/// <summary>
		/// Unlike GetValidationJsonWebKey, this does not call Init, so it can return null before
		/// the first build.
		/// </summary>
		internal static SecurityKey ValidationJsonWebKey => singleton._webKey;

		internal static JsonWebKey GetValidationJsonWebKey()
		{
			Init();
			return singleton._webKey;
		}

		internal static bool IsConfigured()
		{
			Init();
			return singleton._webKey != null && singleton._signingCredentials != null;
		}
	}
}
