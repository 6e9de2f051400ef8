using System;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml.XPath;

namespace SYRIVO.Sdk.Core
{
    /// <summary>
    /// Provides methods to validate XML DSIG. 
    /// </summary>
    public class XmlDSigValidator
    {
        /// <summary>
        /// Retrieves any namespace required for a node. Details: 
        /// http://www.w3.org/TR/2001/REC-xml-c14n-20010315
        /// </summary>
        /// <param name="xEle">XmlElement in which we are trying to read the Namespaces</param>
        /// <returns>A Hashtable with all the namespaces required for an element</returns>
        /// <remarks>This method was introduced to correctly assert digital signature returned
        /// from xml dsig C14N.</remarks>
        public static Hashtable RetrieveNameSpaces(XmlElement xEle)
        {
            // Validate parameters
            ParameterValidation.Validate("xEle", xEle);

            // Prepare the return variable
            Hashtable xHash = new Hashtable();

            // Recursively go up the XML Tree to inherit all Namespaces
            XmlNode xParentNode = xEle;
            // The loop ends after the document node, whose ParentNode is null.
            while (xParentNode != null)
            {
                // The element's own prefix is recorded even when no xmlns attribute at that level
                // declares it. Keys have the form "xmlns:prefix". An unprefixed element's
                // namespace is only picked up through an explicit xmlns attribute.
                if (xParentNode.NodeType == XmlNodeType.Element && 
                    !string.IsNullOrEmpty(xParentNode.Prefix))
                {
                    // Check prefix
                    if (!xHash.ContainsKey(Constants.XmlnsPrefix + xParentNode.Prefix))
                        xHash.Add(Constants.XmlnsPrefix +
                                                    xParentNode.Prefix,
                                                    xParentNode.NamespaceURI);
                }

                // Check namespaces also
                if (xParentNode.Attributes != null &&
                         xParentNode.Attributes.Count > 0)
                {
                    for (int i = 0; i < xParentNode.Attributes.Count; i++)
                    {
                        // This accepts both prefixed declarations such as xmlns:ds and the default
                        // declaration xmlns. The attribute name becomes the key.
                        if (xParentNode.Attributes[i].Prefix.Equals(Constants.Xmlns) ||
                             xParentNode.Attributes[i].Name.Equals(Constants.Xmlns))
                        {
                            // The walk goes outward from the element, so the first declaration
                            // seen for a name is the innermost one and outer ones with the same
                            // name are ignored, as XML scoping requires. The check also keeps
                            // Hashtable.Add from throwing on a duplicate key.
                            if (!xHash.ContainsKey(xParentNode.Attributes[i].Name))
                                xHash.Add(xParentNode.Attributes[i].Name,
                                                     xParentNode.Attributes[i].Value);
                        }
                    }
                }

                // Move to the parent of the current node
                xParentNode = xParentNode.ParentNode;
            }

            // Return Hashtable
            return xHash;
        }

