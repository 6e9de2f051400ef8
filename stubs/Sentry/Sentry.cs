// Stand-in for the Sentry gateway, which cannot be had here. It checks the signature of each SOAP request
// with one trusted certificate, answers a request that verifies with a signed echo of it, and any other
// with an unsigned Sentry fault.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;

namespace SYRIVO.Sdk.Core.Stubs
{
	/// <summary>
	/// Stand-in for the Sentry gateway: listens on a localhost prefix until it is disposed.
	/// </summary>
	public sealed class Sentry : IDisposable
	{
		/// <summary>
		/// The prefix that holds the endpoint listed in src/endpoints.xml.
		/// </summary>
		public const string DefaultPrefix = "http://localhost:8421/sentry/";

		private readonly HttpListener listener = new HttpListener();
		private readonly X509Certificate2 trusted;
		private readonly X509Certificate2 signer;

		/// <summary>
		/// Starts listening.
		/// </summary>
		/// <param name="prefix">The localhost prefix to listen on</param>
		/// <param name="trusted">The one client certificate whose signatures are accepted</param>
		/// <param name="signer">The Sentry's certificate, with its private key, that signs the replies</param>
		public Sentry(string prefix, X509Certificate2 trusted, X509Certificate2 signer)
		{
			this.trusted = trusted;
			this.signer = signer;
			listener.Prefixes.Add(prefix);
			listener.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Runs the stand-in: Sentry [trusted certificate, stubs/certs/client.cer by default] [prefix].
		/// </summary>
		public static void Main(string[] args)
		{
			X509Certificate2 trusted = new X509Certificate2(args.Length > 0 ? args[0] : "stubs/certs/client.cer");
			string prefix = args.Length > 1 ? args[1] : DefaultPrefix;
			using (new Sentry(prefix, trusted, new X509Certificate2("stubs/certs/server.pfx", "syrivo")))
			{
				Console.WriteLine("Sentry stand-in listening on " + prefix + ", trusting " + trusted.Subject);
				Thread.Sleep(Timeout.Infinite);
			}
		}

		/// <summary>
		/// Stops listening.
		/// </summary>
		public void Dispose()
		{
			listener.Close();
		}

		private void serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception) when (!listener.IsListening)
				{
					return;
				}
				string refusal;
				XmlDocument request = new XmlDocument();
				request.PreserveWhitespace = true;
				try
				{
					request.Load(context.Request.InputStream);
					refusal = check(request);
				}
				catch (XmlException e)
				{
					refusal = "The request is not XML: " + e.Message;
				}
				Console.WriteLine(refusal == null ? "accepted: signed by " + trusted.Subject : "refused: " + refusal);
				XmlDocument reply = refusal == null ? echo(request) : refuse(refusal, context.Request.Url.ToString());
				context.Response.StatusCode = refusal == null ? 200 : 500;
				context.Response.ContentType = "text/xml; charset=utf-8";
				// Save indents the reply, as a gateway may format it.
				reply.Save(context.Response.OutputStream);
				context.Response.Close();
			}
		}

		/// <summary>
		/// Checks that wsse:Security holds a signature by the trusted certificate that covers soap:Body.
		/// </summary>
		/// <returns>null when it does, else why not</returns>
		private string check(XmlDocument request)
		{
			XmlNamespaceManager ns = namespaces(request);
			XmlElement signature = (XmlElement)request.SelectSingleNode("//wsse:Security/ds:Signature", ns);
			XmlElement body = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body", ns);
			if (signature == null || body == null)
			{
				return "The request carries no signature in wsse:Security.";
			}
			WsuSignedXml signedXml = new WsuSignedXml(request);
			try
			{
				signedXml.LoadXml(signature);
				if (!signedXml.CheckSignature(trusted, true))
				{
					return "The signature does not verify with the trusted certificate " + trusted.Subject + ".";
				}
			}
			catch (CryptographicException e)
			{
				return "The signature cannot be checked: " + e.Message;
			}
			string bodyUri = "#" + body.GetAttribute("Id", Constants.WSUUri);
			if (!signedXml.SignedInfo.References.Cast<Reference>().Any(r => r.Uri == bodyUri))
			{
				return "The signature does not cover soap:Body.";
			}
			return null;
		}

		/// <summary>
		/// Answers &lt;Op xmlns="ns"&gt;&lt;text&gt;…&lt;/text&gt;&lt;/Op&gt; with
		/// &lt;OpResponse xmlns="ns"&gt;&lt;OpResult&gt;…&lt;/OpResult&gt;&lt;/OpResponse&gt;, signed.
		/// </summary>
		private XmlDocument echo(XmlDocument request)
		{
			XmlElement operation = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/*", namespaces(request));
			DateTime now = DateTime.UtcNow;
			XmlDocument reply = new XmlDocument();
			reply.LoadXml("<soap:Envelope xmlns:soap='" + Constants.SoapUri + "' xmlns:wsse='" + Constants.WSSEUri
				+ "' xmlns:wsu='" + Constants.WSUUri + "' xmlns:ds='" + Constants.DSUri + "'><soap:Header>"
				+ "<wsse:Security soap:mustUnderstand='1'><wsu:Timestamp wsu:Id='Timestamp'><wsu:Created>"
				+ XmlConvert.ToString(now, XmlDateTimeSerializationMode.Utc) + "</wsu:Created><wsu:Expires>"
				+ XmlConvert.ToString(now.AddMinutes(5), XmlDateTimeSerializationMode.Utc) + "</wsu:Expires></wsu:Timestamp>"
				+ "</wsse:Security></soap:Header><soap:Body wsu:Id='Body'></soap:Body></soap:Envelope>");
			XmlNamespaceManager ns = namespaces(reply);
			if (operation != null)
			{
				XmlElement response = reply.CreateElement(operation.LocalName + "Response", operation.NamespaceURI);
				response.AppendChild(reply.CreateElement(operation.LocalName + "Result", operation.NamespaceURI)).InnerText = operation.InnerText;
				reply.SelectSingleNode("//soap:Body", ns).AppendChild(response);
			}

			XmlElement signature = dsElement(reply, "Signature", reply.SelectSingleNode("//wsse:Security", ns));
			XmlElement signedInfo = dsElement(reply, "SignedInfo", signature);
			dsElement(reply, "CanonicalizationMethod", signedInfo).SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);
			dsElement(reply, "SignatureMethod", signedInfo).SetAttribute("Algorithm", SignedXml.XmlDsigRSASHA1Url);
			foreach (XmlElement signed in reply.SelectNodes("//*[@wsu:Id]", ns).Cast<XmlElement>().ToList())
			{
				XmlElement reference = dsElement(reply, "Reference", signedInfo);
				reference.SetAttribute("URI", "#" + signed.GetAttribute("Id", Constants.WSUUri));
				dsElement(reply, "DigestMethod", reference).SetAttribute("Algorithm", SignedXml.XmlDsigSHA1Url);
				dsElement(reply, "DigestValue", reference).InnerText = Convert.ToBase64String(SHA1.Create().ComputeHash(canonical(signed)));
			}
			dsElement(reply, "SignatureValue", signature).InnerText = Convert.ToBase64String(
				signer.GetRSAPrivateKey().SignData(canonical(signedInfo), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
			return reply;
		}

		/// <summary>
		/// An unsigned soap:Fault with a Forum Systems FaultDetail, as the Sentry sends when it refuses a request.
		/// </summary>
		private static XmlDocument refuse(string why, string actor)
		{
			XmlDocument fault = new XmlDocument();
			fault.LoadXml("<soap:Envelope xmlns:soap='" + Constants.SoapUri + "'><soap:Body><soap:Fault>"
				+ "<faultcode>soap:Client</faultcode><faultstring/><faultactor/><detail>"
				+ "<fs:FaultDetail xmlns:fs='" + Constants.FSUri + "'/></detail></soap:Fault></soap:Body></soap:Envelope>");
			fault.GetElementsByTagName("faultstring")[0].InnerText = why;
			fault.GetElementsByTagName("faultactor")[0].InnerText = actor;
			fault.GetElementsByTagName("FaultDetail", Constants.FSUri)[0].InnerText = why;
			return fault;
		}

		/// <summary>
		/// Inclusive C14N of an element with the namespaces in scope.
		/// </summary>
		private static byte[] canonical(XmlElement element)
		{
			XmlDocument copy = new XmlDocument();
			copy.PreserveWhitespace = true;
			XmlElement root = (XmlElement)copy.AppendChild(copy.ImportNode(element, true));
			foreach (var scoped in element.CreateNavigator().GetNamespacesInScope(XmlNamespaceScope.ExcludeXml))
			{
				root.SetAttribute(scoped.Key.Length == 0 ? "xmlns" : "xmlns:" + scoped.Key, scoped.Value);
			}
			XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
			c14n.LoadInput(copy);
			return ((MemoryStream)c14n.GetOutput(typeof(Stream))).ToArray();
		}

		private static XmlElement dsElement(XmlDocument doc, string localName, XmlNode parent)
		{
			return (XmlElement)parent.AppendChild(doc.CreateElement(Constants.DSPrefixName, localName, Constants.DSUri));
		}

		private static XmlNamespaceManager namespaces(XmlDocument doc)
		{
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace(Constants.SoapPrefixName, Constants.SoapUri);
			ns.AddNamespace(Constants.WSSEPrefixName, Constants.WSSEUri);
			ns.AddNamespace(Constants.WSUPrefixName, Constants.WSUUri);
			ns.AddNamespace(Constants.DSPrefixName, Constants.DSUri);
			return ns;
		}

		/// <summary>
		/// SignedXml that finds the elements of a request by their wsu:Id.
		/// </summary>
		private sealed class WsuSignedXml : SignedXml
		{
			public WsuSignedXml(XmlDocument doc) : base(doc)
			{
			}

			public override XmlElement GetIdElement(XmlDocument doc, string idValue)
			{
				XmlNamespaceManager ns = namespaces(doc);
				return (XmlElement)doc.SelectSingleNode("//*[@wsu:Id='" + idValue + "']", ns) ?? base.GetIdElement(doc, idValue);
			}
		}
	}
}
