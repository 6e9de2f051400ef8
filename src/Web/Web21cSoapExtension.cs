using System;
using System.IO;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.XPath;
using System.Configuration;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml.Serialization;

namespace SYRIVO.Sdk.Core {
	/// <summary>
	/// <p>This class is a SOAP Extension that is used to add WSSecurity tokens to the SOAP header.</p>
    /// <p>If this SOAP extension is not used, then a BTException will be thrown stating that one or more
    /// parameters were incorrect/missing.</p>
	/// </summary>
	public class Web21cSoapExtension : SoapExtension {
		private Stream oldStream; //Where the original stream from the calling client is stored.
		private MemoryStream newStream; //Where the data that the calling client does not see goes in the process of building the XML.
		private string logIn;
		private string logOut;
		private string logErr;
		private string checkResponse;

		/// <summary>
		/// Initializes all of the class variables.
		/// </summary>
		public Web21cSoapExtension() {
			this.logIn = ConfigurationManager.AppSettings.Get(Constants.AppConfigLogIn);
			this.logOut = ConfigurationManager.AppSettings.Get(Constants.AppConfigLogOut);
			this.logErr = ConfigurationManager.AppSettings.Get(Constants.AppConfigLogError);
            // Only the error log path has a default. An empty logIn or logOut turns off logging
            // for that direction.
            if (string.IsNullOrEmpty(this.logErr)) {
                this.logErr = Constants.LogErrorDefault;
            }
			// Kept as the raw string. validateResponse decides which values switch verification
			// off.
			this.checkResponse = ConfigurationManager.AppSettings.Get(Constants.AppConfigValidateResponse);
		}

		/// <summary>
		/// This method swaps the places that the SOAP message is held so that the SOAP message can be properly processed.
		/// </summary>
		/// <param name="stream">The current stream for the SOAP message.</param>
		/// <returns>The new stream that will contain the SOAP message from this point forward.</returns>
		public override Stream ChainStream(Stream stream) {
			// oldStream is the wire stream and newStream is the one the framework uses from here
			// on. Every AfterSerialize and BeforeDeserialize call must move data between them, or
			// the message is lost.
			this.oldStream = stream;
			this.newStream = new MemoryStream();
			return this.newStream;
		}

		/// <summary>
        /// Logs the message to the configured log file if the logging is enabled. Based on the SoapMessageStage passed to this
        /// method it logs the messages for in bound/out bound messages.<br />
        /// <ul>
        ///     <li>SoapMessageStage.BeforeDeserialize - sees the SOAP message after it is received and before it is processed.</li>
        ///     <li>SoapMessageStage.AfterDeserialize - sees the SOAP message after it is processed.</li>
        ///     <li>SoapMessageStage.BeforeSerialize - sees the SOAP message before it is created.</li>
        ///     <li>SoapMessageStage.AfterSerialize - sees the SOAP message after it is created.</li>
        /// </ul>
		/// </summary>
		/// <param name="logMessage">The message to log.</param>
		/// <param name="stage">The stage of the SOAP message process in which the message appears in.</param>
		private void log(string logMessage, SoapMessageStage stage) {
			//If the stage is BeforeDeserialize or AfterDeserialize then
            if ((stage == SoapMessageStage.BeforeDeserialize || stage == SoapMessageStage.AfterDeserialize) && !string.IsNullOrEmpty(this.logIn)) {
                //If the configuration provides a value for logIn then
                if (!string.IsNullOrEmpty(this.logIn)) {
                    //Log to the file that the configuration provides.
                    File.WriteAllText(this.logIn, logMessage + "\n");
                }
            //If the stage is BeforeSerialize or AfterSerialize then
            } else if ((stage == SoapMessageStage.BeforeSerialize || stage == SoapMessageStage.AfterSerialize) && !string.IsNullOrEmpty(this.logOut)) {
                //If the configuration provides a value for logOut then
                if (!string.IsNullOrEmpty(this.logOut)) {
                    //Log to the file that the configuration specifies.
                    File.WriteAllText(this.logOut, logMessage + "\n");
                }
			}
		}

