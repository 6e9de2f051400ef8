using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using System.Xml;
using SYRIVO.Sdk.Core.Example;
using SYRIVO.Sdk.Core.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SYRIVO.Sdk.Core.Tests
{
	/// <summary>
	/// Calls through the example's proxy, the extension that App.config registers and the Sentry stand-in.
	/// </summary>
	public class EndToEndTests
	{
		/// <summary>
		/// The defaults trust the client certificate and sign replies with the server's key;
		/// overriding either one produces a mismatch on one side.
		/// </summary>
		private static Sentry startSentry(string trusted = "certs/client.cer", string signer = "certs/server.pfx")
		{
			return new Sentry(Sentry.DefaultPrefix, new X509Certificate2(trusted), new X509Certificate2(signer, "syrivo"));
		}

		[Fact]
		public void RoundTripIsSignedVerifiedAndLogged()
		{
			XmlDocument assertion = new XmlDocument();
			assertion.LoadXml("<saml:Assertion xmlns:saml='" + Constants.SamlAssertionUri + "' ID='caller-assertion'>caller</saml:Assertion>");
			// Set the static assertion so the signed request carries it, and clear it in finally
			// so later tests send no assertion.
			UserToken.AssertionNode = assertion.DocumentElement;
			try
			{
				using (startSentry())
				{
					Assert.Equal("hello there", new EchoService().Echo("hello there"));
				}
			}
			finally
			{
				UserToken.AssertionNode = null;
			}
			// The assertion has an ID attribute but no wsu:Id, so its Reference URI is built from
			// that ID attribute, which gives #caller-assertion.
			string sent = File.ReadAllText("out.log");
			foreach (string part in new[] { "<wsa:To>http://localhost:8421/sentry/echo</wsa:To>", "<wsse:BinarySecurityToken", "<wsu:Timestamp",
											 "<Reference URI=\"#caller-assertion\">", "<SignatureValue>" })
			{
				Assert.Contains(part, sent);
			}
			Assert.Contains("<EchoResult>hello there</EchoResult>", File.ReadAllText("in.log"));
		}

		[Fact]
		public void ReplyThatDoesNotVerifyThrows()
		{
			// Replies are signed with the client's key instead of the server's, so they do not
			// verify against the server certificate that the client checks replies with.
			using (startSentry(signer: "certs/client.pfx"))
			{
				Assert.Equal("Unable to verify response message",
							 Assert.Throws<CryptographicException>(() => new EchoService().Echo("hello")).Message);
			}
		}

		[Fact]
		public void SentryFaultBecomesSoapException()
		{
			using (startSentry(trusted: "certs/server.cer"))
			{
				SoapException fault = Assert.Throws<SoapException>(() => new EchoService().Echo("hello"));
				Assert.StartsWith("The signature does not verify", fault.Message);
				Assert.Equal(new XmlQualifiedName("Client"), fault.Code);
				Assert.Equal("http://localhost:8421/sentry/echo", fault.Actor);
			}
		}

		[Fact]
		public void UnlistedEndpointIsNotSigned()
		{
			using (startSentry())
			{
				EchoService service = new EchoService();
				service.Url = Sentry.DefaultPrefix + "plain";
				Assert.StartsWith("The request carries no signature", Assert.Throws<SoapException>(() => service.Echo("hello")).Message);
			}
		}

		[Fact]
		public void ValidatorChecksSignedReply()
		{
			using (startSentry())
			{
				new EchoService().Echo("hello");
			}
			X509Certificate2 server = CertificateHelper.ApplicationServerCert;
			Assert.True(XmlDSigValidator.validateMessageSignature(server, reply()));
			Assert.True(XmlDSigValidator.validateSignedHeaderReferences(reply()));

			XmlDocument changedBody = reply();
			changedBody.GetElementsByTagName("EchoResult", EchoService.Namespace)[0].InnerText = "changed";
			// Editing the body after signing breaks the digest of the Body reference.
			Assert.False(XmlDSigValidator.validateSignedHeaderReferences(changedBody));

			XmlDocument changedSignature = reply();
			XmlNode signatureValue = changedSignature.GetElementsByTagName("SignatureValue", Constants.DSUri)[0];
			byte[] value = Convert.FromBase64String(signatureValue.InnerText);
			// Flipping the lowest bit of the last byte keeps the Base64 valid but breaks the RSA
			// signature.
			value[value.Length - 1] ^= 1;
			signatureValue.InnerText = Convert.ToBase64String(value);
			Assert.False(XmlDSigValidator.validateMessageSignature(server, changedSignature));

			XmlDocument unsecured = reply();
			XmlNode security = unsecured.GetElementsByTagName("Security", Constants.WSSEUri)[0];
			security.ParentNode.RemoveChild(security);
			// With wsse:Security removed, the signature check throws, whereas the reference check
			// only returns false.
			Assert.Throws<CryptographicException>(() => XmlDSigValidator.validateMessageSignature(server, unsecured));
			Assert.False(XmlDSigValidator.validateSignedHeaderReferences(unsecured));

			// Another header block, ahead of wsse:Security, carries a signature of its own.
			XmlDocument twoSignatures = reply();
			XmlNode header = twoSignatures.GetElementsByTagName("Header", Constants.SoapUri)[0];
			// The clone lands in a new first header block, and its SignedInfo loses its last
			// Reference, so it cannot verify; the assertion expects the validator to use the
			// signature inside wsse:Security.
			XmlNode otherSignature = header.PrependChild(twoSignatures.CreateElement("Other")).AppendChild(
				twoSignatures.GetElementsByTagName("Signature", Constants.DSUri)[0].CloneNode(true));
			otherSignature.FirstChild.RemoveChild(otherSignature.FirstChild.LastChild);
			Assert.True(XmlDSigValidator.validateMessageSignature(server, twoSignatures));
		}

		/// <summary>
		/// The last reply, as the extension logged it.
		/// </summary>
		private static XmlDocument reply()
		{
			// Each call reparses the log, so every case changes its own copy.
			XmlDocument doc = new XmlDocument();
			doc.Load("in.log");
			return doc;
		}
	}
}
