namespace TorroVia.Security
{
	/// <summary>
	/// Schannel credential and context attribute values, as the Windows SDK defines them.
	/// </summary>
	internal class SecurityConstants
	{
		internal const int SCHANNEL_CRED_VERSION = 4;
		internal const int SCH_CRED_MANUAL_CRED_VALIDATION = 0x8;
		internal const int SCH_CRED_NO_DEFAULT_CREDS = 0x10;
		internal const int SECPKG_ATTR_STREAM_SIZES = 4;
		internal const int SECPKG_ATTR_REMOTE_CERT_CONTEXT = 0x53;
	}

	/// <summary>
	/// SecBuffer types.
	/// </summary>
	internal class InputBuffer
	{
		internal const uint SECBUFFER_EMPTY = 0;
		internal const uint SECBUFFER_DATA = 1;
		internal const uint SECBUFFER_TOKEN = 2;
		internal const uint SECBUFFER_EXTRA = 5;
		internal const uint SECBUFFER_STREAM_TRAILER = 6;
		internal const uint SECBUFFER_STREAM_HEADER = 7;
	}

	/// <summary>
	/// AcceptSecurityContext request flags.
	/// </summary>
	internal class ASC_REQ
	{
		internal const int MUTUAL_AUTH = 0x2;
	}

	/// <summary>
	/// The side of the connection a certificate is checked for (AUTHTYPE_CLIENT).
	/// </summary>
	internal class SSLCertificateType
	{
		internal const uint ClientAuth = 1;
	}
}