		/// <summary>
		/// This method is the heart of this Soap Extension. This method examines the SOAP message at different points in its
		/// processing trip and takes action on them based on where the message is.
		/// 
		/// The url endpoints that need ws security features are stored in an XML file that is created during the build/setup of
        /// the software. This method intercepts SOAP messages sent to any of those url endpoints and does the following:
		/// 
		/// AFTER_SERIALIZE: The SOAP message was just created with the data and we need to sign it according to the
        /// ws security.
		/// 
        /// BEFORE_DESERIALIZE: The SOAP message was just received back from the Sentry and we need to verify that the contents are
        /// safe.
		/// </summary>
		/// <param name="message">The SOAP message being intercepted and checked.</param>
		public override void ProcessMessage(SoapMessage message) {
			// The endpoint list is reloaded from the embedded resource on every stage call. The
			// name passed here must equal the name the resource was embedded under.
			XmlDocument endpointsXMLDoc = new XmlDocument();
			//Load the endpoints configuration file.
			endpointsXMLDoc.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream("SYRIVO.Sdk.Core.endpoints.xml"));

            string messageURL = message.Url;
            //If the message url endpoint is stored in the endpoints config file then
            if (endpointsXMLDoc.SelectSingleNode("/endpoints/endpoint[@endpoint='" + messageURL + "']") != null) {
                string stringBuilderMessage = string.Empty;
                XmlDocument xmlMessageContent = new XmlDocument();
                //Now that we have determined that the url endpoint in the request message is in the endpoints configuration
                //file, we now need to determine where the message is in its processing point and perform the proper steps
                //based on the message stage.
                switch (message.Stage) {
                    //If the SOAP message is before it is serialized then don't do anything. This message is only being
                    //serialized when it is received back from the Sentry.
                    case SoapMessageStage.BeforeSerialize:
                        break;
                    //If the SOAP message is after it is serialized then we need to convert the message contents or SOAP message:
                    //
                    // 1) Sign the SOAP message and place it in the SOAP Header. This is the WS signing part of the process.
                    // 2) Binary Security Token - X509 Certificate/Public Key
                    case SoapMessageStage.AfterSerialize:
                        // The serializer leaves the position at the end of what it wrote, so
                        // rewind before reading.
                        this.newStream.Position = 0;
                        // Read the stream and then log the SOAP message if logging is configured via the config file.
                        stringBuilderMessage = new StreamReader(this.newStream).ReadToEnd();
                        // log rewrites the whole file with File.WriteAllText, so the signed
                        // message logged further down replaces this unsigned one in the logOut
                        // file.
                        this.log(stringBuilderMessage, message.Stage);
                    
                        // Add the expected namespace declarations for the dsig, wsu, ws-security and wsa elements.
                        stringBuilderMessage = ReplaceNamespaces(stringBuilderMessage);

                        // Load the new stringbuilder message into an xmlDocument.
                        xmlMessageContent = new XmlDocument();
                        // Namespaces are added as text before parsing, so their declarations are
                        // already on the envelope in the loaded document.
                        xmlMessageContent.LoadXml(stringBuilderMessage);

                        // Set up any necessary SOAP headers
                        X509Certificate2 certificate = CertificateHelper.ApplicationClientCert;
                        // One KeyInfo carrying the client certificate is shared by the header
                        // setup and the signature.
                        KeyInfo kinfo = new KeyInfo();
                        kinfo.AddClause(new KeyInfoX509Data(certificate));

						// Headers go in before the signature is computed, because any change to
						// signed elements after ComputeAndAddSignature would break their digests.
						XmlDSigSigner.SetupSoapHeaders(message.Action, messageURL, xmlMessageContent, kinfo);

                        SignedXml signedXML = XmlDSigSigner.GetSignedXML(xmlMessageContent, certificate, kinfo);

                        // Navigate to the parent node of the SOAP message.
                        XPathNavigator soapDocNav = xmlMessageContent.CreateNavigator();

						// Sign the necessary SOAP Header Elements.
						XmlDSigSigner.RetrieveIDAndSignReference(soapDocNav, Constants.TimestampLocalName, 
                            Constants.WSUUri, signedXML);
						// Timestamp and Body are always referenced, while the Assertion reference
						// is added only when a token has been loaded.
						XmlDSigSigner.RetrieveIDAndSignReference(soapDocNav, Constants.SoapBodyLocalName, 
                            Constants.SoapUri, signedXML);

                        //Ignore if the UserToken.AssertionNode is null, it was never loaded/initialized.
                        if (UserToken.AssertionNode != null) {
                            // The Assertion element is looked up by local name with an empty
                            // namespace URI.
                            XmlDSigSigner.RetrieveIDAndSignReference(soapDocNav, "Assertion", "", signedXML);
                        }

                        // Add the XML Signature to the original xmldoc
                        stringBuilderMessage = XmlDSigSigner.ComputeAndAddSignature(xmlMessageContent, certificate, signedXML, soapDocNav);

                        soapDocNav = null;
						
                        // log the new message
                        this.log(stringBuilderMessage, message.Stage);

                        //Copy the stringbuilder message to the new stream.
                        this.newStream.Position = 0;
                        // Flushed rather than disposed, because disposing the writer would close
                        // newStream, which is rewound and copied just below. Writing starts at 0,
                        // over the serialized bytes.
                        StreamWriter swOut = new StreamWriter(this.newStream);
                        swOut.Write(stringBuilderMessage);
                        swOut.Flush();

                        //Copy the new stream into old stream, so that the new SOAP message is now on the way back out to the calling client.
                        this.newStream.Position = 0;
                        // copy writes with WriteLine, so the outgoing message gains a trailing
                        // newline.
                        this.copy(this.newStream, this.oldStream);
                        break; //End AFTER_SERIALIZE Case.

                    //If the SOAP message is before it is deserialized then we need to process the SOAP message.
                    //
                    // 1) Verify the signature of the SOAP message, or check it for a Sentry fault.
                    case SoapMessageStage.BeforeDeserialize:
                        // Copy the original stream into the stringbuilder message so that we can work with it.
                        this.copy(this.oldStream, this.newStream);
                        // copy leaves newStream at its end, so rewind before reading it back.
                        this.newStream.Position = 0;

                        stringBuilderMessage = new StreamReader(this.newStream).ReadToEnd();

                        // Log the received SOAP message if logging is configured via the config file.
                        this.log(stringBuilderMessage, message.Stage);

                        // Now create an xml document using the received message and create an xml navigator for the top level.
                        xmlMessageContent = new XmlDocument();
                        xmlMessageContent.LoadXml(stringBuilderMessage);
                        XPathNavigator nav = xmlMessageContent.CreateNavigator();

                        // Gets rid of the the mustUnderstand attribute in the Security Header element to make it compatible
                        // with the Sentry (turns it from a 1 to a 0)
                        nav.MoveToFollowing(Constants.WSSESecurityLocalName, Constants.WSSEUri);
                        // If no Security element follows, MoveToFollowing leaves the navigator at
                        // the root, which has no attributes, so nothing is edited. Setting
                        // InnerXml on the attribute replaces its value, so "1" becomes "0".
                        if (nav.MoveToAttribute("mustUnderstand", Constants.SoapUri)) {
                            nav.InnerXml = "0";
                        }

                        // Move the navigator back to the root node
                        nav.MoveToRoot();

                        // If the SOAP message has the Signed Info element in it then verify the message.
                        if (nav.MoveToFollowing("SignedInfo", Constants.DSUri)) {
                            // Verification parses the received text, not xmlMessageContent, so the
                            // mustUnderstand edit above never changes what is checked.
                            bool verified = this.validateResponse(stringBuilderMessage);
                            if (!verified) {
                                // Thrown before anything is written back to newStream, so
                                // deserialization never runs on a message that failed
                                // verification.
                                throw new CryptographicException("Unable to verify response message");
                            }
                        } else {
							// See if we were sent a SentryFault.
                            if (isSentryFault(xmlMessageContent)) {
                                // Matched by the literal qualified name "soap:Fault", so only an
                                // element written with that exact prefix is found.
                                throw this.createSoapExceptionForSoapFault(xmlMessageContent.GetElementsByTagName("soap:Fault")[0]);
                            }
                        }
                        nav = null;
						
                        // Copy the SOAP message into the new stream to pass it on up the SOAP chain
                        this.newStream.Position = 0;
                        StreamWriter sout = new StreamWriter(this.newStream);
                        sout.Write(xmlMessageContent.InnerXml);
                        sout.Flush();
                        // The rewritten InnerXml can be shorter than the received bytes, because
                        // copy appended a newline and whitespace may be dropped on load.
                        // Truncating keeps a stale tail of the old text out of the XML the
                        // deserializer reads.
                        this.newStream.SetLength(this.newStream.Position);
                        // Rewind so the deserializer reads from the start of the rewritten
                        // message.
                        this.newStream.Position = 0;
                        break; //End of BEFORE_DESERIALIZE Case
                    //Don't do anything for the AFTER_DESERIALIZE Stage. Everything was done BEFORE_DESERIALIZE.
                    case SoapMessageStage.AfterDeserialize:
                        break;

                    //Case to cover any other stage.
                    default: break;
                } //End message.Stage Switch.
            } else {
                //If the message is in the AFTER_SERIALIZE Stage then copy the new stream contents into the old stream to
                //pass up the SOAP chain.
				if (message.Stage == SoapMessageStage.AfterSerialize) {
					// Unlisted endpoints still need the streams bridged. Otherwise the request
					// never reaches the wire and the response never reaches the deserializer.
					this.newStream.Position = 0;
					this.copy(this.newStream, this.oldStream);
					//If the message is in the BEFORE_DESERIALIZE Stage then copy the old stream contents into the new stream to
					//pass up the SOAP chain.
				} else if (message.Stage == SoapMessageStage.BeforeDeserialize) {
					this.copy(this.oldStream, this.newStream);
					this.newStream.Position = 0;

				}
			} //End IF containsKey
		}

