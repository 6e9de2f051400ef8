using System;

namespace SYRIVO.Sdk.Core
{
	/// <summary>
	/// Contains all web21c.sdk constants.
	/// </summary>
	public static class Constants
	{
		#region AppConfig Attributes

        /// <summary>
		/// CertFile AppConfig Attribute
		/// </summary>
        public const string AppConfigCertFile = "certFile";

        /// <summary>
		/// CertPassword AppConfig Attribute
		/// </summary>
        public const string AppConfigCertPassword = "certPassword";

        /// <summary>
		/// LogIn AppConfig Attribute
		/// </summary>
        public const string AppConfigLogIn = "logIn";

        /// <summary>
		/// LogOut AppConfig Attribute
		/// </summary>
        public const string AppConfigLogOut = "logOut";

        /// <summary>
		/// LogError AppConfig Attribute
		/// </summary>
        public const string AppConfigLogError = "logErr";

        /// <summary>
        /// Default value for LogError in case it's not defined in AppConfig file
        /// </summary>
        public const string LogErrorDefault = "err.log";

        /// <summary>
		/// ServerCertFile AppConfig Attribute
		/// </summary>
        public const string AppConfigServerCert = "serverCertFile";

 		/// <summary>
		/// ValidateResponse AppConfig Attribute
		/// </summary>
        public const string AppConfigValidateResponse = "validateResponse";

        /// <summary>
        /// Environment AppConfig Key
        /// </summary>
        public const string AppConfigEnvironmentKey = "Web21c_Environment";

        /// <summary>
        /// Certificate store AppConfig key
        /// </summary>
        public const string AppConfigCertStoreKey = "certificateStore";

        /// <summary>
        /// ServerCert thumbprint key - mainly used by dot net
        /// </summary>
        public const string AppConfigServerCertThumbprintKey = "serverCertThumbprint";

        /// <summary>
        /// Client thumbprint key - mainly used by dot net
        /// </summary>
        public const string AppConfigClientCertThumbprintKey = "clientCertThumbprint";
        
        #endregion

        /// <summary>
        /// Version of Web21C SDK
        /// </summary>
        public const string SDKVersion = "5.2.2";

        /// <summary>
        /// Date of the release of this Web21C SDK
        /// For example, the version 5.1.1 of Web21C SDK was released on 2008/02, so SDKShortDateVersion = "2008/02"
        /// </summary>
        public const string SDKShortDateVersion = "2008/04";

        /// <summary>
        /// Xmlns Keyword used into XML attributes 'xmlns'
        /// </summary>
        public const string Xmlns = "xmlns";

        /// <summary>
        /// Xmlns Prefix used into XML attributes 'xmlns:'
        /// </summary>
        public const string XmlnsPrefix = Constants.Xmlns + ":";

        /// <summary>
        /// Timestamp Xml LocalName
        /// </summary>
        public const string TimestampLocalName = "Timestamp";

        /// <summary>
        /// Envelope to be replaced, because schema can't validates <code>xmlns:wsu</code>
        /// </summary>
        public const string EnvelopeToBeReplaced = @"<soap:Envelope ";


        #region Digital Signature Namespaces and Tags

        /// <summary>
        /// Digital Signature KeyInfo LocalName
        /// </summary>
        public const string DSKeyInfoLocalName = "KeyInfo";

        /// <summary>
        /// Xml Signature Local Xml Name
        /// </summary>
        public const string DSSignatureLocalName = "Signature";

        /// <summary>
        /// Digital signature standard prefix name for 'http://www.w3.org/2000/09/xmldsig#'
        /// </summary>
        public const string DSPrefixName = "ds";

        /// <summary>
        /// Digital signature xml namespace uri
        /// </summary>
        public const string DSUri = @"http://www.w3.org/2000/09/xmldsig#";

        /// <summary>
        /// 'xmlns:ds' Digital Signature Standard prefix
        /// </summary>
        public const string DSPrefix = @"xmlns:ds";

        /// <summary>
        /// Digital Signature namespace: 'xmlns:ds' => 'http://www.w3.org/2000/09/xmldsig#'
        /// </summary>
        public const string DSNamespace = @"xmlns:ds=" + "\"" + @"http://www.w3.org/2000/09/xmldsig#" + "\"";

