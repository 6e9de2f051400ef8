using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.XPath;

namespace SYRIVO.Sdk.Core
{
	/// <summary>
	/// Adds the WS-Security headers to a SOAP request and signs it with XML DSIG.
	/// </summary>
	public static class XmlDSigSigner
	{
		/// <summary>
		/// Minutes for which a request's Timestamp is valid.
		/// </summary>
		private const int TimestampMinutes = 5;

		/// <summary>
		/// Format of the UTC times in a Timestamp.
		/// </summary>
		private const string TimestampFormat = "yyyy-MM-ddTHH:mm:ssZ";

		/// <summary>
		/// Puts wsa:Action, wsa:To and wsse:Security (a wsu:Timestamp, a wsse:BinarySecurityToken with the
		/// certificate of kinfo and, when it is set, the caller's assertion) into soap:Header, and gives
		/// soap:Body a wsu:Id.
		/// </summary>
		/// <param name="action">The SOAP action</param>
		/// <param name="url">The endpoint the request goes to</param>
		/// <param name="doc">The SOAP request</param>
		/// <param name="kinfo">KeyInfo holding the signer's certificate</param>
		public static void SetupSoapHeaders(string action, string url, XmlDocument doc, KeyInfo kinfo)
		{
			XmlNamespaceManager xNsMgr = new XmlNamespaceManager(doc.NameTable);
			xNsMgr.AddNamespace(Constants.SoapPrefixName, Constants.SoapUri);
			XmlElement envelope = doc.DocumentElement;
			// If the envelope has no soap:Body, body is null and InsertBefore then appends the new
			// header at the end of the envelope.
			XmlElement body = (XmlElement)envelope.SelectSingleNode("soap:Body", xNsMgr);
			XmlElement header = (XmlElement)envelope.SelectSingleNode("soap:Header", xNsMgr);
			if (header == null)
			{
				header = doc.CreateElement(Constants.SoapPrefixName, Constants.SoapHeaderLocalName, Constants.SoapUri);
				envelope.InsertBefore(header, body);
			}
			header.AppendChild(createElement(doc, Constants.WSAPrefixName, "Action", Constants.WSAUri, action));
			header.AppendChild(createElement(doc, Constants.WSAPrefixName, "To", Constants.WSAUri, url));

			XmlElement security = createElement(doc, Constants.WSSEPrefixName, Constants.WSSESecurityLocalName, Constants.WSSEUri, null);
			header.AppendChild(security);

			// Created and Expires come from one reading of the clock, so they are always exactly
			// TimestampMinutes apart. For example, Created 10:00:00Z gives Expires 10:05:00Z.
			DateTime now = DateTime.UtcNow;
			XmlElement timestamp = createElement(doc, Constants.WSUPrefixName, Constants.TimestampLocalName, Constants.WSUUri, null);
			setId(timestamp);
			// The invariant culture keeps the Gregorian calendar and ASCII digits whatever the
			// thread culture is. The format writes whole seconds and a literal Z.
			timestamp.AppendChild(createElement(doc, Constants.WSUPrefixName, "Created", Constants.WSUUri, now.ToString(TimestampFormat, CultureInfo.InvariantCulture)));
			timestamp.AppendChild(createElement(doc, Constants.WSUPrefixName, "Expires", Constants.WSUUri,
												now.AddMinutes(TimestampMinutes).ToString(TimestampFormat, CultureInfo.InvariantCulture)));
			security.AppendChild(timestamp);

			// Only the first X509Data clause that holds a certificate is used, and only its first
			// certificate. With no such clause, no BinarySecurityToken is written.
			foreach (KeyInfoClause clause in kinfo)
			{
				KeyInfoX509Data x509Data = clause as KeyInfoX509Data;
				if (x509Data != null && x509Data.Certificates.Count > 0)
				{
					X509Certificate certificate = (X509Certificate)x509Data.Certificates[0];
					XmlElement token = createElement(doc, Constants.WSSEPrefixName, "BinarySecurityToken", Constants.WSSEUri,
													 Convert.ToBase64String(certificate.GetRawCertData()));
					token.SetAttribute("ValueType", Constants.X509TokenUri);
					setId(token);
					security.AppendChild(token);
					break;
				}
			}

			// The assertion is imported because it belongs to another document. The stored node
			// itself is never moved, so every request gets its own copy.
			if (UserToken.AssertionNode != null)
			{
				security.AppendChild(doc.ImportNode(UserToken.AssertionNode, true));
			}
			setId(body);
		}