        /// <summary>
        /// Determines if the SOAP message has a Sentry Fault element in it by using an XmlNavigator to see if the
        /// FaultDetail and Detail XML elements are present in the SOAP envelope.
        /// </summary>
        /// <param name="xDoc">The SOAP message.</param>
        /// <returns>Boolean - true if the FaultDetail or Detail elements are present. False if not present.</returns>
		private bool isSentryFault(XmlDocument xDoc) {
            XPathNavigator tempNav = xDoc.CreateNavigator();
            // A fault is recognised by either FaultDetail or Detail in the FSUri namespace. A SOAP
            // fault without either is passed on to the deserializer unchanged.
            bool moved = tempNav.MoveToFollowing("FaultDetail", Constants.FSUri);
            if (!moved) {
                tempNav.MoveToRoot();
                moved = tempNav.MoveToFollowing("Detail", Constants.FSUri);
            }
            return moved;
		}

        /// <summary>
        /// Parses the SOAP envelope for the SOAP Fault message and creates a .NET SoapException so that the fault
        /// can be handled by the caller.
        /// </summary>
        /// <param name="faultNode">The SOAP envelop containing the SOAP Fault element.</param>
        /// <returns>SoapException containing the SOAP Fault message.</returns>
        private SoapException createSoapExceptionForSoapFault(XmlNode faultNode) {
            // Left as an empty XmlQualifiedName when the fault has no faultcode element.
            XmlQualifiedName faultCode;
            string faultActor = string.Empty;
            string message = string.Empty;
            XPathNavigator tempNav = faultNode.CreateNavigator();
            if (tempNav.MoveToFollowing("faultcode", "")) {
                String[] faultCodeToks = tempNav.InnerXml.Split(new char[] { ':' });
                if (faultCodeToks.Length > 1) {
                    // Keeps only the part after the first colon, e.g. "soap:Client" gives "Client"
                    // and "a:b:c" gives "b". The resulting name has no namespace.
                    faultCode = new XmlQualifiedName(faultCodeToks[1]);
                } else
                    faultCode = new XmlQualifiedName(faultCodeToks[0]);
            } else
                faultCode = new XmlQualifiedName();

            // From the parent, the forward search covers all of its descendants, so faultstring is
            // found whatever order the child elements come in.
            tempNav.MoveToParent();
            if (tempNav.MoveToFollowing("faultstring", "")) {
                message = tempNav.InnerXml;
            }

            tempNav.MoveToParent();
            if (tempNav.MoveToFollowing("faultactor", "")) {
                faultActor = tempNav.InnerXml;
            }
            // A missing faultstring or faultactor leaves that value as an empty string.
            return new SoapException(message, faultCode, faultActor);
        }