        #endregion

        #region SDK Namespaces and Tags

        /// <summary>
        /// SDK Prefix name = "sdk"
        /// </summary>
        public const string SdkPrefixName = "sdk";

        /// <summary>
        /// SDK Namespace uri
        /// </summary>
        public const string SdkUri = @"http://sdk.vendor.example/2007/04/SDK";

        /// <summary>
        /// SDK Agent Element name
        /// </summary>
        public const string SdkAgentLocalName = "agent";

        #endregion

        #region Soap Namespaces and Tags

        /// <summary>
        /// Soap prefix
        /// </summary>
        public const string SoapPrefixName = "soap";


        /// <summary>
        /// Soap Body Xml LocalName
        /// </summary>
        public const string SoapBodyLocalName = "Body";

        /// <summary>
        /// Soap Header Xml LocalName
        /// </summary>
        public const string SoapHeaderLocalName = "Header";

        /// <summary>
        /// Soap Namespace uri
        /// </summary>
        public const string SoapUri = @"http://schemas.xmlsoap.org/soap/envelope/";

        #endregion

        #region Web Service Addressing Namespaces (WSA) and Tags

        /// <summary>
        /// WSA Namespace uri
        /// </summary>
        public const string WSAUri = @"http://schemas.xmlsoap.org/ws/2004/08/addressing";

        /// <summary>
        /// WSA prefix used to be added into xml documents
        /// </summary>
        public const string WSAPrefix = @"xmlns:wsa";

        /// <summary>
        /// WSA prefix name
        /// </summary>
        public const string WSAPrefixName = "wsa";

        /// <summary>
        /// WSA namespace prefix
        /// </summary>
        public const string WSANamespace = @"xmlns:wsa=" + "\"" + @"http://schemas.xmlsoap.org/ws/2004/08/addressing" + "\"";

        #endregion

        #region Xml Security Namespaces (WSSE) and Tags

        /// <summary>
        /// Wss Security Element Name
        /// </summary>
        public const string WSSESecurityLocalName = "Security";

        /// <summary>
        /// Wss Security Standard Prefix Name
        /// </summary>
        public const string WSSEPrefixName = "wsse";

        /// <summary>
        /// Uri of the Web Services Security 
        /// </summary>
        public const string WSSEUri = @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        /// <summary>
        /// 'xmlns:wsse' Web Services Security 1.0 Prefix
        /// </summary>
        public const string WSSEPrefix = @"xmlns:wsse";

        /// <summary>
        /// 'xmlns:wsse' => "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"
        /// </summary>
        public const string WSSENamespace = @"xmlns:wsse=" +
                                           "\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\"";



        #endregion

        #region Xml Security Utilities Namespaces (WSU) and Tags

        /// <summary>
        /// Wsu Id Xml LocalName for elements
        /// </summary>
        public const string WSUIdLocalName = "Id";

        /// <summary>
        /// Wsu Standard Prefix Name
        /// </summary>
        public const string WSUPrefixName = "wsu";

        /// <summary>
        /// Uri of the Web Services utilities
        /// </summary>
        public const string WSUUri = @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        /// <summary>
        /// 'xmlns:wsu' Web Services Security Utilities prefix 
        /// </summary>
        public const string WSUPrefix = @"xmlns:wsu";

        /// <summary>
        /// 'xmlns:wsu' => "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        /// </summary>
        public const string WSUNamespace = @"xmlns:wsu=" +
                                          "\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"";


        #endregion

        #region Other Communalities on each Message

        /// <summary>
        /// Forum Systems Namespace Uri used with soap Fault Detail elements
        /// </summary>
        public const string FSUri = @"http://www.forumsystems.com/2004/04/soap-fault-detail";

        /// <summary>
        /// Saml Assertion Namespace Uri
        /// </summary>
        public const string SamlAssertionUri = "urn:oasis:names:tc:SAML:1.0:assertion";

        /// <summary>
        /// X509 Token Profile Element Uri
        /// </summary>
        public const string X509TokenUri =
           @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";

        #endregion
    }
}
