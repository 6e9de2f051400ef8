using System.Xml;

namespace SYRIVO.Sdk.Core
{
	/// <summary>
	/// Holds the caller's user token.
	/// </summary>
	public static class UserToken
	{
		/// <summary>
		/// The caller's SAML assertion, null until a caller sets it. When it is set, every signed
		/// request carries it in wsse:Security and its signature covers it.
		/// </summary>
		public static XmlNode AssertionNode { get; set; }
	}
}