		/// <summary>
		/// Creates the SignedXml that signs a SOAP request with the certificate's private key.
		/// SignedInfo is canonicalized the exclusive way, so that the envelope's namespace
		/// declarations do not change its signed form once the signature sits inside the envelope.
		/// </summary>
		/// <param name="doc">The SOAP request</param>
		/// <param name="cert">The signer's certificate, with its private key</param>
		/// <param name="kinfo">KeyInfo of the signature</param>
		/// <returns>A SignedXml over doc that resolves the wsu:Id of soap:Body and wsu:Timestamp</returns>
		public static SignedXml GetSignedXML(XmlDocument doc, X509Certificate2 cert, KeyInfo kinfo)
		{
			// The base SignedXml finds only Id, id or ID attributes without a namespace. This
			// subclass also resolves the wsu:Id that setId gives soap:Body and wsu:Timestamp.
			SignedXml signedXml = new Web21CSignedXml(doc);
			// cert must carry its private key, or ComputeSignature has nothing to sign with.
			signedXml.SigningKey = cert.PrivateKey;
			signedXml.KeyInfo = kinfo;
			signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			return signedXml;
		}

		/// <summary>
		/// Finds the first element of a name from the document's root and adds a Reference to its id
		/// (its wsu:Id, else its own Id or ID attribute) to the signature.
		/// </summary>
		/// <param name="nav">Navigator over the SOAP request</param>
		/// <param name="localName">Local name of the element</param>
		/// <param name="namespaceUri">Namespace of the element; empty for any namespace</param>
		/// <param name="signedXml">The signature to add the Reference to</param>
		public static void RetrieveIDAndSignReference(XPathNavigator nav, string localName, string namespaceUri, SignedXml signedXml)
		{
			XPathNavigator element = nav.Clone();
			element.MoveToRoot();
			bool found = false;
			// Elements are searched in document order, so the first match wins. An empty
			// namespaceUri matches the name in any namespace.
			while (!found && element.MoveToFollowing(XPathNodeType.Element))
			{
				found = element.LocalName == localName &&
						(string.IsNullOrEmpty(namespaceUri) || element.NamespaceURI == namespaceUri);
			}
			if (!found)
			{
				// Signing stops here when the element is absent, rather than signing a reference
				// to nothing.
				throw new CryptographicException("No " + localName + " element to sign.");
			}

			string id = element.GetAttribute(Constants.WSUIdLocalName, Constants.WSUUri);
			if (string.IsNullOrEmpty(id))
			{
				id = element.GetAttribute("Id", "");
			}
			if (string.IsNullOrEmpty(id))
			{
				id = element.GetAttribute("ID", "");
			}
			// An element with none of the three attributes gives the URI "#".
			signedXml.AddReference(new Reference("#" + id));
		}

		/// <summary>
		/// Computes the signature and appends it to wsse:Security.
		/// </summary>
		/// <param name="doc">The SOAP request</param>
		/// <param name="cert">The signer's certificate</param>
		/// <param name="signedXml">The signature with all its references</param>
		/// <param name="nav">Navigator over the SOAP request</param>
		/// <returns>The signed SOAP request</returns>
		public static string ComputeAndAddSignature(XmlDocument doc, X509Certificate2 cert, SignedXml signedXml, XPathNavigator nav)
		{
			// Call this only after SetupSoapHeaders and after every Reference has been added.
			// Changing a referenced element after this breaks verification.
			signedXml.ComputeSignature();
			XPathNavigator security = nav.Clone();
			security.MoveToRoot();
			// This expects the wsse:Security that SetupSoapHeaders adds. The signature goes in
			// after it is computed, and neither Body nor Timestamp contains wsse:Security, so
			// their digests stay the same.
			security.MoveToFollowing(Constants.WSSESecurityLocalName, Constants.WSSEUri);
			((IHasXmlNode)security).GetNode().AppendChild(doc.ImportNode(signedXml.GetXml(), true));
			// Whitespace inside the signed elements is part of their digests, so this string must
			// not be reindented before it is sent.
			return doc.OuterXml;
		}

		/// <summary>
		/// Creates an element, with its text when text is not null.
		/// </summary>
		private static XmlElement createElement(XmlDocument doc, string prefix, string localName, string namespaceUri, string text)
		{
			XmlElement element = doc.CreateElement(prefix, localName, namespaceUri);
			if (text != null)
			{
				element.InnerText = text;
			}
			return element;
		}

		/// <summary>
		/// Gives an element a new wsu:Id.
		/// </summary>
		private static void setId(XmlElement element)
		{
			XmlAttribute id = element.OwnerDocument.CreateAttribute(Constants.WSUPrefixName, Constants.WSUIdLocalName, Constants.WSUUri);
			// The "N" format gives 32 hex digits with no hyphens, so the id is "Body-" or
			// "Timestamp-" followed by 32 hex digits. A fresh Guid keeps the ids in one request
			// apart.
			id.Value = element.LocalName + "-" + Guid.NewGuid().ToString("N");
			element.Attributes.Append(id);
		}
	}
}