		/// <summary>
		/// Verifies that the public key that signed the SOAP message matches the public key provided in the certificate
		/// of the SOAP message.
		/// </summary>
		/// <param name="response">The SOAP message to verify.</param>
		/// <returns>Boolean - true if the public keys match false if not.</returns>
		private bool validateResponse(String response) {
            // Only the exact, case-sensitive setting "false" skips verification and returns true.
            // Null, empty or any other value means the signature is checked.
            bool verified = this.checkResponse == "false";
            //If the app setting for checkResult does not equal false then
            if (this.checkResponse != "false") {	
                //Load the SOAP message into an XMLDocument.
                XmlDocument xdoc = new XmlDocument();
                // Reparsed from the received string with insignificant whitespace dropped before
                // the signature check.
                xdoc.PreserveWhitespace = false;
                xdoc.LoadXml(response);
                //Get the certificate.
                X509Certificate2 cert = CertificateHelper.ApplicationServerCert;

                //If the XMLDSigValidator returns True stating that the signatures have not been modified then
                if (XmlDSigValidator.validateMessageSignature(cert, xdoc)) {
                    //Validate all of the necessary SOAP header elements.
                    verified = XmlDSigValidator.validateSignedHeaderReferences(xdoc);
                } else {
                    //Else the XMLDSigValidator returned false stating that the signatures have been modified.
                    verified = false;
                }
            }
            return verified;
		}

