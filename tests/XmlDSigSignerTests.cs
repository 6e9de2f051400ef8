/*
 * Drives one request through the signer's steps in their required order: headers, the SignedXml,
 * the Timestamp and Body references, and then computing and appending the signature. The output is
 * reparsed as a receiver would see it, its signature and references are checked, and an edit to
 * the body must break it. A separate test checks that the validator names its null parameter.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using SYRIVO.Sdk.Core;
using Xunit;

namespace SYRIVO.Sdk.Core.Tests
{
	public class XmlDSigSignerTests
	{
		/// <summary>
		/// A request as the extension hands it to the signer: serialised, with the namespaces that ReplaceNamespaces declares.
		/// </summary>
		private const string Request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope " + Constants.WSUNamespace + " " + Constants.WSANamespace
			+ " " + Constants.WSSENamespace + " " + Constants.DSNamespace + " xmlns:soap=\"" + Constants.SoapUri + "\"><soap:Body>"
			+ "<Echo xmlns=\"urn:syrivo:echo\"><text>hello</text></Echo></soap:Body></soap:Envelope>";

		[Fact]
		public void SignedRequestVerifiesAndCoversBodyAndTimestamp()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Request);
			X509Certificate2 cert = CertificateHelper.ApplicationClientCert;
			KeyInfo kinfo = new KeyInfo();
			kinfo.AddClause(new KeyInfoX509Data(cert));

			CultureInfo culture = CultureInfo.CurrentCulture;
			// th-TH uses the Thai Buddhist calendar, so a culture-sensitive format would write a
			// year 543 ahead; the timestamp must still parse as current UTC.
			CultureInfo.CurrentCulture = new CultureInfo("th-TH");
			try
			{
				XmlDSigSigner.SetupSoapHeaders("urn:syrivo:echo/Echo", "http://localhost:8421/sentry/echo", doc, kinfo);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
			SignedXml signer = XmlDSigSigner.GetSignedXML(doc, cert, kinfo);
			// Each lookup throws a CryptographicException if the named element is missing; both
			// references must be added before the signature is computed.
			XmlDSigSigner.RetrieveIDAndSignReference(doc.CreateNavigator(), "Timestamp", Constants.WSUUri, signer);
			XmlDSigSigner.RetrieveIDAndSignReference(doc.CreateNavigator(), "Body", Constants.SoapUri, signer);
			string signed = XmlDSigSigner.ComputeAndAddSignature(doc, cert, signer, doc.CreateNavigator());

			XmlDocument received = new XmlDocument();
			received.LoadXml(signed);
			SignedXml verifier = verifierFor(received);
			Assert.True(verifier.CheckSignature(cert, true));
			string[] uris = verifier.SignedInfo.References.Cast<Reference>().Select(r => r.Uri).ToArray();
			foreach (string name in new[] { "Body", "Timestamp" })
			{
				XmlElement element = (XmlElement)received.GetElementsByTagName(name, name == "Body" ? Constants.SoapUri : Constants.WSUUri)[0];
				Assert.Contains("#" + element.GetAttribute("Id", Constants.WSUUri), uris);
			}

			string created = received.GetElementsByTagName("Created", Constants.WSUUri)[0].InnerText;
			// Created is cut to whole seconds, so it lies no later than now and within the last
			// minute.
			Assert.InRange(XmlConvert.ToDateTime(created, XmlDateTimeSerializationMode.Utc), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

			received.GetElementsByTagName("text", "urn:syrivo:echo")[0].InnerText = "changed";
			Assert.False(verifierFor(received).CheckSignature(cert, true));
		}

		[Fact]
		public void ValidatorRefusesNull()
		{
			Assert.Equal("xDoc", Assert.Throws<ArgumentNullException>(() => XmlDSigValidator.validateSignedHeaderReferences(null)).ParamName);
		}

		private static SignedXml verifierFor(XmlDocument doc)
		{
			// Web21CSignedXml resolves the wsu:Id values that the references point to.
			SignedXml verifier = new Web21CSignedXml(doc);
			verifier.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
			return verifier;
		}
	}
}
