using TorroVia.Security.Certificates;

namespace TorroVia.Security
{
	/// <summary>
	/// CertificateVerifyEventArgs is used in the CertificateVerify event.
	/// </summary>
	public class CertificateVerifyEventArgs
	{
		TorroVia.Security.Certificates.SSLPolicy _policy = null;
		/// <summary>
		/// Carries the library's result, which a handler may override by setting Verified.
		/// </summary>
		bool _verified = false;

		public CertificateVerifyEventArgs(TorroVia.Security.Certificates.SSLPolicy policy, bool verified)
		{
			_policy = policy;
			_verified = verified;
		}

		/// <summary>
		/// Gets the SSLPolicy that provides access to the certificate, chain and verification API.
		/// </summary>
		public SSLPolicy SSLPolicy
		{
			get{return _policy;}
		}

		/// <summary>
		/// Gets or sets whether the certificate was verified.
		/// </summary>
		public bool Verified
		{
			get{return _verified;}
			// The value handlers leave here is what the SSL layer reads after the event.
			set{_verified = value;}
		}
	}
}