		/// <summary>
        /// This method is required in the .NET SOAP Extension. It can be used to initialize this extension on a per request
        /// basis using information provided by the caller. However, to keep this simple, we are initializing this extension
        /// on global parameters provided in the config file for this extension. Therefore, we really don't need to do
        /// anything for this method at all.
		/// </summary>
		/// <param name="serviceType">The object that is providing this class with initialization parameters.</param>
		/// <returns>null.</returns>
		public override object GetInitializer(Type serviceType) {
			// Returning null means Initialize always receives null, and all settings come from app
			// config read in the constructor.
			return null;
		}

        /// <summary>
        /// This method is required in the .NET SOAP Extension. It can be used to initialize this extension on a per method
        /// basis using information provided by the caller. However, to keep this simple, we are initializing this extension
        /// on global parameters provided in the config file for this extension. Therefore, we really don't need to do
        /// anything for this method at all.
        /// </summary>
        /// <param name="methodInfo">An object containing information about the method call for the associated message.</param>
        /// <param name="attribute">An object containing the RPC method attributes.</param>
        /// <returns>null.</returns>
		public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute) {
			return null;
		}

		/// <summary>
        /// This method is required in the .NET SOAP Extension. It can be used to initialize this extension on a per method
        /// basis using information provided by the caller. However, to keep this simple, we are initializing this extension
        /// on global parameters provided in the config file for this extension. Therefore, we really don't need to do
        /// anything for this method at all.
		/// </summary>
		/// <param name="initializer"> The initializer parameter may only be null.</param>
		public override void Initialize(object initializer) {
		}

		/// <summary>
		/// Copies a whole stream into another stream. Wraps both streams into a stream reader and writer and then does the copy
		/// operation.
		/// </summary>
		/// <param name="from">The from stream to stream from</param>
		/// <param name="to">The to stream to stream to</param>
		private void copy(Stream from, Stream to) {
			// Reads from the current position of from to its end. The wrappers are never disposed,
			// so neither stream is closed.
			TextReader tr = new StreamReader(from);
			TextWriter tw = new StreamWriter(to);
			tw.WriteLine(tr.ReadToEnd());
			tw.Flush();
		}

		/// <summary>
		/// Adds the namespace declarations that the Sentry expects. 
		/// </summary>
		/// <param name="MessageContent">The servicing request message.</param>
		/// <returns>The proper request message.</returns>
		private string ReplaceNamespaces(string MessageContent) {
			// Each declaration is inserted straight after the envelope marker, so the one added
			// last ends up first in the envelope.
			MessageContent = ReplaceNamespace(MessageContent, Constants.WSUNamespace);
			MessageContent = ReplaceNamespace(MessageContent, Constants.WSANamespace);
			MessageContent = ReplaceNamespace(MessageContent, Constants.WSSENamespace);
			MessageContent = ReplaceNamespace(MessageContent, Constants.DSNamespace);
			return MessageContent;
		}

		/// <summary>
		/// Adds the sentry's namespace declaration to the SOAP envelope if it is not already present.
		/// </summary>
		/// <param name="MessageContent">The original message with the .NET namespace prefix associated with the dsig, wsu, ws-sec or wsa</param>
		/// <param name="xmlnamespace">The sentry's namespace declaration to add.</param>
		/// <returns>The properly namespaced message that the Sentry is expecting.</returns>
		private string ReplaceNamespace(string MessageContent, string xmlnamespace) {
			// Contains searches the whole message text, so the namespace string appearing
			// anywhere, even in the body, skips insertion. Replace acts on every occurrence of the
			// envelope marker.
			if(!MessageContent.Contains(xmlnamespace)) 
				return MessageContent.Replace(Constants.EnvelopeToBeReplaced, Constants.EnvelopeToBeReplaced + " " + xmlnamespace + " ");
			return MessageContent;
		}
	}
}