        /// <summary>
        /// Helper to validate a SignatureValue.
        /// </summary>
        /// <param name="cert">The Certificate</param>
        /// <param name="xDoc">xDoc to be validated</param>
        /// <returns>Returns true if valid, false otherwise</returns>
        public static bool validateMessageSignature(X509Certificate2 cert, XmlDocument xDoc)
        {
            // Validate parameters
            ParameterValidation.Validate("xDoc", xDoc);
            ParameterValidation.Validate("cert", cert);

            // Create a navigator that is positioned on the recent
            // declared SignatureValue.
            XPathNavigator xNav = xDoc.CreateNavigator();
            // MoveToFollowing searches forward in document order from the current position and
            // leaves the navigator on the first match.
            if (!xNav.MoveToFollowing(Constants.WSSESecurityLocalName,
                                                 Constants.WSSEUri))
            {
                throw new CryptographicException("Unable to verify response message. " +
                                                                        "No security node found.");
            }

            // The search starts from the Security element, so a SignatureValue earlier in the
            // document is never picked.
            if (!xNav.MoveToFollowing("SignatureValue", 
                                                 Constants.DSUri))
            {
                throw new CryptographicException("Unable to verify response message. " +
                                                                        "No SignatureValue node found.");
            }

            // Get SignatureValue from the current node. Note that
            // InnerXml is used instead of Value, because whitespaces are
            // discarded from value. This would completely change
            // a Base64 Encoded String.
            string s64SignatureValue = xNav.InnerXml.Trim();
            // discard whitespaces from the string.
            s64SignatureValue = discardWhiteSpaces(s64SignatureValue);
            //now decode it.
            Byte[] signatureValue = Convert.FromBase64String(s64SignatureValue);

            // Get reference to the <ds:SignedInfo> of the same <ds:Signature>
            XmlNode signedInfo = ((IHasXmlNode)xNav).GetNode().ParentNode["SignedInfo", Constants.DSUri];
            // Load nodes that current ds:SignedInfo needs to properly get canonicalized
            Hashtable s = RetrieveNameSpaces((XmlElement)signedInfo);
            // Add them to the ds:SignedInfo
            InsertNamespacesIntoElement(s, (XmlElement)signedInfo);

            // Calculate hash using SHA1
            // Path: /soap:Envelope/soap:Header/wsse:Security/ds:Signature/ds:SignedInfo
            Stream m =
                canonicalizeNode(signedInfo);
            // The hash is always SHA1; the SignatureMethod inside SignedInfo is not read.
            SHA1 sha1 = SHA1.Create();
            // The certificate must carry an RSA key; any other key type fails this cast with an
            // InvalidCastException.
            RSACryptoServiceProvider csp = (RSACryptoServiceProvider)cert.PublicKey.Key;
            // Compute Hash Data using SHA1
            byte[] hash = sha1.ComputeHash(m);
            // Get the Current Algorithm ObjectID
            string objID = CryptoConfig.MapNameToOID("SHA1");
            // Verify signed data
            bool Success = csp.VerifyHash(hash, objID, signatureValue);

            // A mismatched signature yields false, while a missing header, missing SignatureValue
            // or bad Base64 throws, so callers must handle both outcomes.
            return Success;
        }

        /// <summary>
        /// Helper to validate all signed  soap:Header  message references.
        /// </summary>
        /// <param name="xDoc">xDoc to be validated</param>
        /// <returns>Returns true if there are signed references and all are valid, false otherwise;</returns>
        public static bool validateSignedHeaderReferences(XmlDocument xDoc)
        {
            // Validate parameters
            ParameterValidation.Validate("xDoc", xDoc);

            // Var that wll contain the result
            bool valid = true;

            // Create a xml namespace
            XmlNamespaceManager xNsMgr = new XmlNamespaceManager(xDoc.NameTable);
            // Add relevant namespaces
            xNsMgr.AddNamespace(Constants.SoapPrefixName, Constants.SoapUri);
            // These prefixes only bind the XPath query below. Nodes are matched by namespace URI,
            // whatever prefixes the document itself uses.
            xNsMgr.AddNamespace(Constants.WSSEPrefixName, Constants.WSSEUri);
            xNsMgr.AddNamespace(Constants.DSPrefixName, Constants.DSUri);
            // Select all references from the signed info of the soap header signature
            XmlNodeList xNL = xDoc.SelectNodes(@"//soap:Header/wsse:Security/ds:Signature"
                                                                   + @"/ds:SignedInfo/ds:Reference", xNsMgr);

            // Check if all references are valid
            for (int i = 0; i < xNL.Count && valid; i++)
                valid = validateReferenceHash(CertificateHelper.ApplicationServerCert,
                                                             (XmlElement)xNL[i], xDoc);
            // Return variable
            return valid && xNL.Count > 0;
        }

