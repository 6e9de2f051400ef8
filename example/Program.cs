using System;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Services.Protocols;

namespace SYRIVO.Sdk.Core.Example
{
	/// <summary>
	/// Calls the echo service through Web21cSoapExtension, which App.config registers.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Example [URL] text...: prints the echo of the text, or why the call failed.
		/// </summary>
		public static int Main(string[] args)
		{
			EchoService service = new EchoService();
			if (args.Length > 0 && args[0].StartsWith("http"))
			{
				service.Url = args[0];
				args = args.Skip(1).ToArray();
			}
			try
			{
				Console.WriteLine(service.Echo(string.Join(" ", args)));
				return 0;
			}
			catch (SoapException e)
			{
				Console.WriteLine("SoapException: " + e.Code.Name + ": " + e.Message + " (" + e.Actor + ")");
			}
			catch (CryptographicException e)
			{
				Console.WriteLine("CryptographicException: " + e.Message);
			}
			return 1;
		}
	}
}
