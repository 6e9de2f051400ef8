using System.Xml;
using System.Security.Cryptography.Xml;
using System;

namespace SYRIVO.Sdk.Core
{
    /// <summary>
    /// <p>A class to do signature generation, SAML signatures using an
    /// XmlDocumentFragment (in lieu of string for the wrapped object element),
    /// a Timestamp.</p>
    /// <p>This class overrides the .NET SignedXml class because the Sentry
    /// binds to the id attribute of the soap body element and the sentry wants
    /// to match this to the value of the wsu:Id to an element of the wsu:Id
    /// value. The .NET SignedXml class will
    /// look for a defined Id attribute, which we do not have in the XML
    /// because we have the wsu:Id that the Sentry requires.</p>
    /// </summary>
    internal class Web21CSignedXml : SignedXml
	{
		private static readonly string[] idAttrs = new string[] {"wsu:Id"};

        public Web21CSignedXml(XmlDocument doc) : base(doc) {
        }

        public override XmlElement GetIdElement(XmlDocument doc, string idValue)
        {
            // The base lookup runs first, so an element with a plain Id attribute takes precedence
            // over a wsu:Id match.
            XmlElement result = base.GetIdElement(doc, idValue);
            if (result == null)
            {
                // The fallback looks only at soap:Body and then wsu:Timestamp. Any other element
                // that carries only a wsu:Id resolves to null.
                result = getElementWithMatchingAttributeValue(doc,
                                                              Constants.SoapBodyLocalName,
                                                              Constants.SoapUri,
                                                              idValue);
                if (result == null)
                    result = getElementWithMatchingAttributeValue(doc,
                                                                  Constants.TimestampLocalName,
                                                                  Constants.WSUUri,
                                                                  idValue);
            }
            return result;
        }
		
		private XmlElement getElementWithMatchingAttributeValue(XmlDocument doc, String elementLocalName, String elementNamespace, string idValue) {

			XmlElement result = null;

			XmlNodeList Nodes = doc.GetElementsByTagName(elementLocalName, elementNamespace);
			
			// A second element of the name anywhere in the document throws rather than picking one
			// of them.
			if (Nodes.Count > 1) {
				throw new System.FormatException("Multiple Timestamp elements in XML");
			}
			if (Nodes.Count == 1) {
				XmlElement target = (XmlElement)Nodes[0];
				// check to see if any attribute of this node has the id value.
				foreach (XmlAttribute attr in target.Attributes) {
					// Any attribute whose value equals idValue matches, not only wsu:Id.
					if (attr.Value == idValue) {
						result = target;
					}
				}
			}
			return result;
		}
	}
}
