namespace TorroVia.Security
{
	/// <summary>
	/// The protocols a secure connection may negotiate. The value is passed to Schannel as the
	/// enabled-protocol mask, where 0 lets the system choose; None means no SSL and is never passed.
	/// </summary>
	public enum SecureProtocol
	{
		/// <summary>
		/// No SSL: the stream stays plain.
		/// </summary>
		None = -1,
		/// <summary>
		/// The system chooses the protocol.
		/// </summary>
		Auto = 0
	}
}
