namespace TorroVia.Security
{
	/// <summary>
	/// CertificateRequestEventArgs is used by the CertificateRequest event.
	/// </summary>
	public class CertificateRequestEventArgs
	{
		/// <summary>
		/// A handler may leave this null.
		/// </summary>
		TorroVia.Security.Certificates.Certificate _certificate = null;

		public CertificateRequestEventArgs()
		{
		}

		/// <summary>
		/// Gets or sets a certificate that the receiver of the event can use.
		/// </summary>
		public TorroVia.Security.Certificates.Certificate Certificate
		{
			get{return _certificate;}
			set{_certificate = value;}
		}
	}
}
