namespace TorroVia.Security.Certificates
{
	/// <summary>
	/// Where a system certificate store is opened from.
	/// </summary>
	public enum CertificateStoreLocation
	{
		CurrentUser,
		LocalMachine
	}
}
