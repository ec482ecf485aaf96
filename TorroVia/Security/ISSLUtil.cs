using System.Net.Sockets;

namespace TorroVia.Security
{
	/// <summary>
	/// Certificate Request Event Handler.
	/// </summary>
	public delegate void CertificateRequestEventHandler(object sender, CertificateRequestEventArgs e);
	/// <summary>
	/// Certificate Verify Event Handler.
	/// </summary>
	public delegate void CertificateVerifyEventHandler(object sender, CertificateVerifyEventArgs e);

	/// <summary>
	/// Works on a Socket the caller owns. Negotiate runs the handshake, Encrypt and Decrypt handle
	/// application data, and the certificate events let the caller supply or check certificates.
	/// </summary>
	internal interface ISSLUtil
	{
		// Return byte[] has to be deciphered by caller.
		byte[] Negotiate(Socket socket);
		void Shutdown(Socket socket);
		/// <summary>
		/// status and extra are passed by reference so the caller learns the result code and any
		/// bytes received that belong to the next record.
		/// </summary>
		byte[] Decrypt(Socket socket, byte[] buffer, ref int status, ref byte[] extra);
		byte[] Encrypt(byte[] buffer);

		event CertificateRequestEventHandler CertificateRequest;
		event CertificateVerifyEventHandler CertificateVerify;
    }
}
