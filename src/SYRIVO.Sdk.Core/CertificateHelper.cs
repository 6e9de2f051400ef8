using System.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace SYRIVO.Sdk.Core
{
	/// <summary>
	/// Loads the certificates that the app settings name.
	/// </summary>
	public static class CertificateHelper
	{
		/// <summary>
		/// The application's own certificate, with its private key, from the PKCS#12 file named by
		/// the app setting 'certFile' and the password in 'certPassword'. Requests are signed with it.
		/// </summary>
		public static X509Certificate2 ApplicationClientCert
		{
			get
			{
				return new X509Certificate2(ConfigurationManager.AppSettings.Get(Constants.AppConfigCertFile),
											ConfigurationManager.AppSettings.Get(Constants.AppConfigCertPassword));
			}
		}

		/// <summary>
		/// The Sentry's certificate, from the file named by the app setting 'serverCertFile'.
		/// Replies are checked with it.
		/// </summary>
		public static X509Certificate2 ApplicationServerCert
		{
			get
			{
				return new X509Certificate2(ConfigurationManager.AppSettings.Get(Constants.AppConfigServerCert));
			}
		}
	}
}