        /// <summary>
        /// Helper to validate a Reference hash
        /// </summary>
        /// <param name="cert">Certificate</param>
        /// <param name="xEle">reference element to be validated</param>
        /// <param name="xDoc">xml parent document of the xEle</param>
        /// <returns>Returns true if Reference is properly signed, false otherwise</returns>
        public static bool validateReferenceHash(X509Certificate2 cert,
                                                                XmlElement xEle, XmlDocument xDoc)
        {
            // Variable that will hold the result
            bool valid = false;

            // Validate parameters
            ParameterValidation.Validate("cert", cert);
            ParameterValidation.Validate("xEle", xEle);
            ParameterValidation.Validate("xDoc", xDoc);

            // Create a navigator, starting from this node
            XPathNavigator xNavigator = xEle.CreateNavigator();
            // Get the URI Attribute
            string s = xNavigator.GetAttribute("URI", "");
            // Remove '#' character            
            if (s.StartsWith("#"))
            {
                // A same-document reference "#id-1" becomes "id-1" so it can be compared with the
                // wsu:Id value. A URI without "#" is used unchanged.
                s = s.Substring(1);
            }
            // Get a reference to the element which have the related Id
            XmlElement eleRef = retrieveElementByAttribute(xDoc, Constants.WSUPrefixName + ":" +
                                                                                     Constants.WSUIdLocalName, s);
            // Grab all namespaces required in order to canonicalize the referenced element
            Hashtable hashNS = RetrieveNameSpaces((XmlElement)eleRef.ParentNode);
            // Insert all required namespaces into element
            InsertNamespacesIntoElement(hashNS, eleRef);
            // Canonicalize node
            Stream strEleCanon = canonicalizeNode(eleRef);
            // Navigate to 'DigestMethod'
            xNavigator.MoveToFollowing("DigestMethod", Constants.DSUri);
            // Create a new Hash Algoritm from the current 'DigestMethod" attribute
            HashAlgorithm hs = (HashAlgorithm)CryptoConfig.CreateFromName(
                xNavigator.GetAttribute("Algorithm", ""));
            // Compute Hash
            byte[] data = hs.ComputeHash(strEleCanon);
            // Navigate to 'DigestValue'
            xNavigator.MoveToFollowing("DigestValue", Constants.DSUri);
            // Validate it
            valid = areArraysEqual(data, Convert.FromBase64String(xNavigator.InnerXml));

            // Return result
            return valid;
        }

        /// <summary>
        /// Helper to search an element in a xml doc.
        /// </summary>
        /// <param name="xDoc">xml doc in which we will search for.</param>
        /// <param name="attributeName">attribute name to be searched</param>
        /// <param name="attributeValue">attribute value to be searched</param>
        /// <returns>xmlElement, or null if element is not found.</returns>
        /// <example>
        /// Following is an example:
        /// <![CDATA[ <parent attributeName="attributeValue">some text</parent> ]]>
        /// </example>
        public static XmlElement retrieveElementByAttribute(XmlNode xDoc,
                                                                           string attributeName,
                                                                           string attributeValue)
        {
            // Validate parameters
            ParameterValidation.Validate("xDoc", xDoc);
            // The name is matched against the qualified attribute name as written, so "wsu:Id"
            // only finds attributes whose prefix is literally "wsu".
            ParameterValidation.Validate("attributeName", attributeName);
            ParameterValidation.Validate("attributeValue", attributeValue);

            // Result
            XmlElement nodeElement = null;

            // Enumerates all nodes
            foreach (XmlNode node in xDoc)
            {
                // Check if current element has child nodes
                if (node.HasChildNodes)
                {
                    // Enumerate child nodes if they exist.
                    nodeElement = retrieveElementByAttribute(node, attributeName,
                                                                            attributeValue);
                }

                // Check if an element was found so far.
                if (nodeElement == null && node.Attributes != null &&
                     node.Attributes[attributeName] != null &&
                     node.Attributes[attributeName].Value.Equals(attributeValue))
                {
                    // Descendants are searched before the node itself, so the first match in
                    // depth-first order is returned. Only elements have a non-null Attributes
                    // collection here, so the cast holds.
                    nodeElement = (XmlElement)node;
                    break;
                }

                // A match returned by the recursion must stop the loop at once; otherwise the next
                // sibling's recursion would overwrite nodeElement, possibly with null.
                if (nodeElement != null)
                    break;
            }

            // Return result
            return nodeElement;
        }

