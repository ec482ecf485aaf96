namespace TorroVia.Security.Certificates
{
	/// <summary>
	/// The key usage bits of a certificate's first key usage byte.
	/// </summary>
	[System.Flags]
	public enum KeyUsage
	{
		None				= 0x00,
		EncipherOnly		= 0x01,
		CrlSign				= 0x02,
		KeyCertSign			= 0x04,
		KeyAgreement		= 0x08,
		DataEncipherment	= 0x10,
		KeyEncipherment		= 0x20,
		NonRepudiation		= 0x40,
		DigitalSignature	= 0x80
	}
}
