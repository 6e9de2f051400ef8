using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace SYRIVO.Sdk.Core.Example
{
	/// <summary>
	/// Proxy of the Sentry's echo service: the kind of proxy that a caller's web reference makes.
	/// </summary>
	[WebServiceBinding(Name = "EchoSoap", Namespace = EchoService.Namespace)]
	public class EchoService : SoapHttpClientProtocol
	{
		/// <summary>
		/// Namespace of the echo service's messages.
		/// </summary>
		public const string Namespace = "urn:syrivo:echo";

		/// <summary>
		/// A proxy of the endpoint that src/endpoints.xml lists.
		/// </summary>
		public EchoService()
		{
			Url = "http://localhost:8421/sentry/echo";
		}

		/// <summary>
		/// Sends text and returns the service's answer.
		/// </summary>
		[SoapDocumentMethod(Namespace + "/Echo", RequestNamespace = Namespace, ResponseNamespace = Namespace,
			Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string Echo(string text)
		{
			return (string)Invoke("Echo", new object[] { text })[0];
		}
	}
}