        /// <summary>
        ///  Helper to Canonicalize XML Nodes
        /// </summary>
        /// <param name="node">XmlNode to be canonicalized</param>
        /// <returns>a stream representing the canonicalized document output.</returns>
        public static Stream canonicalizeNode(XmlNode node)
        {
            // Validate parameters
            ParameterValidation.Validate("node", node);

            // Create a reader ready to be loaded by the Transform Input Stream
            XmlNodeReader xmlReader = new XmlNodeReader(node);

            // Memory Stream that will be used to canonicalize
            Stream stream = new MemoryStream();
            // Write node text to memory stream
            XmlWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
            // The subtree is serialized on its own, so namespace prefixes declared only on
            // ancestors would be lost; callers therefore copy the in-scope declarations onto the
            // node first with InsertNamespacesIntoElement. Default attributes are not expanded
            // because defattr is false.
            writer.WriteNode(xmlReader, false);
            // Flush pushes the buffered text into the stream before it is read.
            writer.Flush();
            // The stream is rewound so the transform reads from the start instead of seeing empty
            // input.
            stream.Position = 0;
            // Create a new XmlDsigC14NTransform        
            XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
            // Load Input stream
            transform.LoadInput(stream);
            // Return Canonicalized stream
            return (Stream)transform.GetOutput();
        }

        /// <summary>
        /// Helper method to discard any whitespace in a given string.
        /// </summary>
        /// <param name="input">string to replace whitespace</param>
        /// <returns>new string based on the parameter input without whitespaces.</returns>
        public static string discardWhiteSpaces(string input)
        {
            // Retrieves a string without whitespaces  
            return Regex.Replace(input, @"\s", "");
        }

        /// <summary>
        /// Check if two byte[] arrays are equals
        /// </summary>
        /// <param name="josh">First array to compare</param>
        /// <param name="piotr">Second array to compare</param>
        /// <returns>True if both arrays are equals, false otherwise.</returns>
        public static bool areArraysEqual(byte[] josh, byte[] piotr)
        {
            // Assume equality first
            bool equals = josh.Length == piotr.Length;
            // Enumerate arrays
            for (int i = 0; i < josh.Length && equals; i++)
            {
                // Test equality
                if (!josh[i].Equals(piotr[i]))
                {
                    // Everything is over
                    equals = false;
                }
            }
            // Return result
            return equals;
        }

        /// <summary>
        /// Inserts namespaces into a given element.
        /// </summary>
        /// <param name="namespacesHash">hash table of namespaces</param>
        /// <param name="node">element to be canonicalized</param>
        public static void InsertNamespacesIntoElement(Hashtable namespacesHash,
                                                                            XmlElement node)
        {
            // Validate parameters
            ParameterValidation.Validate("namespacesHash", namespacesHash);
            // The element is changed in place, so the added declarations stay in the caller's
            // document after this returns.
            ParameterValidation.Validate("node", node);

            // Create a navigator
            XPathNavigator xNavEle = node.CreateNavigator();

            // Check if we should add the "xmlns" namespace
            if (string.IsNullOrEmpty(xNavEle.Prefix) &&
                string.IsNullOrEmpty(xNavEle.GetAttribute(Constants.Xmlns, "")))
            {
                // add namespace
                xNavEle.CreateAttribute("", Constants.Xmlns, "", xNavEle.NamespaceURI);
            }

            // Add all namespaces to the element
            foreach (DictionaryEntry item in namespacesHash)
            {
                // Retrieve prefix name and namespace
                string key = (string)item.Key;
                // A key such as "xmlns:ds" splits into "xmlns" and "ds" and becomes the attribute
                // xmlns:ds. The plain "xmlns" key splits into one part and is skipped here,
                // because the default namespace is handled just above. Declarations already
                // present on the element are left unchanged.
                string[] keyPrefix = key.Split(':');

                // Check if we will override the element
                if (keyPrefix.Length > 1 && !node.HasAttribute(keyPrefix[0] + ":" + keyPrefix[1]))
                {
                    // Add namespace          
                    xNavEle.CreateAttribute(keyPrefix[0], keyPrefix[1],
                                                         "", (string)item.Value);
                }
            }
        }
    }
}
